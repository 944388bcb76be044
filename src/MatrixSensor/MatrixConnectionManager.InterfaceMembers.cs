using System.Collections.Generic;
using System.Threading.Tasks;


using VisuPress.CoreTypes;
using FtdiCommunication.MatrixSensor.Pressure;


namespace FtdiCommunication.MatrixSensor
{
    /// <summary>
    /// Matrix connection management.
    /// </summary>
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase,
                                                                    IMatrixConnectionManagerEx 
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        #region IMatrixConnectionManagerEx interface members
        #region File handling members
        /// <summary>
        /// Delete file from destination in daughter.
        /// </summary>
        /// <param name="devAddr">Daugther address</param>
        /// <param name="filePath">File destination in daughter</param>
        /// <returns>true when successfull</returns>
        async Task<bool> IFileHandling.DeleteFile(ushort devAddr,
                                                    string filePath)
        {
            // Delete file from client
            bool result = await Communication.DeleteFile(CurrentUSBMasterInfo.PnPDeviceId,
                                                         devAddr, filePath); 
            
            // Deletion goes through Communication, while every other file member here goes through
            // WifiCommunication.
            return result;
        }

        /// <summary>
        /// Get number of files in path in daughter.
        /// </summary>
        /// <param name="devAddr">Daughter address</param>
        /// <param name="path">Path to folder in daughter</param>
        /// <returns>Number of files in path in daughter</returns>
        async Task<int> IFileHandling.GetNumberOfFiles(ushort devAddr,
                                                       string path)
        {
            // File and folder members take the USB device from CurrentUSBMasterInfo rather than a
            // parameter, so they act on whichever master is current when called.
            int result = await WifiCommunication.GetNumberOfFiles(CurrentUSBMasterInfo.PnPDeviceId,
                                                           devAddr, path);

            return result;
        }

        /// <summary>
        /// Get filename by index in path in daughter.
        /// </summary>
        /// <param name="devAddr">Daughter address</param>
        /// <param name="path">Destination path in daughter</param>
        /// <param name="fileIndex">File index</param>
        async Task<string> IFileHandling.GetFilenameByIndex(ushort devAddr,
                                                     string path,
                                                     int fileIndex)
        {
            // Index-based lookup; the valid range is expected to come from GetNumberOfFiles for
            // the same path, and both calls should see an unchanged folder.
            string result = await WifiCommunication.GetFilenameByIndex(CurrentUSBMasterInfo.PnPDeviceId,
                                                                devAddr, path, fileIndex);

            return result;
        }
        /// <summary>
        /// Get number of directories in destination path in daughter
        /// </summary>
        /// <param name="devAddr">Daughter address</param>
        /// <param name="path">Destination path in daughter</param>
        /// <returns>Number of directories in destination in daughter</returns>
        async Task<int> IFileHandling.GetNumberOfDirectories(ushort devAddr,
                                                             string path)
        {
            // Counterpart of GetNumberOfFiles for subfolders; its result bounds the dirIndex
            // passed to GetDirName.
            int result = await WifiCommunication.GetNumberOfDirectories(CurrentUSBMasterInfo.PnPDeviceId,
                                                                 devAddr, path);

            return result;
        }
        /// <summary>
        /// Get directory name by index in path in daughter.
        /// </summary>
        /// <param name="devAddr">Daughter address</param>
        /// <param name="path">Destination path in daughter</param>
        /// <param name="dirIndex">Directory index</param>
        async Task<string> IFileHandling.GetDirectoryNameByIndex(ushort devAddr,
                                                    string path,
                                                    int dirIndex)
        {
            // Like GetFileName, relies on the index lying within the count returned for the same
            // path and daughter.
            string result = await WifiCommunication.GetDirectoryNameByIndex(CurrentUSBMasterInfo.PnPDeviceId,
                                                                     devAddr, path, dirIndex);

            return result;  
        }
        #endregion

        #region Device property async
        /// <summary>
        /// Get requested device property.
        /// </summary>
        /// <param name="pnpDeviceId">USB device id</param>
        /// <param name="propId">Property ID (GetPropID.PROPERTY_NAME)</param>
        /// <returns>Array of property data</returns>
        async Task<byte[]> IMasterSetup.GetMasterDeviceProperty(string pnpDeviceId,
                                                           ushort propId)
        {
            // Master-level reads always target ADDR_MASTER; the pnpDeviceId passed in picks the
            // USB master, which may differ from CurrentUSBMasterInfo used by the file members.
            return await WifiCommunication.GetDeviceProperty(pnpDeviceId,
                                                      WifiCommunicationBase.ADDR_MASTER, 
                                                      propId);
        }

        /// <summary>
        /// Get all property data for master device
        /// </summary>
        /// <param name="pnpDeviceId">USB device id</param>
        async Task<Dictionary<ushort, byte[]>> IMasterSetup.GetMasterDeviceProperties(string pnpDeviceId)
        {
            // Returns the full property map of the master, keyed by property ID, with the raw
            // bytes of each property as value.
            var properties = await WifiCommunication.GetDeviceProperties(pnpDeviceId,
                                                                  WifiCommunicationBase.ADDR_MASTER);

            return properties;
        }
        #endregion

