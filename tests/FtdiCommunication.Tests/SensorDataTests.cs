/*
 * Checks how matrix pressure sensor data is built from property bags and turned into values. A
 * minimal TestDeviceSet lets the base device-set logic fill sensor slots from the bag made by
 * SensorBag, and the F and Raw helpers pack floats and 16-bit raw words. The static decoders are
 * checked against worked numbers: bits 12 and 13 of a raw word pick a gain and an offset for its
 * low 12 bits, and five per-cell coefficients form a polynomial. Further tests cover gain and
 * calibration blocks, render parameters from contour and taxel points, and threshold arrays for
 * tara, re-tara and normalization, including their serialized form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Linq;
using FtdiCommunication.MatrixSensor.Pressure;
using VisuPress.CoreTypes;
using Xunit;
using SensorData = FtdiCommunication.MatrixSensor.Pressure.MatrixDeviceSetInfo.MatrixSensorData;

namespace FtdiCommunication.Tests
{
    public class SensorDataTests
    {
        /// <summary>
        /// Gains the tests treat as the defaults: GetCalibGainFactors returns exactly these when
        /// the gain entry is missing or rejected, and a zero gain word is replaced by the entry at
        /// its position.
        /// </summary>
        private static readonly float[] DefaultGains = { 1f, 10f, 100f, 1000f };

        /// <summary>
        /// Gives every abstract member an empty body, null or an empty string, so only the base
        /// class's sensor slot logic runs; Clone and InitialSensorData return null, so no test may
        /// rely on them.
        /// </summary>
        internal sealed class TestDeviceSet : MatrixDeviceSetInfo
        {
            public override MatrixSensorData InitialSensorData => null;
            public override object Clone() => null;
            public override void SetGenericSensorRenderParametersForConnectedSensor(int clientIndex, ref Dictionary<ushort, byte[]> sensorProperties) { }
            public override MatrixSensorDeviceParametersBase GetGenericDeviceParameter(int clientIndex, ref Dictionary<ushort, byte[]> sensorProperties) => null;
            protected override void SetSupportedDeviceParameters() { }
            public override string CompareForMasterCompatibility(int clientIdx, ref Dictionary<ushort, byte[]> masterProperties, ref bool compatibilitResult) => "";
            public override string CompareForClientCompatibility(int clientIdx, ref Dictionary<ushort, byte[]> clientProperties, ref bool compatibilitResult) => "";
            public override string CompareForSensorCompatibility(int clientIdx, ref Dictionary<ushort, byte[]> sensorProperties, ref bool compatibilitResult) => "";
        }

        /// <summary>
        /// Packs each float into four bytes in BitConverter's byte order; F(1, 0) is one value per
        /// cell for a two-cell sensor.
        /// </summary>
        private static byte[] F(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>
        /// Packs each value as a 16-bit word; the short cast keeps only the low 16 bits, so values
        /// above 0x7FFF become negative shorts with the same bits.
        /// </summary>
        private static byte[] Raw(params int[] values) => values.SelectMany(v => BitConverter.GetBytes((short)v)).ToArray();

        /// <summary>
        /// A complete property bag for one two-cell sensor: identifiers 7, 3 and 5, a hardware
        /// version string ending in a NUL, and five coefficient blocks with one float per cell,
        /// where cell 0 gets 1..5 and cell 1 gets C1 = 1 with all other coefficients 0.
        /// </summary>
        private static Dictionary<ushort, byte[]> SensorBag() => new Dictionary<ushort, byte[]>
        {
            [BaseConstants.PROP_SENSOR_TYPE] = BitConverter.GetBytes((ushort)7),
            [BaseConstants.PROP_SENSOR_SUBTYPE] = BitConverter.GetBytes((ushort)3),
            [BaseConstants.PROP_SENSOR_MODEL] = BitConverter.GetBytes((ushort)5),
            [BaseConstants.PROP_SENSOR_NUMOFCELLS] = BitConverter.GetBytes((ushort)2),
            [BaseConstants.PROP_SENSOR_HWVERSION] = Encoding.ASCII.GetBytes("1.0\0"),
            [BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C0] = F(1, 0),
            [BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C1] = F(2, 1),
            [BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C2] = F(3, 0),
            [BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C3] = F(4, 0),
            [BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C4] = F(5, 0),
        };

        [Fact]
        public void DeviceSet_SensorFromPropertyBag_DecodesWithItsGainsAndPolynomial()
        {
            var set = new TestDeviceSet();
            // Init(2) gives the set the two slots the tests use, indices 0 and 1.
            set.Init(2);
            var bag = SensorBag();

            // The complete bag is passed by ref and stored into slot 1.
            set.SetSensorDataByIndex("pnp", 1, ref bag);
            SensorData sensor = set.GetSensorDataByIndex(1);
            // Gains and coefficients are set on the sensor data by hand, because the instance
            // DecodeRawSensorValues takes only the raw bytes and must find both in these
            // properties.
            sensor.ClientProperties = new Dictionary<ushort, byte[]> { [BaseConstants.PROP_DEVICE_AMPLIFIER_GAIN] = F(2, 0, 200, 2000) };
            sensor.SensorProperties = bag;

            // MatrixSize follows the bag's cell count of 2, and the slot counts as defined once
            // the bag is complete.
            Assert.Equal(2u, sensor.MatrixSize);
            Assert.Equal(3, set.GetVisualizationPos(1));
            Assert.True(set.IsSensorDataDefined(1));
            // cell 0: x = 1 * gain 2 = 2 -> 5x^4 + 4x^3 + 3x^2 + 2x + 1 = 129; cell 1: zero gain word -> default 10, x = 30
            Assert.Equal(new[] { 129f, 30f }, sensor.DecodeRawSensorValues(Raw(0x0001, 0x1003)));
        }

        [Fact]
        public void DeviceSet_IncompletePropertyBag_LeavesSensorUndefined()
        {
            var set = new TestDeviceSet();
            set.Init(2);
            var bag = SensorBag();
            // Without the hardware version the bag is incomplete, so slot 0 must stay undefined.
            bag.Remove(BaseConstants.PROP_SENSOR_HWVERSION);

            set.SetSensorDataByIndex("pnp", 0, ref bag);

            Assert.False(set.IsSensorDataDefined(0));
            // A negative index reports undefined instead of throwing.
            Assert.False(set.IsSensorDataDefined(-1));
            // An undefined slot still returns sensor data, with MatrixSize 0 and visualization
            // position -1.
            Assert.Equal(0u, set.GetSensorDataByIndex(0).MatrixSize);
            Assert.Equal(-1, set.GetVisualizationPos(0));
        }

        [Fact]
        public void GenericRenderParameters_TaxelsInsideContour_SplitAtContourMiddle_KeyedBySensorIds()
        {
            var bag = SensorBag();
            // Contour corners (10,20), (70,20), (70,140), (10,140) form a rectangle; the taxels at
            // (20,130) and (35,70) lie inside it.
            bag[BaseConstants.PROP_SENSOR_CONTOURPOINTS] = F(10, 20, 70, 20, 70, 140, 10, 140);
            bag[BaseConstants.PROP_SENSOR_CELLPOSITIONPOINTS] = F(20, 130, 35, 70);

            var render = new GenericMatrixSensorRenderParametersBase(bag);

            var contour = render.ContourPointListUnscaled;
            // Only Y coordinates are checked here, against the contour's Y range 20..140.
            Assert.All(render.TaxelPointListUnscaled, p => Assert.InRange(p.Y, contour.Min(c => c.Y), contour.Max(c => c.Y)));
            // midpoint of contour X 10..70 is 40, of Y 20..140 is 80: the second taxel lies below both
            Assert.Equal(1, render.RightCellsStartIndex);
            Assert.Equal(1, render.FrontCellsStartIndex);
            // The key is built from type 7, subtype 3, model 5 and the version text with its
            // trailing NUL dropped.
            Assert.Equal(MatrixDeviceSetInfo.RenderParamKey(7, 3, 5, "1.0"), render.RenderParamKey);
            // a file-based set compared with a generic sensor's set: unequal, no exception
            Assert.False(new RenderParameter_FromGenericSensor().RenderParametersAreEqual(render));
        }

        /// <summary>
        /// Each raw word has low 12 bits 0x123 (291), and the result is (291 + offset) × gain for
        /// the index in bits 12 and 13: 0x0123 gives (291 + 1) × 1 = 292, 0x2123 gives (291 + 3) ×
        /// 100 = 29400, and 0xC123 decodes like 0x0123, so bits 14 and 15 do not change it.
        /// </summary>
        [Theory]
        [InlineData(0x0123, 292f)]
        [InlineData(0x1123, 2930f)]
        [InlineData(0x2123, 29400f)]
        [InlineData(0x3123, 295000f)]
        [InlineData(0xC123, 292f)]
        public void DecodeRawIntegerSensorValue_RangeBitsPickGainAndOffset(int raw, float expected)
        {
            // The short cast turns 0xC123 into a negative value with the same bits, so this case
            // also shows that a negative word decodes by its bits.
            Assert.Equal(expected, SensorData.DecodeRawIntegerSensorValue((short)raw, DefaultGains, new float[] { 1, 2, 3, 4 }));
        }

        [Fact]
        public void DecodeRawSensorValues_WithoutUsableCalibration_DividesBy11000()
        {
            // 0x2123 with the default gains and no offset gives 291 × 100 = 29100, and 5 stays 5;
            // both are divided by 11000.
            float[] expected = { 29100f / 11000f, 5f / 11000f };
            float[] twoCells = { 1f, 1f };
            float[] zeros = { 0f, 0f };

            // Three kinds of unusable calibration give the same result: null blocks, a C0 block
            // shorter than the two cells, and all-zero coefficients.
            Assert.Equal(expected, SensorData.DecodeRawSensorValues(Raw(0x2123, 5), null, null, null, null, null));
            Assert.Equal(expected, SensorData.DecodeRawSensorValues(Raw(0x2123, 5), new[] { 1f }, twoCells, twoCells, twoCells, twoCells));
            Assert.Equal(expected, SensorData.DecodeRawSensorValues(Raw(0x2123, 5), zeros, zeros, zeros, zeros, zeros));
        }

        [Fact]
        public void DecodeRawSensorValues_WithCalibration_AppliesPolynomialPerCell()
        {
            float[] zero = { 0f };

            // 0x1002 has index 1 and low bits 2, so x = (2 + 1) × 10 = 30 with offset 1 and gain
            // 10, and the polynomial 1 + 2x gives 61.
            float[] values = SensorData.DecodeRawSensorValues(Raw(0x1002), new[] { 1f }, new[] { 2f }, zero, zero, zero, DefaultGains, new float[] { 0, 1, 0, 0 });

            Assert.Equal(new[] { 61f }, values);
        }

        [Fact]
        public void DecodeSensorValues_IsLinearOnSignedRaw()
        {
            // Each signed word maps to raw × 0.5 + 2: 100 gives 52 and -4 gives 0.
            Assert.Equal(new[] { 52f, 0f }, SensorData.DecodeSensorValues(Raw(100, -4), 0.5f, 2f));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(3)]
        public void Decode_EmptyOrOddBuffer_ReturnsNull(int length)
        {
            // An empty buffer and an odd length, which cannot hold whole 16-bit words, give null
            // from both decoders.
            Assert.Null(SensorData.DecodeRawSensorValues(new byte[length], null, null, null, null, null));
            Assert.Null(SensorData.DecodeSensorValues(new byte[length], 1f));
        }

        [Theory]
        [InlineData("00000040 00000000 00004843 0000FA44", true, new[] { 2f, 10f, 200f, 2000f })]
        [InlineData("00000040 FFFFFFFF", true, new[] { 1f, 10f, 100f, 1000f })]
        [InlineData("0000004000", true, new[] { 1f, 10f, 100f, 1000f })]
        [InlineData(null, false, new[] { 1f, 10f, 100f, 1000f })]
        public void GetCalibGainFactors_ZeroWordTakesDefault_BadBlockGivesAllDefaults(string hex, bool found, float[] expected)
        {
            // Every case has a device type entry; only the gain entry changes.
            var bag = new Dictionary<ushort, byte[]> { [BaseConstants.PROP_DEVICE_TYPE] = new byte[2] };
            if (hex != null)
                bag[BaseConstants.PROP_DEVICE_AMPLIFIER_GAIN] = Convert.FromHexString(hex.Replace(" ", ""));

            // The 16-byte block keeps 2, 200 and 2000 and takes the default 10 for its zero word;
            // the 8-byte and 5-byte blocks report found yet give all defaults; a missing entry
            // reports not found with defaults.
            Assert.Equal(found, SensorData.GetCalibGainFactors(bag, out float[] gains));
            Assert.Equal(expected, gains);
        }

        [Fact]
        public void GetCalibrationParameters_SizesToCellCount_ZeroesEepromErrorBlock_NeedsAllFive()
        {
            // Three cells, with blocks of three, one, two and four floats and no C4 entry.
            var bag = new Dictionary<ushort, byte[]>
            {
                [BaseConstants.PROP_SENSOR_NUMOFCELLS] = BitConverter.GetBytes((ushort)3),
                [BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C0] = F(1, 2, 3),
                [BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C1] = F(5),
                [BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C2] = F(7).Concat(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }).ToArray(),
                [BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C3] = F(1, 1, 1, 9),
            };

            // Each block is sized to the three cells: short blocks are padded with zeros, longer
            // ones are cut, the block carrying four 0xFF bytes becomes all zeros, and the missing
            // C4 stays null and makes the result false.
            bool complete = SensorData.GetCalibrationParameters(bag, out var c0, out var c1, out var c2, out var c3, out var c4);

            Assert.False(complete);
            Assert.Equal(new[] { 1f, 2f, 3f }, c0);
            Assert.Equal(new[] { 5f, 0f, 0f }, c1);
            Assert.Equal(new[] { 0f, 0f, 0f }, c2);
            Assert.Equal(new[] { 1f, 1f, 1f }, c3);
            Assert.Null(c4);
        }

        [Fact]
        public void ResetDefaultThresholds_FillsArraysAndLeavesReTaraAtZero()
        {
            var thresholds = new SensorThresholdParameters(2);

            // Arguments in the order the asserts read them: tara 7, low 1, high 80, which also
            // becomes MaxSensorValue, and neutral 3.
            thresholds.ResetDefaultThresholds(7, 1, 80, 3);

            Assert.Equal(new[] { 0f, 0f }, thresholds.ReTaraThresholds);
            Assert.Equal(new[] { 1f, 1f }, thresholds.LowThresholds);
            Assert.Equal(new[] { 80f, 80f }, thresholds.HighThresholds);
            Assert.Equal(new[] { 3f, 3f }, thresholds.NeutralThresholds);
            Assert.Equal(80f, thresholds.MaxSensorValue);
            Assert.False(thresholds.WasReCalibrated);
            Assert.Equal(new[] { 7f, 7f }, thresholds.TaraThresholds);

            // data saved without re-tara loads with re-tara at zero too
            var serializer = new DataContractSerializer(typeof(SensorThresholdParameters));
            var saved = new MemoryStream();
            serializer.WriteObject(saved, thresholds);
            var xml = XDocument.Parse(Encoding.UTF8.GetString(saved.ToArray()));
            // Elements are matched by local name because the data contract writes them in its own
            // namespace.
            xml.Root.Elements().Where(e => e.Name.LocalName == "ReTaraThresholds").Remove();
            var loaded = (SensorThresholdParameters)serializer.ReadObject(xml.CreateReader());
            Assert.Equal(new[] { 0f, 0f }, loaded.ReTaraThresholds);
            Assert.False(loaded.WasReCalibrated);
        }

        [Fact]
        public void ResetDefaultThresholds_AfterFlagsWereRead_FlagsFollowNewArrays()
        {
            var thresholds = new SensorThresholdParameters(2);
            // The flags are read once before the reset, so the asserts after it show they follow
            // the current arrays instead of keeping their first value.
            Assert.False(thresholds.WasCalibrated);
            Assert.False(thresholds.WasReCalibrated);

            thresholds.ResetDefaultThresholds(7, 1, 80, 3);

            Assert.True(thresholds.WasCalibrated);
            Assert.False(thresholds.WasReCalibrated);
        }

        [Theory]
        [InlineData(false, new[] { 50f, 42f, 30f }, new[] { 8f, 0f, 0f })]
        [InlineData(true, new[] { 120f, 102f, 30f }, new[] { 15f, 0f, 0f })]
        public void TaraSensorValues_SubtractsCurrentTaraPlusOffsetAndClampsAtZero(bool reTara, float[] raw, float[] expected)
        {
            var thresholds = new SensorThresholdParameters(3);
            // Base tara is 40 in each cell; in the re-tara case a second call with true sets 100
            // as the re-tara array, which then is the one subtracted.
            thresholds.SetTaraThresholds(new[] { 40f, 40f, 40f });
            thresholds.SetTaraValuesOffset(reTara ? 5f : 2f);
            if (reTara)
                thresholds.SetTaraThresholds(new[] { 100f, 100f, 100f }, true);

            // Without re-tara: 50 − (40 + 2) = 8, 42 − 42 = 0, and 30 − 42 clamps to 0; with
            // re-tara: 120 − (100 + 5) = 15, while 102 and 30 clamp to 0.
            Assert.Equal(expected, thresholds.TaraSensorValues(raw));
        }

        [Fact]
        public void TaraSensorValues_MoreValuesThanTaraEntries_TaresAgainstZero()
        {
            var thresholds = new SensorThresholdParameters(2);
            thresholds.SetTaraThresholds(new[] { 40f, 40f });
            thresholds.SetTaraValuesOffset(2f);

            // The first two cells are tared against 40 + 2; the third has no tara entry, so 1 − (0
            // + 2) clamps to 0.
            Assert.Equal(new[] { 48f, 58f, 0f }, thresholds.TaraSensorValues(new[] { 50f, 60f, 1f }));
            // After the call the tara array reads as three zeros, one per value passed.
            Assert.Equal(new[] { 0f, 0f, 0f }, thresholds.TaraThresholds);
        }

        [Fact]
        public void NormalizeSensorValues_ScalesEachCellWithItsOwnLowAndHigh()
        {
            var thresholds = new SensorThresholdParameters(2);
            thresholds.SetLowThresholds(new[] { 0f, 10f });
            thresholds.SetHighThresholds(new[] { 100f, 20f });

            // Each cell maps (value − low) / (high − low) into the 0..1 range: (50 − 0) / 100 =
            // 0.5 and (15 − 10) / 10 = 0.5.
            Assert.Equal(new[] { 0.5f, 0.5f }, thresholds.NormalizeSensorValues(new[] { 50f, 15f }, 0f, 1f));
            // A third value has no low and high entry, so indexing past the two-cell arrays
            // throws.
            Assert.Throws<IndexOutOfRangeException>(() => thresholds.NormalizeSensorValues(new[] { 1f, 2f, 3f }, 0f, 1f));
        }
    }
}
