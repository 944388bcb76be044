using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using VisuPress.Logging;

namespace FtdiCommunication
{
	public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
	{
		/// <summary>
		/// Listens for one client's record stream until every expected byte has arrived, the client
		/// is no longer allowed to send, or repeated timeouts pass the limit. Returns false when no
		/// port is open, the client is not compatible or its record cannot be requested;
		/// cancellation is rethrown after asking the sensor to stop sending the record.
		/// </summary>
		public async Task<bool> ListenForRecordData(int clientIdx,
			string strRecordFileName,
			NotifyProgressFileTransferData progressEventHandler)
		{
			if (SharedDevicePort == null)
				return false;

			StartingListenForData = true;

			// Defaults
			if (strRecordFileName == null)
				strRecordFileName = "currentrecord.bin";

			try
			{
				bool bRecordListeningTimedOut = false;

				DataStreamingStarted[clientIdx] = false;
				AllowListeningDataFromClient(clientIdx);

				if (!IsCompatibleClientConnected(clientIdx))
					return false;

				// Asks the client to send the record from its flash storage; the loop below reads that stream.
				if (!await Communication.GetRecordFromFlashstorage(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx), strRecordFileName))
					return false;

				var recordListeningTask = Task.Run(async () =>
				{
					while (ShallStopListeningData != true)
					{
						await Task.Delay(100);
					}
				});

				await Task.Delay(100);

				ShallStopListeningData = false;
				ShallListeningData = true;
				IsListeningForData = false;
				var TimeoutIntervalMs = Communication.TimeOutStreamingRecordDataInMs;
				var nTimeoutCount = 0;
				// Integer division gives the number of consecutive failed reads allowed; for
				// example 5000 ms over a 200 ms read timeout allows 25.
				var nTimeoutCount_StopCritetion = TimeoutIntervalMs / (int)CurrentPortSettings.ReadAccessTimeoutInMs;
				ReadCountRecordDataByteLength[clientIdx] = 0;

				while (ShallStopListeningData != true)
				{
					if (ListenToConnectionsCancellationTokenSource != null)
						ListenToConnectionsCancellationTokenSource.Token.ThrowIfCancellationRequested();

					// Skipping with continue does not wait, so this spins until ShallListeningData
					// is set again or the stop flag is raised.
					if (ShallListeningData != true)
						continue;

					IsListeningForData = true;

					bool bSuccess = false;

					if (IsPollingData)
					{
						await PollSensorValuesFromClients();
					}
					else
					{
						var bRecordStreamAvailable = await DirectReadStreamFromClients(ListenToConnectionsCancellationTokenSource?.Token ?? System.Threading.CancellationToken.None, CommunicationMode.RecordStream);

						bSuccess = bRecordStreamAvailable;
						bRecordListeningTimedOut = !bRecordStreamAvailable;
					}

					// A read without record data counts towards the error limit below, so a stream
					// that ends early stops the loop; the missing parts are then transferred as file parts.
					if (!bSuccess && bRecordListeningTimedOut)
					{
						nTimeoutCount++;
						Logger.LogWarn("ListenForRecordData() Timeout while waiting for record stream data!");
					}
					else
					{
						nTimeoutCount = 0;
					}

					// Progress info
					if (bSuccess && progressEventHandler != null)
					{
						// The 100L factor widens to long so the multiplication cannot overflow int
						// before the division. A zero expected length would throw here.
						var nProgressPercentage = (int)(100L * ReadCountRecordDataByteLength[clientIdx] / ExpectedOverallRecordDataByteLength[clientIdx]);

						await progressEventHandler(this, clientIdx, strRecordFileName, nProgressPercentage);
					}

					// Stop listening for record data if all record bytes which are already expected are received
					if (!IsClientAllowedListeningData(clientIdx) || ReadCountRecordDataByteLength[clientIdx] >= ExpectedOverallRecordDataByteLength[clientIdx])
					{
						// stop it for compatible clients
						StopListeningDataFromClient(clientIdx);
						StopListeningData();
					}

					// Stop condition for loop - if stream data are always coming
					if (nTimeoutCount > nTimeoutCount_StopCritetion)
					{
						Logger.LogWarn("ListenForRecordData() ErrorLimit reached while waiting for record stream data!");

						StopListeningData();
					}
				}
			}
			catch (OperationCanceledException oce)
			{
				Logger.LogInfo("ListenForRecordData() canceled!");

				// Tells the sensor to stop sending the record from flash storage so it does not
				// keep streaming after cancellation.
				var bSuccess = await Communication.StopGetRecordFromFlashstorage(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIdx), false);

				if (!bSuccess)
					await Logger.LogErrorAsync("ListenForRecordData(): StopGetRecordFromFlashstorage(...) returned false unexpected!");

				throw oce;
			}
			catch (Exception ex)
			{
				Logger.LogException("ListenForRecordData() failed unexpected for shared sensor device!", ex);
				return false;
			}
			finally
			{
				// Polling mode never enabled per-client streaming, so only streaming mode has
				// state to reset.
				if (!IsPollingData)
				{
					StopListeningDataFromClient(clientIdx);

					if (DataStreamingStarted[clientIdx])
						DataStreamingStarted[clientIdx] = false;
				}

				IsListeningForData = false;
			}

