/*
 * Extends the device-level communication contract with operations for a wireless master: radio
 * channel, SSID and pairing timeout, pairing and unpairing of clients, session data and named
 * client-set configurations stored on the device. It also exposes the currently chosen USB device
 * with its set and blocked flags, the master's own property dictionary and a switch that pauses
 * handshake operations.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using VisuPress.CoreTypes;

namespace FtdiCommunication
{
    internal interface IWifiCommunicationBase : ICommunicationBase
    {
        ushort CurrentChannel { get; }

        string CurrentSSID { get; }

        FTDI_USBDeviceInfo CurrentUSBDevice { get; set; }

        bool IsCurrentUSBDeviceBlocked { get; }

        bool IsCurrentUSBDeviceSet { get; }

        Dictionary<ushort, byte[]> MasterPropertyDictionary { get; }

        bool RetryUsbDeviceVerification { get; }

        Task<bool> DeletePairing(string pnpDeviceId, ushort addr);

        Task<ushort> GetChannel(string pnpDeviceId);

        Task<ushort> GetPairingTimeout(string pnpDeviceId);

        Task<string> GetSSID(string pnpDeviceId);

        /// <summary>
        /// PairClient returns only success, while PairClientEx returns the client's hardware
        /// address as a PhysicalAddress.
        /// </summary>
        Task<bool> PairClient(int clientIdx, ushort clientAddr);
        Task<PhysicalAddress> PairClientEx(int clientIdx, ushort clientAddr);

        bool IsClientPairing(ushort clientAddr);

        Task<bool> HandleClientPairing(string displayElementName, bool isActive, bool isBlinking);

        /// <summary>
        /// Differs from the manager's HandleMasterHandshake: it takes an include filter string and
        /// an array of device ids to exclude, both defaulting to null.
        /// </summary>
        Task<int> HandleMasterHandshake(string strIncludeFilter = null, string[] arrExcludeDevIdsFilter = null);

        Task<bool> SetChannel(string pnpDeviceId, ushort channel);

        /// <summary>
        /// The timeout is a ushort in milliseconds, so it is capped at 65535 ms.
        /// </summary>
        Task<bool> SetPairingTimeout(string pnpDeviceId, ushort timeOutInMs);

        Task<bool> SetSSID(string pnpDeviceId, string newSSID);

        /// <summary>
        /// StartPairingEx returns a PhysicalAddress where StartPairing returns a bool.
        /// </summary>
        Task<bool> StartPairing(string pnpDeviceId, ushort addr);
        Task<PhysicalAddress> StartPairingEx(string pnpDeviceId, ushort addr);

        Task<bool> StopPairing(string pnpDeviceId, ushort addr);

        Task<SessionInfoCommunicationContainer> GetSession(string pnpDeviceId);

        Task<bool> SetSession(string pnpDeviceId, SessionInfoCommunicationContainer sessionInfoCommunicationContainer);

        Task<DeviceSetConfigCore> GetClientSetCfg(string pnpDeviceId, string deviceSetCfgId);

        Task<bool> SaveClientSetCfg(string pnpDeviceId, DeviceSetConfigCore devSetCfgToSave);

        Task<bool> ActivateClientSetCfg(string pnpDeviceId, string deviceSetCfgId);

        Task<List<string>> GetListOfClientSetCfgs(string pnpDeviceId);

        Task<bool> DeleteClientSetCfg(string pnpDeviceId, string deviceSetCfgId);

        /// <summary>
        /// Deletes several client-set configurations by id in one call.
        /// </summary>
        Task<bool> DeleteClientSetCfgs(string pnpDeviceId, List<string> lstDeviceSetCfgIds);

        Task<string> GetActiveClientSetCfg(string pnpDeviceId);

        /// <summary>
        /// The pause timeout defaults to 1000 ms.
        /// </summary>
        bool SetHandshakeOperationsPauseState(bool isBusy, int timeoutTimeForHandshakeOperationIsPausedInMs = 1000);

        /// <summary>
        /// externalSetStateOnly defaults to true.
        /// </summary>
        bool GetHandshakeOperationsPauseState(bool externalSetStateOnly = true);
    }
}
