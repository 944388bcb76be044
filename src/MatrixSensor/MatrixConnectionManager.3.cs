using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FtdiCommunication.MatrixSensor
{
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : ConnectionManagerFtdiBase, IMatrixConnectionManagerEx
        where TMatrixDeviceSetInfo : Pressure.MatrixDeviceSetInfo, new()
    {

        /// <summary>
        /// Wakes one connected client by index and reports whether it answered the awake probe
        /// within 1500 ms and has a valid identity.
        /// </summary>
        private async Task<bool> TryConnectCompatibleClient(int clientIdx)
        {
            // A slot with no connected device counts as not connected; no command is sent for it.
            if (GetConnectedDevice(clientIdx) == null) return false;

            int result;
            uint deviceIndex = (uint)clientIdx;
            // deviceIndex is passed by ref and may be rewritten by the address lookup; the
            // adjusted value, not clientIdx, is what the awake command is sent to.
            ushort devAddr = CheckClientAddressByPhysicalAddress(ref deviceIndex);

            // While the awake command is pending, cancelling the shared operation token pushes an
            // OperationCanceledException through SetException. Disposing the registration right
            // after the await stops a later cancel from raising it against a finished call.
            using (var registration = CancelOperationTokenSource.Token.Register(() =>
                    SetException(new System.OperationCanceledException("CancelOperationTokenSource canceled ...", CancelOperationTokenSource.Token))))
                result = await CommunicationInstanceMasterToClientData.SendCommandIsAwake(deviceIndex: deviceIndex, devAddr: devAddr, timeOutTimeInMs: 1500) ? 1 : 0;

            if (result == 0) return false;
            // Fixed 100 ms pause after a successful wake reply, before the identity flag is read;
            // removing it changes when IsIdentValid is sampled relative to the awake response.
            await Task.Delay(100);

            // result is only 1 here, so this always checks the first proxy entry, whatever
            // clientIdx was. A null proxy array or entry yields false instead of throwing.
            return DeviceProxyExInstances?[result - 1]?.IsIdentValid == true;
        }


        private async Task<bool[]> HandleHandshakeAllConnectedClients()
        {
            // Always CLIENT_SET_LENGTH entries, even when nothing could be checked, so callers can
            // index any slot; unused slots stay false.
            bool[] result = new bool[CLIENT_SET_LENGTH];
            for (int i = 0; i < CLIENT_SET_LENGTH; i++) result[i] = false;
            if (CommunicationInstanceMasterToClientData == null) return result;

            // Clients are handshaked in order, one awaited at a time. This assumes
            // ConnectedDeviceCount never exceeds CLIENT_SET_LENGTH, or the result array index
            // overflows.
            int len = ConnectedDeviceCount;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    result[i] = await TryConnectCompatibleClient(i);
                }
            }
            return result;
        }


        //------------------------------------------------------------------
        public async Task<byte[]> GetDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId)
        {
            // Every property and file accessor below returns its neutral value (null, false, 0 or
            // -1) when there is no communication instance, instead of throwing.
            if (CommunicationInstanceMasterToClientData == null) return null;
            return await CommunicationInstanceMasterToClientData.GetDeviceProperty(pnpDeviceId, devAddr, propId);
        }

        public virtual async Task<Dictionary<ushort, byte[]>> GetDeviceProperties(string pnpDeviceId, ushort devAddr)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;

            Dictionary<ushort, byte[]> comProperties = await CommunicationInstanceMasterToClientData.GetDeviceProperties(pnpDeviceId, devAddr);
            return comProperties;
        }

        public async Task<byte[]> GetSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;
            return await CommunicationInstanceMasterToClientData.GetSensorProperty(pnpDeviceId, devAddr, propId);
        }

        public async Task<Dictionary<ushort, byte[]>> GetSensorProperties(string pnpDeviceId, ushort devAddr, bool compatibleClientsOnly = true)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;

            Dictionary<ushort, byte[]> comProperties = await CommunicationInstanceMasterToClientData.GetSensorProperties(pnpDeviceId, devAddr, compatibleClientsOnly);
            return comProperties;
        }

        //------------------------------------------------------------------
        public override Dictionary<ushort, byte[]>[] FoundClientPropertyDictionaries
        {
            // Unlike the guarded methods, these pass-through members assume the communication
            // instance exists and throw if it is null.
            get { return CommunicationInstanceMasterToClientData.ClientPropertyDictionaries; }
        }

        public override Dictionary<ushort, byte[]>[] FoundSensorPropertyDictionaries
        {
            get { return CommunicationInstanceMasterToClientData.SensorPropertyDictionaries; }
        }

        public override void InitConnectionProcessControl(ConnectionScreenCtrl connScreenCtrl)
        {
            CommunicationInstanceMasterToClientData.InitConnectionProcessControl(connScreenCtrl);
        }

        public override void InitDeviceConnectionTopology(bool resetDescription = true)
        {
            ((ICommunicationBase)CommunicationInstanceMasterToClientData).InitDeviceConnectionTopology(resetDescription);
        }

        public override bool ShowConnectionViewForRecordDownload
        {
            get { return CommunicationInstanceMasterToClientData.ShowConnectionViewForRecordDownload; }
            set { CommunicationInstanceMasterToClientData.ShowConnectionViewForRecordDownload = value; }
        }

        public override async Task<int> HandleMasterHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackMasterHandshakeState = null)
        {
            return await CommunicationInstanceMasterToClientData.HandleMasterHandshake(cancellationToken, callbackMasterHandshakeState);
        }

        public override async Task<bool> HandleClientSensorHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState callbackClientHandshakeState = null, NotifyNewHandshakeState callbackSensorHandshakeState = null)
        {
            return await CommunicationInstanceMasterToClientData.HandleClientSensorHandshake(cancellationToken, callbackClientHandshakeState, callbackSensorHandshakeState);
        }

        // *********************************************************
        // Special Matrix Client/DataModule commands communication
        // *********************************************************
        public async Task<bool> PairClient(int clientIdx, ushort clientAddr)
        {
            try
            {
                var either = GetConnectedDevice(clientIdx); if (either == null) return false;
                // Pairing gets 4000 ms and the shared cancel token. Any exception, cancellation
                // included, ends up as false.
                return await CommunicationInstanceMasterToClientData.TryPairClientWithMaster(either.UniqueID,
                    clientAddr, CancelOperationTokenSource.Token, timeOutTimeInMs: 4000) ? true : false;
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
                var either = GetConnectedDevice(clientIdx);
                // Returns the paired client's physical address, or null when the slot is empty or
                // pairing throws.
                return either == null ? default(System.Net.NetworkInformation.PhysicalAddress) :
                    await CommunicationInstanceMasterToClientData.TryPairClientExWithMaster(either.UniqueID,
                        clientAddr, CancelOperationTokenSource.Token);
            }
            catch (System.Exception)
            {
            }
            return default(System.Net.NetworkInformation.PhysicalAddress);
        }

        public bool IsClientPairing(ushort clientAddr)
        {
            return CommunicationInstanceMasterToClientData.IsClientPairing(clientAddr);
        }

        public async Task<bool> IsClientPairedAndPhysicalConnected(string pnpDeviceId, ushort clientAddr)
        {
            // With no physically connected client addresses known, the client counts as not
            // paired, and no device query is made.
            if (CommunicationInstanceMasterToClientData == null || CommunicationInstanceMasterToClientData?.ConnectedClientPhysicalAddresses?.Count == 0) return false;

            return await CommunicationInstanceMasterToClientData.IsClientPairedWithMasterAndIsPhysicallyConnected(
            pnpDeviceId, clientAddr);
        }

        /// <summary>
        /// Reads and replaces the token source held by the communication instance, so a new source
        /// applies to all later operations there.
        /// </summary>
        public override CancellationTokenSource CancelAllOperationToken
        {
            get { return CommunicationInstanceMasterToClientData.CancelOperationTokenSource; }
            set { CommunicationInstanceMasterToClientData.CancelOperationTokenSource = value; }
        }

        // ********************************************************************
        // SensorSetup/DeviceSetup//DeviceUpdate
        // ********************************************************************
        public override bool GetSensorIdentifiersFromSensorProperties(ref Dictionary<ushort, byte[]> sensorProperties, out ushort sensorTypeId, out ushort sensorSubTypeId, out ushort sensorVariantId, out ushort sensorCellCount, out string sensorHWdVersion)
        {
            return ((ICommunicationBase)CommunicationInstanceMasterToClientData).GetSensorIdentifiersFromSensorProperties(ref sensorProperties, out sensorTypeId, out sensorSubTypeId, out sensorVariantId, out sensorCellCount, out sensorHWdVersion);
        }

        // ********************************************************************
        // Device Update Process
        // ********************************************************************
        public bool SetHandshakeOperationsPauseState(bool isBusy, int timeoutTimeForHandshakeOperationIsPausedInMs = 1000)
        {
            // Pauses or resumes background handshake operations, for example during a device
            // update. The timeout bounds the wait for the pause to take effect.
            return ((IWifiCommunicationBase)CommunicationInstanceMasterToClientData).SetHandshakeOperationsPauseState(isBusy,
                timeoutTimeForHandshakeOperationIsPausedInMs);
        }

        public bool GetHandshakeOperationsPauseState(bool externalSetStateOnly = true)
        {
            return ((IWifiCommunicationBase)CommunicationInstanceMasterToClientData).GetHandshakeOperationsPauseState(externalSetStateOnly);
        }

        // ------------------------------------------------------------------------
        public bool AreHandshakeEventsSubscribed(ushort devAddr)
        {
            return CommunicationInstanceMasterToClientData.AreHandshakeEventsSubscribed(devAddr);
        }

        // Subscribe client/sensor events on master
        // -------------------------------------------------------------------
        async Task<ushort[]> IMasterConnection.SubscribeEvents(ushort[] arrEventsToSubscribe)
        {
            return await CommunicationInstanceMasterToClientData.SubscribeEvents(arrEventsToSubscribe);
        }

        async Task<ushort[]> IMasterConnection.UnubscribeEvents(ushort[] arrEventsToUnsubscribe)
        {
            return await CommunicationInstanceMasterToClientData.UnsubscribeEvents(arrEventsToUnsubscribe);
        }

        async Task<ushort[]> IMasterConnection.GetEvents(Pressure.EGetEventsFilter requestedEvents)
        {
            return await CommunicationInstanceMasterToClientData.GetEvents((int)requestedEvents);
        }

        // ------------------------------------------------------------------
        async Task<ushort[]> IClientConnection.SubscribeEvents(ushort devAddr, ushort[] arrEventsToSubscribe)
        {
            return await CommunicationInstanceMasterToClientData.SubscribeEvents(devAddr, arrEventsToSubscribe);
        }

        async Task<ushort[]> IClientConnection.UnubscribeEvents(ushort devAddr, ushort[] arrEventsToUnsubscribe)
        {
            return await CommunicationInstanceMasterToClientData.UnsubscribeEvents(devAddr, arrEventsToUnsubscribe);
        }

        async Task<ushort[]> IClientConnection.GetEvents(ushort devAddr, Pressure.EGetEventsFilter requestedEvents)
        {
            return await CommunicationInstanceMasterToClientData.GetEvents(devAddr, (int)requestedEvents);
        }

        // Try connect to clients, respectively sensors
        // ------------------------------------------------------------------
        async Task<bool> IClientConnection.TryConnectCompatibleClient(ushort clientAdress, CancellationToken cancelToken)
        {
            // Passes the address and token to an overload not shown here, not to the index-based
            // private method above.
            return await TryConnectCompatibleClient(clientAdress, cancelToken);
        }

        async Task<bool> ISensorConnection.TryConnectCompatibleSensor(ushort clientAdress, CancellationToken cancelToken)
        {
            // Queries address 2 for a device of unknown type. The is-var pattern always matches,
            // so the code below always runs.
            if (await GetConnectedDeviceProxyEx(2, clientAdress,
                Pressure.MatrixDeviceOpcodeWifi.DEVICE_TYPE_UNKNOWN, cancelToken: cancelToken) is var res)
            {
                // A cancel after the query counts as failure even if a device was found; otherwise
                // a positive Key means a compatible sensor.
                if (cancelToken.IsCancellationRequested) return false;
                return res.Key > 0;
            }

            return false;
        }

        // FILE HANDLING
        //--------------
        public override async Task<byte[]> DownloadFile(ushort devAddr, string filePath, NotifyProgressFileTransferData progressEventHandler = null)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;
            return await CommunicationInstanceMasterToClientData.DownloadFile(devAddr, filePath, progressEventHandler);
        }

        public override async Task<bool> DeleteFile(ushort devAddr, string filePath)
        {
            if (CommunicationInstanceMasterToClientData == null) return false;
            return await CommunicationInstanceMasterToClientData.DeleteFile(devAddr, filePath);
        }

        public override async Task<int> GetNumberOfFiles(ushort devAddr, string path)
        {
            if (CommunicationInstanceMasterToClientData == null) return 0;
            return await CommunicationInstanceMasterToClientData.GetNumberOfFiles(devAddr, path);
        }

        public override async Task<string> GetFilenameByIndex(ushort devAddr, string path, int fileIndex)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;
            return await CommunicationInstanceMasterToClientData.GetFilenameByIndex(devAddr, path, fileIndex);
        }

        public override async Task<int> GetNumberOfDirectories(ushort devAddr, string path)
        {
            if (CommunicationInstanceMasterToClientData == null) return 0;
            return await CommunicationInstanceMasterToClientData.GetNumberOfDirectories(devAddr, path);
        }

        public override async Task<string> GetDirectoryNameByIndex(ushort devAddr, string path, int dirIndex)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;
            return await CommunicationInstanceMasterToClientData.GetDirectoryNameByIndex(devAddr, path, dirIndex);
        }

        //------------------------------------------------------------------
        public async Task<byte[]> GetMasterDeviceProperty(string pnpDeviceId, ushort propId)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;
            return await CommunicationInstanceMasterToClientData.GetMasterDeviceProperty(pnpDeviceId, propId);
        }

        public virtual async Task<Dictionary<ushort, byte[]>> GetMasterDeviceProperties(string pnpDeviceId)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;

            Dictionary<ushort, byte[]> comProperties = await CommunicationInstanceMasterToClientData.GetMasterDeviceProperties(pnpDeviceId);
            return comProperties;
        }

        public async Task<byte[]> GetClientDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;
            return await CommunicationInstanceMasterToClientData.GetClientDeviceProperty(pnpDeviceId, devAddr, propId);
        }

        public virtual async Task<Dictionary<ushort, byte[]>> GetClientDeviceProperties(string pnpDeviceId, ushort devAddr)
        {
            if (CommunicationInstanceMasterToClientData == null) return null;

            Dictionary<ushort, byte[]> comProperties = await CommunicationInstanceMasterToClientData.GetClientDeviceProperties(pnpDeviceId, devAddr);
            return comProperties;
        }

        //------------------------
        public virtual async Task<bool> SetSDLogFlagOnClient(string pnpDeviceId, ushort devAddr, bool enabledState)
        {
            if (CommunicationInstanceMasterToClientData == null) return false;
            return await CommunicationInstanceMasterToClientData.SetSDLogFlagOnClient(pnpDeviceId, devAddr, enabledState);
        }

        public virtual async Task<short> GetSDLogFlagFromClient(string pnpDeviceId, ushort devAddr)
        {
            // -1 marks that no communication instance exists; other values come from the client.
            if (CommunicationInstanceMasterToClientData == null) return -1;
            return await CommunicationInstanceMasterToClientData.GetSDLogFlagFromClient(pnpDeviceId, devAddr);
        }
    }
}
