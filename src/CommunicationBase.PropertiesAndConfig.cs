/*
 * Queries and configures one device through ConnectionManager transactions, each addressed by a
 * PnP device ID and a device address. GetDeviceProperties requests identity properties in a fixed
 * order with pauses between them, and also records in PluggedSensors whether a sensor is
 * connected. GetSensorProperties first downloads an info file and parses it into a property
 * dictionary. If that file is missing, unreadable or lacks a mandatory property, it falls back to
 * GetSensorPropertiesOneByOne, which asks for each mandatory and optional property separately.
 * SaveConfig, FactoryReset and SetActive each send one command and report success only when the
 * reply carries a zero status byte. Every method checks CancelOperationTokenSource before its
 * first request and rethrows cancellation, while other exceptions are logged and turned into an
 * empty or partial dictionary or false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VisuPress.CoreTypes;


using VisuPress.Logging;
using static VisuPress.CoreTypes.BaseConstants;


namespace FtdiCommunication
{
    /// <summary>
    /// Protocol implementation for target applications
    /// </summary>
    public abstract partial class CommunicationBase
    {
        /// <summary>
        /// Get all properties of a sensor device
        /// </summary>
        public virtual async Task<Dictionary<ushort, byte[]>> GetDeviceProperties(
            string pnpDeviceId,
            ushort devAddr)
        {

            // Filled as accepted responses arrive and returned even after a later failure, so
            // callers may receive a partial set holding only the entries gathered up to that
            // point.
            Dictionary<ushort, byte[]> retDict = new Dictionary<ushort, byte[]>();

            try
            {
                // Applied between consecutive requests; the five requests have four pauses, so a
                // full run spends at least 400 ms waiting on top of the transactions themselves.
                int processDelayMillisecond = 100;              // Delay during get the individual properties

                //
                // Hint: Add PROP_DEVICE_TYPE property only for comparable request
                //
                if (true)
                {
                    // Cancellation is checked only here, before the first request; once the
                    // sequence has started it runs to the end unless a transaction itself throws.
                    if (CancelOperationTokenSource != null)
                    {
                        CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                    }

                    // The device type is requested first and gates everything else: any failure of
                    // this request ends the method with an empty dictionary, whereas a failure of
                    // a later request only leaves its key out.
                    TransactionResponse response = await ConnectionManager.DoTransaction(
                        pnpDeviceId: pnpDeviceId,
                        request: new TransactionRequest(
                            devAddr: devAddr,
                            cmd: CMD_GETDEVICEPROPERTY,
                            msgId: this.MessageId,
                            payloadData: ConvertToBytesFrom<ushort>(BaseConstants.PROP_DEVICE_TYPE)
                            ),
                        responseTimeoutInMs: 0
                        );
                    // A null or invalid response goes to the else branch; a valid one must also be
                    // free of communication errors and be the expected response before its payload
                    // is used.
                    if (response != null && response.IsValid)
                    {
                        if (response.IsCommunicationError)
                        {
                            Logger.LogInfo("GetDeviceProperties() on device " + devAddr.ToString() + " result is communication error!");
                            return retDict;
                        }
                        if (!response.IsCorrectResponse)
                        {
                            Logger.LogInfo("GetDeviceProperties() result is unexepected response!");
                            return retDict;
                        }
                        if (response.PayloadData != null && response.PayloadData.Length > 0)
                        {
                            // An empty payload counts as failure, so the device type key is
                            // present only when the device actually sent bytes for it.
                            retDict.Add(BaseConstants.PROP_DEVICE_TYPE, response.PayloadData);
                            Logger.LogInfo("GetDeviceProperties() on device " + devAddr.ToString() + " succeeded!");
                        }
                        else
                        {
                            Logger.LogWarn("GetDeviceProperties() on device " + devAddr.ToString() + " failed!");
                            return retDict;
                        }
                    }
                    else
                    {
                        Logger.LogWarn("GetDeviceProperties() on device " + devAddr.ToString() + " failed!");
                        return retDict;
                    }

                    // Delay
                    await Task.Delay(processDelayMillisecond);

                    // Subtype, product version, hardware version and serial number follow in that
                    // order; each is accepted only if it is valid, error-free, the expected
                    // response and non-empty, and a rejected one is skipped without logging.
                    TransactionResponse response2 = await ConnectionManager.DoTransaction(
                        pnpDeviceId: pnpDeviceId,
                        request: new TransactionRequest(
                            devAddr: devAddr,
                            cmd: CMD_GETDEVICEPROPERTY,
                            msgId: this.MessageId,
                            payloadData: ConvertToBytesFrom<ushort>(BaseConstants.PROP_DEVICE_SUBTYPE)
                            ),
                        responseTimeoutInMs: 0
                        );
                    if (response2 != null && response2.IsValid && !response2.IsCommunicationError && response2.IsCorrectResponse)
                    {
                        if (response2.PayloadData != null && response2.PayloadData.Length > 0)
                        {
                            retDict.Add(BaseConstants.PROP_DEVICE_SUBTYPE, response2.PayloadData);
                        }
                    }

                    // Delay
                    await Task.Delay(processDelayMillisecond);

                    // Device addresses start at 1 and map to slot address - 1, so address 1 fills
                    // slot 0. Address 0 is not stored at all, which also avoids a negative index.
                    // Only a valid subtype response carries the flag; an error response of a device
                    // without the subtype still does.
                    if (devAddr > 0 && response2 != null && response2.IsValid)
                    {
                        int idx = (int)(devAddr - 1);
                        // Each call overwrites this slot, so it reflects the most recent subtype
                        // query for that address.
                        this.PluggedSensors[idx] = response2.SensorConnectedFlag;
                    }

                    // Sent after the PluggedSensors update, so that slot is set even if this
                    // request or a later one fails.
                    TransactionResponse response3 = await ConnectionManager.DoTransaction(
                        pnpDeviceId: pnpDeviceId,
                        request: new TransactionRequest(
                            devAddr: devAddr,
                            cmd: CMD_GETDEVICEPROPERTY,
                            msgId: this.MessageId,
                            payloadData: ConvertToBytesFrom<ushort>(BaseConstants.PROP_DEVICE_PRODUCTVERSION)
                            ),
                        responseTimeoutInMs: 0
                        );
                    if (response3 != null && response3.IsValid && !response3.IsCommunicationError && response3.IsCorrectResponse)
                    {
                        if (response3.PayloadData != null && response3.PayloadData.Length > 0)
                        {
                            retDict.Add(BaseConstants.PROP_DEVICE_PRODUCTVERSION, response3.PayloadData);
                        }
                    }

                    // Delay
                    await Task.Delay(processDelayMillisecond);

                    TransactionResponse response4 = await ConnectionManager.DoTransaction(
                        pnpDeviceId: pnpDeviceId,
                        request: new TransactionRequest(
                            devAddr: devAddr,
                            cmd: CMD_GETDEVICEPROPERTY,
                            msgId: this.MessageId,
                            payloadData: ConvertToBytesFrom<ushort>(BaseConstants.PROP_DEVICE_HWVERSION)
                            ),
                        responseTimeoutInMs: 0
                        );
                    if (response4 != null && response4.IsValid && !response4.IsCommunicationError && response4.IsCorrectResponse)
                    {
                        if (response4.PayloadData != null && response4.PayloadData.Length > 0)
                        {
                            retDict.Add(BaseConstants.PROP_DEVICE_HWVERSION, response4.PayloadData);
                        }
                    }

                    // Delay
                    await Task.Delay(processDelayMillisecond);

                    TransactionResponse response5 = await ConnectionManager.DoTransaction(
                        pnpDeviceId: pnpDeviceId,
                        request: new TransactionRequest(
                            devAddr: devAddr,
                            cmd: CMD_GETDEVICEPROPERTY,
                            msgId: this.MessageId,
                            payloadData: ConvertToBytesFrom<ushort>(BaseConstants.PROP_DEVICE_SERIALNUMBER)
                            ),
                        responseTimeoutInMs: 0
                        );
                    if (response5 != null && response5.IsValid && !response5.IsCommunicationError && response5.IsCorrectResponse)
                    {
                        if (response5.PayloadData != null && response5.PayloadData.Length > 0)
                        {
                            retDict.Add(BaseConstants.PROP_DEVICE_SERIALNUMBER, response5.PayloadData);
                        }
                    }
                }
            }
            catch (OperationCanceledException exc)
            {
                // Cancellation is logged and passed on to the caller instead of being turned into
                // a result, unlike every other exception.
                Logger.LogInfo("GetDeviceProperties() canceled!");
                throw exc;
            }
            catch (Exception exc)
            {
                // Any other exception, including one from a later property request, is logged, and
                // the dictionary gathered so far is returned.
                Logger.LogException("GetDeviceProperties() throws unexpected exception!", exc);
            }
            return retDict;
        }

        /// <summary>
        /// Get properties of a sensor device
        /// </summary>
        public async Task<Dictionary<ushort, byte[]>> GetSensorProperties(
            string pnpDeviceId,
            ushort devAddr,
            bool compatibleClientsOnly
            )
        {

            // Stays empty unless the file yields a dictionary or the fallback runs; it is returned
            // as is if an exception interrupts.
            Dictionary<ushort, byte[]> retDict = new Dictionary<ushort, byte[]>();

            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                string infoFileExtension = ".info";
                string infoFileNameOnly = "currentsensor";                // Info file name of the sensor: "currentsensor.info"

                // Device address 1 maps to connection index 0. The file transfer addresses the
                // sensor by this index, not by pnpDeviceId.
                int idx = (int)(devAddr - 1);

                // The whole file is requested because the list of parts is null, without progress
                // reporting, and compatibleClientsOnly is passed through unchanged.
                byte[] fileData = await ConnectionManager.DoFileTransfer(
                    nSensorConnectionIndex: idx,
                    strFileName: infoFileNameOnly + infoFileExtension,
                    lstOnlySpecificFilePartsToDownload: null,
                    progressEventHandler: null,
                    compatibleClientsOnly: compatibleClientsOnly
                    );
                    // Set when parsing throws, yields nothing, or misses a mandatory property; it
                    // decides whether the slower per-property path is taken.
                    bool convertError = false;
                    // A null or empty download leaves the flag false. The mandatory check then
                    // finds the empty dictionary lacking the first mandatory ID and sets it, so
                    // the fallback still runs as long as the mandatory list is not empty.
                    if (fileData != null && fileData.Length > 0)
                {
                    try
                    {
                        // Parsing exceptions are caught locally, so a malformed file leads to the
                        // fallback instead of aborting the method.
                        retDict = ConnectionManager.ConvertByteArrayToDevicePropertyDictonary(fileData);
                        if (retDict == null || retDict.Count == 0)
                        {
                            convertError = true;
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.LogException("ConvertByteArrayToDevicePropertyDictonary() throws unexpected exception!", exc);
                        convertError = true;
                    }
                }
                // The guard also keeps ContainsKey from being called on a null result from the
                // converter, since a null result has already set the flag.
                if (!convertError)
                {
                    //
                    // Check that all mandatory properties are present
                    //
                    for (int i = 0; i < ARR_PROP_SENSOR_MANDATORY.Length; i++)
                    {
                        // One missing mandatory ID is enough to discard the whole file result;
                        // optional IDs are not checked.
                        if (!retDict.ContainsKey(ARR_PROP_SENSOR_MANDATORY[i]))
                        {
                            convertError = true;
                            break;
                        }
                    }
                }
                // The fallback queries the device by pnpDeviceId and devAddr and does not use
                // compatibleClientsOnly.
                if (convertError)
                {
                    retDict = new Dictionary<ushort, byte[]>();
                    //
                    // Get properties one by one
                    //
                    retDict = await GetSensorPropertiesOneByOne(
                        pnpDeviceId: pnpDeviceId,
                        devAddr: devAddr
                        );
                }

            }// try
            catch (OperationCanceledException exc)
            {
                // Cancellation propagates to the caller, including cancellation raised inside the
                // fallback call.
                Logger.LogInfo("GetSensorProperties() canceled!");
                throw exc;
            }
            catch (Exception exc)
            {
                // Other exceptions are logged, and whichever dictionary was assigned last is
                // returned.
                Logger.LogException("GetSensorProperties() throws unexpected exception!", exc);
            }
            return retDict;
        }


        /// <summary>
        /// Get all properties of a sensor device one by one.
        /// Hint: Duration approx. is 3 seconds.
        /// </summary>
        public async Task<Dictionary<ushort, byte[]>> GetSensorPropertiesOneByOne(
            string pnpDeviceId,
            ushort devAddr)
        {
            // Mandatory properties are requested first, then optional ones, one call each. A
            // property that comes back null or empty is left out, so a missing mandatory ID is not
            // treated as an error here.
            Dictionary<ushort, byte[]> retDict = new Dictionary<ushort, byte[]>();

            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                int idx = (int)(devAddr - 1);

                //
                // Get mandatory properties
                //
                for (int i = 0; i < ARR_PROP_SENSOR_MANDATORY.Length; i++)
                {
                    UInt16 propId = ARR_PROP_SENSOR_MANDATORY[i];
                    byte[] propPayloadData = await GetSensorProperty(
                        pnpDeviceId,
                        devAddr,
                        propId
                        );
                    if (propPayloadData != null && propPayloadData.Length > 0)
                    {
                        // Add throws on a duplicate key, so an ID listed twice across the two
                        // arrays would end in the general catch, returning only the properties
                        // gathered before it.
                        retDict.Add(propId, propPayloadData);
                    }
                }
                //
                // Get optional properties
                //
                for (int i = 0; i < ARR_PROP_SENSOR_OPTIONAL.Length; i++)
                {
                    UInt16 propId = ARR_PROP_SENSOR_OPTIONAL[i];
                    byte[] propPayloadData = await GetSensorProperty(
                        pnpDeviceId,
                        devAddr,
                        propId
                        );
                    if (propPayloadData != null && propPayloadData.Length > 0)
                    {
                        retDict.Add(propId, propPayloadData);
                    }
                }

            }// try
            catch (OperationCanceledException exc)
            {
                // Cancellation raised by GetSensorProperty reaches the caller; any other exception
                // is logged and the partial dictionary is returned.
                Logger.LogInfo("GetSensorPropertiesOneByOne() canceled!");
                throw exc;
            }
            catch (Exception exc)
            {
                Logger.LogException("GetSensorPropertiesOneByOne() throws unexpected exception!", exc);
            }
            return retDict;
        }

        /// <summary>
        /// Save configuration data of the device to non-volatile memory; Note: Saved configuration data are restored on startup (e.g. after reset/power cycle/device unplugged and plugged etc.)
        /// </summary>
        public async Task<bool> SaveConfig(
            string pnpDeviceId,
            ushort devAddr)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // The command carries no payload; success requires a reply whose status payload is
                // a single 0x00 byte.
                TransactionResponse response = await ConnectionManager.DoTransaction(
                    pnpDeviceId: pnpDeviceId,
                    request: new TransactionRequest(
                        devAddr: devAddr,
                        cmd: CMD_SAVECONFIG,
                        msgId: this.MessageId,
                        payloadData: null
                        ),
                    responseTimeoutInMs: 0
                    );
                // A null or invalid response skips all checks and reaches the final return false
                // without the failure warning being logged.
                if (response != null && response.IsValid)
                {
                    if (response.IsCommunicationError)
                    {
                        Logger.LogInfo("SaveConfig() result is communication error!");
                        return false;
                    }
                    if (!response.IsCorrectResponse)
                    {
                        Logger.LogInfo("SaveConfig() result is unexepected response!");
                        return false;
                    }
                    // The payload must be exactly one byte; a longer reply counts as failure even
                    // if it starts with 0x00.
                    if (response.PayloadData != null && response.PayloadData.Length == 1)
                    {
                        // 0x00: OK; 0x01: NOK
                        if (response.PayloadData[0] == 0)
                        {
                            Logger.LogInfo("SaveConfig() succeeded!");
                            return true;
                        }
                    }
                    // Reached for a missing payload, a payload of the wrong length, or a non-zero
                    // status.
                    Logger.LogWarn("SaveConfig() failed!");

                }// Response is valid

            }
            catch (OperationCanceledException exc)
            {
                Logger.LogInfo("SaveConfig() canceled!");
                throw exc;
            }
            catch (Exception exc)
            {
                Logger.LogException("SaveConfig() throws unexpected exception!", exc);
            }
            // Shared failure result for invalid responses and for non-cancellation exceptions
            // after they are logged.
            return false;
        }

        /// <summary>
        /// Reset the device to factory settings. Note: Device may fail to respond to command due to immediate reset and property changes.
        /// </summary>
        public async Task<bool> FactoryReset(
            string pnpDeviceId,
            ushort devAddr)
        {
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                // Follows the same one-byte status rule as SaveConfig, so false covers both a
                // refused command and a missing or malformed reply.
                TransactionResponse response = await ConnectionManager.DoTransaction(
                    pnpDeviceId: pnpDeviceId,
                    request: new TransactionRequest(
                        devAddr: devAddr,
                        cmd: CMD_FACTORYRESET,
                        msgId: this.MessageId,
                        payloadData: null
                        ),
                    responseTimeoutInMs: 0
                    );
                // A null or invalid response returns false with no warning logged.
                if (response != null && response.IsValid)
                {
                    if (response.IsCommunicationError)
                    {
                        Logger.LogInfo("FactoryReset() result is communication error!");
                        return false;
                    }
                    if (!response.IsCorrectResponse)
                    {
                        Logger.LogInfo("FactoryReset() result is unexepected response!");
                        return false;
                    }
                    if (response.PayloadData != null && response.PayloadData.Length == 1)
                    {
                        // 0x00: OK; 0x01: NOK
                        if (response.PayloadData[0] == 0)
                        {
                            Logger.LogInfo("FactoryReset() succeeded!");
                            return true;
                        }
                    }
                    Logger.LogWarn("FactoryReset() failed!");

                }// Response is valid

            }
            catch (OperationCanceledException exc)
            {
                Logger.LogInfo("FactoryReset() canceled!");
                throw exc;
            }
            catch (Exception exc)
            {
                Logger.LogException("FactoryReset() throws unexpected exception!", exc);
            }
            return false;
        }

        /// <summary>
        /// Set active state of the device
        /// Hint:
        /// Non-volatile memory is not affected.
        /// Measure frames are not sent when device is not active (i.e. VersaGap) or not enabled (i.e. current sensor)
        /// </summary>
        public async Task<bool> SetActive(
            string pnpDeviceId,
            ushort devAddr,
            bool enabledState
            )
        {
            try
            {
                if (CancelOperationTokenSource != null)
                {
                    CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
                }

                byte[] arrPayloadData = new byte[1];
                // The encoding is inverted relative to the flag: true sends 0x00 and false sends
                // 0x01, so enabling a device sends the single byte 0x00.
                arrPayloadData[0] = enabledState ? (byte)0x00 : (byte)0x01;
                TransactionResponse response = await ConnectionManager.DoTransaction(
                    pnpDeviceId: pnpDeviceId,
                    request: new TransactionRequest(
                        devAddr: devAddr,
                        cmd: CMD_SETENABLED,
                        msgId: this.MessageId,
                        payloadData: arrPayloadData
                        ),
                    responseTimeoutInMs: 0
                    );
                if (response != null && response.IsValid)
                {
                    if (response.IsCommunicationError)
                    {
                        Logger.LogInfo("SetActive() result is communication error!");
                        return false;
                    }
                    if (!response.IsCorrectResponse)
                    {
                        Logger.LogInfo("SetActive() result is unexepected response!");
                        return false;
                    }

                    // Log only
                    if (response.PayloadData != null && response.PayloadData.Length > 0)
                    {
                        // 0x00: OK; 0x01: NOK
                        if (response.PayloadData[0] == 0)
                        {
                            // Any non-empty payload whose first byte is 0x00 counts as success, so
                            // a two-byte reply 0x00 0x05 passes here, while SaveConfig would
                            // reject it.
                            Logger.LogInfo("SetActive() succeeded!");
                            return true;
                        }
                    }

                    // Reached for an empty payload or a non-zero first byte.
                    Logger.LogWarn("SetActive() failed!");

                }// Response is valid

            }
            catch (OperationCanceledException exc)
            {
                Logger.LogInfo("SetActive() canceled!");
                throw exc;
            }
            catch (Exception exc)
            {
                Logger.LogException("SetActive() throws unexpected exception!", exc);
            }
            // Also returned for a null or invalid response, and for non-cancellation exceptions
            // after they are logged.
            return false;
        }

        #region Protected


        #endregion

    }// class
}
