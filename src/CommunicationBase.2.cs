using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorroRix.CrcHelper;

namespace FtdiCommunication
{
	//Class describing the base API of a DorroRix device. To architect a new Connection Type, you have to derive a new class from this base class. 
	//Please overwrite and adapt the API functions to the API of your connection interface.
	public abstract partial class CommunicationBase
	{
		//PnP device id based accessor methods (all-in-one)############################################################
		public async Task<byte[]> GetSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId)//Get String, Integer,...,Sensor property
		{
			// Sensor and device properties share one id space here; subclasses for hardware that
			// separates them must override this path.
			return await GetDeviceProperty(pnpDeviceId, devAddr, propId);//Internally just a special case of GetDeviceProperty, has to be overwritten for old HW using another internal logic
		}

		public async Task<bool> SetSensorProperty(string pnpDeviceId, ushort devAddr, ushort propId, byte[] propValue)//Set String, Integer, ..., Sensor property
		{
			return await SetDeviceProperty(pnpDeviceId, devAddr, propId, propValue);//Internally just a special case of SetDeviceProperty, has to be overwritten for old HW using another internal logic
		}

		public async Task<byte[]> GetDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId)//Get String, Integer,...,Device or Sensor Property
		{
			return await ConnectionManager.GetDeviceProperty(pnpDeviceId, devAddr, propId);
		}

		public async Task<bool> SetDeviceProperty(string pnpDeviceId, ushort devAddr, ushort propId, byte[] propValue)//Set String, Integer, ..., Device or Sensor Property
		{
			return await ConnectionManager.SetDeviceProperty(pnpDeviceId, devAddr, propId, propValue);
		}

		public virtual async Task<Dictionary<ushort, byte[]>> GetDeviceProperties(string pnpDeviceId, ushort devAddr)//Get all Device Properties
		{
			var retDevAndSensorProps = await ConnectionManager.GetDeviceProperties(pnpDeviceId, devAddr);
			// The cancel check runs after the properties have already been fetched, so a cancel
			// here drops a completed result rather than stopping the transfer.
			await DorroRix.Utils.Utils.CheckForceCancelGetDeviceProperties();

			return retDevAndSensorProps;
		}

		public async Task<Dictionary<ushort, byte[]>> GetSensorProperties(string pnpDeviceId, ushort devAddr, bool compatibleClientsOnly = true)//Get all Sensor Properties
		{
			// Both branches currently do the same thing; compatibleClientsOnly does not change the
			// result here.
			if (compatibleClientsOnly)
			{
				var ret = await GetDeviceProperties(pnpDeviceId, devAddr);//Internally just a special case of GetDeviceProperties, has to be overwritten for old HW using another internal logic

				// The sensor-level cancel check runs after the device-level check inside
				// GetDeviceProperties, so either one can stop this call.
				await DorroRix.Utils.Utils.CheckForceCancelGetSensorProperties();

				return ret;
			}
			else
			{
				var ret = await GetDeviceProperties(pnpDeviceId, devAddr);//Internally just a special case of GetDeviceProperties, has to be overwritten for old HW using another internal logic

				await DorroRix.Utils.Utils.CheckForceCancelGetSensorProperties();

				return ret;
			}
		}

		/// <summary>
		/// Walks every EPropIds value and takes two ranges: ids up to LAST_SENSOR_PROPERTY_ID, and
		/// ids above LAST_DEVICE_PROPERTY_ID up to LAST_SENSOR_OR_CLIENT_PROPERTY_ID. Ids between
		/// those two ranges are skipped, so the ordering of those markers in EPropIds decides what
		/// gets queried.
		/// </summary>
		public async Task<Dictionary<ushort, byte[]>> GetSensorPropertiesOneByOne(string pnpDeviceId, ushort devAddr)//Get all Sensor Properties by one, may be used to detectect supported properties of older sensor doing not know the queried property
		{
			var ret = new Dictionary<ushort, byte[]>();
			var arrProps = System.Enum.GetValues(typeof(EPropIds));

			foreach (var p in arrProps)
			{
				// Enum.GetValues yields boxed enum values, so this unboxing cast only works while
				// EPropIds keeps ushort as its underlying type.
				var prop = (ushort)p;

				if ((prop <= (ushort)EPropIds.LAST_SENSOR_PROPERTY_ID) || ((prop > (ushort)EPropIds.LAST_DEVICE_PROPERTY_ID) && (prop <= (ushort)EPropIds.LAST_SENSOR_OR_CLIENT_PROPERTY_ID)))
				{
					byte[] retValue = null;

					// Each property is queried on its own so that one failing or unsupported id
					// does not abort the rest; an exception is logged and leaves retValue null.
					try
					{
						retValue = await GetSensorProperty(pnpDeviceId, devAddr, prop);
					}
					catch (Exception e)
					{
						DorroRix.Logging.Logger.LogException($"Get prop: {(EPropIds)prop} failed unexpected", e);
					}

					if (retValue == null)
						DorroRix.Logging.Logger.LogError($"Get prop: {(EPropIds)prop} failed");
					else
						DorroRix.Logging.Logger.LogInfo($"Get prop: {(EPropIds)prop} = {ByteArrayToHexString(retValue)}");

					// A failed property is still added with a null value, so the result holds one
					// key per queried id and callers must check values for null. Add cannot hit a
					// duplicate key unless EPropIds holds two names with the same number.
					ret.Add(prop, retValue);

					// The cancel check runs after each property, so a cancel takes effect between
					// single queries rather than only at the end.
					await DorroRix.Utils.Utils.CheckForceCancelGetSensorPropertiesOneByOne();
				}
			}

			return ret;
		}

		/// <summary>
		/// Writes the current properties to flash; until this runs, values set through
		/// SetDeviceProperty may not survive a restart.
		/// </summary>
		public async Task<bool> SaveConfig(string pnpDeviceId, ushort devAddr)//Trigger: Save Device and Sensor Properties (formerly "ConfigPersistenz") in Flash storage;
		{
			return await ConnectionManager.SaveConfig(pnpDeviceId, devAddr);//Blocking!!
		}

		public async Task<bool> FactoryReset(string pnpDeviceId, ushort devAddr)//FactoryReset: Delete all files inclusive Config (write FF), restart device, optionally erase calibration
		{
			return await ConnectionManager.FactoryReset(pnpDeviceId, devAddr);//Blocking!!
		}

		public async Task<bool> SetSDLogFlag(string pnpDeviceId, ushort devAddr, bool enabledState)//Blocking!!
		{
			return await ConnectionManager.SetSDLogFlag(pnpDeviceId, devAddr, enabledState);
		}

		public async Task<short> GetSDLogFlag(string pnpDeviceId, ushort devAddr)//Blocking!!
		{
			return await ConnectionManager.GetSDLogFlag(pnpDeviceId, devAddr);
		}

		//EVENTS######################################################################

		public bool AreHandshakeEventsSubscribed(ushort devAddr)
		{
			try
			{
				bool subscribed;
				// A missing dictionary or an unknown devAddr both count as not subscribed; only a
				// stored true returns true.
				return (DevicesSupportingDefaultHandshakeEvents != null && DevicesSupportingDefaultHandshakeEvents.TryGetValue(devAddr, out subscribed)) ? subscribed : false ;
			}
			catch (Exception e)
			{
				// Any unexpected failure is logged and reported as not subscribed instead of being
				// passed on to the caller.
				DorroRix.Logging.Logger.LogException("AreHandshakeEventsSubscribed(...) failed unexpected!", e);
			}

			return false;
		}

		public async Task<ushort[]> SubscribeEvents(string pnpDeviceId, ushort devAddr, ushort[] arrEventsToSubscribe)
		{
			return await ConnectionManager.SubscribeEvents(pnpDeviceId, devAddr, arrEventsToSubscribe);
		}

		public async Task<ushort[]> UnsubscribeEvents(string pnpDeviceId, ushort devAddr, ushort[] arrEventsToUnsubscribe)
		{
			return await ConnectionManager.UnsubscribeEvents(pnpDeviceId, devAddr, arrEventsToUnsubscribe);
		}

		//Poll events, if an event changes it will be returned
		public async Task<ushort[]> GetEvents(string pnpDeviceId, ushort devAddr, EGetEventsFilter requestedEvents)
		{
			return await ConnectionManager.GetEvents(pnpDeviceId, devAddr, requestedEvents);
		}

		//Polling Data
		public async Task<KeyValuePair<byte[], short>?> PollDataCalibration(string pnpDeviceId, ushort devAddr)
		{
			return await ConnectionManager.PollDataCalibration(pnpDeviceId, devAddr);
		}

		public async Task<bool> StartStreamDataCalibration(string pnpDeviceId, ushort devAddr)
		{
			return await ConnectionManager.StartStreamDataCalibration(pnpDeviceId, devAddr);
		}

		//Switch Normal/HiRes mode
		public async Task<GainMode> GetGainMode(string pnpDeviceId, ushort clientAdress)
		{
			// The client address is passed as devAddr by name, so it is the same kind of address
			// the other calls take.
			return await ConnectionManager.GetGainMode(pnpDeviceId, devAddr: clientAdress);
		}

		public async Task<bool> SetGainMode(string pnpDeviceId, ushort devAddr, GainMode eGainMode)
		{
			// The named argument comes before a positional one, which C# 7.2 and later allow only
			// because devAddr stays in its own position.
			return await ConnectionManager.SetGainMode(pnpDeviceId, devAddr: devAddr, eGainMode);
		}

		//POLLING DATA#################################################################

		//Polling Data
		public async Task<byte[]> PollData(string pnpDeviceId, ushort devAddr)
		{
			return await ConnectionManager.PollData(pnpDeviceId, devAddr);
		}

		//Streaming Data
		public async Task<bool> StartStreamData(string pnpDeviceId, ushort devAddr)
		{
			return await ConnectionManager.StartStreamData(pnpDeviceId, devAddr);
		}

		/// <summary>
		/// fireAndForget is not forwarded, so this call always waits for the stop to finish.
		/// </summary>
		public async Task<bool> StopStreamData(string pnpDeviceId, ushort devAddr, bool fireAndForget = false)
		{
			return await ConnectionManager.StopStreamData(pnpDeviceId, devAddr);//Blocking!!
		}

		//RECORD to Flashstorage#####################################

		public async Task<bool> StartRecord2Flashstorage(string pnpDeviceId, ushort devAddr, string recFileheader)
		{
			return await ConnectionManager.StartRecord2Flashstorage(pnpDeviceId, devAddr, recFileheader);
		}

		public async Task<bool> StopRecord2Flashstorage(string pnpDeviceId, ushort devAddr)
		{
			return await ConnectionManager.StopRecord2Flashstorage(pnpDeviceId, devAddr);
		}

		public async Task<Dictionary<string, string>> GetRecordInfo(string pnpDeviceId, ushort devAddr, string recFilename)
		{
			return await ConnectionManager.GetRecordInfo(pnpDeviceId, devAddr, recFilename);
		}

		//Get Record for Display using Stream
		public async Task<bool> GetRecordFromFlashstorage(string pnpDeviceId, ushort devAddr, string recFilename)
		{
			return await ConnectionManager.GetRecordFromFlashstorage(pnpDeviceId, devAddr, recFilename);
		}

		/// <summary>
		/// fireAndForget is not forwarded here either; the call always waits.
		/// </summary>
		public async Task<bool> StopGetRecordFromFlashstorage(string pnpDeviceId, ushort devAddr, bool fireAndForget = false)
		{
			return await ConnectionManager.StopGetRecordFromFlashstorage(pnpDeviceId, devAddr);//Blocking!
		}

		//Delete Record
		public async Task<bool> DeleteRecordFromFlashstorage(string pnpDeviceId, ushort devAddr, string recFilename)
		{
			return await ConnectionManager.DeleteRecordFromFlashstorage(pnpDeviceId, devAddr, recFilename);
		}


		public async Task<KeyValuePair<string, float[]>?> GetTaraInfo(string pnpDeviceId, ushort devAddr)
		{
			return await ConnectionManager.GetTaraInfo(pnpDeviceId, devAddr);
		}

		public async Task<int> SetTaraInfo(string pnpDeviceId, ushort devAddr, float[] taraValues)
		{
			return await ConnectionManager.SetTaraInfo(pnpDeviceId, devAddr, taraValues);
		}

		//FW update functions##########################################################

		public async Task<bool> StartUpdateTransfer(string pnpDeviceId, ushort devAddr, string operationalInfos)
		{
			return await ConnectionManager.StartUpdateTransfer(pnpDeviceId, devAddr, operationalInfos);
		}

		public async Task<bool> HandleUpdateTransfer(string pnpDeviceId, ushort devAddr, byte[] firmwareImageBinary)
		{
			return await ConnectionManager.HandleUpdateTransfer(pnpDeviceId, devAddr, firmwareImageBinary);
		}

		//FILE TRANSFER//############################################

		public async Task<uint> BeginFileDownload(string pnpDeviceId, ushort devAddr, string filename)
		{
			return await ConnectionManager.BeginFileDownload(pnpDeviceId, devAddr, filename);
		}

		//Download File from Address
		public async Task<byte[]> GetFileTransferData(string pnpDeviceId, ushort devAddr, uint byteOffset, ushort dataByteLength)
		{
			return await ConnectionManager.GetFileTransferData(pnpDeviceId, devAddr, byteOffset, dataByteLength);
		}

		public async Task<bool> EndFileDownload(string pnpDeviceId, ushort devAddr)
		{
			return await ConnectionManager.EndFileDownload(pnpDeviceId, devAddr);
		}

		public async Task<bool> DeleteFile(string pnpDeviceId, ushort devAddr, string filePath)
		{
			return await ConnectionManager.DeleteFile(pnpDeviceId, devAddr, filePath);
		}

		public async Task<int> GetNumberOfFiles(string pnpDeviceId, ushort devAddr, String path)
		{
			return await ConnectionManager.GetNumberOfFiles(pnpDeviceId, devAddr, path);
		}

		public async Task<String> GetFilenameByIndex(string pnpDeviceId, ushort devAddr, String path, int fileIndex)
		{
			return await ConnectionManager.GetFilenameByIndex(pnpDeviceId, devAddr, path, fileIndex);
		}

		public async Task<int> GetNumberOfDirectories(string pnpDeviceId, ushort devAddr, String path)
		{
			return await ConnectionManager.GetNumberOfDirectories(pnpDeviceId, devAddr, path);
		}

		public async Task<String> GetDirectoryNameByIndex(string pnpDeviceId, ushort devAddr, String path, int dirIndex)
		{
			return await ConnectionManager.GetDirectoryNameByIndex(pnpDeviceId, devAddr, path, dirIndex);
		}

		//Check if communication to client is defined as Big endianness or Little endianess
		public bool CommunicationIsBigEndian
		{
			get
			{
				return ConnectionManager.CommunicationIsBigEndian;
			}
		}


		//LL Functions################################################

		protected T ConvertBytesTo<T>(byte[] bytesInput, int startAtByteIndex = 0)
		{
			return DorroRix.DataTransfer.TransferData.ConvertBytesTo<T>(bytesInput, startAtByteIndex:startAtByteIndex, bEndianBig:CommunicationIsBigEndian);
		}

		protected byte[] ConvertToBytesFrom<T>(T valueInput)
		{
			return DorroRix.DataTransfer.TransferData.ConvertToBytesFrom<T>(valueInput: valueInput, bEndianBig: CommunicationIsBigEndian);
		}

		protected byte[] StringToByteArray(string strInput)
		{
			return DorroRix.DataTransfer.TransferData.StringToByteArray(strInput, CommunicationIsBigEndian);
		}

		protected string ByteArrayToString(byte[] bytesInput, bool nullTerminated = false)
		{
			return DorroRix.DataTransfer.TransferData.ByteArrayToString(bytesInput, nullTerminated, CommunicationIsBigEndian);
		}

		protected string ByteArrayToHexString(byte[] bytesInput)
		{
			return DorroRix.DataTransfer.TransferData.ByteArrayToHexString(bytesInput, CommunicationIsBigEndian);
		}

		protected byte[] HexStringToByteArray(string hex)
		{
			return DorroRix.DataTransfer.TransferData.HexStringToByteArray(hex, CommunicationIsBigEndian);
		}

		/// <summary>
		/// Does not depend on byte order, unlike the other helpers, and is forwarded without the
		/// endianness flag.
		/// </summary>
		protected int SearchBytes(byte[] haystack, byte[] needle)
		{
			return DorroRix.DataTransfer.TransferData.SearchBytes(haystack, needle);
		}

		/// <summary>
		/// The byte order of the timestamp follows the connection, so it must be read back with
		/// GetTimestampFromBytes on the same connection type.
		/// </summary>
		protected byte[] GetUnixTimeStampBytes(DateTime input)
		{
			return DorroRix.DataTransfer.TransferData.GetUnixTimeStampBytes(input, CommunicationIsBigEndian);
		}

		/// <summary>
		/// Nullable, so callers must allow for input that yields no timestamp.
		/// </summary>
		protected DateTime? GetTimestampFromBytes(byte[] input)
		{
			return DorroRix.DataTransfer.TransferData.GetTimestampFromBytes(input, CommunicationIsBigEndian);
		}
	}
}
