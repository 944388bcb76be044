// Stand-in for the FT4222 extension of the D2XX wrapper (TT_FTD2XX_NET.TT_FTDI with its SPI slave
// and GPIO interfaces). It works on the devices attached through FTDI.Attach(...): SPI slave writes
// and reads use the same write record, read queue and Reply function as FTDI.Write/Read, and the
// GPIO functions keep one level per port on the device.
using FTD2XX_NET;

namespace TT_FTD2XX_NET
{
    public interface IFT4222_SPI
    {
        TT_FTDI.FT4222_STATUS FT4222_SetClock(TT_FTDI.FT4222_ClockRate clk);
        TT_FTDI.FT4222_STATUS FT4222_SPISlave_InitEx(TT_FTDI.SPI_SlaveProtocol protocolOpt);
        TT_FTDI.FT4222_STATUS FT4222_SPI_SetDrivingStrength(TT_FTDI.SPI_DrivingStrength clkStrength, TT_FTDI.SPI_DrivingStrength ioStrength, TT_FTDI.SPI_DrivingStrength ssoStrength);
        TT_FTDI.FT4222_STATUS FT4222_SPISlave_GetRxStatus(ref ushort pRxSize);
        TT_FTDI.FT4222_STATUS FT4222_SPISlave_Read(ref byte[] buffer, ushort bufferSize, ref ushort sizeOfRead);
        TT_FTDI.FT4222_STATUS FT4222_SPISlave_Write(byte[] buffer, ref ushort sizeTransferred);
        TT_FTDI.FT4222_STATUS FT4222_SPI_ResetTransaction(byte spiIdx);
    }

    public interface IFT4222_GPIO
    {
        TT_FTDI.FT4222_STATUS FT4222_GPIO_Init(TT_FTDI.GPIO_Dir[] gpioDir);
        TT_FTDI.FT4222_STATUS FT4222_GPIO_Read(TT_FTDI.GPIO_Port portNum, ref bool value);
        TT_FTDI.FT4222_STATUS FT4222_GPIO_Write(TT_FTDI.GPIO_Port portNum, bool bValue);
        TT_FTDI.FT4222_STATUS FT4222_SetSuspendOut(bool enable);
    }

    public class TT_FTDI : FTDI, IFT4222_SPI, IFT4222_GPIO
    {
        public enum FT4222_STATUS
        {
            FT4222_OK = 0,
            FT4222_DEVICE_NOT_OPENED,
            FT4222_IO_ERROR,
            FT4222_INVALID_PARAMETER,
            FT4222_FUNCTION_NOT_SUPPORTED,
        }

        public enum FT4222_ClockRate { SYS_CLK_60, SYS_CLK_80 }
        public enum SPI_SlaveProtocol { SPI_SLAVE_NO_PROTOCOL, SPI_SLAVE_NO_ACK }
        public enum SPI_DrivingStrength { DS_4MA, DS_12MA }
        public enum GPIO_Port { PORT_0 = 0, GPIO_PORT2 = 2 }
        public enum GPIO_Dir { GPIO_OUTPUT, GPIO_INPUT }

        public class FT4222_Version
        {
            public uint chipVersion;
            public uint dllVersion;
        }

        private FT4222_STATUS Use4222(out AttachedDevice device) => Use(out device) switch
        {
            FT_STATUS.FT_OK => FT4222_STATUS.FT4222_OK,
            FT_STATUS.FT_IO_ERROR => FT4222_STATUS.FT4222_IO_ERROR,
            _ => FT4222_STATUS.FT4222_DEVICE_NOT_OPENED,
        };

        // Drops input still queued (same as Purge RX).
        public FT_STATUS DiscardInBuffer() => Purge(FT_PURGE.FT_PURGE_RX);

        /// <summary>
        /// Chip and DLL version both get the same value set here. The LibFT4222 call reports the
        /// chip's version and the library's own version separately.
        /// </summary>
        public FT4222_STATUS FT4222_GetVersion(ref FT4222_Version pVersion)
        {
            FT4222_STATUS status = Use4222(out _);
            if (status == FT4222_STATUS.FT4222_OK)
            {
                pVersion ??= new FT4222_Version();
                pVersion.chipVersion = StandInVersion;
                pVersion.dllVersion = StandInVersion;
            }
            return status;
        }

