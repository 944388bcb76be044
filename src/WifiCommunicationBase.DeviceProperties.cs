using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using VisuPress.Logging;

using VisuPress.CoreTypes;


namespace FtdiCommunication
{
	/// <summary>
	/// Communication base for wifi devices.
	/// </summary>
	public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
	{
		#region Internal functions

		/// <summary>
		/// Get device properties
		/// </summary>
		/// <param name="pnpDeviceId"></param>
		/// <param name="devAddr"></param>
		/// <returns></returns>
		public override async Task<Dictionary<ushort, byte[]>> GetDeviceProperties(string pnpDeviceId, ushort devAddr)
		{
			// The dictionary is keyed by property id and returned even when incomplete. Each
			// successful property is added exactly once, so a missing key means that read failed
			// or was skipped.
			Dictionary<ushort, byte[]> lstProps = new Dictionary<ushort, byte[]>();
			// This is the pause between requests. The gateway (address 0) gets 7 requests and 7
			// pauses, about 35 ms of waiting. Any other address gets 13 requests and 13 pauses,
			// about 65 ms, plus the transaction times.
			int timeInMS = 5;

			// Cancellation is checked only once, before the first request. A cancel requested
			// later takes effect only if ConnectionManager or the delays observe the token.
			try
			{
				// check for cancellation
				if (CancelOperationTokenSource != null)
					CancelOperationTokenSource.Token.ThrowIfCancellationRequested();

				// determine device type
				TransactionResponse localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
					new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_TYPE)));

				// The device type is the only property that must succeed. An invalid response, a
				// communication error, a wrong response or an empty payload each end the method
				// with an empty dictionary, so callers can treat "no PROP_DEVICE_TYPE key" as
				// "device not reachable".
				if (localResponse != null && localResponse.IsValid)
				{
					// These early returns sit inside the IsValid branch, so a communication error
					// is only recognised on a response that also reports valid.
					if (localResponse.IsCommunicationError)
					{
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " result is communication error!");
						// Nothing is added before this return, so the caller receives an empty
						// dictionary.
						return lstProps; // return immediately to indicate error, the other operations cannot succeed
					}

					if (!localResponse.IsCorrectResponse)
					{
						await Logger.LogInfoAsync("GetDeviceProperties() result is unexepected response!");
						return lstProps; // return immediately to indicate error, the other operations cannot succeed
					}

