/*
 * Checks TransactionHeaderInfo's 16-byte header layout: a FF FF token, the two-byte address,
 * command and message id, then RSSI, SOCI, status flags, three reserved bytes and a two-byte
 * content length. Headers are built from loose fields or from an ITransaction. The same instance
 * then reads them back through GetContentLength and CheckAckPattern, so each test keeps one
 * endianness setting from build to parse. The bool constructor argument selects big endian for the
 * two-byte fields, and the parameterless constructor yields little endian, as the expected bytes
 * show.
 */
using System;
using FtdiCommunication;
using Xunit;

namespace FtdiCommunication.Tests
{
    public class TransactionHeaderInfoTests
    {
        /// <summary>
        /// Lands unchanged at header bytes 11 to 13 in either byte order, because only the two-byte
        /// fields are swapped.
        /// </summary>
        private static readonly byte[] Reserved = { 0x01, 0x02, 0x03 };

        /// <summary>
        /// Feeds the ITransaction overload; its 300-byte PayloadData is what gives the header a
        /// content length of 300, written as 2C 01.
        /// </summary>
        private sealed class FakeTransaction : ITransaction
        {
            public ushort Address => 0x0002;
            public ushort Command => 0x0010;
            public ushort MessageId => 0x0007;
            public sbyte RSSI => -60;
            public byte SOCI => 4;
            public byte StatusFlags1 => 0x80;
            public byte[] ReservedBytes => new byte[3];
            public bool IsCommunicationError => false;
            public bool IsCRC32Error => false;
            public bool IsValid => true;
            public byte[] PayloadData => new byte[300];
        }

        [Theory]
        [InlineData(false, new byte[] { 0xFF, 0xFF, 0x34, 0x12, 0x78, 0x56, 0xBC, 0x9A, 0xFF, 0x55, 0xA5, 0x01, 0x02, 0x03, 0x02, 0x01 })]
        [InlineData(true, new byte[] { 0xFF, 0xFF, 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xFF, 0x55, 0xA5, 0x01, 0x02, 0x03, 0x01, 0x02 })]
        public void BuildTransactionHeader_WritesFieldsInHeaderByteOrder(bool bigEndian, byte[] expected)
        {
            var info = new TransactionHeaderInfo(bigEndian);

            // RSSI -1 is written as 0xFF, and byte order flips only address, command, message id
            // and length, e.g. 0x1234 becomes 34 12 little endian and 12 34 big endian.
            byte[] header = info.BuildTransactionHeader(0x1234, 0x5678, 0x9ABC, -1, 0x55, 0xA5, Reserved, 0x0102);

            Assert.Equal(expected, header);
            // Reading the length back with the same instance round-trips 0x0102 whichever
            // endianness wrote it.
            Assert.Equal(0x0102, info.GetContentLength(header));
        }

        [Fact]
        public void BuildTransactionHeader_FromTransaction_UsesPayloadLengthAndMatchesItsAckPattern()
        {
            var info = new TransactionHeaderInfo();
            var transaction = new FakeTransaction();

            byte[] header = info.BuildTransactionHeader(transaction);

            // -60 as a signed byte is 0xC4, and the zero reserved bytes come from ReservedBytes.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x02, 0x00, 0x10, 0x00, 0x07, 0x00, 0xC4, 0x04, 0x80, 0, 0, 0, 0x2C, 0x01 }, header);
            Assert.True(info.CheckAckPattern(transaction, header));
        }

        [Fact]
        public void BuildTransactionAckPattern_IsTokenAddressCommandAndMessageId()
        {
            var info = new TransactionHeaderInfo();

            // The pattern is the first eight header bytes, so it matches any header with the same
            // address, command and message id whatever the later fields hold.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x34, 0x12, 0x78, 0x56, 0xBC, 0x9A }, info.BuildTransactionAckPattern(0x1234, 0x5678, 0x9ABC));
        }

        /// <summary>
        /// Frames shorter than the eight-byte pattern (7 or 0 bytes) and a null frame give false
        /// rather than throwing; a full header with another message id fails on bytes 6 and 7.
        /// </summary>
        [Theory]
        [InlineData(0x9ABC, 16, true)]
        [InlineData(0x9ABD, 16, false)]
        [InlineData(0x9ABC, 7, false)]
        [InlineData(0x9ABC, 0, false)]
        [InlineData(0x9ABC, -1, false)]
        public void CheckAckPattern_ComparesStartOfFrame(int msgId, int frameLength, bool expected)
        {
            var info = new TransactionHeaderInfo();
            byte[] header = info.BuildTransactionHeader(0x1234, 0x5678, 0x9ABC, -60, 3, 0, Reserved, 0);
            // -1 stands for a null frame
            byte[] frame = frameLength < 0 ? null : header.AsSpan(0, frameLength).ToArray();

            Assert.Equal(expected, info.CheckAckPattern(0x1234, 0x5678, (ushort)msgId, frame));
        }

        [Theory]
        [InlineData(false, 20, 300)]
        [InlineData(true, 20, 0x2C01)]
        [InlineData(false, 15, -1)]
        [InlineData(false, 1, -1)]
        public void GetContentLength_ReadsBytes14And15OrReturnsMinusOne(bool bigEndian, int frameLength, int expected)
        {
            var frame = new byte[frameLength];
            // Shorter frames stay zero-filled; any frame under 16 bytes has no length field and
            // yields -1.
            if (frameLength >= 16)
            {
                // Little endian reads 2C 01 as 0x012C = 300, while big endian reads it as 0x2C01.
                frame[14] = 0x2C;
                frame[15] = 0x01;
            }

            Assert.Equal(expected, new TransactionHeaderInfo(bigEndian).GetContentLength(frame));
        }
    }
}