        /// <summary>
        /// Only checks the handle. In LibFT4222 this call frees the resources that FT4222
        /// initialization allocated.
        /// </summary>
        public FT4222_STATUS FT4222_UnInitialize() => Use4222(out _);

        // Chip and SPI settings: accepted on an open handle; there is no bus to set up.
        public FT4222_STATUS FT4222_SetClock(FT4222_ClockRate clk) => Use4222(out _);
        public FT4222_STATUS FT4222_SPISlave_InitEx(SPI_SlaveProtocol protocolOpt) => Use4222(out _);
        public FT4222_STATUS FT4222_SPI_SetDrivingStrength(SPI_DrivingStrength clkStrength, SPI_DrivingStrength ioStrength, SPI_DrivingStrength ssoStrength) => Use4222(out _);
        public FT4222_STATUS FT4222_SetSuspendOut(bool enable) => Use4222(out _);
        /// <summary>
        /// The directions are checked only for null and are not stored. GPIO_Read returns the kept
        /// level of any port, where LibFT4222 configures each pin as input or output.
        /// </summary>
        public FT4222_STATUS FT4222_GPIO_Init(GPIO_Dir[] gpioDir) =>
            gpioDir == null ? FT4222_STATUS.FT4222_INVALID_PARAMETER : Use4222(out _);

        public FT4222_STATUS FT4222_SPISlave_GetRxStatus(ref ushort pRxSize)
        {
            FT4222_STATUS status = Use4222(out AttachedDevice device);
            pRxSize = status == FT4222_STATUS.FT4222_OK ? (ushort)System.Math.Min(device.BytesToRead, ushort.MaxValue) : (ushort)0;
            return status;
        }

        public FT4222_STATUS FT4222_SPISlave_Read(ref byte[] buffer, ushort bufferSize, ref ushort sizeOfRead)
        {
            sizeOfRead = 0;
            if (buffer == null || buffer.Length < bufferSize)
                buffer = new byte[bufferSize];
            uint read = 0;
            FT_STATUS status = Read(buffer, bufferSize, ref read);
            sizeOfRead = (ushort)read;
            return To4222(status);
        }

        public FT4222_STATUS FT4222_SPISlave_Write(byte[] buffer, ref ushort sizeTransferred)
        {
            sizeTransferred = 0;
            if (buffer == null || buffer.Length > ushort.MaxValue)
                return FT4222_STATUS.FT4222_INVALID_PARAMETER;
            uint written = 0;
            FT_STATUS status = Write(buffer, buffer.Length, ref written);
            sizeTransferred = (ushort)written;
            return To4222(status);
        }

        // Ends the current transaction: input not yet read is dropped.
        public FT4222_STATUS FT4222_SPI_ResetTransaction(byte spiIdx) => To4222(Purge(FT_PURGE.FT_PURGE_RX));

        public FT4222_STATUS FT4222_GPIO_Read(GPIO_Port portNum, ref bool value)
        {
            FT4222_STATUS status = Use4222(out AttachedDevice device);
            value = status == FT4222_STATUS.FT4222_OK && device.GetGpio((int)portNum);
            return status;
        }

        public FT4222_STATUS FT4222_GPIO_Write(GPIO_Port portNum, bool bValue)
        {
            FT4222_STATUS status = Use4222(out AttachedDevice device);
            if (status == FT4222_STATUS.FT4222_OK)
                device.SetGpio((int)portNum, bValue);
            return status;
        }

        private static FT4222_STATUS To4222(FT_STATUS status) => status switch
        {
            FT_STATUS.FT_OK => FT4222_STATUS.FT4222_OK,
            FT_STATUS.FT_IO_ERROR => FT4222_STATUS.FT4222_IO_ERROR,
            FT_STATUS.FT_INVALID_PARAMETER => FT4222_STATUS.FT4222_INVALID_PARAMETER,
            _ => FT4222_STATUS.FT4222_DEVICE_NOT_OPENED,
        };
    }
}
