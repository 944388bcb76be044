using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FtdiCommunication
{
	public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
	{
	
		/// <summary>
		/// Reads a sensor file through the USB master, either whole or only the listed (offset,
		/// length) parts. Returns null on any failure and rethrows cancellation only after the
		/// download has been ended on the device.
		/// </summary>
		public async Task<byte[]> DoFileTransfer(int nSensorConnectionIndex, string strFileName,
			List<KeyValuePair<uint /* nByteFrom */, ushort /* nBytes */>> lstOnlySpecificFilePartsToDownload = null, NotifyProgressFileTransferData progressEventHandler = null,
			bool compatibleClientsOnly = true /* Influences the connected client list returned via ConnectedClients.*/)
		{
			byte[] arrBytesReceived = null;
			// An empty name returns before the try block, so no device access and no final
			// progress report take place.
			if (strFileName == null || strFileName.Length <= 0)
			{
				//Failure
				return null;
			}
			try
			{
				// When compatibleClientsOnly is false, the download is attempted with any
				// connected client.
				if (IsCompatibleClientConnected(nSensorConnectionIndex) || compatibleClientsOnly == false)
				{
					long lvBytesRemainingToReceive;
					const int lvFileTransferPacketSizeBytes = 2048;

					ushort lvBytesToReceive = lvFileTransferPacketSizeBytes;
					uint nByteFrom = 0;
					long lvBytesReceivedOverall = 0;
					
					int retryLimit = 15;
					byte[] byteArrayTrans;

					//No general locking in this area, it create additional packet load !
					ResetListenCancellationTokenSource();

					//Get the data file length (to allocate memory)
					lvBytesRemainingToReceive = await Communication.BeginFileDownload(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nSensorConnectionIndex), strFileName);

					// A length of zero or less skips the transfer but still ends the download, and
					// the result stays null.
					if (lvBytesRemainingToReceive > 0)
					{
						//Main transfer phase

						int lvBytesReceivedUncommittedChanges = 0;
						int lvRetryDataEntry = retryLimit;

						if (lstOnlySpecificFilePartsToDownload == null)
						{
							//Download whole file
							arrBytesReceived = new byte[lvBytesRemainingToReceive];

							//Get packages			
							do
							{
								if (ListenToConnectionsCancellationTokenSource != null)
								{
									ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();
								}

								//Info: A waiting time is not required; it may have been useful in previous versions.
								//		We stop communication and perform file transfer on a different channel.

								if (lvRetryDataEntry <= 0)
								{
									//Unexpected long read time between rows, exceptiional behaviour -> Report error and stop (loops condition failed)
									await VisuPress.Logging.Logger.LogErrorAsync("DoFileTransfer() failed, retry limit reached for getting " + lvBytesToReceive + " bytes from byte position " + nByteFrom + " !");
									// A null result marks the whole transfer as failed. After the
									// break, EndFileDownload still runs.
									arrBytesReceived = null;
									break;
								}

								lvBytesToReceive = lvFileTransferPacketSizeBytes;
								// Only the last packet is shorter. For example, 5000 bytes arrive
								// as 2048, 2048 and 904.
								if (lvBytesRemainingToReceive - lvBytesReceivedOverall < lvFileTransferPacketSizeBytes)
									lvBytesToReceive = (ushort)(lvBytesRemainingToReceive - lvBytesReceivedOverall);

								//Info: Transfer data on different channel/data-pipe and same USB handle
								var byteArray = await Communication.GetFileTransferData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nSensorConnectionIndex), nByteFrom, lvBytesToReceive);
								byteArrayTrans = byteArray;

								if (byteArrayTrans != null && byteArrayTrans.Length > 0)
								{
									//Byte(s) returned
									if (byteArrayTrans.Length == lvBytesToReceive)
									{
										//Expected length

										//Copy received bytes to data array at position:
										Buffer.BlockCopy(byteArrayTrans, 0, arrBytesReceived, (int)nByteFrom, byteArrayTrans.Length);

										//Move pointer to next row and store bytes received
										nByteFrom = nByteFrom + lvBytesToReceive;
										lvBytesReceivedOverall = lvBytesReceivedOverall + (uint)byteArrayTrans.Length;

										//Counting of all consecutive receive errors to downlaod a file part, not a total or grand total
										lvRetryDataEntry = retryLimit;

										if (progressEventHandler != null)
										{
											// The multiplication is done in long, so large files
											// cannot overflow it. For example, 4096 of 5000 bytes
											// reports 81.
											lvBytesReceivedUncommittedChanges = (int)(100 * lvBytesReceivedOverall / lvBytesRemainingToReceive);
											await progressEventHandler(this, nSensorConnectionIndex, strFileName + "~", lvBytesReceivedUncommittedChanges);
										}
									}
									else
									{
										//Unexpected length
										//Report error and retry (loops conditions failed)
										await VisuPress.Logging.Logger.LogInfoAsync("DoFileTransfer(): Length of received bytes is not as expected! Retry!");
										// Only consecutive failures are counted, because a good
										// packet resets the counter. With 15 tries and a 100 ms
										// pause each, a stuck packet gives up after at least 1.5
										// s.
										--lvRetryDataEntry;

										//Implicit timeout, give PC time to process data
										await Task.Delay(100);
									}
								}
								else
								{
									//No data received
									//Report error and retry (loops conditions failed)
									await VisuPress.Logging.Logger.LogInfoAsync("DoFileTransfer(): No data received! Retry!");
									--lvRetryDataEntry;

									//Implicit timeout, give PC time to process data
									await Task.Delay(100);
								}
							} while (lvBytesReceivedOverall < lvBytesRemainingToReceive);
						}
						else
						{
							//Download parts defined in "lstOnlySpecificFilePartsToDownload"

							var uiOpsTotal = 0;
							long totalBytesPreviousFileParts = 0;

							foreach (var pair in lstOnlySpecificFilePartsToDownload)
							{
								// Each part length is at most 65535 because it is a ushort, and
								// their sum sets the size of the result buffer.
								uiOpsTotal += pair.Value;
							}

							if (progressEventHandler != null)
							{
								//Progress report: Adjust percentage to be set
								totalBytesPreviousFileParts = lvBytesRemainingToReceive - uiOpsTotal;
							}

							var lvBufferSize = (int)uiOpsTotal;
							arrBytesReceived = new byte[lvBufferSize];

							var nBufferWriteStart = 0;

							//Get packages
							// A part that fails is asked for again until the retry limit is reached.
							for (int partIndex = 0; partIndex < lstOnlySpecificFilePartsToDownload.Count; partIndex++)
							{
								var fileTransferPackageInfo = lstOnlySpecificFilePartsToDownload[partIndex];
								if (ListenToConnectionsCancellationTokenSource != null)
								{
									ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();
								}

								if (lvRetryDataEntry <= 0)
								{
									//Unexpected long read time between rows, exceptiional behaviour -> Report error and stop (loops condition failed)
									await VisuPress.Logging.Logger.LogErrorAsync("DoFileTransfer() failed, retry limit reached for getting " + lvBytesToReceive + " bytes from byte position " + nByteFrom + " !");
									arrBytesReceived = null;
									break;
								}

								// Parts are stored back to back in list order, not at their file
								// offsets. The caller must use the list order to find each part in
								// the returned buffer.
								nByteFrom = fileTransferPackageInfo.Key;
								lvBytesToReceive = fileTransferPackageInfo.Value;

								//Transfer data
								var byteArray = await Communication.GetFileTransferData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nSensorConnectionIndex), nByteFrom, lvBytesToReceive);
								byteArrayTrans = byteArray;

								if (byteArrayTrans != null && byteArrayTrans.Length > 0)
								{
									//Byte(s) returned
									if (byteArrayTrans.Length == lvBytesToReceive)
									{
										//Expected length from USB device (returned "lvBytesToReceive" is taken from "lstOnlySpecificFilePartsToDownload" item value)

										//Copy received bytes to data array at position:
										Buffer.BlockCopy(byteArrayTrans, 0, arrBytesReceived, nBufferWriteStart, byteArrayTrans.Length);

										//Move pointer to next row and store bytes received
										nBufferWriteStart += byteArrayTrans.Length;
										lvBytesReceivedOverall += byteArrayTrans.Length;

										//Counting of all consecutive receive errors to downlaod a file part, not a total or grand total
										lvRetryDataEntry = retryLimit;

										if (progressEventHandler != null)
										{
											lvBytesReceivedUncommittedChanges = (int)(100 * (totalBytesPreviousFileParts + lvBytesReceivedOverall) / lvBytesRemainingToReceive);
											await progressEventHandler(this, nSensorConnectionIndex, strFileName + "~", lvBytesReceivedUncommittedChanges);
										}
									}
									else
									{
										//Unexpected length
										//Report error and retry (loops conditions failed)
										await VisuPress.Logging.Logger.LogInfoAsync("DoFileTransfer(): Length of received bytes is not as expected! Retry!");
										--lvRetryDataEntry;
										--partIndex;

										//Implicit timeout, give PC time to process data
										await Task.Delay(100);
									}
								}
								else
								{
									//No data received
									//Report error and retry (loops conditions failed)
									await VisuPress.Logging.Logger.LogInfoAsync("DoFileTransfer(): No data received! Retry!");
									--lvRetryDataEntry;
									--partIndex;

									//Implicit timeout, give PC time to process data
									await Task.Delay(100);
								}
							}
						}
					}

					var resultOfEndDownload = await Communication.EndFileDownload(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nSensorConnectionIndex));
					if (!resultOfEndDownload)
					{
						await VisuPress.Logging.Logger.LogErrorAsync("DoFileTransfer(): EndFileDownload(...) returned false unexpected!");
					}
				}
			}
			catch(OperationCanceledException ocex)
			{
				// The download is ended on the device before the cancellation is rethrown, so a
				// cancelled transfer does not leave the file transfer open.
				var success = await Communication.EndFileDownload(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nSensorConnectionIndex));
				if (!success)
				{
					await VisuPress.Logging.Logger.LogErrorAsync("DoFileTransfer(): EndFileDownload(...) returned false unexpected!");
				}
				throw ocex;
			}
			catch(Exception ex)
			{
				// Other exceptions are logged and turned into a null result instead of being
				// thrown.
				await VisuPress.Logging.Logger.LogExceptionAsync("DoFileTransfer() failed unexpected!", ex);
				arrBytesReceived = null;
			}
			finally
			{
				if (progressEventHandler != null)
				{
					// This runs on every exit from the try block, so the handler receives 100 even
					// after a failure or a cancellation. A listener can rely on this call as the
					// end signal.
					await progressEventHandler(this, nSensorConnectionIndex, strFileName + "~", 100);
				}
			}
			return arrBytesReceived;
		}

	}
}