			return true;
		}

		/// <summary>
		/// Size of one file part read by DownloadFilesContinously
		/// </summary>
		private const ushort FileTransferClientFilePartByteSize = 2048;

		/// <summary>
		/// Reads files in big-file mode (mode 3 of DownloadFilesContinously)
		/// </summary>
		protected bool BigFileTransfer { get; set; } = false;

		/// <summary>
		/// Runs a file part read until it returns a result, at most 15 times
		/// </summary>
		private async Task<T> BlockReadFileTransferWithRetries<T>(Func<Task<T>> readFilePart) where T : class
		{
			T result = null;
			for (int retry = 0; retry < 15 && result == null; retry++)
			{
				result = await readFilePart();
			}
			return result;
		}

		public async Task<byte[]> DownloadFilesContinously(int nSensorConnectionIndex,
			string strFileName,
			List<KeyValuePair<uint, ushort>> lstOnlySpecificFilePartsToDownload,
			NotifyProgressFileTransferData progressEventHandler,
			bool compatibleClientsOnly)
		{
			uint unFileSizeInBytes = 0;

			// Poll file size if not available
			{
				unFileSizeInBytes = await Communication.BeginFileDownload(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nSensorConnectionIndex), strFileName);
				// A size of zero means no file info was available, so there is nothing to
				// download.
				if (unFileSizeInBytes == 0)
				{
					return null;
				}
			}

			int nModeFileParts = 1; // get all file parts

			// Special mode
			if (lstOnlySpecificFilePartsToDownload != null)
			{
				// get only specific file parts, firmware update for example
				nModeFileParts = 2; // get parts listed in lstOnlySpecificFilePartsToDownload
			}
			if (BigFileTransfer)
			{
				nModeFileParts = 3; // big files
			}

			// Prepare buffer
			byte[] abyteFileContent = new byte[unFileSizeInBytes];
			int nFileContentIndex = 0;

			// Transfer
			if (nModeFileParts == 1 || nModeFileParts == 2 || nModeFileParts == 3)
			{
				// The part count is rounded up, so a final short part is read with its own length;
				// mode 2 reads each listed part, with the length the list gives it.
				for (var j = 0; j < (nModeFileParts == 2 ? (uint)lstOnlySpecificFilePartsToDownload.Count : (unFileSizeInBytes + FileTransferClientFilePartByteSize - 1) / FileTransferClientFilePartByteSize); j++)
				{
					int filePartByteLength = nModeFileParts == 2 ? lstOnlySpecificFilePartsToDownload[j].Value : (int)unFileSizeInBytes - j * (int)FileTransferClientFilePartByteSize >= FileTransferClientFilePartByteSize ? FileTransferClientFilePartByteSize : (int)unFileSizeInBytes - j * (int)FileTransferClientFilePartByteSize;

					var fileResult = new byte[FileTransferClientFilePartByteSize];

					fileResult = await BlockReadFileTransferWithRetries<byte[]>(async () =>
					{
						switch (nModeFileParts)
						{
							case 1:
								return await Communication.GetFileTransferData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nSensorConnectionIndex), (uint)j * FileTransferClientFilePartByteSize, (ushort)filePartByteLength);
							case 3:
								return await Communication.GetFileTransferData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nSensorConnectionIndex), (uint)j * FileTransferClientFilePartByteSize, (ushort)filePartByteLength);
							default:
								{
									// Mode 2 reads the list's parts in list order.
									var nGlobalPageIndex = lstOnlySpecificFilePartsToDownload[j].Key;
									var nPartIndex = lstOnlySpecificFilePartsToDownload[j].Value;

									return await Communication.GetFileTransferData(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(nSensorConnectionIndex), nGlobalPageIndex, nPartIndex);
								}
						}
					});

					// CopyTo throws if the returned part is null or extends past the end of the
					// buffer.
					fileResult.CopyTo(abyteFileContent, nFileContentIndex);
					nFileContentIndex += filePartByteLength;

					if (progressEventHandler != null)
					{
						// Computed from the current part's length, so the value jumps to 100 only
						// in the final report.
						await progressEventHandler(this, nSensorConnectionIndex, strFileName, (int)(100L * j * filePartByteLength / unFileSizeInBytes));
					}
				}

				if (progressEventHandler != null)
				{
					await progressEventHandler(this, nSensorConnectionIndex, strFileName, 100);
				}
			}

			return abyteFileContent;
		}
	}
}
