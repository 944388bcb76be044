/*
 * Exercises the CRC32-protected transaction frames and the handler that matches responses to
 * requests. DeviceFrame builds reference frames by hand with BitConverter and Force.Crc32. The
 * tests compare TransactionRequest and TransactionEvent output against such bytes, or feed the
 * bytes to TransactionResponse and TransactionEvent for parsing. The handler tests push responses
 * in through Deliver first and only then call WaitForResponse, so matching stored responses is
 * checked apart from any signalling. Timing assertions use wide bounds to tell an immediate return
 * from a full timeout.
 */
using System;
using System.Diagnostics;
using Force.Crc32;
using FtdiCommunication;
using Xunit;

namespace FtdiCommunication.Tests
{
    public class TransactionTests
    {
        private const ushort Addr = 0x0002;
        private const ushort Cmd = 0x0010;
        private const ushort MsgId = 0x0007;
        private static readonly byte[] Payload = { 0xAA, 0xBB };

        // A frame as a device sends it (little endian, BaseConstants.UseCRC32ForTransactions = true):
        // token FF FF, address, command, message id, RSSI, SOCI, StatusFlags1, 3 reserved bytes,
        // payload length, payload, CRC32 of everything before it.
        private static byte[] DeviceFrame(ushort cmd, ushort msgId, sbyte rssi, byte soci, byte flags)
        {
            // 16 header bytes, then the payload, then four bytes that ComputeAndWriteToEnd fills
            // with the CRC of all bytes before them; reserved bytes 11 to 13 stay zero.
            byte[] frame = new byte[16 + Payload.Length + 4];
            frame[0] = 0xFF; frame[1] = 0xFF;
            // BitConverter writes in the host's byte order, which matches the little-endian device
            // layout on little-endian hosts.
            BitConverter.GetBytes(Addr).CopyTo(frame, 2);
            BitConverter.GetBytes(cmd).CopyTo(frame, 4);
            BitConverter.GetBytes(msgId).CopyTo(frame, 6);
            // The cast keeps the two's-complement bits, so -60 is stored as 0xC4.
            frame[8] = (byte)rssi;
            frame[9] = soci;
            frame[10] = flags;
            BitConverter.GetBytes((ushort)Payload.Length).CopyTo(frame, 14);
            Payload.CopyTo(frame, 16);
            Crc32Algorithm.ComputeAndWriteToEnd(frame);
            return frame;
        }

        // On Linux ResponseReceived stores the response, then EventWaitHandle.TryOpenExisting
        // throws PlatformNotSupportedException (no named wait handles); the stored response stays.
        private static void Deliver(AsyncTransactionHandler handler, TransactionResponse response)
        {
            try { handler.ResponseReceived(response); }
            catch (PlatformNotSupportedException) { }
        }

        [Fact]
        public void Request_Transaction_IsHeaderPayloadAndCrc32()
        {
            var request = new TransactionRequest(Addr, Cmd, MsgId, Payload);

            // RSSI 0, SOCI 255, flags 0x08 (request bit 3), length 2, CRC32 0x43AF3E30 little endian.
            Assert.Equal(new byte[]
            {
                0xFF, 0xFF, 0x02, 0x00, 0x10, 0x00, 0x07, 0x00, 0x00, 0xFF, 0x08, 0x00, 0x00, 0x00, 0x02, 0x00,
                0xAA, 0xBB, 0x30, 0x3E, 0xAF, 0x43,
            }, request.Transaction);
        }

        [Fact]
        public void Response_FromDeviceFrame_ParsesHeaderFieldsAndPayload()
        {
            // Distinct RSSI, SOCI and flag values check that each header byte is read from its own
            // offset.
            var response = new TransactionResponse(DeviceFrame(Cmd, MsgId, -60, 0x21, 0x11));

            Assert.False(response.IsCRC32Error);
            Assert.Equal(Addr, response.Address);
            Assert.Equal(Cmd, response.Command);
            Assert.Equal(MsgId, response.MessageId);
            Assert.Equal(-60, response.RSSI);
            Assert.Equal(0x21, response.SOCI);
            Assert.Equal(0x11, response.StatusFlags1);
            Assert.Equal(Payload, response.PayloadData);
        }

