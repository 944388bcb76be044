/*
 * Forwards handshake, pairing, property queries, event subscription and file operations to the
 * WifiCommunication object, sometimes adding the current USB master or a slot's USB device.
 * HandleHandshakeAllConnectedClients walks every connection slot in order. For each slot it calls
 * the index overload of TryConnectCompatibleClient, which turns the slot into a client address and
 * calls the address overload with the shared cancel token. The property, file and SD-log methods
 * return a neutral value (null, false, 0 or -1) when WifiCommunication is null. Most other members
 * use it directly. The explicit interface members route master, client and sensor calls to class
 * overloads of the same names.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx
        where TMatrixDeviceSetInfo : Pressure.MatrixDeviceSetInfo, new()
    {

        /// <summary>
        /// Connects one client by index and reports whether it answered and is compatible.
        /// </summary>
        private async Task<bool> TryConnectCompatibleClient(int clientIdx)
        {
            // An empty USB slot fails at once, before any address is worked out or a connect is
            // sent.
            if (GetUSBDevice(clientIdx) == null) return false;

            int result;
            // The slot index becomes the client's bus address, and the address overload does the
            // actual connect.
            ushort devAddr = ClientAddressFromIndex(clientIdx);

            // Cancelling the shared operation token cancels the pending connect.
            result = await TryConnectCompatibleClient(devAddr, WifiCommunication.CancelOperationTokenSource.Token) ? 1 : 0;

            // Zero means the address-level connect failed, so neither the pause nor the
            // compatibility read happens.
            if (result == 0) return false;
            // Fixed 100 ms pause after a successful reply, before the compatibility state is read.
            await Task.Delay(100);

            // The result comes from the compatibility state looked up by slot, not from the
            // connect call's bool. For example, a client that answers but is incompatible yields
            // false here.
            return IsCompatibleClientConnected(clientIdx);
        }


        /// <summary>
        /// Returns compatibility per slot. For example, with ConnectionCount 3 and only slot 1
        /// answering and compatible, the result is [false, true, false].
        /// </summary>
        private async Task<bool[]> HandleHandshakeAllConnectedClients()
        {
            // Always ConnectionCount entries, even when nothing could be checked, so callers can
            // index any slot; unused slots stay false.
            bool[] result = new bool[ConnectionCount];
            for (int i = 0; i < ConnectionCount; i++) result[i] = false;
            // With no communication instance the all-false array of full length is returned
            // without touching any device.
            if (WifiCommunication == null) return result;

            // Clients are handshaked in order, one awaited at a time.
            int len = (int)ConnectionCount;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    // Each awaited slot costs its connect time plus the 100 ms pause on success,
                    // so the total time grows with the number of answering clients.
                    result[i] = await TryConnectCompatibleClient(i);
                }
            }
            return result;
        }


        //------------------------------------------------------------------
        public async Task<byte[]> GetDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId)
        {
            if (WifiCommunication == null) return null;
            // A client address queries that client; GetMasterDeviceProperty makes the same call
            // with ADDR_MASTER.
            return await WifiCommunication.GetDeviceProperty(pnpDeviceId, devAddr, propId);
        }

        public virtual async Task<Dictionary<ushort, byte[]>> GetDeviceProperties(string pnpDeviceId, ushort devAddr)
        {
            if (WifiCommunication == null) return null;

            // The dictionary is returned as the communication layer gives it, with ushort keys and
            // raw byte values.
            Dictionary<ushort, byte[]> comProperties = await WifiCommunication.GetDeviceProperties(pnpDeviceId, devAddr);
            return comProperties;
        }

        public async Task<byte[]> GetSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId)
        {
            if (WifiCommunication == null) return null;
            return await WifiCommunication.GetSensorProperty(pnpDeviceId, devAddr, propId);
        }

        public async Task<Dictionary<ushort, byte[]>> GetSensorProperties(string pnpDeviceId, ushort devAddr, bool compatibleClientsOnly = true)
        {
            if (WifiCommunication == null) return null;

            // compatibleClientsOnly is passed through unchanged and defaults to true.
            Dictionary<ushort, byte[]> comProperties = await WifiCommunication.GetSensorProperties(pnpDeviceId, devAddr, compatibleClientsOnly);
            return comProperties;
        }

        //------------------------------------------------------------------
        public override Dictionary<ushort, byte[]>[] FoundClientPropertyDictionaries
        {
            // These found-dictionary getters read WifiCommunication with no null check, so it must
            // be set before they are used.
            get { return WifiCommunication.ClientPropertyDictionaries; }
        }

        public override Dictionary<ushort, byte[]>[] FoundSensorPropertyDictionaries
        {
            get { return WifiCommunication.SensorPropertyDictionaries; }
        }

        public override void InitConnectionProcessControl(ConnectionScreenCtrl connScreenCtrl)
        {
            WifiCommunication.InitConnectionProcessControl(connScreenCtrl);
        }

        public override void InitDeviceConnectionTopology(bool resetDescription = true)
        {
            // resetDescription defaults to true and is handed over as is.
            WifiCommunication.InitDeviceConnectionTopology(resetDescription);
        }

        public override bool ShowConnectionViewForRecordDownload
        {
            get { return WifiCommunication.ShowConnectionViewForRecordDownload; }
            // Both accessors pass straight through, so the flag's value lives in the communication
            // object.
            set { WifiCommunication.ShowConnectionViewForRecordDownload = value; }
        }

        public override async Task<int> HandleMasterHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackMasterHandshakeState = null)
        {
            // Calls the four-argument overload with null for its first two arguments, keeping the
            // token and callback.
            return await HandleMasterHandshake(null, null, cancellationToken, callbackMasterHandshakeState);
        }

        public override async Task<bool> HandleClientSensorHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackClientHandshakeState = null, NotifyNewHandshakeState callbackSensorHandshakeState = null)
        {
            // The result is whatever RunClientSensorHandshake returns, and either callback may be
            // null.
            return await RunClientSensorHandshake(cancellationToken, callbackClientHandshakeState, callbackSensorHandshakeState);
        }

        // *********************************************************
        // Special Matrix Client/DataModule commands communication
        // *********************************************************
        public async Task<bool> PairClient(int clientIdx, ushort clientAddr)
        {
            try
            {
                // An empty slot gives false without contacting any device; the slot device's PnP
                // id selects the USB link for pairing.
                var either = GetUSBDevice(clientIdx); if (either == null) return false;
                // Any exception, cancellation included, ends up as false.
                return await WifiCommunication.StartPairing(either.PnPDeviceId,
                    clientAddr) ? true : false;
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        public async Task<System.Net.NetworkInformation.PhysicalAddress> PairClientEx(int clientIdx, ushort clientAddr)
        {
            try
            {
                // Unlike PairClient, the communication call receives the slot index itself rather
                // than the device's PnP id.
                var either = GetUSBDevice(clientIdx);
                // Returns the paired client's physical address, or null when the slot is empty or
                // pairing fails.
                return either == null ? default(System.Net.NetworkInformation.PhysicalAddress) :
                    await WifiCommunication.PairClientEx(clientIdx, clientAddr);
            }
            catch (System.Exception)
            {
            }
            return default(System.Net.NetworkInformation.PhysicalAddress);
        }

        public bool IsClientPairing(ushort clientAddr)
        {
            // Pairing progress is looked up by client address only, with no device id.
            return WifiCommunication.IsClientPairing(clientAddr);
        }

        public async Task<bool> IsClientPairedAndPhysicalConnected(string pnpDeviceId, ushort clientAddr)
        {
            // Without a communication instance the client counts as not paired, and no device
            // query is made.
            if (WifiCommunication == null) return false;

            // Hands the same PnP id and address to IsClientConnected and returns its answer.
            return await IsClientConnected(
            pnpDeviceId, clientAddr);
        }

        public override CancellationTokenSource CancelAllOperationToken
        {
            // Reading or replacing this source changes the token that
            // TryConnectCompatibleClient(int) uses, because that method reads
            // WifiCommunication.CancelOperationTokenSource on every call.
            get { return WifiCommunication.CancelOperationTokenSource; }
            set { WifiCommunication.CancelOperationTokenSource = value; }
        }

        // ********************************************************************
        // SensorSetup/DeviceSetup//DeviceUpdate
        // ********************************************************************
        public override bool GetSensorIdentifiersFromSensorProperties(ref Dictionary<ushort, byte[]> sensorProperties, out ushort sensorTypeId, out ushort sensorSubTypeId, out ushort sensorVariantId, out ushort sensorCellCount, out string sensorHWdVersion)
        {
            // The ref dictionary and all five out values go straight through to the communication
            // layer, which fills the identifiers.
            return WifiCommunication.GetSensorIdentifiersFromSensorProperties(ref sensorProperties, out sensorTypeId, out sensorSubTypeId, out sensorVariantId, out sensorCellCount, out sensorHWdVersion);
        }

        // ********************************************************************
        // Device Update Process
        // ********************************************************************
        public bool SetHandshakeOperationsPauseState(bool isBusy, int timeoutTimeForHandshakeOperationIsPausedInMs = 1000)
        {
            // isBusy sets or clears the pause, and the 1000 ms default timeout is passed along
            // unchanged.
            return WifiCommunication.SetHandshakeOperationsPauseState(isBusy,
                timeoutTimeForHandshakeOperationIsPausedInMs);
        }

        public bool GetHandshakeOperationsPauseState(bool externalSetStateOnly = true)
        {
            // externalSetStateOnly defaults to true and is forwarded without change.
            return WifiCommunication.GetHandshakeOperationsPauseState(externalSetStateOnly);
        }

        // ------------------------------------------------------------------------
        public bool AreHandshakeEventsSubscribed(ushort devAddr)
        {
            return WifiCommunication.AreHandshakeEventsSubscribed(devAddr);
        }

        // Subscribe client/sensor events on master
        // -------------------------------------------------------------------
        async Task<ushort[]> IMasterConnection.SubscribeEvents(ushort[] arrEventsToSubscribe)
        {
            // Master-level event calls take no device address; the client versions below add
            // devAddr to target one client.
            return await SubscribeEvents(arrEventsToSubscribe);
        }

        async Task<ushort[]> IMasterConnection.UnubscribeEvents(ushort[] arrEventsToUnsubscribe)
        {
            // The interface member UnubscribeEvents maps onto the class's UnsubscribeEvents.
            return await UnsubscribeEvents(arrEventsToUnsubscribe);
        }

        async Task<ushort[]> IMasterConnection.GetEvents(EGetEventsFilter requestedEvents)
        {
            return await GetEvents(requestedEvents);
        }

        // ------------------------------------------------------------------
        async Task<ushort[]> IClientConnection.SubscribeEvents(ushort devAddr, ushort[] arrEventsToSubscribe)
        {
            return await SubscribeEvents(devAddr, arrEventsToSubscribe);
        }

        async Task<ushort[]> IClientConnection.UnubscribeEvents(ushort devAddr, ushort[] arrEventsToUnsubscribe)
        {
            return await UnsubscribeEvents(devAddr, arrEventsToUnsubscribe);
        }

        async Task<ushort[]> IClientConnection.GetEvents(ushort devAddr, EGetEventsFilter requestedEvents)
        {
            return await GetEvents(devAddr, requestedEvents);
        }

        // Try connect to clients, respectively sensors
        // ------------------------------------------------------------------
        async Task<bool> IClientConnection.TryConnectCompatibleClient(ushort clientAdress, CancellationToken cancelToken)
        {
            // Forwards to the same address overload that the index-based
            // TryConnectCompatibleClient uses.
            return await TryConnectCompatibleClient(clientAdress, cancelToken);
        }

        async Task<bool> ISensorConnection.TryConnectCompatibleSensor(ushort clientAdress, CancellationToken cancelToken)
        {
            // The is-var pattern always matches, so the code below always runs.
            if (await TryConnectCompatibleSensor(clientAdress, cancelToken) is var res)
            {
                // A cancel after the query counts as failure even if a compatible sensor was
                // found.
                if (cancelToken.IsCancellationRequested) return false;
                // Without a cancel, the sensor query's own result is returned unchanged.
                return res;
            }

            return false;
        }

        // FILE HANDLING
        //--------------
        public override async Task<byte[]> DownloadFile(ushort devAddr, string filePath, NotifyProgressFileTransferData progressEventHandler = null)
        {
            if (WifiCommunication == null) return null;
            // The transfer goes through DoFileTransferClientToMaster, with progress reported only
            // when a handler is given.
            return await DoFileTransferClientToMaster(devAddr, filePath, progressEventHandler);
        }

        public override async Task<bool> DeleteFile(ushort devAddr, string filePath)
        {
            if (WifiCommunication == null) return false;
            // File operations reach the device at devAddr through the current USB master's PnP id,
            // so CurrentUSBMasterInfo must be set.
            return await WifiCommunication.DeleteFile(CurrentUSBMasterInfo.PnPDeviceId, devAddr, filePath);
        }

        public override async Task<int> GetNumberOfFiles(ushort devAddr, string path)
        {
            if (WifiCommunication == null) return 0;
            // Returns 0 when there is no instance, so a loop over file indices up to this count
            // does nothing.
            return await WifiCommunication.GetNumberOfFiles(CurrentUSBMasterInfo.PnPDeviceId, devAddr, path);
        }

        public override async Task<string> GetFilenameByIndex(ushort devAddr, string path, int fileIndex)
        {
            if (WifiCommunication == null) return null;
            return await WifiCommunication.GetFilenameByIndex(CurrentUSBMasterInfo.PnPDeviceId, devAddr, path, fileIndex);
        }

        public override async Task<int> GetNumberOfDirectories(ushort devAddr, string path)
        {
            if (WifiCommunication == null) return 0;
            // Returns 0 when there is no instance, mirroring GetNumberOfFiles for directories.
            return await WifiCommunication.GetNumberOfDirectories(CurrentUSBMasterInfo.PnPDeviceId, devAddr, path);
        }

        public override async Task<string> GetDirectoryNameByIndex(ushort devAddr, string path, int dirIndex)
        {
            if (WifiCommunication == null) return null;
            // Resolves a directory name by index within path through the current master.
            return await WifiCommunication.GetDirectoryNameByIndex(CurrentUSBMasterInfo.PnPDeviceId, devAddr, path, dirIndex);
        }

        //------------------------------------------------------------------
        public async Task<byte[]> GetMasterDeviceProperty(string pnpDeviceId, ushort propId)
        {
            if (WifiCommunication == null) return null;
            // The fixed ADDR_MASTER address makes this the master form of GetDeviceProperty.
            return await WifiCommunication.GetDeviceProperty(pnpDeviceId, WifiCommunicationBase.ADDR_MASTER, propId);
        }

        public virtual async Task<Dictionary<ushort, byte[]>> GetMasterDeviceProperties(string pnpDeviceId)
        {
            if (WifiCommunication == null) return null;

            Dictionary<ushort, byte[]> comProperties = await WifiCommunication.GetDeviceProperties(pnpDeviceId, WifiCommunicationBase.ADDR_MASTER);
            return comProperties;
        }

        public async Task<byte[]> GetClientDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId)
        {
            if (WifiCommunication == null) return null;
            // Makes the same call as GetDeviceProperty; only the method name differs.
            return await WifiCommunication.GetDeviceProperty(pnpDeviceId, devAddr, propId);
        }

        public virtual async Task<Dictionary<ushort, byte[]>> GetClientDeviceProperties(string pnpDeviceId, ushort devAddr)
        {
            if (WifiCommunication == null) return null;

            Dictionary<ushort, byte[]> comProperties = await WifiCommunication.GetDeviceProperties(pnpDeviceId, devAddr);
            return comProperties;
        }

        //------------------------
        public virtual async Task<bool> SetSDLogFlagOnClient(string pnpDeviceId, ushort devAddr, bool enabledState)
        {
            if (WifiCommunication == null) return false;
            // False means either that no instance exists or that the communication layer reported
            // failure.
            return await WifiCommunication.SetSDLogFlag(pnpDeviceId, devAddr, enabledState);
        }

        public virtual async Task<short> GetSDLogFlagFromClient(string pnpDeviceId, ushort devAddr)
        {
            // -1 signals that no instance exists; any other value comes from the device query.
            if (WifiCommunication == null) return -1;
            return await WifiCommunication.GetSDLogFlag(pnpDeviceId, devAddr);
        }
    }
}
