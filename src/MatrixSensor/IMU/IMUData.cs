using System.ComponentModel;
using System.Runtime.Serialization;
using Helpers.Space3D;


namespace FtdiCommunication.MatrixSensor.IMU
{
    /// <summary>
    /// All IMU related values
    /// </summary>
    [DataContract(Name = "IMUData")]
    public class IMUData<T> : INotifyPropertyChanged
    {
        #region *** INotifyPropertyChanged

        /// <summary>
        /// Raised by the property setters below. MatrixIMUData subscribes to it to forward changes
        /// of a whole IMUData instance.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Dispatches a PropertyChanged event with the specified propertyName as argument.
        /// Usage: NotifyPropertyChanged();
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that has changed. If propertyName is null or not provided
        /// the compiler inserts the name of the calling property.
        /// </param>
        protected void NotifyPropertyChangedDispatched([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips raising the event when there are no subscribers, so
            // notifying an object nobody listens to is harmless.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Dispatches a PropertyChanged event with the specified propertyName as argument.
        /// Use NotifyPropertyChanged to increase performance - do not use when linked to other objects events (e.g. pub-sub)
        /// Usage: NotifyPropertyChanged();
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that has changed. If propertyName is null or not provided
        /// the compiler inserts the name of the calling property.
        /// </param>
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The handler is raised on the calling thread. WPF bindings marshal scalar property
            // changes themselves.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region *** members *******************************************************************

        /// <summary>
        /// Measured analog values of 3D Accelerometer in mg (1000 * g/9,81)
        /// </summary>
        protected Point3D<T> m_Acceleration;

        /// <summary>
        /// Calculated analog values (Acceleration without gravity) 
        /// </summary>
        protected Point3D<T> m_LinearAcceleration;

        /// <summary>
        /// GeomagneticVector relative to acceration - unit vector x, y, z
        /// </summary>
        protected Point3D<T> m_GravityVector;

        /// <summary>
        /// Measured analog values of 3D Geomagnetic sensor in uT (0.0625 uT/LSB)
        /// </summary>
        protected Point3D<T> m_MagneticFieldStrength;

        /// <summary>
        /// Measured analog values of 3D Gyrometer in dps (0.0625 deg/LSB)
        /// </summary>
        protected Point3D<T> m_AngularRate;

        /// <summary>
        /// Euler Angles in degrees, 0.0625 deg/LSB
        /// </summary>
        protected Euler<T> m_EulerAngles;

        /// <summary>
        /// Quaternion in decimal value with scale of 1/16384
        /// </summary>
        protected Quaternion<T> m_Quaternion;

        /// <summary>
        /// Temperature in °C
        /// </summary>
        protected byte m_Temperature;

        #endregion

        #region *** objectlifecycle ***********************************************************

        /// <summary>
        /// empty constructot
        /// </summary>
        public IMUData()
        {
            // Every composite member starts non-null. Callers such as DecodeRawIMUValues then read
            // X/Y/Z of any field without a null check, including fields the device did not send.
            this.m_Acceleration = new Point3D<T>();
            this.m_LinearAcceleration = new Point3D<T>();
            this.m_GravityVector = new Point3D<T>();
            this.m_MagneticFieldStrength = new Point3D<T>();
            this.m_AngularRate = new Point3D<T>();
            this.m_EulerAngles = new Euler<T>();
            this.m_Quaternion = new Quaternion<T>();
            // Zero also stands in for "not received", because a byte cannot be null.
            this.m_Temperature = 0;
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="other"></param>
        public IMUData(IMUData<T> other)
        {
            // The fields are set before the assignments below so that the object is fully built
            // before any notification fires.
            this.m_Acceleration = new Point3D<T>();
            this.m_LinearAcceleration = new Point3D<T>();
            this.m_GravityVector = new Point3D<T>();
            this.m_MagneticFieldStrength = new Point3D<T>();
            this.m_AngularRate = new Point3D<T>();
            this.m_EulerAngles = new Euler<T>();
            this.m_Quaternion = new Quaternion<T>();
            this.m_Temperature = 0;

            // The assignments go through the properties, not the fields, so each one raises
            // PropertyChanged. No handler can be attached yet inside a constructor, so these
            // events have no effect here. The values are assigned as they are, not rebuilt.
            this.Acceleration = other.m_Acceleration;
            this.MagneticFieldStrength = other.m_MagneticFieldStrength;
            this.AngularRate = other.m_AngularRate;
            this.EulerAngles = other.m_EulerAngles;
            this.Quaternion = other.m_Quaternion;
            this.LinearAcceleration = other.m_LinearAcceleration;
            this.GravityVector = other.m_GravityVector;
            // Temperature is a byte value, so this line copies the value itself.
            this.Temperature = other.m_Temperature;
        }

        #endregion

        /// <summary>
        /// Measured analog values of 3D Accelerometer in mg (1000 * g/9,81)
        /// </summary>
        public Point3D<T> Acceleration
        {
            get
            {
                return this.m_Acceleration;
            }
            set
            {
                this.m_Acceleration = value;
                // The event fires on every set, even when the new value equals the old one.
                // Listeners see one event per assignment.
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Calculated analog values (Acceleration without gravity) 
        /// </summary>
        public Point3D<T> LinearAcceleration
        {
            get
            {
                return this.m_LinearAcceleration;
            }
            set
            {
                this.m_LinearAcceleration = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// GeomagneticVector relative to acceration - unit vector x, y, z
        /// </summary>
        public Point3D<T> GravityVector
        {
            get
            {
                return this.m_GravityVector;
            }
            set
            {
                this.m_GravityVector = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Measured analog values of 3D Geomagnetic sensor in uT (0.0625 uT/LSB)
        /// </summary>
        public Point3D<T> MagneticFieldStrength
        {
            get
            {
                return this.m_MagneticFieldStrength;
            }
            set
            {
                this.m_MagneticFieldStrength = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Measured analog values of 3D Gyrometer in dps (0.0625 deg/LSB)
        /// </summary>
        public Point3D<T> AngularRate
        {
            get
            {
                return this.m_AngularRate;
            }
            set
            {
                this.m_AngularRate = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Euler Angles in degrees, 0.0625 deg/LSB
        /// </summary>
        public Euler<T> EulerAngles
        {
            get
            {
                return this.m_EulerAngles;
            }
            set
            {
                this.m_EulerAngles = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Quaternion in decimal value with scale of 1/16384
        /// </summary>
        public Quaternion<T> Quaternion
        {
            get
            {
                return this.m_Quaternion;
            }
            set
            {
                this.m_Quaternion = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Temperature in °C
        /// </summary>
        public byte Temperature
        {
            get
            {
                return this.m_Temperature;
            }
            set
            {
                this.m_Temperature = value;
                this.NotifyPropertyChanged();
            }
        }
    }
}
