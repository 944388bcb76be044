/*
 * Groups the master, client and sensor parameter objects of one device, each created with defaults
 * or deep-copied from another instance; derived types supply Clone.
 */
namespace FtdiCommunication.MatrixSensor.Pressure
{
    public abstract class MatrixSensorDeviceParametersBase : System.ICloneable
    {
        public abstract object Clone();

        /// <summary>
        /// The sensor part starts without render parameters, so Sensor.RenderParameter returns null
        /// until one is assigned.
        /// </summary>
        public MatrixSensorDeviceParametersBase()
        {
            Master = new MasterParameterBase();
            Client = new ClientParameterBase();
            Sensor = new SensorParameterBase();
        }

        /// <summary>
        /// Deep copy. Each part goes through its own copy constructor, the sensor's render
        /// parameters included.
        /// </summary>
        public MatrixSensorDeviceParametersBase(MatrixSensorDeviceParametersBase other)
        {
            Master = new MasterParameterBase(other.Master);
            Client = new ClientParameterBase(other.Client);
            Sensor = new SensorParameterBase(other.Sensor);
        }


        public virtual MasterParameterBase Master { get; set; }
        public virtual ClientParameterBase Client { get; set; }
        public virtual SensorParameterBase Sensor { get; set; }
    }
}
