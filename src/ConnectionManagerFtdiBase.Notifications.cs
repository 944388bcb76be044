using FtdiCommunication.Extensions;
using System.Threading.Tasks;
using System.Windows.Threading;
using VisuPress.Logging;

namespace FtdiCommunication
{
	public abstract partial class ConnectionManagerFtdiBase
	{
		/// <summary>
		///  Notifies that a connection is established (ConnectAsync successful).
		/// </summary>
		/// <param name="nSensorConnectionIndex">Index of the sensor connection</param>
		public void NotifyForConnectionEstablish (int nSensorConnectionIndex)
		{
			Logger.LogTrace (() => "NotifyForConnectionEstablish() ");
			// Passes -1 as buffer size, 0 as signal strength and byte.MaxValue as charge state,
			// the same values used on termination, so establish and termination reset the state
			// infos alike.
			InternalUpdateConnectionStateInfos (nSensorConnectionIndex, -1, 0, byte.MaxValue);
		}


		/// <summary>
		///  Notifies perhaps a occurred disconnect (NotifyOnDisconnection) and always about connection termination (ConnectAsync was not successful or DisconnectAsync performed).
		/// </summary>
		/// <param name="nSensorConnectionIndex">Index of the sensor connection</param>
		public void NotifyForConnectionTermination (int nSensorConnectionIndex)
		{
			Logger.LogTrace (() => "NotifyForConnectionTermination() ");
			// Same values as on establish: -1 buffer size, 0 signal strength, byte.MaxValue charge
			// state.
			InternalUpdateConnectionStateInfos (nSensorConnectionIndex, -1, 0, byte.MaxValue);
		}


		/// <summary>
		///  Notifies about the current connection state information.
		/// </summary>
		/// <param name="nSensorConnectionIndex">Index of the sensor connection</param>
		/// <param name="inputBufferSize">Size of the input buffer.</param>
		/// <param name="rssi">The signal strength.</param>
		/// <param name="soci">The state of charge.</param>
		public async Task NotifyForConnectionStateInfo (int nSensorConnectionIndex, long inputBufferSize, sbyte rssi, byte soci)
		{
			if (!IsValidConnectionIndex (nSensorConnectionIndex))
			{
				return;
			}

			// State infos are updated on the calling thread before the dispatcher call, so they
			// already hold the new values when subscribers run.
			InternalUpdateConnectionStateInfos (nSensorConnectionIndex, inputBufferSize, rssi, soci);

			// means asynchronous call and full error handling in CurrentAppDispatcher thread
			await Helpers.CurrentAppDispatcher.InvokeAsync (async () =>
			{
				// 100 % handled for all callers
				if (IsNotifyNewConnectionStateInfoSubscribed)
				{
					// The subscription flag is read on the dispatcher thread; the null-conditional
					// call still guards a handler removed after the flag was checked.
					await NotifyNewConnectionStateInfo?.Invoke (this, nSensorConnectionIndex, inputBufferSize, rssi, soci);
				}
			}, DispatcherPriority.Normal);
		}


		/// <summary>
		///  Notifies that communication has been interrupted (separate from NotifyCommunicationStatus).
		/// </summary>
		/// <param name="nSensorConnectionIndex">Index of the sensor connection(-1 = all)</param>
		/// <param name="eInterruptionType">Type of the e interruption.</param>
		protected virtual async Task NotifyForDisturbedCommunication (int nSensorConnectionIndex, CommunicationInterruptionType eInterruptionType)
		{
			if (Logger.IsLoggedTrace)
			{
				Logger.LogTrace (() => "NotifyForDisturbedCommunication() Connection index "+nSensorConnectionIndex+" CommunicationInterruptionType: " + eInterruptionType.Stringified());
			}

			// An index of -1 addresses all connections; it skips index validation and the
			// per-connection change check, so subscribers are always notified for -1.
			if (nSensorConnectionIndex != -1)
			{
				if (!IsValidConnectionIndex (nSensorConnectionIndex))
				{
					return;
				}

				// Returns without notifying or logging a warning when the interruption type equals
				// the one already stored, so repeated reports of the same disturbance reach
				// subscribers only once.
				if (!IsDisturbedStateChanged (nSensorConnectionIndex, eInterruptionType))
				{
					return;
				}

				// Stores the new interruption type before dispatching, so a concurrent call with
				// the same type finds no change.
				InternalUpdateDisturbedStateInfo(nSensorConnectionIndex, eInterruptionType);
			}

			// means asynchronous call and full error handling in CurrentAppDispatcher thread
			await Helpers.CurrentAppDispatcher.InvokeAsync (async () =>
			{
				//100 % handled for all callers
				if (IsNotifyDisturbedCommunicationSubscribed)
				{
					await OnNotifyDisturbedCommunication?.Invoke (this, nSensorConnectionIndex, eInterruptionType);
				}
			}, DispatcherPriority.Normal);

			// Logged after the dispatcher call has completed, and only when the notification was
			// not skipped above.
			Logger.LogWarn("NotifyForDisturbedCommunication(): Communication disturbed on sensor connection with index " + nSensorConnectionIndex + " InterruptionType: " + eInterruptionType.Stringified() + "!");
		}