        #region Mote client configuration handling async
        /// <summary>
        /// Get client property data.
        /// </summary>
        /// <param name="pnpDeviceId">USB device id</param>
        /// <param name="devAddr">Client address</param>
        /// <param name="propId">Property ID (GetPropID.PROPERTY_NAME)</param>
        /// <returns>Client property data, null for address 0</returns>
        async Task<byte[]> IClientSetup.GetClientDeviceProperty(string pnpDeviceId,
                                                           ushort devAddr,
                                                           ushort propId)
        {
            // Address 0 is never sent as a client request here; callers get null and must check
            // for it before using the property bytes.
            if (devAddr == 0)
            {
                return null;
            }

            // Client properties go through the same GetDeviceProperty call as the master, only
            // with the client address in place of ADDR_MASTER.
            return await WifiCommunication.GetDeviceProperty(pnpDeviceId,
                                                      devAddr,
                                                      propId);
        }

        /// <summary>
        /// Get all client property data.
        /// </summary>
        /// <param name="pnpDeviceId">USB device id</param>
        /// <param name="devAddr">Client address</param>
        /// <returns>Client properties, null for address 0</returns>
        async Task<Dictionary<ushort, byte[]>> IClientSetup.GetClientDeviceProperties(string pnpDeviceId,
                                                                                 ushort devAddr)
        {
            // Same guard as the single-property read: address 0 yields null instead of a
            // dictionary, so a caller iterating the result needs a null check.
            if (devAddr == 0)
            {
                return null;
            }

            // Uses the device-level bulk read with the client address, unlike the sensor members,
            // which call the sensor-specific reads.
            return await WifiCommunication.GetDeviceProperties(pnpDeviceId, devAddr);
        }

        /// <summary>
        /// Get daughter property data.
        /// </summary>
        /// <param name="pnpDeviceId">USB device id</param>
        /// <param name="devAddr">Daughter address</param>
        /// <param name="propId">Property ID (GetPropID.PROPERTY_NAME)</param>
        /// <returns>daughter property data</returns>
        async Task<byte[]> ISensorSetup.GetSensorDeviceProperty(string pnpDeviceId,
                                                           ushort devAddr,
                                                           ushort propId)
        {
            // No address-0 guard here, unlike the client and logging members, so address 0 is
            // passed through to the protocol as is.
            return await WifiCommunication.GetSensorProperty(pnpDeviceId,
                                                      devAddr,
                                                      propId);
        }

        /// <summary>
        /// Get all property data.
        /// </summary>
        /// <param name="pnpDeviceId">USB device id</param>
        /// <param name="devAddr">Daughter address</param>
        async Task<Dictionary<ushort, byte[]>> ISensorSetup.GetSensorDeviceProperties(string pnpDeviceId,
                                                                                 ushort devAddr)
        {
            // get all properties
            return await WifiCommunication.GetSensorProperties(pnpDeviceId, devAddr, false);
        }
        #endregion

        #region Client set configuration async
        /// <summary>
        /// Get client device set configuration.
        /// </summary>
        /// <param name="pnpDeviceId">USB device id</param>
        /// <param name="deviceSetCfgId">Configuration id</param>
        /// <returns>Device set configuration</returns>
        async Task<DeviceSetConfigCore> IClientSetConfigurations.GetClientSetCfg(string pnpDeviceId,
                                                                                  string deviceSetCfgId)
        {
            // Reads the set configuration by id only; no daughter address is involved, the whole
            // set belongs to the given USB device.
            DeviceSetConfigCore result = await WifiCommunication.GetClientSetCfg(pnpDeviceId,
                                                                          deviceSetCfgId);
            
            return result;
        }
        #endregion

        #region Device status async
        /// <summary>
        /// Set logging flag for daughter.
        /// </summary>
        /// <param name="pnpDeviceId">USB device id</param>
        /// <param name="devAddr">Daughter address</param>
        /// <param name="enabledState">Logging enabled state</param>
        async Task<bool> IClientSetup.SetSDLogFlagOnClient(string pnpDeviceId,
                                                  ushort devAddr,
                                                  bool enabledState)
        {
            // Address 0 is rejected before any transfer, so a false here can mean either a refused
            // address or a failed set, and callers cannot tell them apart.
            if (devAddr == 0)
            {
                return false;
            }

            bool result = await WifiCommunication.SetSDLogFlag(pnpDeviceId,
                                                        devAddr,
                                                        enabledState);

            return result;
        }

        /// <summary>
        /// Get logging flag for daughter.
        /// </summary>
        /// <param name="pnpDeviceId">USB device id</param>
        /// <param name="devAddr">Daughter address</param>
        /// <returns>Logging flag, -1 for address 0</returns>
        async Task<short> IClientSetup.GetSDLogFlagFromClient(string pnpDeviceId,
                                                   ushort devAddr)
        {
            // Address 0 short-circuits to -1 without touching the device; any other value comes
            // from the daughter, so callers should treat -1 as "no flag read" rather than as a
            // logging state.
            if (devAddr == 0)
            {
                return -1;
            }

            short result = await WifiCommunication.GetSDLogFlag(pnpDeviceId,
                                                         devAddr);

            return result;
        }
        #endregion
        #endregion
    }
}
