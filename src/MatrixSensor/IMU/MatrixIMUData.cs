/*
 * Holds one IMU reading in two forms: raw 16-bit counts and converted float values. It also
 * translates between the device's byte layout and these objects. An IMUDataRequest chooses which
 * blocks are present. The parsing constructor, GetIMURawDataByteLength and GetRawDataAsByteArray
 * all walk those blocks in one fixed order: acceleration, magnetic field, angular rate, Euler
 * angles, quaternion, linear acceleration, gravity vector, temperature. Because of that, any
 * layout change must be made in all three places. Setting RawData recomputes Data through
 * DecodeRawIMUValues, and changes inside the two inner IMUData objects are raised again as changes
 * of RawData or Data.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using VisuPress.DataTransfer;
using VisuPress.CoreTypes;
using Helpers.Space3D;

namespace FtdiCommunication.MatrixSensor.IMU
{
    /// <summary>
    /// All IMU related values
    /// </summary>
    [DataContract(Name = "MatrixIMUData")]
    public class MatrixIMUData : INotifyPropertyChanged
    {
        #region *** INotifyPropertyChanged

        /// <summary>
        /// Raised by both notify helpers below and by the two forwarding handlers. Listeners only
        /// ever see the names IsDataInitialized, RawData or Data, never the names of inner fields.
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
            // Both helpers do the same thing. The null-conditional call means nothing happens when
            // there are no subscribers, for example while a constructor is still running.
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
            // CallerMemberName fills in the name of the property setter that calls this, so
            // setters can call it with no argument.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region *** members *******************************************************************

        /// <summary>
        /// request which values of the imu is available and feasible
        /// </summary>
        protected IMUDataRequest m_DataInitialized;

        /// <summary>
        /// Raw Values
        /// </summary>
        protected IMUData<short> m_RawData;

        /// <summary>
        /// Converted Values
        /// </summary>
        protected IMUData<float> m_Data;

        #endregion

        #region *** objectlifecycle ***********************************************************

        /// <summary>
        /// constructor
        /// </summary>
        public MatrixIMUData()
        {
            // Starts from a request with every block switched off, so that IsDataInitialized is
            // never null before it is replaced below.
            this.m_DataInitialized = new IMUDataRequest(false, false, false, false, false, false, false, false);
            this.m_RawData = new IMUData<short>();
            this.m_Data = new IMUData<float>();

            // The handlers turn any change inside the inner objects into a change notification for
            // RawData or Data as a whole.
            this.m_RawData.PropertyChanged += HandleIMURawDataChanged;
            this.m_Data.PropertyChanged += HandleIMUDataChanged;

            // The request built from a zero byte replaces the all-false request from the start of
            // this constructor.
            IsDataInitialized = new IMUDataRequest((byte)0);
        }

        /// <summary>
        /// constructor
        /// </summary>
        public MatrixIMUData(byte[] arrIMUDataValuesRaw, IMUDataRequest imuDataRequest)
        {
            // Same wiring as the default constructor. If imuDataRequest is null, this all-false
            // request stays in force, no block is read, and RawData is left at its defaults.
            this.m_DataInitialized = new IMUDataRequest(false, false, false, false, false, false, false, false);
            this.m_RawData = new IMUData<short>();
            this.m_Data = new IMUData<float>();

            this.m_RawData.PropertyChanged += HandleIMURawDataChanged;
            this.m_Data.PropertyChanged += HandleIMUDataChanged;

            if (imuDataRequest != null)
            {
                // The request must describe exactly the blocks the device sent. The array must
                // hold at least GetIMURawDataByteLength(imuDataRequest) bytes, and no length check
                // is made here.
                IsDataInitialized = imuDataRequest;
            }

            // Bytes empfangen?
            if ((arrIMUDataValuesRaw != null) && (arrIMUDataValuesRaw.Length > 0))
            {
                // currentPos is the read offset into the array. It moves forward only past blocks
                // whose flag is set, so the offsets depend on which earlier blocks were requested.
                int currentPos = 0;
                // Values are collected in a temporary object. Fields whose flag is off keep their
                // zero defaults.
                IMUData<short> newData = new IMUData<short>();

                // Beschleunigung
                if (IsDataInitialized.Acceleration)
                {
                    // Each vector block is three 16-bit values, X, Y and Z, at offsets +0, +2 and
                    // +4. All are read with the shared byte-order setting that
                    // GetRawDataAsByteArray also uses.
                    newData.Acceleration = new Point3D<short>()
                    {
                        X = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos, BaseConstants.CommunicationIsBigEndian),
                        Y = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 2, BaseConstants.CommunicationIsBigEndian),
                        Z = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 4, BaseConstants.CommunicationIsBigEndian)
                    };
                    // For example, with Acceleration and AngularRate requested, acceleration
                    // occupies bytes 0 to 5 and angular rate starts at byte 6.
                    currentPos += 6;
                }

                // Magnetfeld
                if (IsDataInitialized.MagneticFieldStrength)
                {
                    newData.MagneticFieldStrength = new Point3D<short>()
                    {
                        X = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos, BaseConstants.CommunicationIsBigEndian),
                        Y = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 2, BaseConstants.CommunicationIsBigEndian),
                        Z = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 4, BaseConstants.CommunicationIsBigEndian)
                    };

                    // Magnetic field follows acceleration, or starts at byte 0 if acceleration was
                    // not requested.
                    currentPos += 6;
                }

                //  Rotation
                if (IsDataInitialized.AngularRate)
                {
                    newData.AngularRate = new Point3D<short>()
                    {
                        X = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos, BaseConstants.CommunicationIsBigEndian),
                        Y = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 2, BaseConstants.CommunicationIsBigEndian),
                        Z = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 4, BaseConstants.CommunicationIsBigEndian)
                    };

                    // Advances past the angular-rate block to the start of the next requested
                    // block.
                    currentPos += 6;
                }

                // Winkel
                if (IsDataInitialized.EulerAngles)
                {
                    // Euler angles are stored in the order pitch, roll, yaw. This order must match
                    // Euler<short>.GetAsByteArray for the byte round trip to hold.
                    newData.EulerAngles = new Euler<short>()
                    {
                        Pitch = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos, BaseConstants.CommunicationIsBigEndian),
                        Roll = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 2, BaseConstants.CommunicationIsBigEndian),
                        Yaw = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 4, BaseConstants.CommunicationIsBigEndian)
                    };

                    currentPos += 6;
                }

                // Quaternion
                if (IsDataInitialized.Quaternion)
                {
                    // The quaternion is the only four-part block. W comes first, then X, Y and Z,
                    // which makes it 8 bytes instead of 6.
                    newData.Quaternion = new Quaternion<short>()
                    {
                        W = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos, BaseConstants.CommunicationIsBigEndian),
                        X = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 2, BaseConstants.CommunicationIsBigEndian),
                        Y = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 4, BaseConstants.CommunicationIsBigEndian),
                        Z = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 6, BaseConstants.CommunicationIsBigEndian)
                    };

                    // Advances past all four quaternion components.
                    currentPos += 8;
                }

                // ohne Gravity
                if (IsDataInitialized.LinearAcceleration)
                {
                    // Linear acceleration uses the same three-value layout as acceleration.
                    newData.LinearAcceleration = new Point3D<short>()
                    {
                        X = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos, BaseConstants.CommunicationIsBigEndian),
                        Y = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 2, BaseConstants.CommunicationIsBigEndian),
                        Z = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 4, BaseConstants.CommunicationIsBigEndian)
                    };

                    // Advances past the linear-acceleration block to the start of the next
                    // requested block.
                    currentPos += 6;
                }

                // Erdbeschleunigungsvektor
                if (IsDataInitialized.GravityVector)
                {
                    // Gravity vector uses the same three-value layout as acceleration.
                    newData.GravityVector = new Point3D<short>()
                    {
                        X = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos, BaseConstants.CommunicationIsBigEndian),
                        Y = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 2, BaseConstants.CommunicationIsBigEndian),
                        Z = TransferData.ConvertBytesTo<short>(arrIMUDataValuesRaw, currentPos + 4, BaseConstants.CommunicationIsBigEndian)
                    };

                    // Advances past the gravity-vector block, leaving only temperature to follow.
                    currentPos += 6;
                }

                // Temperatur
                if (IsDataInitialized.Temperature)
                {
                    // Temperature is a single byte and always the last block.
                    newData.Temperature = TransferData.ConvertBytesTo<byte>(arrIMUDataValuesRaw, currentPos, BaseConstants.CommunicationIsBigEndian);
                    // Advances one byte past the temperature value.
                    currentPos++;
                }

                // currentPos stays 0 only when no flag was set. In that case RawData is not
                // assigned and Data keeps its zero defaults.
                if (currentPos > 0)
                {
                    // Going through the RawData setter, rather than the field, is what fills Data
                    // via DecodeRawIMUValues.
                    this.RawData = new IMUData<short>(newData);
                }
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~MatrixIMUData()
        {
            // Detaches the forwarding handlers from whichever inner objects the fields hold at
            // finalization time.
            this.m_RawData.PropertyChanged -= HandleIMURawDataChanged;
            this.m_Data.PropertyChanged -= HandleIMUDataChanged;
        }

        /// <summary>
        /// received changed values from converted data, pass through
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HandleIMUDataChanged(object sender, PropertyChangedEventArgs e)
        {
            // The original property name in e is dropped. Listeners learn only that something
            // inside Data changed.
            NotifyPropertyChanged(nameof(Data));
        }

        /// <summary>
        /// received changed values from raw values, pass through
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HandleIMURawDataChanged(object sender, PropertyChangedEventArgs e)
        {
            // The original property name in e is dropped. Listeners learn only that something
            // inside RawData changed.
            NotifyPropertyChanged(nameof(RawData));
        }

        #endregion

        /// <summary>
        /// IMU values requested from the Device.
        /// </summary>
        public IMUDataRequest IsDataInitialized
        {
            get
            {
                // This request decides the byte count and the block order used by
                // GetIMURawDataByteLength and GetRawDataAsByteArray.
                return this.m_DataInitialized;
            }
            set
            {
                // Replacing the request does not re-parse or clear RawData. It only changes which
                // blocks later serialization writes.
                this.m_DataInitialized = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// raw IMU Data read from the Device
        /// </summary>
        public IMUData<Int16> RawData
        {
            get
            {
                return this.m_RawData;
            }
            set
            {
                // The new object is stored before anything else happens.
                this.m_RawData = value;
                // When the RawData notification fires, Data still holds the values converted from
                // the previous raw data. The next line updates it.
                this.NotifyPropertyChanged();
                // Recomputing here keeps Data in step with RawData. Assigning Data raises a second
                // PropertyChanged, this time for Data.
                this.Data = DecodeRawIMUValues(this.m_RawData);
            }
        }

        /// <summary>
        /// converted IMU Data from raw values
        /// </summary>
        public IMUData<float> Data
        {
            get
            {
                return this.m_Data;
            }
            set
            {
                // Data can also be assigned directly. It then differs from RawData until RawData
                // is set again.
                this.m_Data = value;
                this.NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Die von dem Gerät gerade ausgewählten IMU-Werte für die Berechung der Byte-Anzahl
        /// </summary>
        /// <returns></returns>
        public int GetIMURawDataByteLength()
        {
            // Uses the current request, so the result changes whenever IsDataInitialized is
            // replaced.
            return GetIMURawDataByteLength(IsDataInitialized);
        }

        /// <summary>
        /// ermittelt die max. Bytes des IMUDaten Objektes
        /// </summary>
        /// <param name="imuDataRequest">Anfrageobjekt was für Daten das Gerät Antworten soll</param>
        /// <returns></returns>
        public static int GetIMURawDataByteLength(IMUDataRequest imuDataRequest)
        {
            // Sums the block sizes in the same order as the parser. With every flag set, six
            // 6-byte vectors (36) plus the 8-byte quaternion plus 1 temperature byte give 45.
            int byteCount = 0;
            if (imuDataRequest.Acceleration) byteCount += 6;
            if (imuDataRequest.MagneticFieldStrength) byteCount += 6;
            if (imuDataRequest.AngularRate) byteCount += 6;
            if (imuDataRequest.EulerAngles) byteCount += 6;
            if (imuDataRequest.Quaternion) byteCount += 8;
            if (imuDataRequest.LinearAcceleration) byteCount += 6;
            if (imuDataRequest.GravityVector) byteCount += 6;
            if (imuDataRequest.Temperature) byteCount += 1;

            return byteCount;
        }

        /// <summary>
        ///  Bytearray erzeugen aus IMUData Objekt
        /// </summary>
        public byte[] GetRawDataAsByteArray()
        {
            // byteCount is the write offset into retByteValues. It advances by the length of each
            // copied block.
            int byteCount = 0;
            // The buffer is sized from the same request that decides which blocks are written
            // below.
            int byteSize = GetIMURawDataByteLength(IsDataInitialized);
            byte[] retByteValues = new byte[byteSize];

            // Uses the same byte-order constant that the parsing constructor reads with, so the
            // bytes produced here parse back into equal raw values.
            Endianess generatorEndianess = BaseConstants.CommunicationIsBigEndian ? Endianess.BigEndian : Endianess.LittleEndian;

            if (IsDataInitialized.Acceleration)
            {
                // Writes the acceleration block first, at offset 0, matching the parse order.
                byte[] byteValues = RawData.Acceleration.GetAsByteArray(generatorEndianess);
                Buffer.BlockCopy(byteValues, 0, retByteValues, byteCount, byteValues.Length);
                byteCount += byteValues.Length;
            }

            if (IsDataInitialized.MagneticFieldStrength)
            {
                // Writes the magnetic field block directly after acceleration, or at offset 0 if
                // acceleration is off.
                byte[] byteValues = RawData.MagneticFieldStrength.GetAsByteArray(generatorEndianess);
                Buffer.BlockCopy(byteValues, 0, retByteValues, byteCount, byteValues.Length);
                byteCount += byteValues.Length;
            }

            if (IsDataInitialized.AngularRate)
            {
                // Writes the angular-rate block after any earlier requested blocks.
                byte[] byteValues = RawData.AngularRate.GetAsByteArray(generatorEndianess);
                Buffer.BlockCopy(byteValues, 0, retByteValues, byteCount, byteValues.Length);
                byteCount += byteValues.Length;
            }

            if (IsDataInitialized.EulerAngles)
            {
                // Writes the Euler-angle block after any earlier requested blocks.
                byte[] byteValues = RawData.EulerAngles.GetAsByteArray(generatorEndianess);
                Buffer.BlockCopy(byteValues, 0, retByteValues, byteCount, byteValues.Length);
                byteCount += byteValues.Length;
            }

            if (IsDataInitialized.Quaternion)
            {
                // Writes the quaternion block after any earlier requested blocks.
                byte[] byteValues = RawData.Quaternion.GetAsByteArray(generatorEndianess);
                Buffer.BlockCopy(byteValues, 0, retByteValues, byteCount, byteValues.Length);
                byteCount += byteValues.Length;
            }

            if (IsDataInitialized.LinearAcceleration)
            {
                // Writes the linear-acceleration block after any earlier requested blocks.
                byte[] byteValues = RawData.LinearAcceleration.GetAsByteArray(generatorEndianess);
                Buffer.BlockCopy(byteValues, 0, retByteValues, byteCount, byteValues.Length);
                byteCount += byteValues.Length;
            }

            if (IsDataInitialized.GravityVector)
            {
                // Writes the gravity-vector block after any earlier requested blocks.
                byte[] byteValues = RawData.GravityVector.GetAsByteArray(generatorEndianess);
                Buffer.BlockCopy(byteValues, 0, retByteValues, byteCount, byteValues.Length);
                byteCount += byteValues.Length;
            }

            if (IsDataInitialized.Temperature)
            {
                // Temperature is written as its single raw byte, with no byte-order handling.
                byte[] byteValues = new byte[] { RawData.Temperature };
                Buffer.BlockCopy(byteValues, 0, retByteValues, byteCount, byteValues.Length);
                byteCount += byteValues.Length;
            }

            // Blocks whose flag is off are not written at all, so the array holds only the
            // requested blocks packed back to back.
            return retByteValues;
        }

        /// <summary>
        /// dekodiert die IMUData Werte von raw auf umgerechnet.
        /// </summary>
        /// <param name="rawIMUData"></param>
        /// <returns></returns>
        public static IMUData<float> DecodeRawIMUValues(IMUData<short> rawIMUData)
        {
            // Fields that were not requested are still converted from their zero defaults and come
            // out as 0. Integer counts are divided as floats, so fractions are kept. For example,
            // AngularRate X = 160 gives 160 / 16 = 10.0. Quaternion W = 8192 gives 8192 / 16384 = 0.5.
            // Acceleration X = 981 gives 981 / 100 = 9.81.
            IMUData<float> retVal = new IMUData<float>()
            {
                Acceleration = new Point3D<float>(rawIMUData.Acceleration.X / 100.0f, rawIMUData.Acceleration.Y / 100.0f, rawIMUData.Acceleration.Z / 100.0f),
                MagneticFieldStrength = new Point3D<float>(rawIMUData.MagneticFieldStrength.X / 16.0f, rawIMUData.MagneticFieldStrength.Y / 16.0f, rawIMUData.MagneticFieldStrength.Z / 16.0f),
                AngularRate = new Point3D<float>(rawIMUData.AngularRate.X / 16.0f, rawIMUData.AngularRate.Y / 16.0f, rawIMUData.AngularRate.Z / 16.0f),
                EulerAngles = new Euler<float>(rawIMUData.EulerAngles.Pitch / 16.0f, rawIMUData.EulerAngles.Roll / 16.0f, rawIMUData.EulerAngles.Yaw / 16.0f),
                Quaternion = new Quaternion<float>(rawIMUData.Quaternion.W / 16384.0f, rawIMUData.Quaternion.X / 16384.0f, rawIMUData.Quaternion.Y / 16384.0f, rawIMUData.Quaternion.Z / 16384.0f),
                LinearAcceleration = new Point3D<float>(rawIMUData.LinearAcceleration.X / 100.0f, rawIMUData.LinearAcceleration.Y / 100.0f, rawIMUData.LinearAcceleration.Z / 100.0f),
                GravityVector = new Point3D<float>(rawIMUData.GravityVector.X / 100.0f, rawIMUData.GravityVector.Y / 100.0f, rawIMUData.GravityVector.Z / 100.0f),
                Temperature = rawIMUData.Temperature
            };
            // Returns a new object. When the RawData setter assigns it to Data, the old converted
            // object is replaced.
            return retVal;
        }
    }
}
