/*
 * Sets up a device set that accepts any master, client and sensor: each of the three compatibility
 * checks routes through one helper that sets the caller's result to true and returns an empty
 * message. Its one parameter variant, a default parameter object, is added in
 * SetSupportedDeviceParameters and returned by GetGenericDeviceParameter for every client index.
 * There are no per-sensor render settings and no initial sensor data.
 */
using System.Collections.Generic;
using FtdiCommunication.MatrixSensor.Pressure;

namespace ConnectionExample
{
    /// <summary> The host's device set: accepts every master, client and sensor it finds. </summary>
    public class ExampleDeviceSet : MatrixDeviceSetInfo
    {
        public override MatrixSensorData InitialSensorData => null;

        /// <summary>
        /// Shallow copy: MemberwiseClone shares any reference fields with the original instance.
        /// </summary>
        public override object Clone() => MemberwiseClone();

        // The one generic variant, used for every master, client and sensor.
        protected override void SetSupportedDeviceParameters() => AddSensorRenderParameterVariant(new ExampleDeviceParameters());

        public override MatrixSensorDeviceParametersBase GetGenericDeviceParameter(int clientIndex, ref Dictionary<ushort, byte[]> sensorProperties) => GetSensorDeviceParameterVariant();

        public override void SetGenericSensorRenderParametersForConnectedSensor(int clientIndex, ref Dictionary<ushort, byte[]> sensorProperties) { }

        public override string CompareForMasterCompatibility(int clientIdx, ref Dictionary<ushort, byte[]> masterProperties, ref bool compatibilitResult) => Accept(ref compatibilitResult);

        public override string CompareForClientCompatibility(int clientIdx, ref Dictionary<ushort, byte[]> clientProperties, ref bool compatibilitResult) => Accept(ref compatibilitResult);

        public override string CompareForSensorCompatibility(int clientIdx, ref Dictionary<ushort, byte[]> sensorProperties, ref bool compatibilitResult) => Accept(ref compatibilitResult);

        private static string Accept(ref bool compatibilitResult)
        {
            compatibilitResult = true;
            return string.Empty;
        }
    }

    /// <summary> The library's default master, client and sensor parameters. </summary>
    public class ExampleDeviceParameters : MatrixSensorDeviceParametersBase
    {
        public ExampleDeviceParameters() { }

        public ExampleDeviceParameters(ExampleDeviceParameters other) : base(other) { }

        /// <summary>
        /// Copies through the copy constructor, which passes the source to the base class's copy
        /// constructor.
        /// </summary>
        public override object Clone() => new ExampleDeviceParameters(this);
    }
}
