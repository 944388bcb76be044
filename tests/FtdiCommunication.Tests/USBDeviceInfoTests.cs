using FTD2XX_NET;
using FtdiCommunication;
using Xunit;

namespace FtdiCommunication.Tests
{
    public class USBDeviceInfoTests
    {
        [Fact]
        public void FT4222SpiInterfaceOfTheMasterIsRecognisedAndGetsItsPnPId()
        {
            var node = new FTDI.FT_DEVICE_INFO_NODE
            {
                Flags = 2, Type = FTDI.FT_DEVICE.FT_DEVICE_4222H_0, ID = 0x0403601C, LocId = 0x21,
                SerialNumber = "58A8A", Description = "FT4222 A"
            };

            var info = new FTDI_USBDeviceInfo("FT4222 A", node, "");

            Assert.Equal("0403", info.VID);
            Assert.Equal("601C", info.PID);
            Assert.Equal("21", info.LocationID);
            Assert.Equal("FTDIBUS\\VID_0403+PID_601C+58A8A\\0000_0", info.PnPDeviceId);
            Assert.True(info.IsHiSpeedDevice);
            Assert.True(info.IsFT4222H0_Device);
            Assert.True(info.IsFT4222H0_SPI_Device);
            Assert.False(info.IsFT4222H0_GPIO_Device);
            Assert.Equal("FTDIBUS\\VID_0403+PID_601C+A\\0000_0", info.PnPDeviceId_SPI);
            Assert.Equal("", info.PnPDeviceId_GPIO);
        }
    }
}
