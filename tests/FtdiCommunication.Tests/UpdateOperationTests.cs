/*
 * Checks the two texts an UpdateOperation derives from its constructor values. One is the
 * semicolon-separated version, target and file size string. The other is the readable summary
 * built through a caller-supplied text lookup. A target name outside the known set leaves the
 * payload string empty.
 */
using System;
using FtdiCommunication;
using Xunit;

namespace FtdiCommunication.Tests
{
    public class UpdateOperationTests
    {
        [Fact]
        public void UpdateOperation_GivesTheTransferStartPayloadAndTheInfoText()
        {
            var op = new UpdateOperation(1, 3, "fw.bin", 2048, 2, "uC", "1.2.3", 500, "fix");

            // The payload of CMD_BEGINUPDATETRANSFER (DoFirmwareUpdate -> StartUpdateTransfer).
            Assert.Equal("Version;1.2.3;Target;uC;FileSize;2048", op.OperationalInfoString);
            // The lookup returns null for the address-2 key and empty strings for all others, yet
            // the summary still names Client Device 2 and spells target uC as Microprocessor.
            Assert.Equal("(1) Update Client Device 2, Microprocessor," + Environment.NewLine + "Version: 1.2.3," + Environment.NewLine + "(fix)",
                op.GetInfoString(id => id == "UpdateInfoString_ADDRESS_2" ? null : ""));

            // An unknown target fails the check, and no payload is built.
            Assert.Equal("", new UpdateOperation(1, 3, "fw.bin", 2048, 2, "DSP", "1.2.3", 500, "fix").OperationalInfoString);
        }
    }
}