        [Theory]
        [InlineData(Cmd, MsgId, true)]
        [InlineData(Cmd, 0x0008, false)]
        [InlineData(0x0011, MsgId, false)]
        public void Response_ToRequest_IsCorrectOnlyForItsCommandAndMessageId(ushort cmd, ushort msgId, bool expected)
        {
            var request = new TransactionRequest(Addr, Cmd, MsgId, Payload);

            // Only command and message id vary between cases, while address and payload match the
            // request, so IsValid holds and IsCorrectResponse follows the two ids alone.
            var response = new TransactionResponse(DeviceFrame(cmd, msgId, 0, 0xFF, 0x10), request, false, true);

            Assert.True(response.IsValid);
            Assert.False(response.IsCommunicationError);
            Assert.Equal(expected, response.IsCorrectResponse);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CorruptedFrame_IsCrc32ErrorAndNotValid(bool asResponse)
        {
            byte[] frame = DeviceFrame(Cmd, MsgId, 0, 0xFF, 0x10);
            // Flips the low bit of byte 17, the second payload byte (0xBB becomes 0xBA), so the
            // stored CRC no longer matches.
            frame[17] ^= 0x01;

            // Both decoders must reject the frame the same way, giving a null payload instead of
            // the corrupted bytes.
            ITransaction decoded = asResponse ? new TransactionResponse(frame) : new TransactionEvent(frame);

            Assert.False(decoded.IsValid);
            Assert.True(decoded.IsCRC32Error);
            Assert.Null(decoded.PayloadData);
        }

        [Fact]
        public void Event_BuildsDeviceLayoutFrameWithCrc32()
        {
            // Built from fields like a request, yet the output must equal a hand-built device
            // frame byte for byte, CRC included.
            var evt = new TransactionEvent(Addr, Cmd, MsgId, Payload);

            // RSSI 0, SOCI 255, flags 0x04 (event bit 2).
            Assert.Equal(DeviceFrame(Cmd, MsgId, 0, 0xFF, 0x04), evt.Transaction);
        }

        [Fact]
        public void Handler_WaitForResponse_TakesStoredResponseWithRequestMessageId()
        {
            var handler = new AsyncTransactionHandler();
            // Message id 0x0008 is delivered second, so a match cannot come from simply taking the
            // first stored response.
            var matching = new TransactionResponse(Addr, Cmd, 0x0008, Payload);
            Deliver(handler, new TransactionResponse(Addr, Cmd, MsgId, Payload));
            Deliver(handler, matching);
            var request = new TransactionRequest(Addr, Cmd, 0x0008);
            // Started after delivery so that only the wait is timed.
            var watch = Stopwatch.StartNew();

            TransactionResponse result = handler.WaitForResponse(request, 5000);

            // Far below the 5000 ms timeout, which shows the stored response is found without
            // waiting for a signal.
            Assert.True(watch.ElapsedMilliseconds < 1000, $"returned after {watch.ElapsedMilliseconds} ms");
            Assert.Same(matching, result);
            // The handler links the taken response back to the request it answers.
            Assert.Same(request, result.Request);
            // One of the two delivered responses must remain, so taking a response removes only
            // the match.
            Assert.Equal(1, handler.Count);
        }

        [Fact]
        public void Handler_WaitForResponse_NoMatchingResponse_ReturnsNullAfterTimeout()
        {
            var handler = new AsyncTransactionHandler();
            Deliver(handler, new TransactionResponse(Addr, Cmd, MsgId, Payload));
            var watch = Stopwatch.StartNew();

            // Message id 0x0009 matches nothing stored, so the call can only end by its 100 ms
            // timeout.
            TransactionResponse result = handler.WaitForResponse(new TransactionRequest(Addr, Cmd, 0x0009), 100);

            Assert.Null(result);
            // 90 rather than 100 allows for timer granularity.
            Assert.True(watch.ElapsedMilliseconds >= 90, $"returned after {watch.ElapsedMilliseconds} ms");
            // The failed wait does not discard the unmatched response with id 0x0007.
            Assert.Equal(1, handler.Count);
        }
    }
}