					// The device type accepts a one-byte payload (Length > 0). Every property
					// after the subtype needs at least two bytes, and a single byte is logged as a
					// failure.
					if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 0)
					{
						lstProps.Add(BaseConstants.PROP_DEVICE_TYPE, localResponse.PayloadData);
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_TYPE property!");
					}
					else
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogWarnAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_TYPE property!");
						return lstProps; // return immediately to indicate error, the other operations cannot succeed
					}
				}
				else
				{
					// if something failed immediately quit and return what we have so far
					await Logger.LogWarnAsync("GetDeviceProperties() on device " + devAddr + " failed!");
					// A null or invalid response also yields an empty dictionary, the same as the
					// error cases above.
					return lstProps; // return immediately to indicate error, the other operations cannot succeed
				}

				// small delay
				await Task.Delay(timeInMS);

				// now for device subtype, this is more recent and some devices dont have it, e.g. old CombiSensor NG, in this case, ignore the error response and hope for the best
				localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
					   new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_SUBTYPE)));

				// Subtype failures are ignored on purpose: nothing is logged and nothing is added,
				// and the remaining reads still run. Only a response that is valid and correct but
				// has an empty payload gets a log line.
				if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
				{
					if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 0)
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_SUBTYPE property!");
						// If the subtype read fails, the key is left out, so consumers must handle
						// a dictionary with a device type but no subtype.
						lstProps.Add(BaseConstants.PROP_DEVICE_SUBTYPE, localResponse.PayloadData);
					}
					else
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_SUBTYPE property!");
					}
				}

				// small delay
				await Task.Delay(timeInMS);

				// this is to speed up connection on initial connnect, we dont need to do this for every device
				// as the device is smart enough recognizing pluggged sensor
				if (localResponse != null && localResponse.IsValid && devAddr > 0)
				{
					// Address 0 is the gateway and has no slot. Device address n is stored at slot
					// n-1, so PluggedSensors needs at least devAddr entries. Otherwise the
					// IndexOutOfRangeException lands in the general catch below, and the method
					// returns only what was read so far.
					int index = devAddr - 1;
					// The flag comes from the subtype response, not the device type response. A
					// missing or invalid response leaves the slot unchanged; an error response of a
					// device without the subtype still sets it.
					PluggedSensors[index] = localResponse.SensorConnectedFlag;
				}

				// product version
				localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
					   new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_PRODUCTVERSION)));

				if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
				{
					// A payload of one byte is treated like a missing payload. The key stays
					// absent and the remaining reads continue.
					if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_PRODUCTVERSION property!");
						// Dictionary.Add throws on a duplicate key. Because each property id is
						// added in its own step at most once, a throw here can only happen if two
						// property constants share a value. That throw would end up in the general
						// catch.
						lstProps.Add(BaseConstants.PROP_DEVICE_PRODUCTVERSION, localResponse.PayloadData);
					}
					else
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_PRODUCTVERSION property!");
					}
				}

				// small delay
				await Task.Delay(timeInMS);

				// hw version
				localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
					new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_HWVERSION)));

				if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
				{
					if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_HWVERSION property!");
						lstProps.Add(BaseConstants.PROP_DEVICE_HWVERSION, localResponse.PayloadData);
					}
					else
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_HWVERSION property!");
					}
				}

				// for all but gateway continue
				if (devAddr > 0)
				{
					// Only non-gateway addresses (devAddr > 0) read the microcontroller firmware,
					// build hash, build description, amplifier gain, amplifier offset and IMU
					// version. The gateway skips straight to the serial number.
					await Task.Delay(timeInMS);

					// microproc fw version
					localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
						new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC)));

					if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
					{
						if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_FWVERSION_MICROPROC property!");
							lstProps.Add(BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC, localResponse.PayloadData);
						}
						else
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_FWVERSION_MICROPROC property!");
						}
					}

					// small delay
					await Task.Delay(timeInMS);

					// microproc fw buildhash
					localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
						new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC_BUILDHASH)));

					if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
					{
						if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_FWVERSION_MICROPROC_BUILDHASH property!");
							lstProps.Add(BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC_BUILDHASH, localResponse.PayloadData);
						}
						else
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_FWVERSION_MICROPROC_BUILDHASH property!");
						}
					}

					// small delay
					await Task.Delay(timeInMS);

					// microproc fw builddescription
					localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
						new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC_BUILDDESCRIPTION)));

					if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
					{
						if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_FWVERSION_MICROPROC_BUILDDESCRIPTION property!");
							lstProps.Add(BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC_BUILDDESCRIPTION, localResponse.PayloadData);
						}
						else
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_FWVERSION_MICROPROC_BUILDDESCRIPTION property!");
						}
					}

					// small delay
					await Task.Delay(timeInMS);

					// ampgainx100
					localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
						new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_AMPLIFIER_GAIN)));

					if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
					{
						if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_AMPLIFIER_GAIN property!");
							lstProps.Add(BaseConstants.PROP_DEVICE_AMPLIFIER_GAIN, localResponse.PayloadData);
						}
						else
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_AMPLIFIER_GAIN property!");
						}
					}

					// small delay
					await Task.Delay(timeInMS);

					// ampoffsetx100
					localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
						new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_AMPLIFIER_OFFSET)));

					if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
					{
						if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_AMPLIFIER_OFFSET property!");
							lstProps.Add(BaseConstants.PROP_DEVICE_AMPLIFIER_OFFSET, localResponse.PayloadData);
						}
						else
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_AMPLIFIER_OFFSET property!");
						}
					}

					// small delay
					await Task.Delay(timeInMS);

					// imu supported version
					localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
						new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_IMUSUPPORTEDVERSION)));

					if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
					{
						if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_IMUSUPPORTEDVERSION property!");
							lstProps.Add(BaseConstants.PROP_DEVICE_IMUSUPPORTEDVERSION, localResponse.PayloadData);
						}
						else
						{
							// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
							await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_IMUSUPPORTEDVERSION property!");
						}
					}
				}

				// small delay
				await Task.Delay(timeInMS);

				// serialnumber
				localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
					new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_SERIALNUMBER)));

				// The serial number and the comm module properties below are read for every
				// address, the gateway included.
				if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
				{
					if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_SERIALNUMBER property!");
						lstProps.Add(BaseConstants.PROP_DEVICE_SERIALNUMBER, localResponse.PayloadData);
					}
					else
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_SERIALNUMBER property!");
					}
				}

				// small delay
				await Task.Delay(timeInMS);

				// comm module version 
				localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
					new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE)));

				if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
				{
					if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_FWVERSION_COMMMODULE property!");
						lstProps.Add(BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE, localResponse.PayloadData);
					}
					else
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_FWVERSION_COMMMODULE property!");
					}
				}

				// small delay
				await Task.Delay(timeInMS);

				// comm module fw commit hash
				localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
					new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE_BUILDHASH)));

				if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
				{
					if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_FWVERSION_COMMMODULE_BUILDHASH property!");
						lstProps.Add(BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE_BUILDHASH, localResponse.PayloadData);
					}
					else
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_FWVERSION_COMMMODULE_BUILDHASH property!");
					}
				}

				// small delay
				await Task.Delay(timeInMS);

				// comm module fw build description
				localResponse = await ConnectionManager.DoTransaction(pnpDeviceId,
					new TransactionRequest(devAddr, CMD_GETDEVICEPROPERTY, MessageId, ConvertToBytesFrom(BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE_BUILDDESCRIPTION)));

				if (localResponse != null && localResponse.IsValid && !localResponse.IsCommunicationError && localResponse.IsCorrectResponse)
				{
					if (localResponse.PayloadData != null && localResponse.PayloadData.Length > 1)
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " was succesful for PROP_DEVICE_FWVERSION_COMMMODULE_BUILDDESCRIPTION property!");
						lstProps.Add(BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE_BUILDDESCRIPTION, localResponse.PayloadData);
					}
					else
					{
						// not checking return value because if the log was not succesfull well that doesnt change anything in the return dictionary
						await Logger.LogInfoAsync("GetDeviceProperties() on device " + devAddr + " failed for PROP_DEVICE_FWVERSION_COMMMODULE_BUILDDESCRIPTION property!");
					}
				}
			}
			catch (OperationCanceledException ce)
			{
				await Logger.LogExceptionAsync("GetDeviceProperties() canceled!", ce);
				// Cancellation is logged and then passed to the caller, unlike every other
				// exception. A canceled call therefore never returns a partial dictionary.
				throw ce;
			}
			catch (Exception e)
			{
				// Any other exception is logged and swallowed. The dictionary goes back holding
				// whatever was read before the failure, which can look like an ordinary partial
				// read to the caller.
				await Logger.LogExceptionAsync("GetDeviceProperties() throws unexpected exception!", e);
			}

			// The dictionary is reached with all readable properties, or fewer when the general
			// catch has fired. An empty result always means the device type step failed or an
			// exception came first.
			return lstProps;
		}

		#endregion
	}
}