		public void NotifyForStreamStarted (int nSensorConnectionIndex)
		{
			Logger.LogTrace (() => "NotifyForStreamStarted()");

			if (!IsValidConnectionIndex (nSensorConnectionIndex))
			{
				return;
			}

			// Invalid indices return early because the signal event arrays are indexed directly
			// and would throw.
			Communication.SignalEvents_StreamStarted[nSensorConnectionIndex].Set();
		}


		/// <summary>
		/// Notifies for stream terminated.
		/// </summary>
		/// <param name="nSensorConnectionIndex">Index of the sensor connection</param>
		public void NotifyForStreamTerminated (int nSensorConnectionIndex)
		{
			Logger.LogTrace (() => "NotifyForStreamTerminated()");

			if (!IsValidConnectionIndex (nSensorConnectionIndex))
			{
				return;
			}

			// Wakes the code waiting on this connection's stream-terminated event; invalid indices
			// are rejected above for the same reason as for stream start.
			Communication.SignalEvents_StreamTerminated[nSensorConnectionIndex].Set();
		}


		/// <summary>
		/// Notifies the incoming record data stream.
		/// </summary>
		/// <param name="nSensorConnectionIndex">Index of the sensor connection</param>
		/// <param name="buffer">The record data buffer</param>
		public async Task NotifyForIncomingRecordDataStream (int nSensorConnectionIndex, byte[] buffer)
		{
			Logger.LogTrace (() => "P:NotifyForIncomingRecordDataStream()");

			if (!IsValidConnectionIndex (nSensorConnectionIndex))
			{
				return;
			}

			// Info: Is 'Auto reset' = this flag will be reset automatically by the system after a single waiting thread has been released
			if (ReadCountRecordDataByteLength[nSensorConnectionIndex] == 0)
			{
				// Signals stream start only when no record data bytes have been counted yet for
				// this connection, so the start event is set from the first data chunk and not
				// again from later ones.
				Communication.SignalEvents_StreamStarted[nSensorConnectionIndex].Set();
			}

			// means asynchronous call and full error handling in CurrentAppDispatcher thread
			await Helpers.CurrentAppDispatcher.InvokeAsync (async () =>
			{
				// 100 % handled for all callers
				if (IsNotifyNewRecordDataSubscribed)
				{
					// The buffer is passed to subscribers as is, after this method may already
					// have been called again with the next chunk.
					await OnNotifyNewRecordData?.Invoke (this, nSensorConnectionIndex, buffer);
				}
			}, DispatcherPriority.Normal);
		}


		/// <summary>
		/// Notifies the end stream of record data.
		/// </summary>
		/// <param name="nSensorConnectionIndex">Index of the sensor connection</param>
		/// <param name="finishedSuccessful">Indication of finished succesful or not.
		/// Indication if, the communication has been finished successful or aborted by error.</param>
		public async Task NotifyForEndStreamRecordData (int nSensorConnectionIndex, bool finishedSuccessful)
		{
			Logger.LogTrace (() => "P:NotifyForEndStreamRecordData()");

			if (!IsValidConnectionIndex (nSensorConnectionIndex))
			{
				return;
			}

			// means asynchronous call and full error handling in CurrentAppDispatcher thread
			await Helpers.CurrentAppDispatcher.InvokeAsync (async () =>
			{
				// 100 % handled for all callers
				if (IsNotifyEndStreamRecordDataSubscribed)
				{
					await OnNotifyEndStreamRecordData?.Invoke (this, nSensorConnectionIndex, finishedSuccessful);
				}
			}, DispatcherPriority.Normal);
		}


		/// <summary> Raised by NotifyForCommunicationResult with the outcome of a communication. </summary>
		public event NotifyCommunicationResult CommunicationResult;

		/// <summary> True when at least one handler is subscribed to CommunicationResult. </summary>
		public bool IsCommunicationResultSubscribed () => CommunicationResult != null;

		/// <summary>
		/// Notifies the communication result.
		/// </summary>
		/// <param name="finishedSuccessful">Indication of finished succesful or not.
		///  Indication if, the communication has been finished successful or aborted by error.</param>
		public async Task NotifyForCommunicationResult (bool finishedSuccessful)
		{
			// means asynchronous call and full error handling in CurrentAppDispatcher thread
			await Helpers.CurrentAppDispatcher.InvokeAsync (async () =>
			{
				// 100 % handled for all callers
				if (IsCommunicationResultSubscribed ())
				{
					// Carries no connection index, so it needs no index validation, unlike the
					// other notifications.
					await CommunicationResult?.Invoke (this, finishedSuccessful);
				}
			}, DispatcherPriority.Normal);
		}
	}
}
