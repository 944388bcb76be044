/*
 * Sets up a USB WiFi master and then waits for clients and sensors to be ready. SetUSBDevice
 * pauses streaming and stops the current communication. It then reads the master's properties and
 * checks they are compatible, reads the SSID (writing one if it is still uninitialized) and the
 * channel, and stores the device. It can instead reset a shared port that looks blocked.
 * HandleClientSensorHandshake only acts when CurrentUSBDevice, which SetUSBDevice sets on success,
 * is non-null. WaitForConnectedMaster polls for FTDI devices until at least one passes its filters
 * or the wait is canceled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
    {
        /// <summary> Whether streaming may run: off while SetUSBDevice sets up a master. </summary>
        private bool m_bStreamingEnabled = true;

        /// <summary>
        /// Returns true only when the master is compatible and its data rate settings match.
        /// Cancellation and other exceptions are logged and swallowed, so they also yield false.
        /// </summary>
        public async Task<bool> SetUSBDevice(FTDI_USBDeviceInfo device)
        {
            bool bResult = false;
            // Stays false after the call unless at least one client is live streaming when the
            // finally block runs.
            m_bStreamingEnabled = false;
            try
            {
                if (ConnectionScreenCtrl != null)
                    ConnectionScreenCtrl.ActivateMaster(MASTERID);

                bool bDataRateSettingsMatching = false;
                bool bCommunicationStopped = await StopCurrentCommunication(device);

                ShowDescription(GetResourceString("ConnectionScreenMsg_LoadCurrentSetup"));

                // Builds the SSID written to an uninitialized master: eight zero characters plus
                // the serial number, so serial "AB12" gives "00000000AB12".
                string strDesiredSSID = "00000000" + device.SerialNumber;
                Dictionary<ushort, byte[]> dictMasterProperties = await GetDeviceProperties(device.PnPDeviceId, ADDR_MASTER);
                // The dictionary is passed by ref and may be replaced. Both flags must be true for
                // the device to be accepted further down.
                CheckMasterCompatibility(device.PnPDeviceId, MASTERID, ref dictMasterProperties,
                                         out bDataRateSettingsMatching, out bool masterOK);
                if (masterOK == true && bDataRateSettingsMatching == true)
                {
                    // The properties are stored only on the compatible path, so a rejected master
                    // leaves the previous dictionary in place.
                    MasterPropertyDictionary = dictMasterProperties;
                    string strNetworkSSID = await GetSSID(device.PnPDeviceId);
                    // When the SSID read returns null the method still goes on to read the channel
                    // and accept the device, with _currentSSID left unchanged.
                    if (strNetworkSSID != null)
                    {
                        _currentSSID = strNetworkSSID;

                        // If Master SSID = UNINITIALIZED_SSID, then device is new and SSID was never set => configure it ...
                        if (CurrentSSID == UNINITIALIZED_SSID)
                        {
                            ShowDescription(GetResourceString("ConnectionScreenMsg_InitializingUsbDevice"));

                            // If writing the SSID fails, _currentSSID keeps the uninitialized
                            // value that was just read.
                            bool bSSIDSetupSuccess = await SetSSID(device.PnPDeviceId, strDesiredSSID);
                            if (bSSIDSetupSuccess == true)
                                _currentSSID = strDesiredSSID;
                        }
                    }
                }
                else
                {
                    // Treats the device as blocked only when all of these hold: it is in use,
                    // ConnectionManager holds an in-use master with the same serial and an empty
                    // ComPort, and no device is current yet.
                    if (device.IsInUse == true &&
                        ConnectionManager.CurrentUSBMasterInfo != null &&
                        ConnectionManager.CurrentUSBMasterInfo.IsInUse == true &&
                        CurrentUSBDevice == null &&
                        ConnectionManager.CurrentUSBMasterInfo.ComPort.Length == 0 &&
                        device.SerialNumber == ConnectionManager.CurrentUSBMasterInfo.SerialNumber)
                    {
                        // Reset Device in case it was blocked ...
                        FTD2XX_NET.FTDI.FT_STATUS ftStatus = ((FTD2XX_NET.FTDI)ConnectionManager.SharedDevicePort).CyclePort();
                        // Either way the method returns false after the pause. It skips the
                        // handshake info notification, while the finally block still runs.
                        if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        {
                            ShowDescription(GetResourceString("ConnectionScreen_InitUsbDeviceFailedBlockedText"), new SolidColorBrush(Colors.Red));
                            await NotifyForNewHandshakeState(MASTERID, DeviceType.Master, HandshakeState.DeviceBlocked);
                            await Logger.LogErrorAsync("SetUSBDevice(...) failed! Device is blocked, reset by re-enumerating USB Port failed ...");
                        }
                        else
                        {
                            ShowDescription(GetResourceString("ConnectionScreen_InitUsbDeviceFailedResettedText"), new SolidColorBrush(Colors.Red));
                            await NotifyForNewHandshakeState(MASTERID, DeviceType.Master, HandshakeState.DeviceResetted);
                            await Logger.LogInfoAsync("SetUSBDevice(...) failed! Device was blocked and was resetted by re-enumerating USB Port ...");
                        }
                        // Waits 2000 ms before clearing state and returning.
                        await Task.Delay(2000);

                        _currentSSID = "";
                        bDataRateSettingsMatching = false;
                        masterOK = false;
                        return false;
                    }
                    else
                    {
                        // An ordinary incompatible master falls through to the notification below
                        // with both flags false.
                        ShowDescription(GetResourceString("ConnectionScreen_InitUsbDeviceFailedText"), new SolidColorBrush(Colors.Red));
                        _currentSSID = "";
                        bDataRateSettingsMatching = false;
                        masterOK = false;
                    }
                }

                // Sent for both the success and the ordinary failure path. Empty strings are
                // passed for the two text arguments.
                await NotifyForNewHandshakeInfo(DeviceType.Master, MASTERID, "", "", bDataRateSettingsMatching, masterOK);
                if (masterOK == true && bDataRateSettingsMatching == true)
                {
                    // The channel is read before CurrentUSBDevice is assigned, so a failing
                    // channel read goes to the catch with no device stored.
                    _currentChannel = await GetChannel(device.PnPDeviceId);
                    CurrentUSBDevice = device;

                    bResult = true;
                }
                else
                    ShowDescription(GetResourceString("ConnectionScreenMsg_MasterNotCompatible"), new SolidColorBrush(Colors.Red));                
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is not rethrown here, unlike in HandleClientSensorHandshake, so
                // callers just see false.
                await Logger.LogInfoAsync("SetUSBDevice(...) WiFi configuration operation was canceled!");
            }
            catch (Exception ex)
            {
                await Logger.LogExceptionAsync("SetUSBDevice(...) failed!", ex);
            }
            finally
            {
                // Resume streaming if it was running  before ...
                if (ConnectionManager.IsAtLeastOneClientLiveStreaming)
                    m_bStreamingEnabled = true;
            }

            return bResult;
        }

        /// <summary>
        /// Returns false without waiting when no USB device is set, or when a non-cancellation
        /// exception is logged.
        /// </summary>
        public override async Task<bool> HandleClientSensorHandshake()
        {
            bool bResult = false;
            try
            {
                int iNrClients = ReadyClients.Length;
                int iNrSensors = ReadySensors.Length;
                if (CurrentUSBDevice != null)
                {
                    ShowDescription(GetResourceString("ConnectionScreenMsg_CheckClients"));

                    bool bWasRunning = false;
                    // Communication is stopped only while some client is live streaming. Nothing
                    // in this method restarts it.
                    if (ConnectionManager.IsAtLeastOneClientLiveStreaming == true)
                        bWasRunning = await StopCurrentCommunication();

                    // The wait uses the token of CancelOperationTokenSource, so canceling that
                    // source ends the handshake.
                    bResult =
                        await WaitForReadyClientsAndSensors(CancelOperationTokenSource.Token);
                }
            }
            catch (OperationCanceledException ex)
            {
                await Logger.LogInfoAsync("HandleClientSensorHandshake(...) Operation was canceled!");
                // Cancellation is logged and then propagated to the caller, unlike other
                // exceptions.
                throw ex;
            }
            catch (Exception ex)
            {
                await Logger.LogExceptionAsync("HandleClientSensorHandshake(...) failed!", ex);
            }

            return bResult;
        }
        /// <summary>
        /// Returns the matching devices, minus any whose PnPDeviceId is in the exclude list. A null
        /// exclude list skips the filtering.
        /// </summary>
        public async Task<List<FTDI_USBDeviceInfo>> WaitForConnectedMaster(string strIncludeFilterForDevDescription,
                                                                           string[] arrExcludeDevIdsFilter,
                                                                           CancellationToken cancelToken)
        {
            List<FTDI_USBDeviceInfo> arrDevices = new List<FTDI_USBDeviceInfo>();
            try
            {                
                TimeSpan iLoopTime = TimeSpan.FromMilliseconds(0);
                DateTime tStartTime = DateTime.Now;
                bool bSearchTimedOut = false;
                // There is no overall timeout. The loop ends when a device is found, when the
                // token is canceled, or when an exception escapes.
                while (arrDevices.Count <= 0)
                {
                    if (cancelToken.IsCancellationRequested)
                        cancelToken.ThrowIfCancellationRequested();

                    // The list is fetched again on every pass, so exclusions are reapplied to
                    // fresh results each time.
                    arrDevices = ConnectionManager.GetFTDIUSBDevices(strIncludeFilterForDevDescription);
                    if (arrExcludeDevIdsFilter != null)
                    {
                        foreach (string filterId in arrExcludeDevIdsFilter)
                            arrDevices.RemoveAll(item => item.PnPDeviceId == filterId);
                    }

                    iLoopTime = DateTime.Now - tStartTime;
                    // The not-found message is shown at most once, after 5000 ms with no device.
                    // Polling continues afterwards.
                    if (!bSearchTimedOut &&
                        arrDevices.Count <= 0 && iLoopTime > TimeSpan.FromMilliseconds(5000))
                    {
                        ShowDescription(GetResourceString("ConnectionScreenMsg_NoUsbDeviceFound"), new SolidColorBrush(Colors.Red));
                        bSearchTimedOut = true;
                    }

                    // Polls every 50 ms. The delay also runs once after devices are found, before
                    // the loop condition is checked.
                    await Task.Delay(50);
                }
                iLoopTime = new TimeSpan(0);
            }
            catch (OperationCanceledException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                // An enumeration failure ends the wait. The list is returned as it stood, which
                // may be empty.
                Logger.LogException("WaitForConnectedMaster() failed!", ex);
            }

            return arrDevices;
        }
    }
}
