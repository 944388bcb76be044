using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FtdiCommunication
{
	//Class describing the base API of a DorroRix device. To architect a new Connection Type, you have to derive a new class from this base class. 
	//Please overwrite and adapt the API functions to the API of your connection interface.
	public abstract partial class CommunicationBase
	{
		//PnP device id based accessor methods (all-in-one)############################################################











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
			// Subscribed events arrive through the listener for asynchronous events: start it if it is not running yet.
			if (!ConnectionManager.UsingAsyncDefaultCommunication)
				ConnectionManager.StartAsyncCommunication();
			return await SubscribeEvent(pnpDeviceId, devAddr, arrEventsToSubscribe);
		}







		//POLLING DATA#################################################################




		//RECORD to Flashstorage#####################################





		/// <summary>
		/// fireAndForget is not forwarded here either; the call always waits.
		/// </summary>
		public async Task<bool> StopGetRecordFromFlashstorage(string pnpDeviceId, ushort devAddr, bool fireAndForget = false)
		{
			return await StopGetRecordFromFlashstorage(pnpDeviceId, devAddr);//Blocking!
		}





		//FW update functions##########################################################



		//FILE TRANSFER//############################################


		//Download File from Address
		public async Task<byte[]> GetFileTransferData(string pnpDeviceId, ushort devAddr, uint byteOffset, ushort dataByteLength)
		{
			return await GetDownloadTransferData(pnpDeviceId, devAddr, byteOffset, dataByteLength);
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
