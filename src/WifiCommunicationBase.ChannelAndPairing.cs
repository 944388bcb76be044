/*
 * Sends commands addressed to the master unit through the connection manager to set the radio
 * channel, list connected or known clients, and start, stop or delete pairing with a client. Each
 * method follows the same steps: check the shared cancellation token, encode any payload, await
 * one transaction, then sort the response into invalid, communication error, unexpected response
 * or correct before reading its payload. Cancellation reaches the caller as
 * OperationCanceledException, while other exceptions are logged and turned into a failure value
 * such as false, an empty or null list, or PhysicalAddress.None. A confirmed start pairing calls
 * SetClientPairing(addr, true), and a confirmed stop or delete calls it with false, so local
 * pairing state only changes after the device agrees.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using VisuPress.CoreTypes;
using VisuPress.Logging;

namespace FtdiCommunication
{
	public abstract partial class WifiCommunicationBase : CommunicationBase, IWifiCommunicationBase
	{
		#region public async methods

		/*
		Request for SetChannel
		Address = eAddrMaster
		Command = eCmdSetChannel
		Payload = 1 byte channel value

		Response for SetChannel
		Address = eAddrMaster
		Command = eCmdSetChannel
		Payload = 1 byte success value --> 0=Success, <>0=Failed

		From here on these methods are asynchronous
		 */
		public async Task<bool> SetChannel(string pnpDeviceId, ushort channel)
		{
			// The outer catch only rethrows, so what reaches the caller is whatever the inner
			// block lets out, which here is cancellation or an exception raised inside its own
			// handlers.
			try
			{
				byte[] requestData = null;
				TransactionResponse transactionResponse = null;
	
				try
				{
					// Cancellation is checked only here, before the request is sent; this method
					// does not check the token again after the transaction returns.
					if (CancelOperationTokenSource != null) CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				
					// The encoded channel becomes the request payload sent to the master address.
					requestData = ConvertToBytesFrom(channel);
					// ConfigureAwait(false) lets the rest of the method run on any thread, so code
					// after the await must not depend on the caller's synchronization context.
					transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_SETCHANNEL, MessageId, requestData), 0).ConfigureAwait(false);
			
					// A null or invalid response skips every branch below and falls through to the
					// warning and a false result.
					if (transactionResponse != null && transactionResponse.IsValid)
					{
						if (transactionResponse.IsCommunicationError)
						{
							Logger.LogInfo("SetChannel() result is communication error!");
							return false;
						}
						else if (!transactionResponse.IsCorrectResponse)
						{
							Logger.LogInfo("SetChannel() result is unexepected response!");
							return false;
						}
						else
						{
							// Success needs exactly one payload byte and that byte must be zero. A
							// payload of {0x03} or a two-byte payload both fall through to the
							// warning and return false.
							if (transactionResponse.PayloadData != null && transactionResponse.PayloadData.Length == 1)
							{
								if (transactionResponse.PayloadData[0] == 0)
								{
									Logger.LogInfo("SetChannel() succeeded!");
									return true;
								}
							}
						}
					}
				
					// Reached for an invalid response, a payload of the wrong length or a nonzero
					// status byte.
					Logger.LogWarn("SetChannel() failed!");
				}
				catch (OperationCanceledException e)
				{
					// Rethrown so the caller can tell a cancel apart from a plain failure, which
					// returns false.
					Logger.LogInfo("SetChannel() canceled!");
					// this we will receive normally
					throw e;
				}
				catch (Exception e)
				{
					// Any other exception is logged and swallowed, and the method then returns
					// false.
					Logger.LogException("SetChannel() throws unexpected exception!", e);
				}
				finally
				{
					requestData = null;
					transactionResponse = null;
				}

				return false;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		public async Task<System.Collections.Generic.List<ushort>> GetConnectedDevicesAlternate(string pnpDeviceId)
		{
			// The list is created before probing, so an exception partway through still returns
			// the addresses found up to that point.
			System.Collections.Generic.List<ushort> connectedDevices = new System.Collections.Generic.List<ushort>();

			try
			{
				// Slot index i is probed as address i + 1, so with ReadyClients.Length equal to 3
				// the addresses 1, 2 and 3 are queried in turn.
				int clientCount = ReadyClients.Length;
				for (int i = 0; i < clientCount; i++)
				{
					ushort addr = (ushort)(i + 1);
					// A client counts as connected when reading its serial number property gives a
					// non-null result. The probes run one after another, so the total time grows
					// with the number of ready clients.
					if (await GetDeviceProperty(pnpDeviceId, addr, BaseConstants.PROP_DEVICE_SERIALNUMBER) != null)
					{
						connectedDevices.Add(addr);
					}
				}
			}
			catch (Exception e)
			{
				// This catch also takes OperationCanceledException, so unlike the other methods a
				// cancel here ends the loop and returns the partial list instead of throwing.
				Logger.LogException("GetConnectedDevicesAlternate() throws unexpected exception!", e);
			}

			return connectedDevices;
		}

		/*
		Request for GetConnectedDevices
		Address = eAddrMaster
		Command = eCmdGetConnectedClients
		Payload = empty

		Response for GetConnectedDevices
		Address = eAddrMaster
		Command = eCmdGetConnectedClients
		Payload = 2 bytes each address of connected device
		 */
		public override async Task<System.Collections.Generic.List<ushort>> GetConnectedDevices(string pnpDeviceId)
		{
			try
			{
				// The result stays null after a communication error, an unexpected response, a
				// null payload or a swallowed exception. Only a correct response with a payload
				// produces a list, and that list is empty when the payload is empty.
				System.Collections.Generic.List<ushort> connectedDevices = null;

				// The setting is read on every call, so changing it takes effect on the next
				// request without any other step.
				if (Properties.Settings.Default.UseGetConnectedDevicesAlternative)
				{
					return await GetConnectedDevicesAlternate(pnpDeviceId).ConfigureAwait(false);
				}

				TransactionResponse transactionResponse = null;

				try
				{
					if (CancelOperationTokenSource != null) CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				
					// The request carries no payload; the address list comes back in the response.
					transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_GETCONNECTEDCLIENTS, MessageId, null), 0).ConfigureAwait(false);
			
					if (transactionResponse != null && transactionResponse.IsValid)
					{
						if (transactionResponse.IsCommunicationError)
						{
							Logger.LogInfo("GetConnectedDevices() result is communication error!");
							return connectedDevices;
						}
						else if (!transactionResponse.IsCorrectResponse)
						{
							Logger.LogInfo("GetConnectedDevices() result is unexepected response!");
							return connectedDevices;
						}
						else
						{
							// Each address takes two bytes, so a 6-byte payload is read at offsets
							// 0, 2 and 4 and gives three addresses. ConvertBytesTo decides the
							// byte order.
							if (transactionResponse.PayloadData != null)
							{
								connectedDevices = new System.Collections.Generic.List<ushort>();
								for (int i = 0; i < transactionResponse.PayloadData.Length; i+=2)
								{
									ushort addr = ConvertBytesTo<ushort>(transactionResponse.PayloadData, i);
									connectedDevices.Add(addr);
								}
					
								Logger.LogInfo("GetConnectedDevices() succeeded!");
							}
							else
							{
								// A correct response without payload data leaves the result null.
								Logger.LogWarn("GetConnectedDevices() failed!");
							}
						}
					}
				}
				catch (OperationCanceledException e)
				{
					// Rethrown so callers can tell a cancel apart from a null result.
					Logger.LogInfo("GetConnectedDevices() canceled!");
					// this we will receive normally
					throw e;
				}
				catch (Exception e)
				{
					Logger.LogException("GetConnectedDevices() throws unexpected exception!", e);
				}
				finally
				{
					transactionResponse = null;
				}

				return connectedDevices;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/*
		Request for GetKnownClients
		Address = eAddrMaster
		Command = eCmdGetKnownClients
		Payload = empty

		Response for GetKnownClients
		Address = eAddrMaster
		Command = eCmdGetKnownClients
		Payload = 2 bytes each address of known clients
		 */
		public async Task<System.Collections.Generic.List<ushort>> GetKnownClients(string pnpDeviceId)
		{
			try
			{
				// Unlike GetConnectedDevices, this starts as an empty list, so callers get an
				// empty list rather than null on every failure path.
				System.Collections.Generic.List<ushort> knownClients = new System.Collections.Generic.List<ushort>();
				TransactionResponse transactionResponse = null;

				try
				{
					if (CancelOperationTokenSource != null) CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				
					transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_GETKNOWNCLIENTS, MessageId, null), 0).ConfigureAwait(false);
			
					if (transactionResponse != null && transactionResponse.IsValid)
					{
						if (transactionResponse.IsCommunicationError)
						{
							Logger.LogInfo("GetKnownDevices() result is communication error!");
							return knownClients;
						}
						else if (!transactionResponse.IsCorrectResponse)
						{
							Logger.LogInfo("GetKnownDevices() result is unexepected response!");
							return knownClients;
						}
						else
						{
							// An empty or null payload leaves the list empty; otherwise addresses
							// are read two bytes at a time, as in GetConnectedDevices.
							if (transactionResponse.PayloadData != null && transactionResponse.PayloadData.Length > 0)
							{
								for (int i = 0; i < transactionResponse.PayloadData.Length; i += 2)
								{
									ushort addr = ConvertBytesTo<ushort>(transactionResponse.PayloadData, i);
									knownClients.Add(addr);
								}
					
								Logger.LogInfo("GetKnownDevices() succeeded!");
							}
						}
					}
				
					Logger.LogWarn("GetKnownDevices() failed!");
				}
				catch (OperationCanceledException e)
				{
					Logger.LogInfo("GetKnownDevices() canceled!");
					// this we will receive normally
					throw e;
				}
				catch (Exception e)
				{
					// Swallowed exceptions return whatever addresses were added before the
					// failure.
					Logger.LogException("GetKnownDevices() throws unexpected exception!", e);
				}
				finally
				{
					transactionResponse = null;
				}

				return knownClients;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/*
		Request for StartPairing
		Address = eAddrMaster
		Command = eCmdStartPairing
		Payload = 2 bytes address of client

		Response for StartPairing
		Address = eAddrMaster
		Command = eCmdStartPairing
		Payload = 1 byte success value --> 0=Success, <>0=Failed
		 */
		public async Task<bool> StartPairing(string pnpDeviceId, ushort addr)
		{
			try
			{
				byte[] requestData = null;
				TransactionResponse transactionResponse = null;
	
				try
				{
					if (CancelOperationTokenSource != null) CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				
					// The client address is encoded as the two-byte request payload.
					requestData = ConvertToBytesFrom(addr);
					transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_STARTPAIRING, MessageId, requestData), 0).ConfigureAwait(false);
			
					if (transactionResponse != null && transactionResponse.IsValid)
					{
						if (transactionResponse.IsCommunicationError)
						{
							Logger.LogInfo("StartPairing() result is communication error!");
							return false;
						}
						else if (!transactionResponse.IsCorrectResponse)
						{
							Logger.LogInfo("StartPairing() result is unexepected response!");
							return false;
						}
						else
						{
							// The same rule as SetChannel applies: exactly one payload byte, and
							// it must be zero.
							if (transactionResponse.PayloadData != null && transactionResponse.PayloadData.Length == 1)
							{
								if (transactionResponse.PayloadData[0] == 0)
								{
									Logger.LogInfo("StartPairing() succeeded!");
									// The local pairing flag is set only after the device
									// confirms, so a failed or cancelled request leaves local
									// state unchanged.
									SetClientPairing(addr, true);
									return true;
								}
							}
						}
					}
				
					Logger.LogWarn("StartPairing() failed!");
				}
				catch (OperationCanceledException e)
				{
					// Rethrown so a cancel is not mistaken for a refused pairing.
					Logger.LogInfo("StartPairing() canceled!");
					// this we will receive normally
					throw e;
				}
				catch (Exception e)
				{
					Logger.LogException("StartPairing() throws unexpected exception!", e);
				}
				finally
				{
					requestData = null;
					transactionResponse = null;
				}

				return false;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/*
		Request for StartPairingEx
		Address = eAddrMaster
		Command = eCmdStartPairingEx
		Payload = 2 bytes address of device

		Response for StartPairingEx
		Address = eAddrMaster
		Command = eCmdStartPairingEx
		Payload = the MAC address of the paired device
		 */
		public async Task<PhysicalAddress> StartPairingEx(string pnpDeviceId, ushort addr)
		{
			try
			{
				byte[] requestData = null;
				TransactionResponse transactionResponse = null;
				// Holds the text form of the returned MAC address until it is parsed.
				string wifiMacAddress = null;
				
				try
				{
					if (CancelOperationTokenSource != null) CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				
					requestData = ConvertToBytesFrom(addr);
					// Same address payload as StartPairing, but this command expects the paired
					// device's MAC address back instead of a status byte.
					transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_STARTPAIRINGEX, MessageId, requestData), 0).ConfigureAwait(false);
			
					if (transactionResponse != null && transactionResponse.IsValid)
					{
						if (transactionResponse.IsCommunicationError)
						{
							Logger.LogInfo("StartPairingEx() result is communication error!");
							return PhysicalAddress.None;
						}
						else if (!transactionResponse.IsCorrectResponse)
						{
							Logger.LogInfo("StartPairingEx() result is unexepected response!");
							return PhysicalAddress.None;
						}
						else
						{
							// Any payload longer than one byte is taken as a MAC address.
							// SetClientPairing runs before the text is parsed, so pairing is
							// recorded even when parsing later fails and None is returned.
							if (transactionResponse.PayloadData != null && transactionResponse.PayloadData.Length > 1)
							{
								Logger.LogInfo("StartPairingEx() succeeded!");
								SetClientPairing(addr, true);
								// Turns the raw payload bytes into the text form that
								// PhysicalAddress.Parse is given below.
								wifiMacAddress = ByteArrayToString(transactionResponse.PayloadData, true);
								if (wifiMacAddress != null && wifiMacAddress.Length > 0)
								{
									// not forgotten yet, the Wifi chip returns BIG-ENDIAN!
									// and it's formatted like: 01:23:45:AB:CD:EF, PhysicalAddress.Parse however expects 01-23-45-AB-CD-EF
									try
									{
										// For example, "01:23:45:ab:cd:ef" becomes
										// "01-23-45-AB-CD-EF" before parsing.
										wifiMacAddress = wifiMacAddress.ToUpper().Replace(":", "-");
										return PhysicalAddress.Parse(wifiMacAddress);
									}
									catch (Exception)
									{
										// A parse failure is logged and not rethrown, so the
										// caller gets PhysicalAddress.None.
										Logger.LogError("StartPairingEx() result contains not a well formated MAC address!");
									}

									// Reached only when Parse threw.
									return PhysicalAddress.None;
								}
								else
								{
									// An empty or null conversion result is logged, then control
									// falls through to the warning and None.
									Logger.LogError("StartPairingEx() result contains not a regular MAC address!");
								}
								wifiMacAddress = null;
								
							}
						}
					}
				
					// Reached for an invalid response, a payload of one byte or less, or an empty
					// MAC text.
					Logger.LogWarn("StartPairingEx() failed!");
				}
				catch (OperationCanceledException e)
				{
					Logger.LogInfo("StartPairingEx() canceled!");
					// this we will receive normally
					throw e;
				}
				catch (Exception e)
				{
					Logger.LogException("StartPairingEx() throws unexpected exception!", e);
				}
				finally
				{
					requestData = null;
					transactionResponse = null;
				}

				// None, not null, marks every failure, so callers compare against
				// PhysicalAddress.None.
				return PhysicalAddress.None;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/*
		Request for StopPairing
		Address = eAddrMaster
		Command = eCmdStopPairing
		Payload = 2 bytes address of client

		Response for StopPairing
		Address = eAddrMaster
		Command = eCmdStopPairing
		Payload = 1 byte success value --> 0=Success, <>0=Failed
		*/
		public async Task<bool> StopPairing(string pnpDeviceId, ushort addr)
		{
			try
			{
				byte[] requestData = null;
				TransactionResponse transactionResponse = null;
	
				try
				{
					if (CancelOperationTokenSource != null) CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				
					requestData = ConvertToBytesFrom(addr);
					transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_STOPPAIRING, MessageId, requestData), 0).ConfigureAwait(false);
			
					if (transactionResponse != null && transactionResponse.IsValid)
					{
						if (transactionResponse.IsCommunicationError)
						{
							Logger.LogInfo("StopPairing() result is communication error!");
							return false;
						}
						else if (!transactionResponse.IsCorrectResponse)
						{
							Logger.LogInfo("StopPairing() result is unexepected response!");
							return false;
						}
						else
						{
							// Success again needs a single zero status byte.
							if (transactionResponse.PayloadData != null && transactionResponse.PayloadData.Length == 1)
							{
								if (transactionResponse.PayloadData[0] == 0)
								{
									Logger.LogInfo("StopPairing() succeeded!");
									// Clears the local pairing flag only after the device confirms
									// that pairing stopped.
									SetClientPairing(addr, false);
									return true;
								}
							}
						}
					}
				
					Logger.LogWarn("StopPairing() failed!");
				}
				catch (OperationCanceledException e)
				{
					// Rethrown so the caller sees the cancel instead of false.
					Logger.LogInfo("StopPairing() canceled!");
					// this we will receive normally
					throw e;
				}
				catch (Exception e)
				{
					Logger.LogException("StopPairing() throws unexpected exception!", e);
				}
				finally
				{
					requestData = null;
					transactionResponse = null;
				}

				return false;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/*
		Request for DeletePairing
		Address = eAddrMaster
		Command = eCmdDeletePairing
		Payload = 2 bytes address of client

		Response for DeletePairing
		Address = eAddrMaster
		Command = eCmdDeletePairing
		Payload = 1 byte success value --> 0=Success, <>0=Failed
		 */
		public async Task<bool> DeletePairing(string pnpDeviceId, ushort addr)
		{
			try
			{
				byte[] requestData = null;
				TransactionResponse transactionResponse = null;
	
				try
				{
					if (CancelOperationTokenSource != null) CancelOperationTokenSource.Token.ThrowIfCancellationRequested();
				
					// The client whose pairing should be removed is sent as the two-byte payload.
					requestData = ConvertToBytesFrom(addr);
					transactionResponse = await ConnectionManager.DoTransaction(pnpDeviceId, new TransactionRequest(ADDR_MASTER, CMD_DELETEPAIRING, MessageId, requestData), 0).ConfigureAwait(false);
			
					if (transactionResponse != null && transactionResponse.IsValid)
					{
						if (transactionResponse.IsCommunicationError)
						{
							Logger.LogInfo("DeletePairing() result is communication error!");
							return false;
						}
						else if (!transactionResponse.IsCorrectResponse)
						{
							Logger.LogInfo("DeletePairing() result is unexepected response!");
							return false;
						}
						else
						{
							if (transactionResponse.PayloadData != null && transactionResponse.PayloadData.Length == 1)
							{
								if (transactionResponse.PayloadData[0] == 0)
								{
									Logger.LogInfo("DeletePairing() succeeded!");
									// Locally this has the same effect as StopPairing; the two
									// differ only in the command sent to the device.
									SetClientPairing(addr, false);
									return true;
								}
							}
						}
					}
				
					Logger.LogWarn("DeletePairing() failed!");
				}
				catch (OperationCanceledException e)
				{
					Logger.LogInfo("DeletePairing() canceled!");
					// this we will receive normally
					throw e;
				}
				catch (Exception e)
				{
					// Logged and swallowed, so the caller only sees false and the local pairing
					// flag stays as it was.
					Logger.LogException("DeletePairing() throws unexpected exception!", e);
				}
				finally
				{
					requestData = null;
					transactionResponse = null;
				}

				return false;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		#endregion
	}
}
