/*
 * Runs the client/sensor handshake and forwards pairing, event subscription, connect and
 * client-to-master file transfer requests for one partial part of the matrix connection manager.
 * Every request goes through WifiCommunication and, apart from the handshake, is aimed at the USB
 * master identified by CurrentUSBMasterInfo.PnPDeviceId. The event methods come in pairs: one
 * targets WifiCommunicationBase.ADDR_MASTER and one takes an explicit device address. The
 * handshake stores the caller's state callbacks and, when the event-transaction setting is
 * enabled, hooks OnEventTransactionWhileHandshake before the handshake starts.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using FtdiCommunication.Properties;
using VisuPress.Logging;

namespace FtdiCommunication.MatrixSensor {
    public partial class MatrixConnectionManager<TMatrixDeviceSetInfo> : 
        ConnectionManagerFtdiBase,
        IMatrixConnectionManagerEx where TMatrixDeviceSetInfo : Pressure.MatrixDeviceSetInfo, new() {
        #region PROTECTED FUNCTIONS
        #region -------------> Upload Configurations <-----------------------------------------------
        /// <summary>
        /// Initialize sensor.
        /// Send addresses and parameters to sensor.
        /// </summary>
        protected async Task<bool> RunClientSensorHandshake(System.Threading.CancellationToken cancellationToken, NotifyNewHandshakeState callbackClientHandshakeState, NotifyNewHandshakeState callbackSensorHandshakeState) {

            // Cancelling the caller's token invokes CancelHandshakeOperations, which ties external
            // cancellation to the running handshake.
            cancellationToken.Register(CancelHandshakeOperations);
            // The callbacks are stored in shared properties before the handshake starts, so they
            // are in place while it runs.
            CallbackClientHandshakeState = callbackClientHandshakeState;
            CallbackSensorHandshakeState = callbackSensorHandshakeState;

            // Removing the handler before adding it keeps a single subscription across repeated
            // handshakes. Removing a handler that is not attached does nothing, so the first run
            // is unaffected.
            if(Settings.Default.EventTransactionFeature_Enabled) {
                //make sure we only have a single subscriber
                OnEventTransaction-=OnEventTransactionWhileHandshake;

                //register our event handler
                OnEventTransaction+=OnEventTransactionWhileHandshake;
            }

            //start operation
            try {
                // The handshake result is passed straight back to the caller. A cancellation
                // replaces CancelAllOperationToken with a fresh source so later operations are not
                // born cancelled, then rethrows.
                bool bHandshakeResult = await WifiCommunication.HandleClientSensorHandshake();

                return bHandshakeResult;
            } catch(OperationCanceledException ) {
                //reset cancallation source
                CancelAllOperationToken = new CancellationTokenSource();
                //forward 
                throw ;
            }catch(Exception ex) {
                // Any other failure is logged rather than thrown, so the caller only sees the
                // false returned below.
                await Logger.LogExceptionAsync("HandleClientSensorHandshake(...) failed unexpected!",ex);
            }

            // Reached only after a logged unexpected exception.
            return false;
        }
        #endregion  //upload configurration

        #region -------------> Pairing <------------------------------------------------------------


        /// <summary>
        /// Checks whether the client address is connected to the master
        /// </summary>
        protected async Task<bool> IsClientConnected(string pnpDeviceId, ushort clientAddr) {
            //check if parameters are ok
            if (string.IsNullOrEmpty(pnpDeviceId) || clientAddr <= 0 ) {
                // An empty device id or a client address of 0 (the only value a ushort can have
                // that is <= 0) is treated as not connected, and no device query is made.
                return false;
            }

            //get connected devices
            var lstConnectedDevices = await WifiCommunication.GetConnectedDevices(pnpDeviceId);

            // does the list exist?
            //is not empty?
            //include our addr?
            return lstConnectedDevices != null &&
                   lstConnectedDevices.Count > 0  &&
                   lstConnectedDevices.Contains(clientAddr);
        }
        #endregion //Pairing

        #region -------------> Subscribe/Unsubscribe Events <----------------------------------------
        /// <summary>
        /// Subscribe for transferring new events.
        /// </summary>
        protected async Task<ushort[]> SubscribeEvents(ushort[] arrEventsToSubscribe) {
            // Same as the overload taking devAddr, but always targets the master address.
            return await WifiCommunication.SubscribeEvents(CurrentUSBMasterInfo.PnPDeviceId, WifiCommunicationBase.ADDR_MASTER, arrEventsToSubscribe);
        }

        /// <summary>
        /// Unsubscribe events on source address 
        /// </summary>
        protected async Task<ushort[]> UnsubscribeEvents(ushort[] arrEventsToUnsubscribe) {
            return await WifiCommunication.UnsubscribeEvents(CurrentUSBMasterInfo.PnPDeviceId, WifiCommunicationBase.ADDR_MASTER, arrEventsToUnsubscribe);
        }

        /// <summary>
        /// Get Events of addr which are already transferred 
        /// </summary>
        protected async Task<ushort[]> GetEvents(EGetEventsFilter requestedEvents) {
            return await WifiCommunication.GetEvents(CurrentUSBMasterInfo.PnPDeviceId, WifiCommunicationBase.ADDR_MASTER, requestedEvents);
        }

        /// <summary>
        /// Subscribes on a specific device address instead of the master. The returned array comes
        /// directly from WifiCommunication.
        /// </summary>
        protected async Task<ushort[]> SubscribeEvents(ushort devAddr, ushort[] arrEventsToSubscribe) {
            return await WifiCommunication.SubscribeEvents(CurrentUSBMasterInfo.PnPDeviceId, devAddr, arrEventsToSubscribe);
        }

        /// <summary>
        /// Unsubscribe events on source address 
        /// </summary>
        protected async Task<ushort[]> UnsubscribeEvents(ushort devAddr, ushort[] arrEventsToUnsubscribe) {
            return await WifiCommunication.UnsubscribeEvents(CurrentUSBMasterInfo.PnPDeviceId, devAddr, arrEventsToUnsubscribe);
        }

        /// <summary>
        /// Get Events of addr which are already transferred 
        /// </summary>
        protected async Task<ushort[]> GetEvents(ushort devAddr, EGetEventsFilter requestedEvents) {
            return await WifiCommunication.GetEvents(CurrentUSBMasterInfo.PnPDeviceId, devAddr, requestedEvents);
        }
        #endregion //Subscribe/Unsubscribe Events

        #region -------------> Connect <------------------------------------------------------------
        /// <summary>
        /// Connects a compatible client.
        /// </summary>
        protected async Task<bool> TryConnectCompatibleClient(ushort clientAdress, CancellationToken cancelToken) {
            // The caller's token is passed through, so the connect attempt can be cancelled by the
            // caller.
            return await WifiCommunication.TryConnectCompatibleClient( CurrentUSBMasterInfo.PnPDeviceId , clientAdress, cancelToken );
        }

        /// <summary>
        /// Connects a compatible sensor.
        /// </summary>
        protected async Task<bool> TryConnectCompatibleSensor(ushort clientAdress, CancellationToken cancelToken) {
            return await WifiCommunication.TryConnectCompatibleSensor( CurrentUSBMasterInfo.PnPDeviceId , clientAdress, cancelToken);

        }
        #endregion //Connect

        #region Right to left (massmerge) transfer
        /// <summary>
        /// Reads data from the client at devAddr into the master and returns the bytes that
        /// DoFileTransfer produces.
        /// </summary>
        protected async Task<byte[]> DoFileTransferClientToMaster(ushort devAddr, string filePath, NotifyProgressFileTransferData progressEventHandler) {
            // DoFileTransfer works with client indices, so the bus address is first mapped through
            // ClientIndexFromAddress.
            int iClientIdx = ClientIndexFromAddress(devAddr);

            // Calls the shared transfer routine with null as the third argument and true as the
            // last, the same pair for every call made from here.
            return await DoFileTransfer(iClientIdx, filePath, null, progressEventHandler, true);
        }
        #endregion  //Right to left (massmerge) transfer
        #endregion //PROTECTED FUNCTIONS
    }
}
