/*
 * Tests IMUDataRequest, which holds eight IMU field flags as one bit mask or as a "tag;0/1"
 * string. It also tests MatrixIMUData, which decodes a raw frame of only the requested fields into
 * raw shorts and scaled values and packs them back. Frames are built from shorts in BitConverter
 * order plus one temperature byte. The request given to MatrixIMUData decides which fields it
 * reads, in bit order and back to back.
 */
using System;
using System.Linq;
using FtdiCommunication.MatrixSensor.IMU;
using Helpers.Space3D;
using Xunit;

namespace FtdiCommunication.Tests
{
    public class IMUTests
    {
        /// <summary>
        /// Index equals bit number: ACCL is bit 0 and TEMP is bit 7. The string form lists all
        /// eight tags in this order.
        /// </summary>
        private static readonly string[] TagsInBitOrder = { "ACCL", "COMP", "GYRO", "EULR", "QUAT", "LACC", "GRAV", "TEMP" };

        private static byte[] Le(params short[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        private static void AssertXyz<T>(Point3D<T> p, T x, T y, T z)
        {
            Assert.Equal(x, p.X);
            Assert.Equal(y, p.Y);
            Assert.Equal(z, p.Z);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        [InlineData(7)]
        public void BitMaskByte_EachBitMapsToItsTagAndRoundTripsThroughString(int bit)
        {
            var request = new IMUDataRequest((byte)(1 << bit));
            // For bit 2 the expected string is
            // "ACCL;0;COMP;0;GYRO;1;EULR;0;QUAT;0;LACC;0;GRAV;0;TEMP;0".
            string expected = string.Join(";", TagsInBitOrder.Select((t, i) => t + ";" + (i == bit ? "1" : "0")));

            string text = request.GetAsStringDictionary();

            Assert.Equal(expected, text);
            Assert.Equal((byte)(1 << bit), new IMUDataRequest(text).GetAsBitMaskByte());
        }

        [Fact]
        public void FlagsConstructor_MapsEachFlagToItsBitByName()
        {
            var request = new IMUDataRequest(acceleration: false, linearAcceleration: true, gravityVector: false,
                magneticFieldStrength: true, angularRate: false, eulerAngles: false, quaternion: false, temperature: true);
            // magneticFieldStrength sets COMP (0x02), linearAcceleration sets LACC (0x20) and
            // temperature sets TEMP (0x80): 0x02 + 0x20 + 0x80 = 0xA2.
            Assert.Equal(0xA2, request.GetAsBitMaskByte());
        }

        /// <summary>
        /// A tag counts only when followed by "1". "TEMP;1;ACCL;1" gives 0x80 | 0x01 = 0x81. In
        /// "ACCL;2;GYRO;1;TEMP", ACCL has 2 and TEMP has no value, so only GYRO (0x04) is set.
        /// </summary>
        [Theory]
        [InlineData(null, 0x00)]
        [InlineData("", 0x00)]
        [InlineData("TEMP;1;ACCL;1", 0x81)]
        [InlineData("ACCL;2;GYRO;1;TEMP", 0x04)]
        public void SetFromStringDictionary_SetsOnlyTagsFollowedByOne(string text, int expectedMask)
        {
            var request = new IMUDataRequest();

            request.SetFromStringDictionary(text);

            Assert.Equal((byte)expectedMask, request.GetAsBitMaskByte());
        }

        /// <summary>
        /// The six three-axis fields take 6 bytes each, the quaternion 8 (0x10) and temperature 1
        /// (0x80). All bits give 6·6 + 8 + 1 = 45.
        /// </summary>
        [Theory]
        [InlineData(0x00, 0)]
        [InlineData(0x10, 8)]
        [InlineData(0x80, 1)]
        [InlineData(0xFF, 45)]
        public void GetIMURawDataByteLength_SumsRequestedFieldSizes(int mask, int expected)
        {
            Assert.Equal(expected, MatrixIMUData.GetIMURawDataByteLength(new IMUDataRequest((byte)mask)));
        }

        [Fact]
        public void FullFrame_DecodesEveryFieldWithItsScaleAndEncodesBack()
        {
            // In bit order: acceleration, magnetic field, angular rate, Euler pitch/roll/yaw,
            // quaternion W/X/Y/Z, linear acceleration, gravity, then temperature byte 30. For
            // example, 720/16 = 45° pitch and 8192/16384 = 0.5.
            byte[] raw = Le(981, -981, 100, 16, 32, -48, 160, -8, 0, 720, -320, 5760, 8192, 16384, -8192, 0, 100, 200, -300, 0, 0, 981)
                .Append((byte)30).ToArray();

            var imu = new MatrixIMUData(raw, new IMUDataRequest(0xFF));

            AssertXyz(imu.RawData.Acceleration, (short)981, (short)-981, (short)100);
            Assert.Equal((short)5760, imu.RawData.EulerAngles.Yaw);
            // acceleration and gravity /100 (m/s²), magnetic field, rate and Euler /16, quaternion /16384
            AssertXyz(imu.Data.Acceleration, 9.81f, -9.81f, 1f);
            AssertXyz(imu.Data.MagneticFieldStrength, 1f, 2f, -3f);
            AssertXyz(imu.Data.AngularRate, 10f, -0.5f, 0f);
            Assert.Equal((45f, -20f, 360f), (imu.Data.EulerAngles.Pitch, imu.Data.EulerAngles.Roll, imu.Data.EulerAngles.Yaw));
            Assert.Equal((0.5f, 1f, -0.5f, 0f), (imu.Data.Quaternion.W, imu.Data.Quaternion.X, imu.Data.Quaternion.Y, imu.Data.Quaternion.Z));
            // Linear acceleration is also scaled by /100: 100, 200, -300 give 1, 2, -3.
            AssertXyz(imu.Data.LinearAcceleration, 1f, 2f, -3f);
            AssertXyz(imu.Data.GravityVector, 0f, 0f, 9.81f);
            // The temperature byte is used unscaled.
            Assert.Equal(30, imu.Data.Temperature);
            Assert.Equal(45, imu.GetIMURawDataByteLength());
            // Encoding the decoded raw values must give back the input byte for byte.
            Assert.Equal(raw, imu.GetRawDataAsByteArray());
        }

        [Fact]
        public void SparseFrame_PacksOnlyRequestedFieldsBackToBack()
        {
            // 0xD0 requests bits 4, 6 and 7, which are quaternion, gravity and temperature: 8 + 6
            // + 1 = 15 bytes. Gravity 100, 0, -981 scales to 1, 0, -9.81.
            byte[] raw = Le(8192, 16384, -8192, 0, 100, 0, -981).Append((byte)21).ToArray();

            var imu = new MatrixIMUData(raw, new IMUDataRequest(0xD0));

            Assert.Equal((0.5f, 1f, -0.5f, 0f), (imu.Data.Quaternion.W, imu.Data.Quaternion.X, imu.Data.Quaternion.Y, imu.Data.Quaternion.Z));
            AssertXyz(imu.Data.GravityVector, 1f, 0f, -9.81f);
            Assert.Equal(21, imu.Data.Temperature);
            AssertXyz(imu.RawData.Acceleration, (short)0, (short)0, (short)0);
            Assert.Equal(raw, imu.GetRawDataAsByteArray());
        }

        [Fact]
        public void NullRequest_DecodesNothing()
        {
            // Without a request no field is read, so the six input bytes are ignored and encoding
            // gives an empty array.
            var imu = new MatrixIMUData(Le(981, 981, 981), null);

            Assert.Equal(0, imu.GetIMURawDataByteLength());
            AssertXyz(imu.RawData.Acceleration, (short)0, (short)0, (short)0);
            Assert.Empty(imu.GetRawDataAsByteArray());
        }
    }
}
