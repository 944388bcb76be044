using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;
using VisuPress.Logging;

using FtdiCommunication.MatrixSensor.Pressure;
using VisuPress.CoreTypes;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx, IConnectionManagerFtdiBase, IMatrixConnectionManager, IConnectionSession<TMatrixDeviceSetInfo>, IConnectionHandling, IConnectionControl, IMasterConnection, IClientConnection, ISensorConnection, IClientSetConfigurations, IMeasuring, IRecording, IFileHandling, IDeviceSetup, IDeviceUpdate, IMasterSetup, IClientSetup, ISensorSetup, IDisposable
        where TMatrixDeviceSetInfo : MatrixDeviceSetInfo,new() 
    {

        #region ####################### Variables ##########################

        #endregion ################# Variables ##########################

        #region ####################### public functions ##########################

        #endregion ################# public functions ##########################

        #region ####################### support of dynamic request of type 'Static Client Device Configuration' ##########################
        /// <summary>
        /// Returns an empty array, never null, when the query fails, so
        /// callers can test Length without a null check. It throws only when no
        /// communication is set.
        /// </summary>
        public async Task<byte[]> GetSensorDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId)
        {
            byte[] ret = new byte[0];

            if( WifiCommunication == null )
            {
                throw new Exception(string.Format("GetSensorDeviceProperty(pnpDeviceId={0}, devAddr={1}, propId={2}): no communication defined!", pnpDeviceId, devAddr, propId));
            }

            // A failed query (null) is logged as a warning and the empty result is returned
            // without throwing.
            byte[] binProperty = await WifiCommunication.GetSensorProperty(pnpDeviceId, devAddr, propId);
            if( binProperty != null )
            {
                ret = binProperty;
            }
            else
            {
                string sError = string.Format("GetSensorDeviceProperty(pnpDeviceId={0}, devAddr={1}, propId={2}): sensor property query failed!", pnpDeviceId, devAddr, propId);
                Console.WriteLine(sError);
                Logger.LogWarning(sError);
            }
            return ret;
        }
        /// <summary>
        /// Returns the properties that could be read. An empty dictionary means
        /// no property could be read, not that the device has none.
        /// </summary>
        public async Task<Dictionary<ushort, byte[]>> GetSensorDeviceProperties(string pnpDeviceId, ushort devAddr)
        {
            return await WifiCommunication.GetSensorProperties(pnpDeviceId, devAddr, false);
        }
        #endregion ################# support of dynamic request of type 'Static Client Device Configuration' ##########################


        #region ############### support of IMU support #################
        /// <summary>
        /// Passes straight through to the request that streaming and recording use
        /// (WifiCommunication), so it must not be used while that is null.
        /// </summary>
        public IMU.IMUDataRequest IMUDataRequestForStreaming
        {
            get
            {
                return WifiCommunication.IMUDataRequestForStreaming;
            }
            protected set
            {
                WifiCommunication.IMUDataRequestForStreaming = value;
            }
        }
        #endregion  ############### support of IMU support #################

        #region #################### support of ClientSetConfig #########################
        /// <summary>
        /// Returns the device set config for specified client (decoding no need in client, but read by client itself)
        /// </summary>
        /// <param name="pnpDeviceId">pnp device id of client with specified device set config to read</param>
        /// <param name="deviceSetCfgId">identifier of wanted device set config. If not specified read the used device set config</param>
        /// <returns>Device set as DeviceSetConfigCore</returns>
        public async Task<DeviceSetConfigCore> GetClientSetCfg(string pnpDeviceId, string deviceSetCfgId)
        {
            // Stays null when the command fails, or the returned id does
            // not match. Callers must treat null as "not read".
            DeviceSetConfigCore ret = null;
            // return if no communication is set
            if (WifiCommunication == null)
            {
                throw new Exception(string.Format("GetClientSetCfg(pnpDeviceId={0}, deviceSetCfgId={1}): no communication defined!", pnpDeviceId, deviceSetCfgId));
            }

            // Without an id the active (used) config is read. With a given id the reply is
            // checked against the requested id below, because the client may answer with a
            // different set.
            string deviceSetCfgIdToRead = string.IsNullOrEmpty(deviceSetCfgId) ? await WifiCommunication.GetActiveClientSetCfg(pnpDeviceId) : deviceSetCfgId;

            DeviceSetConfigCore deviceSetCfg = await WifiCommunication.GetClientSetCfg(pnpDeviceId, deviceSetCfgIdToRead);
            if (deviceSetCfg != null)
            {
                // allocate target device set
                TMatrixDeviceSetInfo deviceSet = new TMatrixDeviceSetInfo();
                // The config read is taken over into TMatrixDeviceSetInfo, which is why the type
                // needs new(). A parse failure is not caught here and reaches the caller.
                deviceSet.SetDeviceSetFromJson(deviceSetCfg.GetDeviceSetAsJson());
                if (string.IsNullOrEmpty(deviceSetCfgId))
                {
                    ret = deviceSet;
                }
                else if (deviceSet.DeviceSetCfgId.ToLowerInvariant() == deviceSetCfgId.ToLowerInvariant())
                {   // hit and transfer to return value
                    ret = deviceSet;
                }
                else
                {   // no hit 
                    Logger.LogError(string.Format("GetClientSetCfg(pnpDeviceId={0}, deviceSetCfgId={1}): returned deviceSetCfgId '{2}' not matched with request", pnpDeviceId, deviceSetCfgId, deviceSet.DeviceSetCfgId));
                    return null;
                }
            }
            else
            {
                string sError = string.Format("GetClientSetCfg(pnpDeviceId={0}, deviceSetCfgId={1}): reading client set config '{2}' failed!", pnpDeviceId, deviceSetCfgId, deviceSetCfgIdToRead);
                Console.WriteLine(sError);
                Logger.LogWarning(sError);
            }
            return ret;
        }

        /// <summary>
        /// Saves a client set config (decodes device and stores in client)
        /// </summary>
        /// <param name="pnpDeviceId">pnp device id of client with specified device set config to read</param>
        /// <param name="devSetCfgToSave">device set config to store in client</param>
        /// <returns></returns>
        public async Task<bool> SaveClientSetCfg(string pnpDeviceId, DeviceSetConfigCore devSetCfgToSave)
        {
            // Returns false both when the client is not reached and when the client rejects the
            // save. The two cases can only be told apart from the log.
            var ret = false;
            // return if no communication is set
            if (WifiCommunication == null)
            {
                throw new Exception(string.Format("SaveClientSetCfg(pnpDeviceId={0}, ...): no communication defined!", pnpDeviceId));
            }

            if (await WifiCommunication.SaveClientSetCfg(pnpDeviceId, devSetCfgToSave))
            {
                ret = true;
            }
            else
            {
                string sError = string.Format("SaveClientSetCfg(pnpDeviceId={0}, ...): saving client set config failed!", pnpDeviceId);
                Console.WriteLine(sError);
                Logger.LogWarning(sError);
            }
            return ret;
        }
        
        /// <summary>
        /// Activates the desired device set config in client
        /// </summary>
        /// <param name="pnpDeviceId">pnp device id of client to activate specified device set config</param>
        /// <param name="deviceSetCfgId">device set config id to activate</param>
        public async Task<bool> ActivateClientSetCfg(string pnpDeviceId, string deviceSetCfgId)
        {
            // Returns false both when the client is not reached and when the client rejects the
            // activation.
            var ret = false;
            // return if no communication is set
            if (WifiCommunication == null)
            {
                throw new Exception(string.Format("ActivateClientSetCfg(pnpDeviceId={0}, deviceSetCfgId={1}): no communication defined!", pnpDeviceId, deviceSetCfgId));
            }

            if (await WifiCommunication.ActivateClientSetCfg(pnpDeviceId, deviceSetCfgId))
            {
                ret = true;
            }
            else
            {
                string sError = string.Format("ActivateClientSetCfg(pnpDeviceId={0}, deviceSetCfgId={1}): activating client set config failed!", pnpDeviceId, deviceSetCfgId);
                Console.WriteLine(sError);
                Logger.LogWarning(sError);
            }
            return ret;
        }

        /// <summary>
        /// Read all device set cfgs available in client
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <returns></returns>
        public async Task<List<string>> GetListOfClientSetCfgs(string pnpDeviceId)
        {
            // Returns null, not an empty list, when the client is not reached or the command fails.
            // An empty list means the client reported no configs.
            List<string> lstDevSetCfgIds = null;

            // return if no communication is set
            if (WifiCommunication == null)
            {
                throw new Exception(string.Format("GetListOfClientSetCfgs(pnpDeviceId={0}): no communication defined!", pnpDeviceId));
            }

            lstDevSetCfgIds = await WifiCommunication.GetListOfClientSetCfgs(pnpDeviceId);
            if (lstDevSetCfgIds == null)
            {
                string sError = string.Format("GetListOfClientSetCfgs(pnpDeviceId={0}): reading the list of client set configs failed!", pnpDeviceId);
                Console.WriteLine(sError);
                Logger.LogWarning(sError);
            }
            return lstDevSetCfgIds;
        }

        /// <summary>
        /// Delete a device set cfg in client
        /// </summary>
        /// <param name="pnpDeviceId">pnp device id of client with specified device set config to read</param>
        /// <param name="deviceSetCfgId">device set config id to delete in client</param>
        /// <returns></returns>
        public async Task<bool> DeleteClientSetCfg(string pnpDeviceId, string deviceSetCfgId)
        {
            bool ret = false;

            // return if no communication is set
            if (WifiCommunication == null)
            {
                throw new Exception(string.Format("DeleteClientSetCfg(pnpDeviceId={0}, deviceSetCfgId={1}): no communication defined!", pnpDeviceId, deviceSetCfgId));
            }

            if (await WifiCommunication.DeleteClientSetCfg(pnpDeviceId, deviceSetCfgId))
            {
                ret = true;
            }
            else
            {
                string sError = string.Format("DeleteClientSetCfg(pnpDeviceId={0}, deviceSetCfgId={1}): deleting client set config failed!", pnpDeviceId, deviceSetCfgId);
                Console.WriteLine(sError);
                Logger.LogWarning(sError);
            }
            return ret;
        }

        /// <summary>
        /// Delete a list of device set cfgs in client
        /// </summary>
        /// <param name="pnpDeviceId"></param>
        /// <param name="lstDeviceSetCfgIds"></param>
        /// <returns></returns>
        public async Task<bool> DeleteClientSetCfgs(string pnpDeviceId, List<string> lstDeviceSetCfgIds)
        {
            // The whole list goes in one request, so the result is all-or-nothing from
            // this side. There is no per-id success report.
            bool ret = false;

            // return if no communication is set
            if (WifiCommunication == null)
            {
                throw new Exception(string.Format("DeleteClientSetCfgs(pnpDeviceId={0}, ...): no communication defined!", pnpDeviceId));
            }

            if (await WifiCommunication.DeleteClientSetCfgs(pnpDeviceId, lstDeviceSetCfgIds))
            {
                ret = true;
            }
            else
            {
                string sError = string.Format("DeleteClientSetCfgs(pnpDeviceId={0}, ...): deleting client set configs failed!", pnpDeviceId);
                Console.WriteLine(sError);
                Logger.LogWarning(sError);
            }
            return ret;
        }

        /// <summary>
        /// returns the active device set config id of client
        /// </summary>
        /// <param name="pnpDeviceId">pnp device id of client with specified device set config to read</param>
        /// <returns>The active client set config id</returns>
        public async Task<string> GetActiveClientSetCfg(string pnpDeviceId)
        {
            // Returns null when the client is not reached or the command fails, "" when no
            // config is active.
            string ret = null;

            // return if no communication is set
            if (WifiCommunication == null)
            {
                throw new Exception(string.Format("GetActiveClientSetCfg(pnpDeviceId={0}): no communication defined!", pnpDeviceId));
            }

            ret = await WifiCommunication.GetActiveClientSetCfg(pnpDeviceId);
            if (ret == null)
            {
                string sError = string.Format("GetActiveClientSetCfg(pnpDeviceId={0}): reading the active client set config failed!", pnpDeviceId);
                Console.WriteLine(sError);
                Logger.LogWarning(sError);
            }
            return ret;
        }
        #endregion #################### support of ClientSetConfig #########################

        #region ######################## interface IMatrixConnectionManager #########################

        #region ####### interface connectoin control ######
        public IConnectionHandling Connection { get { return this; } }

        public IConnectionControl ConnectionControl { get { return this; } }
        #endregion ####### interface connectoin control ######


        #region ###### connection handling ######
        IMasterConnection IConnectionHandling.Master { get { return this; } }

        IClientSetConfigurations IConnectionHandling.ClientSets { get { return this; } }

        IClientConnection IConnectionHandling.Clients { get { return this; } }

        ISensorConnection IConnectionHandling.Sensors { get { return this; } }
        #endregion ###### connection handling ######


        #region ###### support of measurment ##############
        public IMeasuring Measure { get { return this; } }

        public IRecording Record { get { return this; } }

        public IFileHandling Files { get { return this; } }
        #endregion ###### support of measurment ##############


        #region ###### support of device setup ######
        public IDeviceSetup DeviceSetup
        {
            get { return this; }
        }

        IMasterSetup IDeviceSetup.Master
        {
            get { return this; }
        }

        IClientSetup IDeviceSetup.Clients
        {
            get { return this; }
        }

        ISensorSetup IDeviceSetup.Sensors
        {
            get { return this; }
        }

        IDeviceUpdate IDeviceSetup.Update
        {
            get { return this; }
        }
        #endregion ###### support of device setup ######

        /// <summary>
        /// Both interfaces report the same API version. Keep them in step when either one changes.
        /// </summary>
        Version IMatrixConnectionManager.APIVersion { get { return new Version("1.0"); } }
        Version IMatrixConnectionManagerEx.APIVersion { get { return new Version("1.0"); } }

        #endregion ######################## interface IMatrixConnectionManager #########################


        #region ####################### Session handling support ##########################

        /// <summary>
        /// -1 or any index outside SessionContainer means there is no active session. All the
        /// CurrentActiveSession* getters below check this range and fall back to null or
        /// Transparent.
        /// </summary>
        private int _currentActiveSessionIndex = -1;

        public int CurrentActiveSessionIndex { get { return _currentActiveSessionIndex; } private set { _currentActiveSessionIndex = value; NotifyPropertyChanged("CurrentActiveSessionIndex"); } }

        public string CurrentActiveSessionId { get { return (CurrentActiveSessionIndex >= 0 && CurrentActiveSessionIndex < SessionContainer.Count) ? SessionContainer[CurrentActiveSessionIndex].SessionId : null; } }

        public string CurrentActiveSessionLabel { get { return (CurrentActiveSessionIndex >= 0 && CurrentActiveSessionIndex < SessionContainer.Count) ? SessionContainer[CurrentActiveSessionIndex].SessionLabel : null; } }

        public Color CurrentActiveSessionColor { get { return (CurrentActiveSessionIndex >= 0 && CurrentActiveSessionIndex < SessionContainer.Count) ? SessionContainer[CurrentActiveSessionIndex].SessionColor : Colors.Transparent; } }

        /// <summary>
        /// When there is no active session, a new transparent brush is created on every call. Do
        /// not compare brushes by reference.
        /// </summary>
        public SolidColorBrush CurrentActiveSessionColorBrush { get { return (CurrentActiveSessionIndex >= 0 && CurrentActiveSessionIndex < SessionContainer.Count) ? SessionContainer[CurrentActiveSessionIndex].SessionColorBrush : new SolidColorBrush(Colors.Transparent); } }


        /// <summary>
        /// allows access to active session
        /// </summary>
        /// <returns>Active session or null</returns>
        public async Task<SessionInfoCommunicationContainer> GetActiveSession()
        {
            // Returns a communication view (id, label, colour) of the session rather than the
            // SessionInfo itself.
            if (CurrentActiveSessionIndex >= 0 && CurrentActiveSessionIndex < SessionContainer.Count)
            {   // returns holding the COM LANs
                return new SessionInfoCommunicationContainer(SessionContainer[CurrentActiveSessionIndex].SessionId, SessionContainer[CurrentActiveSessionIndex].SessionLabel, SessionContainer[CurrentActiveSessionIndex].SessionColor);
            }
            return null;
        }


        /// <summary>
        /// returns a session in thread safe mode or null
        /// </summary>
        /// <param name="sessionId">session id to search</param>
        /// <returns></returns>
        public SessionInfo<TMatrixDeviceSetInfo> GetSession(string sessionId)
        {
            if (sessionId == null || sessionId == "")
                return null;

            try
            {
                // Ids are matched exactly and case-sensitively, unlike the device set config ids.
                // The first match wins if ids are duplicated.
                SessionInfo<TMatrixDeviceSetInfo> session = SessionContainer.Find(session1 => session1.SessionId == sessionId);
                if (session != null)
                {
                    return session;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(string.Format("RemoveSession({0}): failed unexpected!", sessionId), e);
            }
            return null;
        }


        /// <summary>
        /// privides true if the desired session exists
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public bool ExistSession(string sessionId)
        {
            if (sessionId == null || sessionId == "") return false;
            try
            {
                // Exceptions are logged and reported as false, so false can also mean the lookup
                // failed.
                return SessionContainer.Exists(session => session.SessionId == sessionId);
            }
            catch (Exception e)
            {
                Logger.LogException(string.Format("ExistSession({0}): failed unexpected!", sessionId), e);
            }
            return false;
        }

        #endregion ####################### Session handling support ##########################
    }
}
