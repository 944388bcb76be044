/*
 * Holds the event plumbing and the per-connection state of an FTDI USB connection manager, and
 * lists the FTDI devices that are plugged in. Each event shown has custom add/remove accessors
 * that swap a backing delegate field with Interlocked.CompareExchange. A matching Notify method
 * reads that field and awaits the call only when a handler is attached. Per-connection RSSI, SOCI
 * and interruption type live in arrays indexed by sensor connection index; the Internal update
 * methods and NotifyForNewConnectionStateInfo write them, and GetRSSI, GetSOCI and the
 * disturbed-state queries read them. GetFTDIUSBDevices builds a filtered device list from the FTDI
 * driver, GetPluggedUSBDevice searches that list by PnP id, and the two cancel methods signal the
 * shared CancelAllOperationToken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TT_FTD2XX_NET;
using VisuPress.Logging;
using FTD2XX_NET;
using System.Collections.Generic;



namespace FtdiCommunication
{
    public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
    {
        /// <summary> Backing fields of the events below; RemoveEventHandler clears them. </summary>
        private NotifyEventTransaction OnNotifyEventTransaction;
        private NotifyNewLiveData OnNotifyListeningLiveDataResult;
        private NotifyDisturbedCommunication OnNotifyDisturbedCommunication;
        private NotifyNewRecordData OnNotifyNewRecordData;
        private NotifyEndStreamRecordData OnNotifyEndStreamRecordData;
        private NotifyProgressFileTransferData OnNotifyProgressRecordTransferData;
        private NotifyEndRecordTransferData OnNotifyEndRecordTransferData;
        private NotifyEndFirmwareUpdateTransferData OnNotifyEndFirmwareUpdateTransferData;

        #region public raised event to inform about changed states e.g. new transaction event, handshake changed or new handshake info
        /// <summary>
        /// The accessors make subscribing and unsubscribing lock-free. Each pass reads the current
        /// delegate and builds a new one, because delegates are immutable. It stores the new one
        /// only if the field still holds what was read. If another thread changed the field in
        /// between, CompareExchange returns that other value, the comparison fails and the loop
        /// retries from the fresh value. Every event below repeats this pattern on its own backing
        /// field.
        /// </summary>
        public event NotifyEventTransaction OnEventTransaction
        {
            add
            {
                NotifyEventTransaction handler;
                NotifyEventTransaction newHandler;
                do
                {
                    handler = OnNotifyEventTransaction;
                    // Delegate.Combine with a null current value returns the added handler itself,
                    // so the first subscriber becomes the field's value directly.
                    newHandler = (NotifyEventTransaction)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyEventTransaction, newHandler, handler) != handler);
            }
            remove
            {
                NotifyEventTransaction handler;
                NotifyEventTransaction newHandler;
                do
                {
                    handler = OnNotifyEventTransaction;
                    // Delegate.Remove returns null when the last handler is taken out, which turns
                    // IsNotifyEventTransactionSubscribed back to false. Removing a handler that
                    // was never added leaves the list as it was.
                    newHandler = (NotifyEventTransaction)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyEventTransaction, newHandler, handler) != handler);
            }
        }

        public bool IsNotifyEventTransactionSubscribed
        {
            get { return (OnNotifyEventTransaction != null); }
        }

        /// <summary>
        /// With no handler the method completes at once. With several handlers the multicast call
        /// runs them in order, and the await waits only on the Task returned by the last one.
        /// </summary>
        protected virtual async Task NotifyForEventTransaction(TransactionEvent evtTransaction)
        {
            if (OnNotifyEventTransaction != null)
            {
                await OnNotifyEventTransaction(this, evtTransaction);
            }
        }

        /// <summary>
        /// Hands events raised during a handshake to the handshake's event handler.
        /// </summary>
        protected Task OnEventTransactionWhileHandshake(ConnectionManagerFtdiBase sender, TransactionEvent evtTransaction)
        {
            //forward received event
            OnEventTransactionWhileHandshake(evtTransaction);
            // The one-argument overload has already run by this point, so a completed Task is
            // returned. The method has the same (sender, event) shape and Task result that
            // NotifyForEventTransaction invokes, so it can be attached to OnEventTransaction.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Backed by the NotifyNewHandshakeState field and swapped with the same compare-and-swap
        /// loop as OnEventTransaction. Handlers added here are reached through
        /// NotifyForNewHandshakeState.
        /// </summary>
        public event NotifyNewHandshakeState OnNewHandshakeState
        {
            add
            {
                NotifyNewHandshakeState handler;
                NotifyNewHandshakeState newHandler;
                do
                {
                    handler = NotifyNewHandshakeState;
                    newHandler = (NotifyNewHandshakeState)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref NotifyNewHandshakeState, newHandler, handler) != handler);
            }
            remove
            {
                NotifyNewHandshakeState handler;
                NotifyNewHandshakeState newHandler;
                do
                {
                    handler = NotifyNewHandshakeState;
                    newHandler = (NotifyNewHandshakeState)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref NotifyNewHandshakeState, newHandler, handler) != handler);
            }
        }


        //we want not the event handler fire and raise the event => but just this method from within our implemented event handler
        internal virtual async Task NotifyForNewHandshakeState(int deviceId, DeviceType devType, HandshakeState handshakeState)
        {
            // Raises the event and hands the state on to the callback given to the handshake.
            await Raise_NotifyNewHandshakeState(deviceId, devType, handshakeState);
        }


        /// <summary>
        /// Backed by the NotifyNewHandshakeInfo field. NotifyForNewHandshakeInfo invokes these
        /// handlers without a sender argument, only with the handshake values.
        /// </summary>
        public event HandshakeInfoEventHandler OnHandshakeInfo
        {
            add
            {
                HandshakeInfoEventHandler handler;
                HandshakeInfoEventHandler newHandler;
                do
                {
                    handler = NotifyNewHandshakeInfo;
                    newHandler = (HandshakeInfoEventHandler)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref NotifyNewHandshakeInfo, newHandler, handler) != handler);
            }
            remove
            {
                HandshakeInfoEventHandler handler;
                HandshakeInfoEventHandler newHandler;
                do
                {
                    handler = NotifyNewHandshakeInfo;
                    newHandler = (HandshakeInfoEventHandler)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref NotifyNewHandshakeInfo, newHandler, handler) != handler);
            }
        }


        /// <summary>
        /// Passes all six values to the handlers unchanged. When nothing is subscribed the call
        /// completes without doing anything.
        /// </summary>
        public virtual async Task NotifyForNewHandshakeInfo(DeviceType devType, int masterId, string clientKey, string sensorKey, bool bIsConnected, bool bIsCompatible)
        {
            if (NotifyNewHandshakeInfo != null)
            {
                await NotifyNewHandshakeInfo(devType, masterId, clientKey, sensorKey, bIsConnected, bIsCompatible);
            }
        }
        #endregion

        #region public methods regarding cancelling operations or getting connected and ready FTDI USB devices
        /// <summary>
        /// Guards against a missing source and against a source that is already cancelled. Calling
        /// this before CancelAllOperationToken exists, or calling it a second time, therefore does
        /// nothing.
        /// </summary>
        protected virtual void CancelHandshakeOperations()
        {
            if (CancelAllOperationToken != null)
            {
                if (!CancelAllOperationToken.IsCancellationRequested)
                {
                    CancelAllOperationToken.Cancel();
                }
            }
        }

        /// <summary>
        /// Cancels the shared CancelAllOperationToken without the guards used in
        /// CancelHandshakeOperations. It returns IsCancellationRequested, which is true once Cancel
        /// has gone through. Anything observing that source, handshake work included, sees the
        /// cancellation.
        /// </summary>
        public bool CancelConnectionOperations()
        {
            CancelAllOperationToken.Cancel();
            return CancelAllOperationToken.IsCancellationRequested;
        }


        /// <summary>
        /// Queries the FTDI driver for the device count and then for one info node per device. It
        /// reads the COM port where it can and returns only devices that pass the optional
        /// description filter and the FT4222H0 rules. Any exception is logged, and the devices
        /// collected up to that point are returned.
        /// </summary>
        public virtual List<FTDI_USBDeviceInfo> GetFTDIUSBDevices(string strIncludeFilterForDevDescription = null)
        {
            var infoList = new List<FTDI_USBDeviceInfo>();
            try
            {
                // The count is passed by ref and copied into _deviceCounter whatever status the
                // call reports. It stays 0 unless the driver writes a value.
                uint ftdiDeviceCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                // Create new instance of the FTDI device class
                var ftdi = new TT_FTDI();

                // Determine the number of FTDI devices connected to the machine
                ftStatus = ftdi.GetNumberOfDevices(ref ftdiDeviceCount);
                // The count gates the creation of the listen cancellation token sources.
                _deviceCounter = ftdiDeviceCount;



                // Check status
                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    // Allocate storage for device info list
                    if (ftdiDeviceCount > 0)
                    {
                        // One node per counted device. When GetDeviceList fails, the loop is
                        // skipped and the list comes back empty.
                        FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                        // Populate our device list
                        ftStatus = ftdi.GetDeviceList(ftdiDeviceList);

                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            for (uint i = 0; i < ftdiDeviceCount; i++)
                            {
                                var devInfo = ftdiDeviceList[i];
                                // The driver can leave a node unset. Such a slot is skipped
                                // instead of dereferenced.
                                if (devInfo == null) continue;

                                string flags = string.Format("{0:x}", devInfo.Flags);
                                bool isFT4222H0 = false;

                                // A Flags value of exactly 0x01 marks the node as FT4222H0, and
                                // that check comes first. Such a node is kept even if its type is
                                // FT_DEVICE_UNKNOWN; any other node of unknown type is skipped.
                                if (devInfo.Flags == 0x01)
                                {
                                    isFT4222H0 = true;
                                }
                                else if (devInfo.Type == FTDI.FT_DEVICE.FT_DEVICE_UNKNOWN)
                                {
                                    continue;
                                }

                                string types = devInfo.Type.ToString();
                                // X8 gives eight uppercase hex digits, zero-padded. An ID of
                                // 0x12345678 becomes "12345678", which the next lines split into
                                // vid "1234" and pid "5678".
                                string ids = string.Format("{0:X8}", devInfo.ID);
                                string locids = string.Format("{0:x}", devInfo.LocId);
                                string sns = devInfo.SerialNumber.ToString();
                                string descriptions = devInfo.Description.ToString();
                                string vid = ids.Substring(0, 4); // we retrieved from ID like: 0000000004036050 => 0403  6050
                                string pid = ids.Substring(4);      //  so upper 4 bytes are vid [0000|0403] and lower 4 bytes are pid [6050|0000]
                                string comPort = "";

                                #region we need the COMPort mapping for 
                                // Reading the COM port needs the device opened by its index and
                                // closed again right away. FT4222H0 devices skip this, and their
                                // comPort stays an empty string.
                                if (!isFT4222H0)
                                {
                                    ftStatus = ftdi.OpenByIndex(i);
                                    ftdi.GetCOMPort(out comPort);
                                    ftdi.Close();
                                }
                                #endregion

                                FTDI_USBDeviceInfo usbInfo = new FTDI_USBDeviceInfo(descriptions, devInfo, comPort, isFT4222H0);

                                bool isfilteredByDescription = true;

                                #region apply optional description filter
                                if (strIncludeFilterForDevDescription != null)
                                {
                                    // The match is a case-insensitive substring test. The filter
                                    // "uart" matches the description "USB UART Cable", and an
                                    // empty filter matches every description because IndexOf
                                    // returns 0 for it.
                                    isfilteredByDescription = (descriptions.ToLower().IndexOf(strIncludeFilterForDevDescription.ToLower())) != -1;
                                }
                                #endregion


                                #region apply our new FT4222H filter
                                // FT4222H0 devices pass whatever description filter was given.
                                // They are then held to the SPI check below instead.
                                if (usbInfo.IsFT4222H0_Device)
                                {
                                    isfilteredByDescription = true;
                                }
                                #endregion

                                bool isAlreadyAssigned = false;

                                //if there's a filter for the description field applied, only use devices matching this filter and
                                //also filter already assigned devices

                                if (isfilteredByDescription && !isAlreadyAssigned)
                                    {
                                        //Now TT cable is also a FT4222H0 device => do we really want to use this to work with? We (and the TT cable?) cannot even read the ID Register (0x00) :-(
                                        if (usbInfo.IsFT4222H0_Device)
                                        {
                                        //current we accept only SPI feature
                                        if (usbInfo.IsFT4222H0_SPI_Device)
                                        {
                                            // An FT4222H0 device is added only when
                                            // IsFT4222H0_SPI_Device is true. Every other device
                                            // that passed the filter is added in the else branch.
                                            infoList.Add(usbInfo);
                                        }
                                        }
                                        else
                                        {
                                            infoList.Add(usbInfo);
                                        }
                                    }
                            }
                        }
                            
                    }
                }

            }
            catch (Exception ex)
            {
                // Devices added before the failure stay in infoList, so a caller can receive a
                // partial list rather than an empty one.
                Logger.LogException("GetFTDIUSBDevices() failed!", ex);
            }

            return infoList;
        }

        /// <summary>
        /// Returns null for a null or empty id, for an id no listed device has, and after any
        /// exception, which is logged. The full, unfiltered enumeration it runs also rewrites
        /// _deviceCounter and briefly opens non-FT4222H0 devices.
        /// </summary>
        public virtual FTDI_USBDeviceInfo GetPluggedUSBDevice(string pnpDeviceId)
        {
            FTDI_USBDeviceInfo pluggedUSBDevice = null;

            if (pnpDeviceId == null || pnpDeviceId == "")
                return null;

            try
            {
                List<FTDI_USBDeviceInfo> devices = GetFTDIUSBDevices();
                if(devices != null)
                {
                    foreach(FTDI_USBDeviceInfo device in devices)
                    {
                        // string.Equals(string) is an ordinal, case-sensitive comparison, so the
                        // id must match exactly. The first match wins and ends the loop.
                        if(device.PnPDeviceId.Equals(pnpDeviceId))
                        {
                            pluggedUSBDevice = device;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("GetPluggedUSBDevice(...) fails unexpected!", ex);
            }

            return pluggedUSBDevice;
        }
        #endregion

        #region protected delegates and fields
        //--- new device with new communcation type --
        protected event NotifyNewLiveData OnNewLiveData
        {
            add
            {
                NotifyNewLiveData handler;
                NotifyNewLiveData newHandler;
                do
                {
                    // OnNotifyListeningLiveDataResult is the backing field here.
                    // IsNotifyListeningLiveDataResultSubscribed reports whether it is null.
                    handler = OnNotifyListeningLiveDataResult;
                    newHandler = (NotifyNewLiveData)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyListeningLiveDataResult, newHandler, handler) != handler);
            }
            remove
            {
                NotifyNewLiveData handler;
                NotifyNewLiveData newHandler;
                do
                {
                    handler = OnNotifyListeningLiveDataResult;
                    newHandler = (NotifyNewLiveData)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyListeningLiveDataResult, newHandler, handler) != handler);
            }
        }

        protected bool IsNotifyListeningLiveDataResultSubscribed
        {
            get { return (OnNotifyListeningLiveDataResult != null); }
        }

        /// <summary>
        /// Public event backed by the NotifyEndStreamLiveData field. NotifyForEndStreamLiveData
        /// raises it with this instance as the sender.
        /// </summary>
        public event NotifyEndStreamLiveData OnEndStreamLiveData
        {
            add
            {
                NotifyEndStreamLiveData handler;
                NotifyEndStreamLiveData newHandler;
                do
                {
                    handler = NotifyEndStreamLiveData;
                    newHandler = (NotifyEndStreamLiveData)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref NotifyEndStreamLiveData, newHandler, handler) != handler);
            }
            remove
            {
                NotifyEndStreamLiveData handler;
                NotifyEndStreamLiveData newHandler;
                do
                {
                    handler = NotifyEndStreamLiveData;
                    newHandler = (NotifyEndStreamLiveData)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref NotifyEndStreamLiveData, newHandler, handler) != handler);
            }
        }



        /// <summary>
        /// Passes the connection index and the success flag to the handlers unchanged. When nothing
        /// is subscribed the call completes at once.
        /// </summary>
        protected virtual async Task NotifyForEndStreamLiveData(int nSensorConnectionIndex, bool finishedSuccessful)
        {
            if (NotifyEndStreamLiveData != null)
            {
                await NotifyEndStreamLiveData(this, nSensorConnectionIndex, finishedSuccessful);
            }
        }
        #endregion

       #region connection universal methods
        /// <summary>
        /// An invalid index gives 0, while ResetConnectionStateInfos uses 127 for "no value". A
        /// caller can therefore tell an invalid index from a reset connection, but not from a real
        /// reading of 0.
        /// </summary>
        public sbyte GetRSSI(int nSensorConnectionIndex)
        {
            if (!IsValidConnectionIndex(nSensorConnectionIndex))
                return 0;

            return _diagnosticEventValues[nSensorConnectionIndex];

        }

        /// <summary>
        /// An invalid index gives 255, the same marker ResetConnectionStateInfos stores. An invalid
        /// index and a connection with no SOCI yet both read as 255.
        /// </summary>
        public byte GetSOCI(int nSensorConnectionIndex)
        {
            if (!IsValidConnectionIndex(nSensorConnectionIndex))
                return Byte.MaxValue;

            return _currentSaps[nSensorConnectionIndex];

        }

        /// <summary>
        /// Restores the "no value" markers (127 for RSSI, 255 for SOCI) for all ConnectionCount
        /// connections, so later readers do not see stale values.
        /// </summary>
        public void ResetConnectionStateInfos()
        {
            //reset all connection states, e.g. for measurement update, configuration update we do not want to have old rssi or soci values
            for (int i = 0; i < ConnectionCount; i++)
            {
                _diagnosticEventValues[i] = 127;
                _currentSaps[i] = 255;
            }
        }

        /// <summary>
        /// Each argument left at its default acts as a skip marker: a negative inputBufferSize, an
        /// rssi of 127 and a soci of 255 leave the stored value as it is. For example, (2, -1, -60,
        /// 255) changes only the RSSI of connection 2, to -60. The buffer size goes into one shared
        /// field, not a per-connection slot.
        /// </summary>
        protected bool InternalUpdateConnectionStateInfos(int nSensorConnectionIndex, long inputBufferSize = -1, sbyte rssi = 127, byte soci = 255)
        {
            if (!IsValidConnectionIndex(nSensorConnectionIndex))
                return false;

            try
            {
                if (inputBufferSize >= 0)
                {
                    // The cast is unchecked by default in C#, so a value above uint.MaxValue keeps
                    // only its low 32 bits.
                    _inputBufferSize = (uint)inputBufferSize;
                }

                if (rssi != 127)
                {
                    _diagnosticEventValues[nSensorConnectionIndex] = rssi;
                }

                if (soci != 255)
                {
                    _currentSaps[nSensorConnectionIndex] = soci;
                }
            }
            catch (Exception)
            {
            }

            // Any exception inside the try is discarded. Once the index is valid, true is returned
            // even if nothing was stored.
            return true;
        }


        //--- connection state delegate and event ---- //
        public event NotifyNewConnectionStateInfo OnNewConnectionStateInfo
        {
            // Backed by the NotifyNewConnectionStateInfo field. NotifyForNewConnectionStateInfo
            // raises it after the values have been stored.
            add
            {
                NotifyNewConnectionStateInfo handler;
                NotifyNewConnectionStateInfo newHandler;
                do
                {
                    handler = NotifyNewConnectionStateInfo;
                    newHandler = (NotifyNewConnectionStateInfo)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref NotifyNewConnectionStateInfo, newHandler, handler) != handler);
            }
            remove
            {
                NotifyNewConnectionStateInfo handler;
                NotifyNewConnectionStateInfo newHandler;
                do
                {
                    handler = NotifyNewConnectionStateInfo;
                    newHandler = (NotifyNewConnectionStateInfo)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref NotifyNewConnectionStateInfo, newHandler, handler) != handler);
            }
        }



        /// <summary>
        /// The state is stored before any handler runs, and also when no handler is attached. The
        /// default rssi here is -128, not the 127 skip marker, so a call without an rssi stores
        /// -128 for that connection. The default soci is the 255 marker, so a missing soci leaves
        /// the stored value unchanged.
        /// </summary>
        protected virtual async Task NotifyForNewConnectionStateInfo(int nSensorConnectionIndex, long inputBufferSize = -1, sbyte rssi = -128, byte soci = 255)
        {
            // Stores RSSI and SOCI, so GetRSSI/GetSOCI read the values subscribers get.
            InternalUpdateConnectionStateInfos(nSensorConnectionIndex, inputBufferSize, rssi, soci);
            if (NotifyNewConnectionStateInfo != null)
            {
                await NotifyNewConnectionStateInfo(this, nSensorConnectionIndex, inputBufferSize, rssi, soci);
            }
        }


        /// <summary>
        /// Backed by OnNotifyDisturbedCommunication. IsNotifyDisturbedCommunicationSubscribed
        /// reports whether a handler is attached.
        /// </summary>
        public event NotifyDisturbedCommunication OnDisturbedCommunication
        {
            add
            {
                NotifyDisturbedCommunication handler;
                NotifyDisturbedCommunication newHandler;
                do
                {
                    handler = OnNotifyDisturbedCommunication;
                    newHandler = (NotifyDisturbedCommunication)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyDisturbedCommunication, newHandler, handler) != handler);
            }
            remove
            {
                NotifyDisturbedCommunication handler;
                NotifyDisturbedCommunication newHandler;
                do
                {
                    handler = OnNotifyDisturbedCommunication;
                    newHandler = (NotifyDisturbedCommunication)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyDisturbedCommunication, newHandler, handler) != handler);
            }
        }

        public bool IsNotifyDisturbedCommunicationSubscribed
        {
            get { return (OnNotifyDisturbedCommunication != null); }
        }

        /// <summary>
        /// Returns the array itself, not a copy, so writes through it change the states that the
        /// disturbed-state queries read.
        /// </summary>
        protected CommunicationInterruptionType[] CurrentCommunicationInterruptionType
        {
            get { return _communicationInterruptions; }
        }

        /// <summary>
        /// Counts only connections that are valid and currently reading, and returns at the first
        /// one whose type is not NotDisturbed. With a ConnectionCount of 0, or with no connection
        /// reading, the result is false.
        /// </summary>
        public virtual bool IsAtLeastOneConnectionDisturbed
        {
            get {
                for (int i = 0; i < ConnectionCount; i++)
                {
                    if (!IsValidConnectionIndex(i))
                        continue;

                    if (!IsReading(i))
                        continue;

                    //else = IsReading == true, so connection is enabled
                    if (_communicationInterruptions[i] != CommunicationInterruptionType.NotDisturbed)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// An invalid index and a connection that is not reading both count as not disturbed. This
        /// mirrors one pass of the loop in IsAtLeastOneConnectionDisturbed.
        /// </summary>
        public bool IsConnectionDisturbed(int nSensorConnectionIndex)
        {
            if (!IsValidConnectionIndex(nSensorConnectionIndex))
                return false;

            if (!IsReading(nSensorConnectionIndex))
                return false;

            //else = IsReading == true, so connection is enabled
            if (_communicationInterruptions[nSensorConnectionIndex] != CommunicationInterruptionType.NotDisturbed)
                return true;

            else return false;
        }

        /// <summary>
        /// Unlike IsConnectionDisturbed, this ignores IsReading and only compares the stored type
        /// with the given one. A caller can use it to decide whether
        /// InternalUpdateDisturbedStateInfo has anything new to store.
        /// </summary>
        public virtual bool IsDisturbedStateChanged(int nSensorConnectionIndex, CommunicationInterruptionType eInterruptionType)
        {
            if (!IsValidConnectionIndex(nSensorConnectionIndex))
                return false;

            if (_communicationInterruptions[nSensorConnectionIndex] != eInterruptionType)
                return true;

            else return false;
        }

        /// <summary>
        /// An index outside the array bounds, such as -1, sets the type for every connection; an
        /// index inside the bounds sets only that slot. The check uses the array length rather than
        /// IsValidConnectionIndex.
        /// </summary>
        protected void InternalUpdateDisturbedStateInfo(int nSensorConnectionIndex, CommunicationInterruptionType eInterruptionType)
        {
            if(nSensorConnectionIndex < 0 || _communicationInterruptions.Length - 1 < nSensorConnectionIndex)
            {
                for (int i = 0; i < _communicationInterruptions.Length; i++)
                {
                    _communicationInterruptions[i] = eInterruptionType;
                }
            }
            else
            _communicationInterruptions[nSensorConnectionIndex] = eInterruptionType;
        }

        #endregion


        #region protected delegates and fields
        // --- new record data (e.g. for sensor record data as a result of measure or sensor update )----
        public event NotifyNewRecordData OnNewRecordData
        {
            // Backed by OnNotifyNewRecordData and raised by NotifyForNewRecordSensorResult with
            // this instance as the sender.
            add
            {
                NotifyNewRecordData handler;
                NotifyNewRecordData newHandler;
                do
                {
                    handler = OnNotifyNewRecordData;
                    newHandler = (NotifyNewRecordData)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyNewRecordData, newHandler, handler) != handler);
            }
            remove
            {
                NotifyNewRecordData handler;
                NotifyNewRecordData newHandler;
                do
                {
                    handler = OnNotifyNewRecordData;
                    newHandler = (NotifyNewRecordData)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyNewRecordData, newHandler, handler) != handler);
            }
        }
        public bool IsNotifyNewRecordDataSubscribed
        {
            get { return (OnNotifyNewRecordData != null); }
        }

        /// <summary>
        /// Handlers receive the same buffer instance that was passed in. A handler that changes its
        /// contents changes them for the handlers after it.
        /// </summary>
        protected virtual async Task NotifyForNewRecordSensorResult(int nSensorConnectionIndex, byte[] buffer)
        {
            if (OnNotifyNewRecordData != null)
            {
                await OnNotifyNewRecordData(this, nSensorConnectionIndex, buffer);
            }
        }

        public event NotifyEndStreamRecordData OnEndStreamRecordData
        {
            // Backed by OnNotifyEndStreamRecordData. IsNotifyEndStreamRecordDataSubscribed exposes
            // whether a handler is attached.
            add
            {
                NotifyEndStreamRecordData handler;
                NotifyEndStreamRecordData newHandler;
                do
                {
                    handler = OnNotifyEndStreamRecordData;
                    newHandler = (NotifyEndStreamRecordData)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyEndStreamRecordData, newHandler, handler) != handler);
            }
            remove
            {
                NotifyEndStreamRecordData handler;
                NotifyEndStreamRecordData newHandler;
                do
                {
                    handler = OnNotifyEndStreamRecordData;
                    newHandler = (NotifyEndStreamRecordData)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyEndStreamRecordData, newHandler, handler) != handler);
            }
        }
        public bool IsNotifyEndStreamRecordDataSubscribed
        {
            get { return (OnNotifyEndStreamRecordData != null); }
        }


        protected event NotifyProgressFileTransferData OnProgressRecordTransferData
        {
            // Protected event backed by OnNotifyProgressRecordTransferData, so only this class and
            // derived classes can subscribe.
            add
            {
                NotifyProgressFileTransferData handler;
                NotifyProgressFileTransferData newHandler;
                do
                {
                    handler = OnNotifyProgressRecordTransferData;
                    newHandler = (NotifyProgressFileTransferData)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyProgressRecordTransferData, newHandler, handler) != handler);
            }
            remove
            {
                NotifyProgressFileTransferData handler;
                NotifyProgressFileTransferData newHandler;
                do
                {
                    handler = OnNotifyProgressRecordTransferData;
                    newHandler = (NotifyProgressFileTransferData)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyProgressRecordTransferData, newHandler, handler) != handler);
            }
        }

        protected bool IsNotifyProgressRecordTransferDataSubscribed
        {
            get { return (OnNotifyProgressRecordTransferData != null); }
        }

        /// <summary>
        /// Forwards the sender it is given instead of this, so a caller can report progress on
        /// behalf of another instance. The percent value is passed on without a range check.
        /// </summary>
        protected virtual async Task NotifyForProgressRecordTransferData(ConnectionManagerFtdiBase sender, int nSensorConnectionIndex, string filename, int percent)
        {
            if (OnNotifyProgressRecordTransferData != null)
            {
                await OnNotifyProgressRecordTransferData(sender, nSensorConnectionIndex, filename, percent);
            }
        }

        protected event NotifyEndRecordTransferData OnEndRecordTransferData
        {
            // Protected event backed by OnNotifyEndRecordTransferData and swapped with the same
            // compare-and-swap loop as the other events.
            add
            {
                NotifyEndRecordTransferData handler;
                NotifyEndRecordTransferData newHandler;
                do
                {
                    handler = OnNotifyEndRecordTransferData;
                    newHandler = (NotifyEndRecordTransferData)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyEndRecordTransferData, newHandler, handler) != handler);
            }
            remove
            {
                NotifyEndRecordTransferData handler;
                NotifyEndRecordTransferData newHandler;
                do
                {
                    handler = OnNotifyEndRecordTransferData;
                    newHandler = (NotifyEndRecordTransferData)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyEndRecordTransferData, newHandler, handler) != handler);
            }
        }

        private event NotifyEndFirmwareUpdateTransferData OnEndFirmwareUpdateTransferData
        {
            // This event is private, so only code inside this class can subscribe.
            // notifyEndFirmwareUpdateTransferDataAsync raises it.
            add
            {
                NotifyEndFirmwareUpdateTransferData handler;
                NotifyEndFirmwareUpdateTransferData newHandler;
                do
                {
                    handler = OnNotifyEndFirmwareUpdateTransferData;
                    newHandler = (NotifyEndFirmwareUpdateTransferData)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyEndFirmwareUpdateTransferData, newHandler, handler) != handler);
            }
            remove
            {
                NotifyEndFirmwareUpdateTransferData handler;
                NotifyEndFirmwareUpdateTransferData newHandler;
                do
                {
                    handler = OnNotifyEndFirmwareUpdateTransferData;
                    newHandler = (NotifyEndFirmwareUpdateTransferData)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref OnNotifyEndFirmwareUpdateTransferData, newHandler, handler) != handler);
            }
        }

        private bool IsNotifyEndFirmwareUpdateTransferDataSubscribed
        {
            get { return (OnNotifyEndFirmwareUpdateTransferData != null); }
        }

        /// <summary>
        /// Passes this instance and the success flag to the handlers. When nothing is subscribed
        /// the call completes at once.
        /// </summary>
        private async Task notifyEndFirmwareUpdateTransferDataAsync(bool finishedSuccessful)
        {
            if (OnNotifyEndFirmwareUpdateTransferData != null)
            {
                await OnNotifyEndFirmwareUpdateTransferData(this, finishedSuccessful);
            }
        }
        #endregion
    }
}
