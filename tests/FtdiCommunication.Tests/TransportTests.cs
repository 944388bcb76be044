/*
 * Drives the library's FTDI transport end to end against attached interfaces whose SPI side
 * answers through a Reply function or through frames queued with QueueRead. TestConnectionManager
 * leaves every device-set member empty and opens protected transport paths through public wrappers
 * for transactions, live and record stream reads, file downloads and update transfers. Each device
 * test attaches an FT4222 master with AttachMaster, connects it through ConnectMaster, acts on it,
 * and in finally calls Release, which closes the master and detaches every interface so the next
 * test starts with none. Long awaits are bounded with WaitAsync, so a stuck read fails the test
 * instead of hanging it. Calls on the CommunicationBase side use an object made without running
 * its constructor, with the fields the call needs set by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX_NET;
using FtdiCommunication;
using FtdiCommunication.MatrixSensor;
using Xunit;

namespace FtdiCommunication.Tests
{
    /// <summary> The smallest manager: the library's transport with every device-set member left empty. </summary>
    internal class TestConnectionManager : ConnectionManagerFtdiBase
    {
        public TestConnectionManager(uint n) : base(n) { }
        public override CancellationTokenSource CancelAllOperationToken { get; set; }
        public override void InitDeviceConnectionTopology(bool resetDescription = true) { }
        public override void InitConnectionProcessControl(ConnectionScreenCtrl connScreenCtrl) { }
        public override bool ShowConnectionViewForRecordDownload { get; set; }
        public override Task<bool> HandleClientSensorHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState a = null, NotifyNewHandshakeState b = null) => Task.FromResult(false);
        public override Task<int> HandleMasterHandshake(CancellationToken cancellationToken, NotifyNewHandshakeState a = null) => Task.FromResult(0);
        public override Task<bool> SetUSBDevice(FTDI_USBDeviceInfo device, int n = -1) => Task.FromResult(false);
        public override bool IsUSBDeviceSet(int n) => false;
        public override bool IsUSBDeviceBlocked(int n) => false;
        public override FTDI_USBDeviceInfo GetUSBDevice(int n) => null;
        protected override Task NotifyForNewLiveData(int n, byte[] buffer) => Task.CompletedTask;
        public override Task<bool> DownloadRecordData(DeviceFileInfo i, FinishedDownloadRecordData f, NotifyProgressFileTransferData p = null) => Task.FromResult(false);
        public override bool AreAllCompatibleClientsAndSensorsConnected => false;
        public override bool IsAtLeastOneDeviceConnected => false;
        public override bool DoAllDevicesListen => false;
        public override bool IsAtLeastOneDeviceListen => false;
        public override Task AbortStreamingAndListening() => Task.CompletedTask;
        public override Task<bool> StopStreamingBeforeCommunicate(FTDI_USBDeviceInfo d) => Task.FromResult(true);
        public override Task<bool> PauseStreamingData(FTDI_USBDeviceInfo d = null) => Task.FromResult(true);
        public override Task<bool> StopRecordsBeforeCommunicate(FTDI_USBDeviceInfo d) => Task.FromResult(true);
        public override bool IsCompatibleClientAndSensorConnected(int i) => false;
        public override bool IsCompatibleClientConnected(int i) => false;
        public override bool HasCurrentConnectedDeviceSet => false;
        public override Task<bool> ConnectCurrentDeviceSet(bool b = true) => Task.FromResult(false);
        /// <summary>
        /// The out values are set only to satisfy definite assignment; the method reports no
        /// identifiers.
        /// </summary>
        public override bool GetSensorIdentifiersFromSensorProperties(ref Dictionary<ushort, byte[]> p, out ushort t, out ushort s, out ushort v, out ushort c, out string h) { t = s = v = c = 0; h = null; return false; }
        public override bool DisconnectCurrentDeviceSet() => false;
        public override void Init() { }
        public override void SetSupportedFirmwareVersions() { }
        public override void ResetDeviceSetInfos() { }
        public override Dictionary<ushort, byte[]>[] FoundClientPropertyDictionaries => null;
        public override Dictionary<ushort, byte[]>[] FoundSensorPropertyDictionaries => null;
        public override Task<byte[]> DownloadFile(ushort a, string f, NotifyProgressFileTransferData p = null) => Task.FromResult<byte[]>(null);
        public override Task<bool> DeleteFile(ushort a, string f) => Task.FromResult(false);
        public override Task<int> GetNumberOfFiles(ushort a, string p) => Task.FromResult(0);
        public override Task<string> GetFilenameByIndex(ushort a, string p, int i) => Task.FromResult<string>(null);
        public override Task<int> GetNumberOfDirectories(ushort a, string p) => Task.FromResult(0);
        public override Task<string> GetDirectoryNameByIndex(ushort a, string p, int i) => Task.FromResult<string>(null);
        public override bool SetCurrentState(DeviceType d, SensorState s) => false;
        public override SensorState GetCurrentState(DeviceType d) => default;
        public override ReturnOpenUSB ProcessDeviceAfterConnected(DeviceType d) => default;
        public override ReturnOpenUSB ProcessDeviceAfterDisconnected(DeviceType d) => default;
        protected override bool WriteMessageTo(byte[] m, DeviceType d, bool w) => false;
        /// <summary>
        /// Opens DoTransaction to the tests; they pass timeouts of 1000 and 200 ms, and -1 for a
        /// request that expects no reply.
        /// </summary>
        public Task<TransactionResponse> Transact(string pnp, TransactionRequest r, int t = 0, bool w = false) => DoTransaction(pnp, r, t, w);
        /// <summary>
        /// Raises both listening flags before reading; tests queue one frame, call this, and wait
        /// on the result.
        /// </summary>
        public Task<bool> ReadLiveStream() { ShallListeningData = IsListeningForData = true; return DirectReadStreamFromClients(CancellationToken.None, CommunicationMode.LiveStream); }
        /// <summary>
        /// The ??= creates a single status slot only on the first call, so repeated calls across
        /// queued record frames update the same status that RecordState reads.
        /// </summary>
        public Task<bool> ReadRecordStream() { FlashStorageStatesOfClients ??= new FlashStorageStatus[1]; ShallListeningData = IsListeningForData = true; return DirectReadStreamFromClients(CancellationToken.None, CommunicationMode.RecordStream); }
        public FlashStorageStatus RecordState => FlashStorageStatesOfClients[0];
        /// <summary>
        /// Sets the communication object and transfer mode before reading "data.bin"; the test
        /// expects the whole file with bigFile true and null parts, and the listed parts with
        /// bigFile false.
        /// </summary>
        public Task<byte[]> DownloadFile(CommunicationBase communication, bool bigFile, List<KeyValuePair<uint, ushort>> parts) { Communication = communication; BigFileTransfer = bigFile; return DownloadFilesContinously(0, "data.bin", parts, null, true); }
        /// <summary>
        /// Exposes the protected finished flag so a test can wait for the listener thread to end
        /// after cancelling.
        /// </summary>
        public bool AsyncListenerFinished => IsListenAsyncCommunicationThreadFinished;
        /// <summary>
        /// Sets the communication object and raises ShallListeningData before serving the image at
        /// the given address.
        /// </summary>
        public Task<bool> ServeUpdateTransfer(CommunicationBase communication, ushort addr, byte[] image) { Communication = communication; ShallListeningData = true; return ListenForUpdateTransferMessages(addr, image); }
    }

    /// <summary>
    /// The library's transport on the device stand-in: an FT4222 master (SPI interface "A", GPIO interface "B")
    /// attached through FTDI.Attach; the test's Reply function acts as the device.
    /// </summary>
    public class TransportTests
    {
        /// <summary>
        /// Serial of the SPI interface; the listed master and its PnP id carry it, while the GPIO
        /// interface uses another serial.
        /// </summary>
        private const string Serial = "58A8A";
        /// <summary>
        /// Three bytes reused as reply, stream and event payload across the tests.
        /// </summary>
        private static readonly byte[] Payload = { 0x11, 0x22, 0x33 };

        /// <summary>
        /// Attaches both interfaces of one master with the same type, flags and id but distinct
        /// serials, descriptions and location ids; the enumeration test expects them listed as one
        /// SPI master.
        /// </summary>
        private static (FTDI.AttachedDevice spi, FTDI.AttachedDevice gpio) AttachMaster()
        {
            var spi = FTDI.Attach(Serial, "FT4222 A", FTDI.FT_DEVICE.FT_DEVICE_4222H_0, flags: 2, id: 0x0403601C, locId: 0x21);
            var gpio = FTDI.Attach("58A8B", "FT4222 B", FTDI.FT_DEVICE.FT_DEVICE_4222H_0, flags: 2, id: 0x0403601C, locId: 0x22);
            return (spi, gpio);
        }

        // The device: parses each written frame and answers with the given command and payload.
        private static Func<byte[], byte[]> Answer(Func<ushort, ushort> command, byte[] payload) => frame =>
        {
            var request = new TransactionRequest(frame);
            return new TransactionResponse(request.Address, command(request.Command), request.MessageId, payload).Transaction;
        };

        private static async Task<TestConnectionManager> ConnectMaster()
        {
            var manager = new TestConnectionManager(1);
            // Single() throws unless exactly one master is listed, so connecting also checks the
            // enumeration.
            string pnp = manager.GetFTDIUSBDevices().Single().PnPDeviceId;
            // ConnectSharedDevice opens the master by its PnP id; every test that needs an open
            // device starts here.
            Assert.True(await manager.ConnectSharedDevice(pnp));
            return manager;
        }

        private static void Release(TestConnectionManager manager)
        {
            // The null check covers tests where connecting failed before the manager was assigned.
            manager?.DisposeCurrentUSBMaster();
            // Runs in every test's finally, so interfaces attached by a failed test do not show up
            // in the next one.
            FTDI.DetachAll();
        }

        [Fact]
        public void GetFTDIUSBDevices_ListsTheAttachedFT4222Master()
        {
            // The manager is made before anything is attached, so the first listing must be empty.
            var manager = new TestConnectionManager(1);
            try
            {
                Assert.Empty(manager.GetFTDIUSBDevices());
                AttachMaster();

                FTDI_USBDeviceInfo master = Assert.Single(manager.GetFTDIUSBDevices());
                Assert.Equal(Serial, master.SerialNumber);
                Assert.True(master.IsFT4222H0_SPI_Device);
                // The PnP id carries the SPI interface's serial.
                Assert.Equal("FTDIBUS\\VID_0403+PID_601C+58A8A\\0000_0", master.PnPDeviceId);
                Assert.Equal(Serial, manager.GetPluggedUSBDevice(master.PnPDeviceId).SerialNumber);
                // A PnP id with an unknown serial gives null instead of a device.
                Assert.Null(manager.GetPluggedUSBDevice("FTDIBUS\\VID_0403+PID_601C+0000A\\0000_0"));
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task ConnectSharedDevice_OpensSpiAndGpio_DisposeCurrentUSBMaster_ClosesThem()
        {
            var (spi, gpio) = AttachMaster();
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                // Connecting opens both interfaces, not only the SPI one.
                Assert.True(spi.IsOpen);
                Assert.True(gpio.IsOpen);
                Assert.Equal(Serial, manager.CurrentUSBMasterInfo.SerialNumber);

                // Disposing closes both interfaces and clears the current master info.
                manager.DisposeCurrentUSBMaster();
                Assert.False(spi.IsOpen);
                Assert.False(gpio.IsOpen);
                Assert.Null(manager.CurrentUSBMasterInfo);
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task DoTransaction_WritesTheRequestOnce_AndReturnsTheDevicesResponse()
        {
            var (spi, _) = AttachMaster();
            // The device echoes the request's command with Payload, which a correct response
            // needs.
            spi.Reply = Answer(cmd => cmd, Payload);
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                // Address 2, command 0x10, message id 1 and a one-byte payload.
                var request = new TransactionRequest(0x0002, 0x0010, 1, new byte[] { 0xAA });

                TransactionResponse response = await manager.Transact(manager.CurrentUSBMasterInfo.PnPDeviceId, request, 1000);

                // Exactly one write, byte for byte the request's Transaction: no resend and no
                // extra frame.
                Assert.Equal(request.Transaction, Assert.Single(spi.Writes));
                Assert.True(response.IsCorrectResponse);
                Assert.Equal(1, response.MessageId);
                Assert.Equal(Payload, response.PayloadData);
                Assert.False(response.IsCommunicationError);
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task DoTransaction_ErrorCodeAnswer_IsCommunicationError()
        {
            var (spi, _) = AttachMaster();
            // Every request is answered with the error-code command and one error byte.
            spi.Reply = Answer(cmd => CommunicationBase.CMD_ERRORCODE, new byte[] { 0x05 });
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                var request = new TransactionRequest(0x0002, 0x0010, 3, null);

                TransactionResponse response = await manager.Transact(manager.CurrentUSBMasterInfo.PnPDeviceId, request, 1000);

                Assert.True(response.IsCommunicationError);
                Assert.False(response.IsCorrectResponse);
                Assert.Equal(CommunicationBase.CMD_ERRORCODE, response.Command);
                // a file count that meets an error code is the error value, not an empty folder
                var communication = (CommunicationBase)RuntimeHelpers.GetUninitializedObject(typeof(MatrixWifiCommunication<SensorDataTests.TestDeviceSet>));
                communication.ConnectionManager = manager;
                // The file-count request meets the error answer, and the test expects -1.
                Assert.Equal(-1, await communication.GetNumberOfFiles(manager.CurrentUSBMasterInfo.PnPDeviceId, 0x0002, "/"));
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task DoTransaction_SilentDevice_EndsAfterItsTimeoutWithoutValidResponse()
        {
            var (spi, _) = AttachMaster();
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                var request = new TransactionRequest(0x0002, 0x0010, 4, null);
                // The watch measures how long the manager waits when no reply comes.
                var watch = Stopwatch.StartNew();

                // No Reply is set, so the device never answers; WaitAsync bounds the test at 10 s.
                TransactionResponse response = await manager.Transact(manager.CurrentUSBMasterInfo.PnPDeviceId, request, 200)
                    .WaitAsync(TimeSpan.FromSeconds(10));

                // 190 leaves room for timer granularity under the 200 ms timeout; 5000 catches a
                // wait that runs far past it.
                Assert.InRange(watch.ElapsedMilliseconds, 190, 5000);
                // The silent device got one write, so the timeout does not lead to a resend.
                Assert.Single(spi.Writes);
                Assert.False(response.IsValid);
                Assert.False(response.IsCorrectResponse);
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task DoTransaction_RequestWithoutReply_IsWrittenOnce_AndReturnsWithoutWaiting()
        {
            var (spi, _) = AttachMaster();
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                // A start-stream request sent with timeout -1 to a device that has no Reply.
                var request = new TransactionRequest(0x0001, CommunicationBase.CMD_STARTSTREAMDATA, 6, null);

                // The 2 s bound requires the call to return without waiting for a reply.
                TransactionResponse response = await manager.Transact(manager.CurrentUSBMasterInfo.PnPDeviceId, request, -1)
                    .WaitAsync(TimeSpan.FromSeconds(2));

                Assert.Equal(request.Transaction, Assert.Single(spi.Writes));
                Assert.False(response.IsValid);
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task DoTransaction_WaitingForItsResponse_SkipsAStreamFrameThatArrivesFirst()
        {
            var (spi, _) = AttachMaster();
            byte[] ack = { 0x00 };
            // Each write is answered by a stream frame with message id 1 and Payload, followed in
            // the same read by the real reply with the request's id and a one-byte ack.
            spi.Reply = frame =>
            {
                var request = new TransactionRequest(frame);
                byte[] streamFrame = new TransactionResponse(request.Address, CommunicationBase.CMD_STARTSTREAMDATA, 1, Payload).Transaction;
                return streamFrame.Concat(new TransactionResponse(request.Address, request.Command, request.MessageId, ack).Transaction).ToArray();
            };
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                var request = new TransactionRequest(0x0001, CommunicationBase.CMD_STOPSTREAMDATA, 10, null);

                // Only this call passes true as the last argument, with a stream frame arriving
                // before the reply.
                TransactionResponse response = await manager.Transact(manager.CurrentUSBMasterInfo.PnPDeviceId, request, 1000, true);

                Assert.True(response.IsCorrectResponse);
                Assert.Equal(CommunicationBase.CMD_STOPSTREAMDATA, response.Command);
                // The payload is the ack, not the stream frame's Payload, so the stream frame was
                // skipped.
                Assert.Equal(ack, response.PayloadData);
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task UpdateTransfer_ServesTheImagePartByPart_UntilTheDeviceEndsIt()
        {
            var (spi, _) = AttachMaster();
            // A 10-byte image holding 1..10, served in parts of 4, 4 and 2 bytes.
            byte[] image = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();
            var received = new List<byte>();
            ushort msgId = 20;
            // Builds a device-side request whose payload is the offset as a uint and the length as
            // a ushort, min(4, remaining); msgId++ gives each request a new id.
            byte[] Ask(int offset) => new TransactionRequest(0x0001, CommunicationBase.CMD_GETUPDATETRANSFERDATA, msgId++,
                BitConverter.GetBytes((uint)offset).Concat(BitConverter.GetBytes((ushort)Math.Min(4, image.Length - offset))).ToArray()).Transaction;
            // The device asks for the image in parts of 4 bytes and ends the transfer once it holds all of it.
            spi.Reply = frame =>
            {
                // Each frame the manager writes is read as a response; any other command gets no
                // reply.
                var answer = new TransactionResponse(frame);
                if (answer.Command != CommunicationBase.CMD_GETUPDATETRANSFERDATA)
                    return null;
                received.AddRange(answer.PayloadData);
                // After 4 and 8 bytes the device asks for offsets 4 and 8; after all 10 it ends
                // the transfer with a one-byte payload.
                return received.Count < image.Length ? Ask(received.Count)
                    : new TransactionRequest(0x0001, CommunicationBase.CMD_ENDUPDATETRANSFER, msgId++, new byte[] { 0 }).Transaction;
            };
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                // The communication object's constructor needs WPF; the transfer reads only its timeout and cancel token.
                var communication = (CommunicationBase)RuntimeHelpers.GetUninitializedObject(typeof(MatrixWifiCommunication<SensorDataTests.TestDeviceSet>));
                communication.TimeOutTransferFirmwareUpdateInMs = 5000;
                communication.CancelOperationTokenSource = new CancellationTokenSource();
                // The first request is queued before serving, because the transfer starts with the
                // device asking.
                spi.QueueRead(Ask(0));

                // The transfer must report success within 20 s.
                Assert.True(await manager.ServeUpdateTransfer(communication, 0x0001, image).WaitAsync(TimeSpan.FromSeconds(20)));

                Assert.Equal(image, received);
                // The manager's last write answers the end-transfer request.
                Assert.Equal(CommunicationBase.CMD_ENDUPDATETRANSFER, new TransactionResponse(spi.Writes[^1]).Command);
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task RecordStreamRead_WritesEachExpectedPartOnce_AndSucceedsWhenAllAreIn()
        {
            var (spi, _) = AttachMaster();
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                // Download state for one client: an 8-byte buffer, its two expected parts at
                // offsets 0 and 4 of length 4, and a byte counter.
                manager.ProcessDownloadDataCancellationTokenSource = new CancellationTokenSource();
                manager.ExpectedRecordData = new[] { new byte[8] };
                manager.ExpectedFileParts = new[] { new List<KeyValuePair<uint, ushort>> { new(0, 4), new(4, 4) } };
                manager.ReadCountRecordDataByteLength = new long[1];
                // A record frame's payload is the offset as a uint, the length 4 as a ushort, then
                // bytes offset+1..offset+4, so offset 0 carries 1..4 and offset 4 carries 5..8.
                byte[] Part(uint offset, ushort msgId) => new TransactionResponse(0x0001, CommunicationBase.CMD_GETRECORDDATA, msgId, BitConverter.GetBytes(offset)
                    .Concat(BitConverter.GetBytes((ushort)4)).Concat(Enumerable.Range((int)offset + 1, 4).Select(i => (byte)i)).ToArray()).Transaction;
                // The first part comes twice (a repeat), then the second.
                foreach (var frame in new[] { Part(0, 1), Part(0, 2), Part(4, 3) })
                {
                    spi.QueueRead(frame);
                    // One read per queued frame, each bounded at 10 s.
                    await manager.ReadRecordStream().WaitAsync(TimeSpan.FromSeconds(10));
                }

                // Each part leaves the expected list when it first arrives, and the repeated first
                // part is not counted again, so the counter reads 8 rather than 12.
                Assert.Empty(manager.ExpectedFileParts[0]);
                Assert.Equal(8, manager.ReadCountRecordDataByteLength[0]);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, manager.ExpectedRecordData[0]);
                // Once every part is in, client 0's status is DownloadRecordDataSucceeded.
                Assert.Equal(FlashStorageStatus.DownloadRecordDataSucceeded, manager.RecordState);
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task FileDownload_BigFileModeReadsTheWholeFile_ListedPartsAreReadInListOrder()
        {
            var (spi, _) = AttachMaster();
            // 3000 bytes of i × 7 cut to a byte, so a slice taken from the wrong offset fails the
            // compare.
            byte[] file = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            // The device: the file's size for the download start, the asked bytes for each part request.
            spi.Reply = frame =>
            {
                var request = new TransactionRequest(frame);
                // The begin-download request gets the file size; a transfer-data request gets the
                // slice at the uint offset in payload bytes 0..3 with the ushort length in bytes
                // 4..5; any other command gets one zero byte.
                byte[] payload = request.Command == CommunicationBase.CMD_BEGINFILEDOWNLOAD ? BitConverter.GetBytes((uint)file.Length)
                    : request.Command == CommunicationBase.CMD_GETDOWNLOADTRANSFERDATA
                        ? file.Skip((int)BitConverter.ToUInt32(request.PayloadData, 0)).Take(BitConverter.ToUInt16(request.PayloadData, 4)).ToArray()
                        : new byte[] { 0 };
                return new TransactionResponse(request.Address, request.Command, request.MessageId, payload).Transaction;
            };
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                var communication = (CommunicationBase)RuntimeHelpers.GetUninitializedObject(typeof(MatrixWifiCommunication<SensorDataTests.TestDeviceSet>));
                communication.ConnectionManager = manager;

                // Big-file mode with no part list must return all 3000 bytes.
                Assert.Equal(file, await manager.DownloadFile(communication, true, null).WaitAsync(TimeSpan.FromSeconds(20)));

                // three listed parts of a file of two 2048-byte parts: each is read, back to back
                var parts = new List<KeyValuePair<uint, ushort>> { new(0, 10), new(100, 10), new(2500, 10) };
                // Without big-file mode only the listed parts are read, and only the first 30
                // bytes of the result are compared.
                byte[] listed = await manager.DownloadFile(communication, false, parts).WaitAsync(TimeSpan.FromSeconds(20));
                Assert.Equal(parts.SelectMany(p => file.Skip((int)p.Key).Take(p.Value)), listed.Take(30));
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task GetDeviceProperties_SubtypeRequestUnanswered_KeepsThePluggedSensorFlag()
        {
            var (spi, _) = AttachMaster();
            // The device answers each property request with two bytes, but not the subtype request.
            spi.Reply = frame =>
            {
                var request = new TransactionRequest(frame);
                // The first two payload bytes of each request hold the property id; subtype
                // requests get null, so no reply comes.
                return BitConverter.ToUInt16(request.PayloadData, 0) == VisuPress.CoreTypes.BaseConstants.PROP_DEVICE_SUBTYPE ? null
                    : new TransactionResponse(request.Address, request.Command, request.MessageId, new byte[] { 1, 0 }).Transaction;
            };
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                var communication = (CommunicationBase)RuntimeHelpers.GetUninitializedObject(typeof(MatrixWifiCommunication<SensorDataTests.TestDeviceSet>));
                communication.ConnectionManager = manager;
                // The property's backing field is set through reflection so sensor slot 0 reads as
                // plugged before the call.
                typeof(CommunicationBase).GetField("<PluggedSensors>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(communication, new[] { true });

                // The wide 60 s bound leaves room for the unanswered subtype request to time out.
                var properties = await communication.GetDeviceProperties(manager.CurrentUSBMasterInfo.PnPDeviceId, 0x0001).WaitAsync(TimeSpan.FromSeconds(60));

                Assert.True(properties.ContainsKey(VisuPress.CoreTypes.BaseConstants.PROP_DEVICE_TYPE));
                Assert.False(properties.ContainsKey(VisuPress.CoreTypes.BaseConstants.PROP_DEVICE_SUBTYPE));
                // The missing subtype answer leaves the plugged flag of slot 0 set.
                Assert.True(communication.PluggedSensors[0]);
            }
            finally { Release(manager); }
        }

        // A device frame whose header carries the given link quality (RSSI, SOCI) and the sensor-connected
        // flag (a frame without it reports the disturbance through the WPF dispatcher); the CRC32 is computed anew.
        private static byte[] WithLinkInfo(byte[] frame, sbyte rssi, byte soci)
        {
            // Header byte positions come from TransactionHeaderInfo instead of fixed offsets.
            var thi = new TransactionHeaderInfo();
            frame[thi.HeaderRSSIByteIndex] = (byte)rssi;
            frame[thi.HeaderSOCIByteIndex] = soci;
            // The OR sets bit 0 and keeps the other status bits.
            frame[thi.HeaderStatusFlags1ByteIndex] |= 0x01;
            // Written after the header edits so the checksum covers the changed bytes.
            Force.Crc32.Crc32Algorithm.ComputeAndWriteToEnd(frame);
            return frame;
        }

        [Fact]
        public async Task LiveStreamRead_StoresRssiAndSociOfTheFrame_AndRaisesOnNewConnectionStateInfo()
        {
            var (spi, _) = AttachMaster();
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                // RunContinuationsAsynchronously keeps the test's continuation off the thread that
                // raises the event.
                var raised = new TaskCompletionSource<(int, sbyte, byte)>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The handler records the client index, RSSI and SOCI it is given.
                manager.OnNewConnectionStateInfo += (s, idx, size, rssi, soci) => { raised.TrySetResult((idx, rssi, soci)); return Task.CompletedTask; };
                // Before any frame, client 0's RSSI reads 127.
                Assert.Equal(127, manager.GetRSSI(0));
                // One stream frame with RSSI -61 and SOCI 84 in its header.
                spi.QueueRead(WithLinkInfo(new TransactionResponse(0x0001, CommunicationBase.CMD_STARTSTREAMDATA, 7, Payload).Transaction, -61, 84));

                Assert.True(await manager.ReadLiveStream().WaitAsync(TimeSpan.FromSeconds(10)));

                Assert.Equal((0, (sbyte)-61, (byte)84), await raised.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.Equal(-61, manager.GetRSSI(0));
                Assert.Equal(84, manager.GetSOCI(0));
                // The reset puts RSSI back to 127 and SOCI to 255.
                manager.ResetConnectionStateInfos();
                Assert.Equal(127, manager.GetRSSI(0));
                Assert.Equal(255, manager.GetSOCI(0));
            }
            finally { Release(manager); }
        }

        [Fact]
        public async Task AsyncListener_RaisesOnEventTransactionForEvents_AndHandsRepliesToTheTransactionHandler()
        {
            var (spi, _) = AttachMaster();
            TestConnectionManager manager = null;
            try
            {
                manager = await ConnectMaster();
                var events = new List<TransactionEvent>();
                var raised = new TaskCompletionSource<TransactionEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Events are added under a lock because the handler runs on the listener's thread
                // while the test reads the list.
                manager.OnEventTransaction += (s, e) => { lock (events) events.Add(e); raised.TrySetResult(e); return Task.CompletedTask; };
                // Starts the background listener that reads from the SPI interface.
                Assert.True(manager.StartAsyncCommunication());

                // A heartbeat event with message id 8 and Payload.
                spi.QueueRead(new TransactionEvent(0x0001, CommunicationBase.EVT_HEARTBEAT, 8, Payload).Transaction);
                TransactionEvent evt = await raised.Task.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal(CommunicationBase.EVT_HEARTBEAT, evt.Event);
                Assert.Equal(8, evt.MessageId);
                Assert.Equal(Payload, evt.PayloadData);

                // The request whose reply is queued next; that reply must reach the transaction
                // handler, not OnEventTransaction.
                var request = new TransactionRequest(0x0001, 0x0010, 9, null);
                spi.QueueRead(new TransactionResponse(0x0001, 0x0010, 9, Payload).Transaction);
                // Named wait handles are Windows-only: here ResponseReceived stores the reply, then its signal throws.
                Assert.True(SpinWait.SpinUntil(() => manager.AsyncTransactionHandler.Count == 1, TimeSpan.FromSeconds(10)));
                // With the reply already stored, a wait argument of 1 is enough to collect it.
                TransactionResponse reply = manager.AsyncTransactionHandler.WaitForResponse(request, 1);
                Assert.True(reply.IsCorrectResponse);
                Assert.Equal(Payload, reply.PayloadData);
                // Only the heartbeat reached OnEventTransaction.
                lock (events) Assert.Single(events);

                // After cancelling, the listener thread must finish within 10 s.
                manager.CancelListeningAsyncCommunication();
                Assert.True(SpinWait.SpinUntil(() => manager.AsyncListenerFinished, TimeSpan.FromSeconds(10)));
            }
            finally { manager?.CancelListeningAsyncCommunication(); Release(manager); }
        }

        [Fact]
        public async Task DoTransaction_NoDevice_FailsWithoutHanging()
        {
            // Nothing is attached yet, so the first transaction has no device to reach.
            var manager = new TestConnectionManager(1);
            try
            {
                var request = new TransactionRequest(0x0002, 0x0010, 5, null);
                // A transaction on a PnP id with nothing behind it returns an invalid response
                // within the bound.
                TransactionResponse response = await manager.Transact("FTDIBUS\\VID_0403+PID_601C+58A8A\\0000_0", request, 200)
                    .WaitAsync(TimeSpan.FromSeconds(10));
                Assert.False(response.IsValid);

                // A master unplugged after it was opened: the write fails, the call returns.
                var (spi, gpio) = AttachMaster();
                manager = await ConnectMaster();
                // Both interfaces are detached after the master was opened.
                FTDI.Detach(spi);
                FTDI.Detach(gpio);
                response = await manager.Transact(Serial, request, 200).WaitAsync(TimeSpan.FromSeconds(10));
                Assert.False(response.IsValid);
                // The failed write leaves no bytes recorded on the detached SPI interface.
                Assert.Empty(spi.Writes);
            }
            finally { Release(manager); }
        }
    }
}
