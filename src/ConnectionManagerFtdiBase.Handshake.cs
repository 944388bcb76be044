/*
 * Handles transaction events that arrive during the handshake. It keeps the shared per-client flag
 * arrays on Communication (found, plugged, ready, compatible) up to date, tries to connect
 * compatible clients and sensors, and sends state and info notifications. Client events read their
 * address from the first two payload bytes in CommunicationEndianess, while sensor events use the
 * transaction's Address. Addresses from 1 to ConnectionCount become array indexes through
 * ClientIndexFromAddress. When ConnectionScreenCtrl is set, the keys come from a reversed index;
 * otherwise the index itself, as a string, is the key.
 */
using System;
using VisuPress.DataTransfer;
using VisuPress.Logging;
#nullable enable

namespace FtdiCommunication
{
	/// <summary>
	/// Base class for communication operation management like client search, connection, disconnection, data sending, receiving etc.<br/>
	/// It gives an API to handle a matching pair of Port and UsbCommunication instances.<br/>
	/// Please use the instance class implementation of different target devices, if provided.
	/// </summary>
	public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
	{
		#region IConnectionManager Handshake

		/// <summary>
		/// Because this is async void, callers cannot await it, so the catch block is the only
		/// place failures surface. A new event can start while an earlier one is suspended at an
		/// await.
		/// </summary>
		protected virtual async void OnEventTransactionWhileHandshake(TransactionEvent evtTransaction) // event-handler
		{
			if (evtTransaction == null)
				return;
			try
			{
				if (evtTransaction.Event == CommunicationBase.EVT_CLIENTCONNECTED)
				{
					// Decodes a ushort from payload offset 0. For example, bytes 00 03 read
					// big-endian give address 3.
					ushort addr = TransferData.ConvertBytesTo<ushort>(evtTransaction.PayloadData, 0, this.CommunicationEndianess);
					// Rejects address 0 and anything above ConnectionCount before any indexing.
					// With ConnectionCount 4, only addresses 1 to 4 pass.
					if (addr < 1 || addr > ConnectionCount)
						return;
					int iClient = ClientIndexFromAddress(addr);
					// The client is marked found before the compatibility check, so an
					// incompatible client still stays marked as found.
					if (Communication.FoundClients != null && iClient < Communication.FoundClients.Length)
						Communication.FoundClients[iClient] = true;
					// A sensor is only tried after a compatible client connects, and both attempts
					// share one cancellation token source.
					if (await Communication.TryConnectCompatibleClient(CurrentUSBMasterInfo.PnPDeviceId, addr, Communication.CancelOperationTokenSource.Token))
					{
						await NotifyForNewHandshakeState(iClient, DeviceType.Client, HandshakeState.FoundCompatibleDevice);
						// PluggedSensors is set to true before the sensor attempt and reset to
						// false in the else branch if that attempt fails.
						if (Communication.PluggedSensors != null && iClient < Communication.PluggedSensors.Length)
							Communication.PluggedSensors[iClient] = true;
						if (await Communication.TryConnectCompatibleSensor(CurrentUSBMasterInfo.PnPDeviceId, addr, Communication.CancelOperationTokenSource.Token))
						{
							// ConnectCurrentDeviceSet runs before the sensor notification, and its
							// result is discarded.
							_ = await ConnectCurrentDeviceSet();
							await NotifyForNewHandshakeState(iClient, DeviceType.Sensor, HandshakeState.FoundCompatibleDevice);
						}
						else if (Communication.PluggedSensors != null && iClient < Communication.PluggedSensors.Length)
							Communication.PluggedSensors[iClient] = false;
					}
					// The keys use a reversed index. With FoundClients of length 4 and iClient 0,
					// cliIndex is 3. The null-forgiving accesses expect every flag array to exist
					// and be long enough; otherwise the exception falls into the catch below.
					if (Communication.ConnectionScreenCtrl != null)
					{
						int cliIndex = Communication.FoundClients!.Length - iClient - 1;
						int senIndex = Communication.PluggedSensors!.Length - iClient - 1;
						await NotifyForNewHandshakeInfo(DeviceType.Client, Communication.MASTERID, Communication.CLIENTKEY(cliIndex), Communication.SENSORKEY(cliIndex), Communication.ReadyClients![iClient], Communication.CompatibleClients![iClient]);
						await NotifyForNewHandshakeInfo(DeviceType.Sensor, Communication.MASTERID, Communication.CLIENTKEY(senIndex), Communication.SENSORKEY(senIndex), Communication.ReadySensors![iClient], Communication.CompatibleSensors![iClient]);
					}
					else
					{
						// Without a screen control, the plain index string serves as both the
						// client key and the sensor key.
						await NotifyForNewHandshakeInfo(DeviceType.Client, Communication.MASTERID, iClient.ToString(), iClient.ToString(), Communication.ReadyClients![iClient], Communication.CompatibleClients![iClient]);
						await NotifyForNewHandshakeInfo(DeviceType.Sensor, Communication.MASTERID, iClient.ToString(), iClient.ToString(), Communication.ReadySensors![iClient], Communication.CompatibleSensors![iClient]);
					}
				}
				else if (evtTransaction.Event == CommunicationBase.EVT_CLIENTDISCONNECTED)
				{
					ushort addr = TransferData.ConvertBytesTo<ushort>(evtTransaction.PayloadData, 0, this.CommunicationEndianess);
					if (addr < 1 || addr > ConnectionCount)
						return;
					int iClient = ClientIndexFromAddress(addr);
					// Flags are cleared only when all three client arrays exist and cover iClient,
					// so they change together or not at all.
					if (Communication.ReadyClients != null && iClient < Communication.ReadyClients.Length &&
						Communication.CompatibleClients != null && iClient < Communication.CompatibleClients.Length &&
						Communication.FoundClients != null && iClient < Communication.FoundClients.Length)
					{
						Communication.FoundClients![iClient] = false;
						Communication.ReadyClients![iClient] = false;
						Communication.CompatibleClients![iClient] = false;
					}
					// LostDevice is sent even when the flags were not cleared.
					await NotifyForNewHandshakeState(iClient, DeviceType.Client, HandshakeState.LostDevice);
					if (Communication.ConnectionScreenCtrl != null)
					{
						int cliIndex = Communication.FoundClients!.Length - iClient - 1;
						await NotifyForNewHandshakeInfo(DeviceType.Client, Communication.MASTERID, Communication.CLIENTKEY(cliIndex), Communication.SENSORKEY(cliIndex), Communication.ReadyClients![iClient], Communication.CompatibleClients![iClient]);
					}
					else
						await NotifyForNewHandshakeInfo(DeviceType.Client, Communication.MASTERID, iClient.ToString(), iClient.ToString(), Communication.ReadyClients![iClient], Communication.CompatibleClients![iClient]);
					// A client disconnect also drops that client's sensor, using the same
					// all-or-nothing check on the sensor arrays.
					if (Communication.ReadySensors != null && iClient < Communication.ReadySensors.Length &&
						Communication.CompatibleSensors != null && iClient < Communication.CompatibleSensors.Length &&
						Communication.PluggedSensors != null && iClient < Communication.PluggedSensors.Length)
					{
						Communication.PluggedSensors![iClient] = false;
						Communication.ReadySensors![iClient] = false;
						Communication.CompatibleSensors![iClient] = false;
					}
					await NotifyForNewHandshakeState(iClient, DeviceType.Sensor, HandshakeState.LostDevice);
					if (Communication.ConnectionScreenCtrl != null)
					{
						int senIndex = Communication.PluggedSensors!.Length - iClient - 1;
						await NotifyForNewHandshakeInfo(DeviceType.Sensor, Communication.MASTERID, Communication.CLIENTKEY(senIndex), Communication.SENSORKEY(senIndex), Communication.ReadySensors![iClient], Communication.CompatibleSensors![iClient]);
					}
					else
						await NotifyForNewHandshakeInfo(DeviceType.Sensor, Communication.MASTERID, iClient.ToString(), iClient.ToString(), Communication.ReadySensors![iClient], Communication.CompatibleSensors![iClient]);
				}
				// This starts a separate if chain, so client events are also compared here but
				// match neither sensor event.
				if (evtTransaction.Event == CommunicationBase.EVT_SENSORCONNECTED)
				{
					// Sensor events take the address from the transaction itself, not from the
					// payload.
					ushort addr = evtTransaction.Address;
					if (addr < 1 || addr > ConnectionCount)
						return;
					int cliIndex = ClientIndexFromAddress(addr);
					if (Communication.PluggedSensors != null && cliIndex < Communication.PluggedSensors.Length)
						Communication.PluggedSensors[cliIndex] = true;
					// If this attempt fails, nothing is reset, so PluggedSensors stays true while
					// ready and compatible keep their previous values.
					if (await Communication.TryConnectCompatibleSensor(CurrentUSBMasterInfo.PnPDeviceId, evtTransaction.Address, Communication.CancelOperationTokenSource.Token))
					{
						_ = await ConnectCurrentDeviceSet();
						await NotifyForNewHandshakeState(cliIndex, DeviceType.Sensor, HandshakeState.FoundCompatibleDevice);
					}
					if (Communication.ConnectionScreenCtrl != null)
					{
						// This is the same reversed-index key selection as in the client path,
						// based on the PluggedSensors length.
						int senIndex = Communication.PluggedSensors!.Length - cliIndex - 1;
						await NotifyForNewHandshakeInfo(DeviceType.Sensor, Communication.MASTERID, Communication.CLIENTKEY(senIndex), Communication.SENSORKEY(senIndex), Communication.ReadySensors![cliIndex], Communication.CompatibleSensors![cliIndex]);
					}
					else
						await NotifyForNewHandshakeInfo(DeviceType.Sensor, Communication.MASTERID, cliIndex.ToString(), cliIndex.ToString(), Communication.ReadySensors![cliIndex], Communication.CompatibleSensors![cliIndex]);
				}
				else if (evtTransaction.Event == CommunicationBase.EVT_SENSORDISCONNECTED)
				{
					ushort addr = evtTransaction.Address;
					if (addr < 1 || addr > ConnectionCount)
						return;
					int cliIndex = ClientIndexFromAddress(addr);
					// An extra guard ensures the mapped index stays below ConnectionCount before
					// any sensor array is touched.
					if (cliIndex >= ConnectionCount)
						return;
					if (Communication.ReadySensors != null && cliIndex < Communication.ReadySensors.Length &&
						Communication.CompatibleSensors != null && cliIndex < Communication.CompatibleSensors.Length &&
						Communication.PluggedSensors != null && cliIndex < Communication.PluggedSensors.Length)
					{
						Communication.PluggedSensors![cliIndex] = false;
						Communication.ReadySensors![cliIndex] = false;
						Communication.CompatibleSensors![cliIndex] = false;
					}
					// The sensor's LostDevice state is reported whether or not its flags were
					// cleared.
					await NotifyForNewHandshakeState(cliIndex, DeviceType.Sensor, HandshakeState.LostDevice);
					if (Communication.ConnectionScreenCtrl != null)
					{
						int senIndex = Communication.PluggedSensors!.Length - cliIndex - 1;
						await NotifyForNewHandshakeInfo(DeviceType.Sensor, Communication.MASTERID, Communication.CLIENTKEY(senIndex), Communication.SENSORKEY(senIndex), Communication.ReadySensors![cliIndex], Communication.CompatibleSensors![cliIndex]);
					}
					else
						await NotifyForNewHandshakeInfo(DeviceType.Sensor, Communication.MASTERID, cliIndex.ToString(), cliIndex.ToString(), Communication.ReadySensors![cliIndex], Communication.CompatibleSensors![cliIndex]);
				}
			}
			catch (Exception ex)
			{
				// The exception is logged with the handler's name and not rethrown, so the event
				// source never sees the failure.
				await Logger.LogExceptionAsync($"{nameof(OnEventTransactionWhileHandshake)}() failed unexpected!", ex);
			}
			return;
		}

		#endregion IConnectionManager Handshake
	}
}
