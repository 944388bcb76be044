/*
 * Manages the one FTDI USB master that all instances of this connection manager share. The device
 * info and the primary and secondary handles live in static fields, so every instance sees the
 * same open device. ConnectSharedDevice finds the plugged device, fills in port and FT4222
 * settings and calls InitSharedCommunicationInterface. That method opens the handles, configures
 * either an FT4222 SPI/GPIO pair or a plain serial port, binds the read/write delegates and starts
 * the IO-error watch task. DisconnectSharedDevice, AbortSharedDevice and DisposeCurrentUSBMaster
 * cancel the listeners before CloseSharedConnection uninitializes and closes the handles. The rest
 * reports readiness, per-client streaming state and supported version lists, and sets the flags by
 * which starting data listening stops the async communication.
 */
using FTD2XX_NET;
using Helpers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TT_FTD2XX_NET;
using VisuPress;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
    {
        /// <summary>
        /// True as long as at least one handler is attached to OnNotifyEndRecordTransferData;
        /// RemoveEventHandler uses it to skip an already empty delegate.
        /// </summary>
        protected bool IsNotifyEndRecordTransferDataSubscribed => OnNotifyEndRecordTransferData != null;

        /// <summary>
        /// Set only for the duration of ConnectSharedDevice and read through
        /// IsSharedDeviceConnecting; the disconnect and abort flags below work the same way for
        /// their methods.
        /// </summary>
        private bool _isSharedDeviceConnecting = false;
        private bool _isSharedDeviceDisconnecting = false;
        private bool _isSharedDeviceAborting = false;
        /// <summary>
        /// Guards DisposeSharedDevice so it runs once; InitSharedCommunicationInterface resets it
        /// to false so a re-initialized device can be disposed again.
        /// </summary>
        private bool _isSharedDeviceDisposed = false;
        /// <summary>
        /// Backing field of StartingListenForData, which is cleared again once IsListeningForData
        /// is set to true.
        /// </summary>
        private bool _startingListenForData = false;
        /// <summary>
        /// Cleared by DisposeSharedDevice when the shared device is being disposed.
        /// </summary>
        private object m_SensorSimulation = null;

        /// <summary> Set once InitSharedCommunicationInterface has got through every configuration step. </summary>
        protected bool IsSharedCommunicationInterfaceSet { get; set; } = false;

        /// <summary> Source of the token that cancels the running IO-check loop (asyncCheckIOError). </summary>
        protected CancellationTokenSource TokenSourceForCheckIOErrorTask { get; set; } = null;

        /// <summary> Streaming status reported per client by the responses (the requested one is ShallStreamingState). </summary>
        protected StreamingStatus[] ClientStreamingStatus => _streamingStatus;

        /// <summary> Checks that the shared interface is set up, its connection open and the USB master still plugged without IO error. </summary>
        protected bool ValidateSharedDevice()
        {
            // The checks short-circuit left to right, so the costlier
            // IsCurrentUSBDeviceReadyToUse, which re-enumerates plugged devices and probes for IO
            // errors, runs only when the interface is set up and open.
            return this.IsSharedCommunicationInterfaceInitialized() && this.IsSharedConnectionOpen && this.IsCurrentUSBDeviceReadyToUse;
        }


        /// <summary>
        /// Detaches every handler from each notification delegate listed here. Each block runs only
        /// when its delegate has subscribers, so a null delegate is never touched.
        /// </summary>
        public virtual void RemoveEventHandler()
        {
            if (IsNotifyEventTransactionSubscribed)
            {
                // RemoveAll with the delegate as both source and value strips its whole invocation
                // list, so the result is null and the Is…Subscribed check turns false afterwards.
                this.OnNotifyEventTransaction = (NotifyEventTransaction)Delegate.RemoveAll(this.OnNotifyEventTransaction, this.OnNotifyEventTransaction);
            }
            if (IsNotifyListeningLiveDataResultSubscribed)
            {
                var list = this.OnNotifyListeningLiveDataResult.GetInvocationList();
                this.OnNotifyListeningLiveDataResult = (NotifyNewLiveData)Delegate.RemoveAll(this.OnNotifyListeningLiveDataResult, this.OnNotifyListeningLiveDataResult);
            }
            if (IsNotifyEndStreamLiveDataSubscribed)
            {
                var list = this.NotifyEndStreamLiveData.GetInvocationList();
                this.NotifyEndStreamLiveData = (NotifyEndStreamLiveData)Delegate.RemoveAll(this.NotifyEndStreamLiveData, this.NotifyEndStreamLiveData);
            }
            if (IsNotifyNewConnectionStateInfoSubscribed)
            {
                var list = this.NotifyNewConnectionStateInfo.GetInvocationList();
                this.NotifyNewConnectionStateInfo = (NotifyNewConnectionStateInfo)Delegate.RemoveAll(this.NotifyNewConnectionStateInfo, this.NotifyNewConnectionStateInfo);
            }
            if (IsNotifyDisturbedCommunicationSubscribed)
            {
                var list = this.OnNotifyDisturbedCommunication.GetInvocationList();
                this.OnNotifyDisturbedCommunication = (NotifyDisturbedCommunication)Delegate.RemoveAll(this.OnNotifyDisturbedCommunication, this.OnNotifyDisturbedCommunication);
            }
            if (IsNotifyNewRecordDataSubscribed)
            {
                var list = this.OnNotifyNewRecordData.GetInvocationList();
                this.OnNotifyNewRecordData = (NotifyNewRecordData)Delegate.RemoveAll(this.OnNotifyNewRecordData, this.OnNotifyNewRecordData);
            }
            if (IsNotifyEndStreamRecordDataSubscribed)
            {
                var list = this.OnNotifyEndStreamRecordData.GetInvocationList();
                this.OnNotifyEndStreamRecordData = (NotifyEndStreamRecordData)Delegate.RemoveAll(this.OnNotifyEndStreamRecordData, this.OnNotifyEndStreamRecordData);
            }
            if (IsNotifyEndFirmwareUpdateTransferDataSubscribed)
            {
                var list = this.OnNotifyEndFirmwareUpdateTransferData.GetInvocationList();
                this.OnNotifyEndFirmwareUpdateTransferData = (NotifyEndFirmwareUpdateTransferData)Delegate.RemoveAll(this.OnNotifyEndFirmwareUpdateTransferData, this.OnNotifyEndFirmwareUpdateTransferData);
            }
            if (IsNotifyProgressRecordTransferDataSubscribed)
            {
                var list = this.OnNotifyProgressRecordTransferData.GetInvocationList();
                this.OnNotifyProgressRecordTransferData = (NotifyProgressFileTransferData)Delegate.RemoveAll(this.OnNotifyProgressRecordTransferData, this.OnNotifyProgressRecordTransferData);
            }
            if (IsNotifyEndRecordTransferDataSubscribed)
            {
                var list = this.OnNotifyEndRecordTransferData.GetInvocationList();
                this.OnNotifyEndRecordTransferData = (NotifyEndRecordTransferData)Delegate.RemoveAll(this.OnNotifyEndRecordTransferData, this.OnNotifyEndRecordTransferData);
            }
            if(IsNotifyNewHandshakeStateSubscribed)
            {
                var list = this.NotifyNewHandshakeState.GetInvocationList();
                this.NotifyNewHandshakeState = (NotifyNewHandshakeState)Delegate.RemoveAll(this.NotifyNewHandshakeState, this.NotifyNewHandshakeState);
            }
            if (IsNotifyNewHandshakeInfoSubscribed)
            {
                var list = this.NotifyNewHandshakeInfo.GetInvocationList();
                this.NotifyNewHandshakeInfo = (HandshakeInfoEventHandler)Delegate.RemoveAll(this.NotifyNewHandshakeInfo, this.NotifyNewHandshakeInfo);
            }
        }

        /// <summary>
        /// Builds or reuses the device handles, opens them, and configures either the FT4222
        /// SPI/GPIO pair or a plain serial port. It then binds the read/write/clean delegates to
        /// the matching implementation. Any failing step returns false and leaves
        /// IsSharedCommunicationInterfaceSet false.
        /// </summary>
        protected bool InitSharedCommunicationInterface()
        {
            // Each of these four values must be present before anything is opened; a missing one
            // returns false with no log entry and leaves the existing handles and flags untouched.
            if(CurrentUSBMasterInfo == null) { return false; }
            if(CurrentPortSettings == null) { return false; }
            if(CurrentFT4222Settings == null) { return false; }
            if(CurrentUSBMasterInfo.ComPort == null) { return false; }
            // The port name is taken from the master's COM port, so the port settings always
            // follow the selected USB master.
            CurrentPortSettings.PortName = CurrentUSBMasterInfo.ComPort;
            // A plain serial master always gets a fresh handle, and any open old handle is closed
            // first. The FT4222 path keeps existing handles and only creates the ones that are
            // missing.
            if (!CurrentUSBMasterInfo.IsFT4222H0_Device)
            {
                if (SharedDevicePort != null)
                {
                    if (SharedDevicePort.IsOpen)
                    {
                        SharedDevicePort.Close();
                    }
                }
                SharedDevicePort = new TT_FTDI();
            }
            else
            {
                // SharedFTDIDevice_FT4222_A is just SharedDevicePort, so this creates channel A's
                // handle through the shared primary property.
                if (SharedFTDIDevice_FT4222_A == null)
                {
                    SharedDevicePort = new TT_FTDI();
                }
                if (SharedFTDIDevice_FT4222_B == null)
                {
                    SharedFTDIDevice_FT4222_B = new TT_FTDI();
                }
            }
            // Clearing IsSharedCommunicationInterfaceSet makes IsSharedConnectionOpen report
            // false. OpenSharedConnection therefore takes its open path, and the interface counts
            // as uninitialized until every step below succeeds.
            _isSharedDeviceDisposed = false;
            this.IsSharedCommunicationInterfaceSet = false;
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
            // Opens by the master's serial number; for an FT4222 this opens both channel A and,
            // under a derived serial number, channel B.
            OpenSharedConnection();

            // Read and write timeouts in milliseconds come from the port settings and are cast to
            // uint for the driver; a failure aborts before any delegate is bound.
            ftStatus = SharedDevicePort.SetTimeouts((uint)this.CurrentPortSettings.SerialPortReadTimeoutInMS, (uint)this.CurrentPortSettings.SerialPortWriteTimeoutInMS);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen der Timeouts fehlgeschlagen!");
                return false;
            }
            // From here the two device kinds differ: the FT4222 path routes the shared
            // read/write/clean/size delegates to the SPI slave buffers, the other path to the
            // serial buffers.
            if (CurrentUSBMasterInfo.IsFT4222H0_Device)
            {
                this.CleanBufferForRead = new CleanReadBuffer(this.Clean_SPISlave_InputBuffer);
                this.CleanBufferForWrite = new CleanWriteBuffer(this.Clean_SPISlave_OutputBuffer);
                this.GetBufferSizeForRead = new GetBufferSize(this.GetByteSizeOf_SPISlave_InputBuffer);
                this.ReadFromDevice = new ReadBytesFromBuffer(this.ReadBytesFrom_SPISlave_InputBuffer);
                this.GetBufferSizeForWrite = new GetBufferSize(this.GetByteSizeOf_SPISlave_OutputBuffer);
                this.WriteToDevice = new WriteBytesToBuffer(this.WriteBytesTo_SPISlave_OutputBuffer);
                // Latency is set on the primary handle, which for an FT4222 is channel A.
                ftStatus = SharedDevicePort.SetLatency(2);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen des SPI Latency fehlgeschlagen");
                    return false;
                }
                // Clock, SPI slave protocol and driving strengths go to channel A through its SPI
                // view, in this order. The suspend-out and GPIO pin directions go to channel B
                // through its GPIO view.
                TT_FTDI.FT4222_STATUS ft422Status = this.SharedFTDIDevice_SPI.FT4222_SetClock(this.CurrentFT4222Settings.ClockRate);
                if (ft422Status != TT_FTDI.FT4222_STATUS.FT4222_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen der ClockRate fehlgeschlagen!");
                    return false;
                }
                ft422Status = this.SharedFTDIDevice_SPI.FT4222_SPISlave_InitEx(this.CurrentFT4222Settings.SPI_SlaveProtocol);
                if (ft422Status != TT_FTDI.FT4222_STATUS.FT4222_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen des SPI Init fehlgeschlagen!");
                    return false;
                }
                ft422Status = this.SharedFTDIDevice_SPI.FT4222_SPI_SetDrivingStrength(this.CurrentFT4222Settings.SPI_ClockStrength, this.CurrentFT4222Settings.SPI_IOStrength, this.CurrentFT4222Settings.SPI_SSOStrength);
                if (ft422Status != TT_FTDI.FT4222_STATUS.FT4222_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen des SPI Init fehlgeschlagen!");
                    return false;
                }
                ft422Status = this.SharedFTDIDevice_GPIO.FT4222_SetSuspendOut(this.CurrentFT4222Settings.GPIO_Suspendout);
                if (ft422Status != TT_FTDI.FT4222_STATUS.FT4222_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen des GPIO Suspendout fehlgeschlagen!");
                    return false;
                }
                ft422Status = this.SharedFTDIDevice_GPIO.FT4222_GPIO_Init(this.CurrentFT4222Settings.GPIO_PinDirections);
                if (ft422Status != TT_FTDI.FT4222_STATUS.FT4222_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen des GPIO Init fehlgeschlagen!");
                    return false;
                }
            }
            else
            {
                this.CleanBufferForRead = new CleanReadBuffer(this.Clean_Serial_InputBuffer);
                this.CleanBufferForWrite = new CleanWriteBuffer(this.Clean_Serial_OutputBuffer);
                this.GetBufferSizeForRead = new GetBufferSize(this.GetByteSizeOf_Serial_InputBuffer);
                this.ReadFromDevice = new ReadBytesFromBuffer(this.ReadBytesFrom_Serial_InputBuffer);
                this.GetBufferSizeForWrite = new GetBufferSize(this.GetByteSizeOf_Serial_OutputBuffer);
                this.WriteToDevice = new WriteBytesToBuffer(this.WriteBytesTo_Serial_OutputBuffer);
                // Latency is set before baud rate and data characteristics; any failing step logs
                // and returns false without reverting the ones already applied.
                ftStatus = SharedDevicePort.SetLatency(2);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen der Latenz fehlgeschlagen!");
                    return false;
                }
                ftStatus = SharedDevicePort.SetBaudRate((uint)this.CurrentPortSettings.BaudRate);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen der Baudrate fehlgeschlagen!");
                    return false;
                }

                // Writes the fallback back into CurrentPortSettings, so the settings object itself
                // reports One afterwards and later readers see the value actually used.
                if (this.CurrentPortSettings.StopBits == StopBits.One5)
                {
                    Logger.LogWarn("1.5 stop bits not supported for TT_FTDI direct communication -> using 1 stop bits as fallback!");
                    this.CurrentPortSettings.StopBits = StopBits.One;
                }
                // DataBits, StopBits and Parity are passed to the driver as their numeric enum
                // values cast to byte.
                ftStatus = SharedDevicePort.SetDataCharacteristics((byte)this.CurrentPortSettings.DataBits, (byte)this.CurrentPortSettings.StopBits, (byte)this.CurrentPortSettings.Parity);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen der DataCharacteristics (DataBits,StopBits,Parity) fehlgeschlagen!");
                    return false;
                }

                // Handshake.None keeps mode 0. The XON/XOFF characters are 0 except in XON/XOFF mode.
                UInt16 uiHandshakeMode = 0;
                // These stay 0 unless XON/XOFF flow control is chosen.
                byte ucXON = 0;
                byte ucXOFF = 0;
                // Rts maps to RTS/CTS flow control and XOn to XON/XOFF; None keeps mode 0, and any
                // other handshake value is logged and rejected.
                if (this.CurrentPortSettings.HandshakeMode == Handshake.Rts)
                {
                    uiHandshakeMode = FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS;
                }
                else if (this.CurrentPortSettings.HandshakeMode == Handshake.XOn)
                {
                    uiHandshakeMode = FTDI.FT_FLOW_CONTROL.FT_FLOW_XON_XOFF;
                    // The conventional XON and XOFF control characters the driver uses to pause
                    // and resume transfer.
                    ucXON = 0x11;
                    ucXOFF = 0x13;
                }
                else if(this.CurrentPortSettings.HandshakeMode != Handshake.None)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! HandshakeMode wird nicht unterstützt (nur None,RTS und xOn/xOff)!");
                    return false;
                }
                ftStatus = SharedDevicePort.SetFlowControl(uiHandshakeMode, ucXON, ucXOFF);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    Logger.LogError("InitSharedCommunicationInterface(...) failed! Setzen des HandshakeMode fehlgeschlagen!");
                    return false;
                }
            }
            // Reached only when every configuration step succeeded, so this flag marks a fully
            // configured interface.
            this.IsSharedCommunicationInterfaceSet = true;
            // Watches the open port for IO errors (USB unplug); CloseSharedConnection cancels it.
            this.StartIOErrorCheckTask();
            // Also requires the needed handles to be non-null, so the result reflects both the
            // configuration and the handle state.
            return this.IsSharedCommunicationInterfaceInitialized();
        }

        /// <summary>
        /// With a known FT4222 master both handles A and B must exist; otherwise, including when no
        /// master info is set, only the primary handle must. In every case
        /// IsSharedCommunicationInterfaceSet must be true.
        /// </summary>
        public bool IsSharedCommunicationInterfaceInitialized()
        {
            if (CurrentUSBMasterInfo != null)
            {
                if (CurrentUSBMasterInfo.IsFT4222H0_Device)
                {
                    if (this.SharedFTDIDevice_FT4222_A == null) { return false; }
                    if (this.SharedFTDIDevice_FT4222_B == null) { return false; }
                }
                else
                {
                    if (this.SharedDevicePort == null) { return false; }
                }
            }
            else
            {
                if (this.SharedDevicePort == null) { return false; }
            }

            if (!this.IsSharedCommunicationInterfaceSet) { return false; }
            return true;
        }

        /// <summary>
        /// Raises a property-changed notification on every assignment, including null from
        /// DisposeSharedDevice.
        /// </summary>
        public PortSettings CurrentPortSettings
        {
            get { return m_SerialPortSettings; }
            set
            {
                m_SerialPortSettings = value;
                this.NotifyPropertyChanged(nameof(this.CurrentPortSettings));
            }
        }

        /// <summary>
        /// Backed by a static field, so all instances share one master info; the change
        /// notification is raised only on the instance that set it.
        /// </summary>
        public FTDI_USBDeviceInfo CurrentUSBMasterInfo
        {
            get => ConnectionManagerFtdiBase._currentDevice;
            set
            {
                ConnectionManagerFtdiBase._currentDevice = value;
                this.NotifyPropertyChanged(nameof(this.CurrentUSBMasterInfo));
            }
        }

        /// <summary>
        /// Static primary handle shared by all instances; its setter raises no notification.
        /// </summary>
        public TT_FTDI SharedDevicePort
        {
            get => ConnectionManagerFtdiBase._ftdiDevice;
            protected set
            {
                ConnectionManagerFtdiBase._ftdiDevice = value;
            }
        }
        /// <summary>
        /// Alias of SharedDevicePort, so FT4222 channel A and the plain serial port use the same
        /// static handle.
        /// </summary>
        public TT_FTDI SharedFTDIDevice_FT4222_A
        {
            get => this.SharedDevicePort;
        }
        /// <summary>
        /// Channel A seen through its SPI interface; the FT4222 clock and SPI slave settings are
        /// applied through this view.
        /// </summary>
        public IFT4222_SPI SharedFTDIDevice_SPI
        {
            get => this.SharedFTDIDevice_FT4222_A;
        }
        /// <summary>
        /// Static secondary handle, used only for the FT4222 GPIO channel.
        /// </summary>
        public TT_FTDI SharedFTDIDevice_FT4222_B
        {
            get => ConnectionManagerFtdiBase._ftdiDeviceSecondary;
            protected set
            {
                ConnectionManagerFtdiBase._ftdiDeviceSecondary = value;
            }
        }
        /// <summary>
        /// Channel B seen through its GPIO interface; suspend-out and pin directions are applied
        /// through this view.
        /// </summary>
        public IFT4222_GPIO SharedFTDIDevice_GPIO
        {
            get => this.SharedFTDIDevice_FT4222_B;
        }

        public FT4222Settings CurrentFT4222Settings
        {
            get => m_FT4222Settings;
            set
            {
                m_FT4222Settings = value;
                this.NotifyPropertyChanged(nameof(this.CurrentFT4222Settings));
            }
        }
        /// <summary>
        /// Full master firmware strings of the form "Version x.y.z"; derived classes may replace
        /// the list through the protected setter.
        /// </summary>
        public List<string> SupportedFW_Master_Comm { get; protected set; } = new List<string>
        {
            "Version 2.4.3",
            "Version 2.4.4",
            "Version 2.5.0",
            "Version 2.5.1",
            "Version 2.5.2",
            "Version 2.5.3",
			"Version 2.5.4",
            "Version 2.5.5",
            "Version 2.5.6",
            "Version 2.5.7",
            "Version 2.5.8",
			"Version 2.6.0",
            "Version 2.6.1",
			"Version 2.6.2",
			"Version 2.6.3",
			"Version 2.6.4",
            "Version 2.6.5",
            "Version 2.6.6"
        };
        /// <summary>
        /// Client hardware revisions in the form "Version x.y".
        /// </summary>
        public List<string> SupportedHW_Client { get; protected set; } = new List<string>
        {
            "Version 1.1",
            "Version 1.2"
        };
        /// <summary>
        /// Client communication firmware strings with a four-digit number, e.g. "Version 0009".
        /// </summary>
        public List<string> SupportedFW_Client_Comm { get; protected set; } = new List<string>
        {
            "Version 0009",
            "Version 0010",
            "Version 0011",
            "Version 0012",
            "Version 0014",
			"Version 0015",
			"Version 0016",
            "Version 0017",
            "Version 0018",
            "Version 0019",
			"Version 0020",
			"Version 0021",
			"Version 0022",
			"Version 0023",
			"Version 0026"
		};
        /// <summary>
        /// Client microcontroller firmware strings in the same four-digit form.
        /// </summary>
        public List<string> SupportedFW_Client_uC { get; protected set; } = new List<string>
        {
            "Version 0019",
            "Version 0020",
            "Version 0021",
            "Version 0022",
            "Version 0024",
			"Version 0031",
			"Version 0032",
			"Version 0033",
            "Version 0035",
            "Version 0036",
            "Version 0037",
			"Version 0038",
			"Version 0039",
			"Version 0040"
		};
        /// <summary>
        /// Major forms of the entries above without the "Version " prefix; for the master firmware
        /// only the first two parts are kept, e.g. "2.5" for "Version 2.5.3".
        /// </summary>
        public List<string> SupportedFW_Master_Comm_MAJOR { get; protected set; } = new List<string>
        {
            "2.4",
            "2.5",
            "2.6"
        };
        public List<string> SupportedHW_Client_MAJOR { get; protected set; } = new List<string>
        {
            "1.1",
            "1.2"
        };
        /// <summary>
        /// Same numbers as SupportedFW_Client_Comm without the "Version " prefix.
        /// </summary>
        public List<string> SupportedFW_Client_Comm_MAJOR { get; protected set; } = new List<string>
        {
            "0009",
            "0010",
            "0011",
            "0012",
            "0014",
			"0015",
			"0016",
			"0017",
            "0018",
			"0019",
			"0020",
			"0021",
			"0022",
			"0023",
			"0026"
		};
        /// <summary>
        /// Same numbers as SupportedFW_Client_uC without the "Version " prefix.
        /// </summary>
        public List<string> SupportedFW_Client_uC_MAJOR { get; protected set; } = new List<string>
        {
            "0019",
            "0020",
            "0021",
            "0022",
            "0024",
            "0031",
            "0032",
            "0033",
            "0035",
            "0036",
            "0037",
            "0038",
            "0039",
            "0040"
        };
        public bool IsSensorConnected(int nSensorConnectionIndex)
        {
            // An invalid index counts as not connected, so callers need no separate range check.
            if (!this.IsValidConnectionIndex(nSensorConnectionIndex))
                return false;
            return this.IsCompatibleClientAndSensorConnected(nSensorConnectionIndex);
        }

        /// <summary>
        /// A client is ready only if all four Communication arrays exist and reach the index, and
        /// both the client and its sensor are ready and compatible.
        /// </summary>
        public bool IsSensorClientReadyToStream(int nSensorConnectionIndex)
        {
            if (!this.IsValidConnectionIndex(nSensorConnectionIndex))
                return false;
            // No USB device set for this index means not ready, before the Communication arrays
            // are even looked at.
            if (!this.IsUSBDeviceSet(nSensorConnectionIndex))
                return false;
            if(Communication != null)
            {
                // Each array is checked for null and for covering the index, so a short or missing
                // array yields false instead of an exception.
                if (Communication.ReadyClients != null && nSensorConnectionIndex < Communication.ReadyClients.Length &&
                    Communication.CompatibleClients != null && nSensorConnectionIndex < Communication.CompatibleClients.Length &&
                    Communication.ReadySensors != null && nSensorConnectionIndex < Communication.ReadySensors.Length &&
                    Communication.CompatibleSensors != null && nSensorConnectionIndex < Communication.CompatibleSensors.Length)
                {
                    return Communication.ReadyClients[nSensorConnectionIndex] && 
                        Communication.CompatibleClients[nSensorConnectionIndex] &&
                        Communication.ReadySensors[nSensorConnectionIndex] && Communication.CompatibleSensors[nSensorConnectionIndex];
                }
            }
            return false;
        }

        /// <summary>
        /// Indexes DataStreamingStarted directly without a range check, so the caller must pass a
        /// valid client index; IsReading performs the same lookup with the check.
        /// </summary>
        public bool IsDataStreamingStarted(int clientIdx)
        {
            return DataStreamingStarted[clientIdx];
        }

        /// <summary>
        /// Treats an invalid index or a disconnected sensor as canceled, so the result is true
        /// unless the sensor is connected and streaming has started.
        /// </summary>
        public bool IsSensorListeningCanceled(int nSensorConnectionIndex)
        {
            if (!this.IsValidConnectionIndex(nSensorConnectionIndex))
                return true;
            if (!this.IsSensorConnected(nSensorConnectionIndex))
                return true;
            return !this.IsDataStreamingStarted(nSensorConnectionIndex);
        }

        /// <summary>
        /// The index is only a gate: CancelListeningData takes no index, so a valid connected index
        /// cancels the shared data listening.
        /// </summary>
        public void CancelListening(int nSensorConnectionIndex)
        {
            if (!this.IsValidConnectionIndex(nSensorConnectionIndex))
                return;
            if (!this.IsSensorConnected(nSensorConnectionIndex))
                return;
            this.CancelListeningData();
        }

        public bool IsSharedDeviceConnecting => _isSharedDeviceConnecting;

        /// <summary>
        /// Initialization runs when no shared interface is set up yet or its connection was closed;
        /// an initialized, open device is just validated. New connections default to 921600 baud
        /// and a copy of the default FT4222 settings. The connecting flag is cleared in finally, even when an exception is thrown.
        /// </summary>
        public async Task<bool> ConnectSharedDevice(string pnpDeviceId)
        {
            // Looks the PnP device ID up among the currently plugged devices; if it is not
            // plugged, false comes back before any flag or setting changes.
            FTDI_USBDeviceInfo foundInfo = this.GetPluggedUSBDevice(pnpDeviceId);
            if(foundInfo == null)
            {
                return await Task.FromResult(false);
            }

            _isSharedDeviceConnecting = true;
            try
            {
                // A device that is already initialized and open is kept as is, so connecting again
                // does not replace its settings.
                if (!this.IsSharedCommunicationInterfaceInitialized() || !this.IsSharedConnectionOpen)
                {
                    this.CurrentUSBMasterInfo = foundInfo;
                    // New port settings use the master's COM port at 921600 baud.
                    this.CurrentPortSettings = new PortSettings(this.CurrentUSBMasterInfo.ComPort, 921600);
                    // A copy is made so changes to the current settings do not alter
                    // DefaultFT4222Settings.
                    this.CurrentFT4222Settings = new FT4222Settings(this.DefaultFT4222Settings);
                    // The return value is not used here; ValidateSharedDevice below decides the
                    // result, which also covers a device unplugged or failing in the meantime.
                    this.InitSharedCommunicationInterface();
                }
                // The awaited tasks are already completed, so the method runs synchronously on the
                // caller's thread.
                return await Task.FromResult(this.ValidateSharedDevice());
            }
            finally
            {
                _isSharedDeviceConnecting = false;
            }
            return await Task.FromResult(false);
        }

        public bool IsSharedDeviceDisconnecting => _isSharedDeviceDisconnecting;

        public bool DisconnectSharedDevice()
        {
            _isSharedDeviceDisconnecting = true;
            try
            {
                // Returns false without touching anything when the interface was never set up or
                // was already disposed.
                if (!this.IsSharedCommunicationInterfaceInitialized())
                {
                    return false;
                }
                this.CancelListeningAsyncCommunication();
                this.CancelListeningData();
                // Blocks the calling thread for one second after the cancel requests before the
                // handles are closed.
                Task.Delay(1000).Wait();
                // Closing also cancels the IO-error check and notifies IsSharedConnectionOpen;
                // errors are only logged, so true is returned even if closing failed.
                this.CloseSharedConnection();
            }
            finally
            {
                _isSharedDeviceDisconnecting = false;
            }
            return true;
        }

        public bool IsSharedDeviceAborting => _isSharedDeviceAborting;

        /// <summary>
        /// Like DisconnectSharedDevice but without the one-second pause, and it disposes this
        /// instance after closing.
        /// </summary>
        public bool AbortSharedDevice()
        {
            _isSharedDeviceAborting = true;
            try
            {
                if (!this.IsSharedCommunicationInterfaceInitialized())
                {
                    return false;
                }
                this.CancelListeningAsyncCommunication();
                this.CancelListeningData();
                this.CloseSharedConnection();
                this.Dispose();
            }
            finally
            {
                _isSharedDeviceAborting = false;
            }
            return true;
        }

        public bool IsSharedDeviceDisposed => _isSharedDeviceDisposed;

        /// <summary>
        /// Cancels the listeners and closes the connection before dropping the handles, so the
        /// static handles are released only after they were closed.
        /// </summary>
        public virtual void DisposeCurrentUSBMaster()
        {
            this.CancelListeningAsyncCommunication();
            this.CancelListeningData();
            this.CloseSharedConnection();
            this.DisposeSharedDevice(true);
        }

        protected void DisposeSharedDevice(bool isSharedSensorDeviceDisposing)
        {
            // A second call does nothing until InitSharedCommunicationInterface resets the flag.
            if (this.IsSharedDeviceDisposed)
            {
                return;
            }
            if (isSharedSensorDeviceDisposing)
            {
                // Handles and settings are cleared only while the interface counts as initialized;
                // otherwise the device is just marked disposed.
                if (this.IsSharedCommunicationInterfaceInitialized())
                {
                    // These are the static handles, so clearing them drops the device for every
                    // instance, not only this one.
                    _ftdiDevice = null;
                    _ftdiDeviceSecondary = null;
                    CurrentUSBMasterInfo = null;
                    CurrentPortSettings = null;
                    CurrentFT4222Settings = null;
                    this.IsSharedCommunicationInterfaceSet = false;
                }
                if (m_SensorSimulation != null)
                {
                    m_SensorSimulation = null;
                }
            }
            _isSharedDeviceDisposed = true;
        }

        /// <summary>
        /// Re-enumerates plugged devices on each read, so an unplugged master reads false even
        /// while its handle still reports open; it then checks for an IO error on the device.
        /// </summary>
        protected bool IsCurrentUSBDeviceReadyToUse
        {
            get
            {
                if (this.CurrentUSBMasterInfo == null)
                {
                    return false;
                }
                FTDI_USBDeviceInfo foundInfo = this.GetPluggedUSBDevice(this.CurrentUSBMasterInfo.PnPDeviceId);
                if (foundInfo == null)
                {
                    return false;
                }
                if (this.CheckForIOError())
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Set by StartIOErrorCheckTask and cleared by CancelCheckIOErrorTask.
        /// CheckIOErrorNotificationSent is reset on each start.
        /// </summary>
        protected bool ShallCheckIOError { get; set; } = false;
        protected bool CheckIOErrorNotificationSent { get; set; } = false;
        protected object AsyncCheckIOErrorTaskLock { get; } = new object();
        protected bool IsCheckIOErrorTaskFinished { get; set; } = true;

        /// <summary>
        /// Requests cancellation only once per token source and clears ShallCheckIOError, but does
        /// not wait for the running task to end.
        /// </summary>
        public virtual void CancelCheckIOErrorTask()
        {
            if (TokenSourceForCheckIOErrorTask != null)
            {
                if (!TokenSourceForCheckIOErrorTask.IsCancellationRequested)
                {
                    TokenSourceForCheckIOErrorTask.Cancel();
                }
            }
            this.ShallCheckIOError = false;
        }

        public virtual void StartIOErrorCheckTask()
        {
            bool startTask = false;
            // A new watch task starts only when none exists or the previous one ran to completion;
            // a running, canceled or faulted task is not replaced.
            if (CheckIOErrorTask == null)
            {
                startTask = true;
            }
            else if (CheckIOErrorTask.Status == TaskStatus.RanToCompletion)
            {
                startTask = true;
            }

            if (startTask)
            {
                this.ShallCheckIOError = true;
                this.CheckIOErrorNotificationSent = false;
                // Each start gets a fresh token source, so a cancel issued for the previous task
                // does not affect the new one.
                TokenSourceForCheckIOErrorTask = new CancellationTokenSource();
                // LongRunning gives the check loop its own thread instead of a pool thread; it is
                // scheduled on TaskScheduler.Current of the caller.
                this.CheckIOErrorTask = Task.Factory.StartNew(asyncCheckIOError, TokenSourceForCheckIOErrorTask.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
            }

        }

        protected bool IsSharedConnectionOpen
        {
            get
            {
                // Reads false whenever the interface is not fully set up, including during
                // InitSharedCommunicationInterface before its last step.
                if (!this.IsSharedCommunicationInterfaceInitialized())
                {
                    return false;
                }
                if (this.CurrentUSBMasterInfo.IsFT4222H0_Device)
                {
                    // An FT4222 counts as open only when both channels are open.
                    return this.SharedFTDIDevice_FT4222_A.IsOpen && this.SharedFTDIDevice_FT4222_B.IsOpen;
                }
                else
                {
                    return this.SharedDevicePort.IsOpen;
                }
            }
        }

        protected bool OpenSharedConnection()
        {
            // Requires CurrentUSBMasterInfo to be set, since its serial number is read directly.
            return OpenSharedConnectionBasePrivate(this.CurrentUSBMasterInfo.SerialNumber);
        }

        private bool OpenSharedConnectionBasePrivate(string serialNumber)
        {
            // The returned value has two meanings: after opening it is true on success, while on
            // an already open connection it notifies listeners and reports the current open state.
            if (!this.IsSharedConnectionOpen)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                if (!this.CurrentUSBMasterInfo.IsFT4222H0_Device)
                {
                    if (this.SharedDevicePort == null)
                    {
                        Logger.LogError("Open() failed for FTDI Device! Handle is null!");
                        return false;
                    }
                    // The plain serial path opens by the serial number passed in.
                    ftStatus = this.SharedDevicePort.OpenBySerialNumber(serialNumber);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        Logger.LogError("Open() failed! Öffnen der Verbindung mit dem Gerät nicht möglich!");
                        return false;
                    }
                }
                else if (this.CurrentUSBMasterInfo.IsFT4222H0_SPI_Device)
                {
                    if (this.SharedFTDIDevice_FT4222_A == null)
                    {
                        Logger.LogError("Open() failed for SPI Device! Handle is null!");
                        return false;
                    }
                    ftStatus = this.SharedFTDIDevice_FT4222_A.OpenBySerialNumber(this.CurrentUSBMasterInfo.SerialNumber);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        Logger.LogError("Open() failed for SPI Device! Öffnen der Verbindung mit dem Gerät nicht möglich!");
                        return false;
                    }

                    /* Entspricht wenn ein SPI-Device verwendet wird, z.B. 58A8 wenn SPI-Interface = 58A8A, und dann Kanal 0 vom FT4222 Chip, also wird für den GPIO Kanal 1 verwendet --> entspricht 58A8B */
                    string spiGPIOSerialNumber = this.CurrentUSBMasterInfo.SerialNumber.Substring(0, this.CurrentUSBMasterInfo.SerialNumber.Length - 1) + this.CurrentUSBMasterInfo.SerialNumber_GPIO;
                    if (this.SharedFTDIDevice_FT4222_B == null)
                    {
                        Logger.LogError("Open() failed for SPI Device! Handle is null!");
                        return false;
                    }
                    // Channel B is opened by the master's serial number with its last character
                    // replaced by SerialNumber_GPIO.
                    ftStatus = this.SharedFTDIDevice_FT4222_B.OpenBySerialNumber(spiGPIOSerialNumber);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        Logger.LogError("Open() failed for GPIO Device! Öffnen der Verbindung mit dem Gerät nicht möglich!");
                        return false;
                    }
                }
                return true;
            }
            NotifyPropertyChanged(nameof(this.IsSharedConnectionOpen));
            return this.IsSharedConnectionOpen;
        }

        protected void CloseSharedConnection()
        {
            if (!this.IsSharedCommunicationInterfaceInitialized())
            {
                return;
            }
            // The listeners and the IO-error check are told to stop before the handles they read
            // from are closed.
            this.CancelListeningAsyncCommunication();
            this.CancelListeningData();
            this.CancelCheckIOErrorTask();
            if (this.IsSharedConnectionOpen)
            {
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                if (this.CurrentUSBMasterInfo.IsFT4222H0_Device)
                {
                    if (this.SharedFTDIDevice_FT4222_A != null)
                    {
                        // Each FT4222 channel is uninitialized before it is closed; a failure is
                        // logged and the remaining steps still run.
                        TT_FTDI.FT4222_STATUS ft422Status = this.SharedFTDIDevice_FT4222_A.FT4222_UnInitialize();
                        if (ft422Status != TT_FTDI.FT4222_STATUS.FT4222_OK)
                        {
                            Logger.LogError("Uninitialize() failed! Schließen der Verbindung mit dem Gerät SharedFTDIDevice_FT4222_A nicht möglich!");
                        }
                        ftStatus = this.SharedFTDIDevice_FT4222_A.Close();
                        if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            Logger.LogError("Close() failed! Schließen der Verbindung mit dem Gerät SharedFTDIDevice_FT4222_A nicht möglich!");
                        }
                    }
                    if (this.SharedFTDIDevice_FT4222_B != null)
                    {
                        TT_FTDI.FT4222_STATUS ft422Status = this.SharedFTDIDevice_FT4222_B.FT4222_UnInitialize();
                        if (ft422Status != TT_FTDI.FT4222_STATUS.FT4222_OK)
                        {
                            Logger.LogError("Uninitialize() failed! Schließen der Verbindung mit dem Gerät SharedFTDIDevice_FT4222_B nicht möglich!");
                        }
                        ftStatus = this.SharedFTDIDevice_FT4222_B.Close();
                        if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            Logger.LogError("Close() failed! Schließen der Verbindung mit dem Gerät SharedFTDIDevice_FT4222_B nicht möglich!");
                        }
                    }
                }
                else
                {
                    // With no primary handle the method returns here, skipping the stop calls and
                    // the notification below.
                    if (this.SharedDevicePort == null) { return; }
                    ftStatus = this.SharedDevicePort.Close();
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        Logger.LogError("Close() failed! Schließen der Verbindung mit dem Gerät nicht möglich!");
                    }
                }
            }
            // Stopping the loops and notifying IsSharedConnectionOpen runs even when the
            // connection was already closed.
            this.StopAsyncCommunication();
            this.StopListeningData();
            NotifyPropertyChanged(nameof(this.IsSharedConnectionOpen));
        }

        /// <summary>
        /// Compares the requested state from ShallStreamingState, not the state reported by the
        /// client.
        /// </summary>
        public bool IsClientLiveStreaming(int nConnectionIndex)
        {
            return (this.GetShallStreamingState(nConnectionIndex) == StreamingStatus.StreamingLiveData);
        }

        /// <summary>
        /// Unlike IsClientLiveStreaming, this scans the streaming states reported by the clients.
        /// </summary>
        public bool IsAtLeastOneClientLiveStreaming
        {
            get
            {
                for (int i = 0; i < this.ClientStreamingStatus.Length; i++)
                {
                    if (this.ClientStreamingStatus[i] == StreamingStatus.StreamingLiveData)
                        return true;
                }
                return false;
            }
        }

        public bool IsClientRecordStreaming(int nConnectionIndex)
        {
            return (this.GetShallStreamingState(nConnectionIndex) == StreamingStatus.StreamingRecordData);
        }

        public bool IsAtLeastOneClientRecordStreaming
        {
            get
            {
                for (int i = 0; i < this.ClientStreamingStatus.Length; i++)
                {
                    if (this.ClientStreamingStatus[i] == StreamingStatus.StreamingRecordData)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Requested streaming state per client; ClientStreamingStatus holds what the clients
        /// report back.
        /// </summary>
        protected StreamingStatus[] ShallStreamingState { get => _requestedStreamingStatus; set => _requestedStreamingStatus = value; }

        /// <summary>
        /// Unknown is returned for an invalid index or when no requested states exist yet.
        /// </summary>
        public StreamingStatus GetShallStreamingState(int nConnectionIndex)
        {
            if (!this.IsValidConnectionIndex(nConnectionIndex))
                return StreamingStatus.Unknown;
            if (_requestedStreamingStatus == null)
                return StreamingStatus.Unknown;
            return _requestedStreamingStatus[nConnectionIndex];
        }

        /// <summary>
        /// Returns the reported state for the index, with the same Unknown fallbacks as
        /// GetShallStreamingState.
        /// </summary>
        public StreamingStatus IsStreamingStateClient(int nConnectionIndex)
        {
            if (!this.IsValidConnectionIndex(nConnectionIndex))
                return StreamingStatus.Unknown;
            if (this.ClientStreamingStatus == null)
                return StreamingStatus.Unknown;
            return this.ClientStreamingStatus[nConnectionIndex];
        }

        protected object ListenLock { get; } = new object();
        protected bool IsListenThreadFinished { get; set; } = true;

        /// <summary>
        /// Same lookup as IsDataStreamingStarted but returns false for an invalid index instead of
        /// indexing out of range.
        /// </summary>
        public virtual bool IsReading(int nConnectionIndex)
        {
            if (!this.IsValidConnectionIndex(nConnectionIndex))
                return false;
            return this.DataStreamingStarted[nConnectionIndex];
        }

        protected bool IsPollingData { get; set; } = false;

        /// <summary>
        /// True only while data listening runs, has been requested and no stop is pending.
        /// </summary>
        public bool UsingStreamingBypass
        {
            get
            {
                return this.IsListeningForData && !this.ShallStopListeningData && this.ShallListeningData;
            }
        }

        /// <summary>
        /// Same three-way check for the async default communication loop.
        /// </summary>
        public bool UsingAsyncDefaultCommunication
        {
            get
            {
                return this.IsListeningForAsyncCommunication && !this.ShallStopListeningAsyncCommunication && this.ShallListeningAsyncCommunication;
            }
        }

        protected bool StartingListenForData
        {
            get => _startingListenForData;
            set
            {
                // Setting this to true stops a running async communication loop first, so data
                // listening starts with that loop stopped.
                if (value)
                {
                    if (this.IsListeningForAsyncCommunication)
                    {
                        this.StopAsyncCommunication();
                    }
                }
                _startingListenForData = value;
            }
        }

        protected bool IsListeningForData
        {
            get => _isListening;
            set
            {
                if (value)
                {
                    // Once listening is actually running, the starting phase is over, so
                    // StartingListenForData is cleared before the new state is stored.
                    this.StartingListenForData = false;
                }
                _isListening = value;
            }
        }
    }
}
