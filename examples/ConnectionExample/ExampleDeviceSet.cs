using System.Collections.Generic;
using FtdiCommunication.MatrixSensor.Pressure;

namespace ConnectionExample
{
    /// <summary> The host's device set: accepts every master, client and sensor it finds. </summary>
    public class ExampleDeviceSet : MatrixDeviceSetInfo
    {
        public override MatrixSensorData InitialSensorData => null;

        public override object Clone() => MemberwiseClone();

        protected override void SetSupportedDeviceParameters() { }

        public override MatrixSensorDeviceParametersBase GetGenericDeviceParameter(int clientIndex, ref Dictionary<ushort, byte[]> sensorProperties) => null;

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
}
