/*
 * Models a set of pressure-matrix devices with one slot per connected client, and turns their raw
 * property bytes and sample buffers into usable values. The nested MatrixSensorData holds one
 * slot's identity ids, its client and sensor property dictionaries, its thresholds and its plug
 * state. Assigning its ClientProperties or SensorProperties, or deserializing it, decodes gain
 * factors, gain offsets, coefficients C0 to C4, serial numbers and versions from those bytes.
 * DecodeRawSensorValues then applies these to each two-byte cell sample. The outer abstract class
 * keeps per-slot arrays for sensor data, defined flag, visualization position and client address,
 * all sized by Init, plus a dictionary of render parameter variants keyed by RenderParamKey
 * strings. Init must run before the index-based methods, because CheckValidityOfIndex rejects
 * every index while the connection count is zero.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.Specialized;


using VisuPress.Logging;
using VisuPress.CoreTypes;
using VisuPress.DataTransfer;
using System.Runtime.CompilerServices;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    /// <summary>
    /// Class represent all neccessary connected device parameter and all connected sensor data
    /// for a device set consisting of analog sensors, given by a matrixSensor
    /// 
    /// A device set can also represent a single connected device with a connected sensor!
    /// </summary>
    [DataContract(Name = "MatrixDeviceSetInfo")]
    [KnownType(typeof(MatrixSensorData))]
    [KnownType(typeof(MatrixSensorDeviceParametersBase))]
    public abstract class MatrixDeviceSetInfo : DeviceSetConfigCore, INotifyPropertyChanged, ICloneable, IGenericMatrixDeviceSetInfo
    {
        #region Structures
        #region Class MatrixSensorData
        /// <summary>
        /// Holds one connector's sensor identity, the raw property bags, and the calibration
        /// decoded from them. The property setters and deserialization are the only places the
        /// decoded calibration is refreshed.
        /// </summary>
        [DataContract(Name = "MatrixSensorData")]
        [KnownType(typeof(SensorThresholdParameters))]
        [KnownType(typeof(MatrixSensorDeviceParametersBase))]
        public class MatrixSensorData : INotifyPropertyChanged
        {


            #region INotifyPropertyChanged
            //###################################################################################
            // INotifyPropertyChanged
            //###################################################################################
            //
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged synchronously on the calling thread, exactly like
            /// NotifyPropertyChanged below; nothing here marshals to another thread. SensorLabel is
            /// the only setter in this class that uses this variant.
            /// </summary>
            protected void NotifyPropertyChangedDispatched([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion



            #region Members
            //sensordata
            //
            [OptionalField(VersionAdded = 1), DataMember(Name = "SensorTypeId")]
            protected UInt16 m_SensorTypeId;
            [OptionalField(VersionAdded = 1), DataMember(Name = "SensorSubTypeId")]
            protected UInt16 m_SensorSubTypeId;
            [OptionalField(VersionAdded = 1), DataMember(Name = "SensorVariantId")]
            protected UInt16 m_SensorVariantId;
            /// <summary>
            /// A position of -1 marks a sensor with no visualization position.
            /// InitSensorDataByIndex copies this value into the outer position mapping, where
            /// GetVisualizationPos and GetHorizontalPosition treat -1 as unassigned.
            /// </summary>
            [OptionalField(VersionAdded = 1), DataMember(Name = "SensorPositionId")]
            protected int m_SensorPositionId = -1;
            /// <summary>
            /// Not a data member, so it is false after deserialization until OnDeserialize runs
            /// InitMatrixSensor. It becomes true only when InitMatrixSensor finishes without an
            /// exception. InitSensorDataByIndex reads it to decide whether to initialize a sensor
            /// it receives.
            /// </summary>
            private bool m_IsInitialized = false;

            /// <summary>
            /// Each cell sample in a raw buffer is two bytes. The DecodeRawSensorValues methods
            /// hard-code this width as bufferRaw.Length / 2 and do not read this field.
            /// </summary>
            [DataMember(Name = "SensorRawValueByteLength")]
            protected uint m_SensorRawValueByteLength = 2;
            [OptionalField(VersionAdded = 1), DataMember(Name = "MatrixSize")]
            protected uint m_MatrixSize = 0;
            [OptionalField(VersionAdded = 1), DataMember(Name = "SensorHWVersion")]
            protected string m_SensorHWVersion = "";
            /// <summary>
            /// InitMatrixSensor overwrites this with 256 on every call, including the call made
            /// after deserialization, so a serialized value never survives loading.
            /// </summary>
            [DataMember(Name = "MaxSensorMatrixSize")]            
            protected uint m_MaxSensorMatrixSize = 256;
            [OptionalField(VersionAdded = 1), DataMember(Name = "DeviceSerialNumber")]
            protected string m_DeviceSerialNumber = "";
            [OptionalField(VersionAdded = 1), DataMember(Name = "SensorSerialNumber")]
            protected string m_SensorSerialNumber = "";
            /// <summary>
            /// Stored under the data member name "Name". An empty or null label is replaced by a
            /// generated one in the SensorLabel getter.
            /// </summary>
            [DataMember(Name = "Name")]
            protected string m_SensorLabel = "";

            //####################################################################################
            //Sensoreneration Parametern: (Kennlinie!)
            //
            protected MatrixSensorDeviceParametersBase m_DeviceParameters = null;



            //sensor datas:
            //#################################################################################
            //
            [DataMember(Name = "SensorThresholdParameters")]
            SensorThresholdParameters m_SensorThresholdParameters = null;


            //Device Properties:
            //#############################################################################
            //
            [DataMember(Name = "DevicePropertyDictonary")]
            protected Dictionary<UInt16, byte[]> m_dictClientProperties = new Dictionary<UInt16, byte[]>();
            /// <summary>
            /// The default Version() has major number 0, so NeedDecodingRawValues reports true
            /// until a client property set supplies a firmware version string that parses.
            /// </summary>
            [OptionalField(VersionAdded = 2), DataMember(Name = "ClientFWMicroProcVersion")]
            protected Version m_ClientFWMicroProcVersion = new Version();
            [OptionalField(VersionAdded = 1), DataMember(Name = "IMUDataSupportedVersion")]
            protected string m_IMUDataSupportedVersion = "";
            /// <summary>
            /// Indexes 0 to 3 are the four gain ranges chosen by bits 4 and 5 of each raw sample's
            /// high byte (see Multipliers). These defaults match the ones used whenever no valid
            /// amplifier gain property is present. The offsets below default to zero for the same
            /// four ranges.
            /// </summary>
            private float[] m_CalibGainFactors = new float[4] { 1.0f, 10.0f, 100.0f, 1000.0f };
            private float[] m_CalibGainOffsets = new float[4] { 0, 0, 0, 0 };
            /// <summary>
            /// The client and sensor plug states are not data members; they always start false for
            /// a new or deserialized object. Clearing the client state also clears the sensor state
            /// (see ClientIsCurrentlyPluggedAndCompatible).
            /// </summary>
            private bool m_bClientIsCurrentlyPluggedAndCompatible = false;
            private bool m_bSensorIsCurrentlyPluggedAndCompatible = false;
            //sensor datas
            //#############################################################################
            //
            [DataMember(Name = "SensorPropertyDictonary")]
            protected Dictionary<UInt16, byte[]> m_dictSensorProperties = new Dictionary<UInt16, byte[]>();
            /// <summary>
            /// Per-cell polynomial coefficients decoded from the sensor property dictionary. They
            /// stay null until SensorProperties is assigned or the object is deserialized. A cell
            /// value x becomes C4·x⁴ + C3·x³ + C2·x² + C1·x + C0 in DecodeRawSensorValues.
            /// </summary>
            private float[] m_arrSensorCalibParameters_C0 = null;
            private float[] m_arrSensorCalibParameters_C1 = null;
            private float[] m_arrSensorCalibParameters_C2 = null;
            private float[] m_arrSensorCalibParameters_C3 = null;
            private float[] m_arrSensorCalibParameters_C4 = null;
            /// <summary>
            /// Static and writable, so it is shared by every instance, and the static decoder uses
            /// it too. Samples are divided by it when no usable calibration coefficients exist.
            /// Example: a gain-decoded value of 27480 becomes 27480 / 11000 ≈ 2.498.
            /// </summary>
            protected static float RawValueScaler = 11000.0f;
            /// <summary>
            /// Zero means the sensor property set held no surface area entry.
            /// </summary>
            private UInt32 m_uiSensorSurfaceAreaInMM2 = 0;
            #endregion

            #region constructors
            //------------------------------------------------------

            public MatrixSensorData()
            {
                //sensordata
                //
                m_SensorTypeId = 0;
                // The default constructor leaves the ids at zero and the matrix size at zero. The
                // threshold object built just below is therefore sized for zero cells.
                m_SensorSubTypeId = 0;
                m_SensorVariantId = 0;
                m_SensorPositionId = -1;
                m_MatrixSize = 0;
                m_SensorHWVersion = "";
                m_DeviceSerialNumber = "";

                //sensor datas and parameters
                //
                m_SensorThresholdParameters = new SensorThresholdParameters(MatrixSize);


                // Leaving this false makes InitSensorDataByIndex run InitMatrixSensor on the
                // object when it is placed into a slot.
                m_IsInitialized = false;
            }
            //------------------------------------------------------
            public MatrixSensorData(UInt16 sensorTypeId, UInt16 sensorSubTypeId, UInt16 sensorVariantId, int sensorPositionId, UInt16 sensorMatrixSize, string sensorHWVersion)
            {
                // Casting the UInt16 matrix size to UInt32 is implicit here. Passing false gives
                // the object fresh empty property dictionaries, default-reset thresholds for the
                // given matrix size, and no serial number.
                InitMatrixSensor(sensorTypeId, sensorSubTypeId, sensorVariantId, sensorPositionId, sensorMatrixSize, sensorHWVersion, false);
            }

            //------------------------------------------------------
            public MatrixSensorData(UInt16 sensorTypeId, UInt16 sensorSubTypeId, UInt16 sensorVariantId, int sensorPositionId, UInt16 sensorMatrixSize, string sensorHWVersion, MatrixSensorDeviceParametersBase matrixSensorDeviceParameters)
            {
                InitMatrixSensor(sensorTypeId, sensorSubTypeId, sensorVariantId, sensorPositionId, sensorMatrixSize, sensorHWVersion, false);
                // The device parameters are assigned only after InitMatrixSensor. InitMatrixSensor
                // does not touch DeviceParameters, so the order does not change the result, but
                // the property change notification fires here.
                DeviceParameters = matrixSensorDeviceParameters;
            }

            //
            //------------------------------------------------------
            #endregion

            #region InitMatrixSensor(..)
            //-----------------------------------------------------------------------
            public virtual void InitMatrixSensor(UInt16 sensorTypeId, UInt16 sensorSubTypeId,  UInt16 sensorVariantId,int sensorPositionId, UInt32 sensorMatrixSize, string sensorHWVersion, bool bFromSerializedData = false)
            {
                try
                {
                    // On a normal call the identity fields are taken from the arguments. The
                    // property dictionaries are replaced with empty ones, which drops any earlier
                    // client or sensor properties. The decoded calibration arrays, gain arrays and
                    // serial fields are not recomputed here; only the property setters and
                    // OnDeserialize refresh them.
                    if (!bFromSerializedData)
                    {
                        m_SensorTypeId = sensorTypeId;
                        m_SensorSubTypeId = sensorSubTypeId;
                        m_SensorVariantId = sensorVariantId;
                        m_SensorPositionId = sensorPositionId;
                        m_MatrixSize = sensorMatrixSize;
                        m_SensorHWVersion = sensorHWVersion;

                        m_DeviceSerialNumber = "";
                        m_dictSensorProperties = new Dictionary<UInt16, byte[]>();
                        m_dictClientProperties = new Dictionary<UInt16, byte[]>();
                    }


                    // This line runs for both serialized and fresh input, so the loaded maximum
                    // matrix size is always discarded in favour of 256.
                    m_MaxSensorMatrixSize = 256;
                    // The thresholds are rebuilt for the current matrix size, unless a
                    // deserialized threshold object is present.
                    if (!bFromSerializedData || m_SensorThresholdParameters == null)
                    {
                        m_SensorThresholdParameters = new SensorThresholdParameters(MatrixSize);
                    }

                    if (!bFromSerializedData)
                    {
                        // The threshold object is reset using its own default tara, low, high and
                        // neutral values. This only happens for fresh initialization, so
                        // thresholds loaded from serialized data, including any calibration state,
                        // are kept.
                        m_SensorThresholdParameters.ResetDefaultThresholds(m_SensorThresholdParameters.TaraDefaultTreshold, m_SensorThresholdParameters.LowDefaultTreshold, m_SensorThresholdParameters.HighDefaultTreshold, m_SensorThresholdParameters.NeutralDefaultTreshold);
                    }


                    // Reached only if every step above finished. An exception anywhere in the try
                    // block is caught with no further action, and the flag keeps its earlier
                    // value.
                    m_IsInitialized = true;
                    
                }
                catch(Exception ex)
                {
                }
            }
            #endregion


            #region Serialize / Deserialize functions

            [OnSerializing]
            private void OnSerialize(StreamingContext sc)
            {
            }

            //------------------------------------------------------
            [OnDeserialized]
            void OnDeserialize(StreamingContext sc)
            {
                // Completes initialization from the deserialized identity fields. The true flag
                // keeps the loaded ids and dictionaries, and loaded thresholds are not reset.
                InitMatrixSensor(SensorTypeId, SensorSubTypeId, SensorVariantId, SensorPositionId, MatrixSize, SensorHWVersion, true);
                // Data contract deserialization does not run constructors or field initializers.
                // The non-member fields (coefficients, gain factors and offsets, surface area) are
                // therefore rebuilt here from the loaded dictionaries. GetCalibGainFactors and
                // GetCalibGainOffsets fall back to their default arrays when the client dictionary
                // lacks the keys, so the gain arrays are never null after loading.
                GetCalibrationParameters(m_dictSensorProperties, out m_arrSensorCalibParameters_C0, out m_arrSensorCalibParameters_C1, out m_arrSensorCalibParameters_C2, out m_arrSensorCalibParameters_C3, out m_arrSensorCalibParameters_C4);
                GetSensorSurfaceAreaInMM2(m_dictSensorProperties, out m_uiSensorSurfaceAreaInMM2);
                GetCalibGainFactors(m_dictClientProperties, out m_CalibGainFactors);
                GetCalibGainOffsets(m_dictClientProperties, out m_CalibGainOffsets);

              
            }
            #endregion

            #region Properties
            //-----------------------------------------------------------------------
            public virtual UInt16 SensorTypeId
            {
                get { return m_SensorTypeId; }
                set { m_SensorTypeId = value; }
            }
            //-----------------------------------------------------------------------
            public virtual UInt16 SensorSubTypeId
            {
                get { return m_SensorSubTypeId; }
                set { m_SensorSubTypeId = value; }
            }
            //-----------------------------------------------------------------------
            public virtual UInt16 SensorVariantId
            {
                get { return m_SensorVariantId; }
                set { m_SensorVariantId = value; }
            }
            //-----------------------------------------------------------------------
            public virtual int SensorPositionId
            {
                get { return m_SensorPositionId; }
                set { m_SensorPositionId = value; }
            }

            /// <summary>
            /// Reports whether InitMatrixSensor completed at least once on this object; it says
            /// nothing about calibration validity.
            /// </summary>
            public bool IsInitialized
            {
                get { return m_IsInitialized; }
            }

            public UInt32 SensorRawValueByteLength
            {
                get { return m_SensorRawValueByteLength; }
            }
            //-----------------------------------------------------------------------
            public UInt32 MatrixSize
            {
                get { return m_MatrixSize; }
            }
            //-----------------------------------------------------------------------
            public string SensorHWVersion
            {
                get { return m_SensorHWVersion; }
            }            
            //-----------------------------------------------------------------------
            public UInt32 MaxSensorMatrixSize
            {
                get { return m_MaxSensorMatrixSize; }
            }
            public string DeviceSerialNumber
            {
                get { return m_DeviceSerialNumber; }
            }
            public string SensorSerialNumber
            {
                get { return m_SensorSerialNumber; }
            }
            public string SensorLabel
            {
                get {

                    // Example: with no stored label and SensorPositionId of 2, the getter returns
                    // "Sensor2". For an unpositioned sensor (-1) it returns "Sensor-1". The
                    // generated text is never written back to the field.
                    if (m_SensorLabel == null || m_SensorLabel == "")
                        return "Sensor" + SensorPositionId.ToString();
                    else
                        return m_SensorLabel;
                }
                set { m_SensorLabel = value; NotifyPropertyChangedDispatched("SensorLabel"); }
            }
            public MatrixSensorDeviceParametersBase DeviceParameters
            {
                get { return m_DeviceParameters; }
                set { m_DeviceParameters = value;  NotifyPropertyChanged("DeviceParameters"); }
            }


            public SensorThresholdParameters SensorThresholdParameters
            {
                get { return m_SensorThresholdParameters; }
                set { m_SensorThresholdParameters = value; NotifyPropertyChanged("SensorThresholdParameters"); }
            }

            //device Properties:
            //#############################################################################
            //
            public virtual Dictionary<UInt16, byte[]> ClientProperties
            {
                get { return m_dictClientProperties; }
                // Assigning the client dictionary is what refreshes everything derived from it.
                // Gain factors and offsets are decoded first, and default arrays are used when the
                // keys are missing or the dictionary is null or empty. After that come the device
                // serial number, the supported IMU version string and the microprocessor firmware
                // version.
                set
                {
                    m_dictClientProperties = value;
                    GetCalibGainFactors(m_dictClientProperties, out m_CalibGainFactors);
                    GetCalibGainOffsets(m_dictClientProperties, out m_CalibGainOffsets);
                    // The serial number is cleared before the lookup, so a dictionary without the
                    // serial key leaves it empty rather than keeping the previous device's serial.
                    m_DeviceSerialNumber = "";
                    if (m_dictClientProperties != null && m_dictClientProperties.Count > 0)
                    {
                        byte[] value_psn = null;
                        if (m_dictClientProperties.TryGetValue(BaseConstants.PROP_DEVICE_SERIALNUMBER, out value_psn))
                        {
                            m_DeviceSerialNumber = TransferData.ByteArrayToString(value_psn, true, BaseConstants.CommunicationIsBigEndian);
                        }


                        byte[] value_imu = null;
                        string stringImu = "";
                        if (m_dictClientProperties.TryGetValue(BaseConstants.PROP_DEVICE_IMUSUPPORTEDVERSION, out value_imu))
                        {
                            stringImu = TransferData.ByteArrayToString(value_imu, true, BaseConstants.CommunicationIsBigEndian);
                        }
                        // Every '?' character is removed from the decoded IMU version string. If
                        // the key is missing, the field becomes an empty string. This assignment
                        // happens only for a non-empty dictionary; a null or empty dictionary
                        // keeps the previous IMU version.
                        m_IMUDataSupportedVersion = stringImu.Replace("?", "");


                        byte[] value_fwVersion = null;
                        string fwVersionString = "";
                        if(m_dictClientProperties.TryGetValue(BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC, out value_fwVersion))
                        {
                            fwVersionString = TransferData.ByteArrayToString(value_fwVersion, true, BaseConstants.CommunicationIsBigEndian);
                            m_ClientFWMicroProcVersion = new Version("0.0.0.0");
                            if (fwVersionString != null)
                            {
                                Version parsedVersion;
                                if (Version.TryParse(fwVersionString, out parsedVersion))
                                {
                                    m_ClientFWMicroProcVersion = parsedVersion;
                                }
                            }
                        }

                    }
                }
            }
            public Version ClientFWMicroProcVersion
            {
                get { return m_ClientFWMicroProcVersion; }
            }
            public bool NeedDecodingRawValues
            {
                get
                {
                    // Raw samples need decoding for any firmware major number other than 3, 220 or
                    // 221, including the default 0. When this is false,
                    // SensorCalibrationParametersValidated reports true without looking at the
                    // coefficients.
                    if (ClientFWMicroProcVersion.Major != 3 && ClientFWMicroProcVersion.Major != 220 && ClientFWMicroProcVersion.Major != 221)
                        return true;
                    else
                        return false;
                }
            }

            public string IMUDataSupportedVersion
            {
                get { return m_IMUDataSupportedVersion; }
            }
            public float[] CalibGainFactors
            {
                get { return m_CalibGainFactors; }
                set { m_CalibGainFactors = value; }
            }
            public static bool GetCalibGainFactors(Dictionary<UInt16, byte[]> dictDeviceProperties, out float[] arrCalibGainFactors)
            {
                // The out array starts with the defaults so callers always get a usable
                // four-element array. The method returns true only when the amplifier gain key
                // exists. Even then, ReadDeviceCalibrationGainFactors may hand back defaults when
                // the bytes are malformed.
                arrCalibGainFactors = new float[4] { 1.0f, 10.0f, 100.0f, 1000.0f };
                if (dictDeviceProperties != null && dictDeviceProperties.Count > 0)
                {
                    byte[] value_calib = null;
                    if (dictDeviceProperties.TryGetValue(BaseConstants.PROP_DEVICE_AMPLIFIER_GAIN, out value_calib))
                    {
                        arrCalibGainFactors = ReadDeviceCalibrationGainFactors(value_calib, BaseConstants.CommunicationIsBigEndian);
                        return true;
                    }
                }
                return false;
            }
            public float[] CalibGainOffsets
            {
                get { return m_CalibGainOffsets; }
                set { m_CalibGainOffsets = value; }
            }
            public static bool GetCalibGainOffsets(Dictionary<UInt16, byte[]> dictDeviceProperties, out float[] arrCalibGainOffsets)
            {
                // Offset counterpart of GetCalibGainFactors. It starts from four zero offsets and
                // returns true only when the amplifier offset key is present in a non-empty
                // dictionary.
                arrCalibGainOffsets = new float[4] { 0, 0, 0, 0 };
                if (dictDeviceProperties != null && dictDeviceProperties.Count > 0)
                {
                    byte[] value_calib = null;
                    if (dictDeviceProperties.TryGetValue(BaseConstants.PROP_DEVICE_AMPLIFIER_OFFSET, out value_calib))
                    {
                        arrCalibGainOffsets = ReadDeviceCalibrationGainOffsets(value_calib, BaseConstants.CommunicationIsBigEndian);
                        return true;
                    }
                }
                return false;
            }
            //
            public bool ClientIsCurrentlyPluggedAndCompatible
            {
                get { return m_bClientIsCurrentlyPluggedAndCompatible; }
                set
                {
                    m_bClientIsCurrentlyPluggedAndCompatible = value;
                    // Clearing the client state also clears the sensor state through the property
                    // setter. Subscribers therefore see the SensorIsCurrentlyPluggedAndCompatible
                    // notification before the client notification. Setting the client state to
                    // true leaves the sensor state as it was.
                    if (!m_bClientIsCurrentlyPluggedAndCompatible)
                    {
                        SensorIsCurrentlyPluggedAndCompatible = false;
                    }
                    NotifyPropertyChanged("ClientIsCurrentlyPluggedAndCompatible");
                }
            }
            public bool SensorIsCurrentlyPluggedAndCompatible
            {
                get { return m_bSensorIsCurrentlyPluggedAndCompatible; }
                set { m_bSensorIsCurrentlyPluggedAndCompatible = value; NotifyPropertyChanged("SensorIsCurrentlyPluggedAndCompatible"); }
            }

            //sensor Properties:
            //#############################################################################
            //
            public virtual Dictionary<UInt16, byte[]> SensorProperties
            {
                get { return m_dictSensorProperties; }
                set 
                { 
                    m_dictSensorProperties = value;
                    // Assigning the sensor dictionary re-decodes all five coefficient arrays and
                    // the surface area from it. A null or empty dictionary sets the arrays to null
                    // and the area to 0. The sensor serial is cleared first and is filled only
                    // when the serial key exists.
                    GetCalibrationParameters(m_dictSensorProperties, out m_arrSensorCalibParameters_C0, out m_arrSensorCalibParameters_C1, out m_arrSensorCalibParameters_C2, out m_arrSensorCalibParameters_C3, out m_arrSensorCalibParameters_C4);
                    GetSensorSurfaceAreaInMM2(m_dictSensorProperties, out m_uiSensorSurfaceAreaInMM2);
                    m_SensorSerialNumber = "";

                    if (m_dictSensorProperties != null && m_dictSensorProperties.Count > 0)
                    {
                        byte[] value_psn = null;
                        if (m_dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_SERIALNUMBER, out value_psn))
                        {
                            m_SensorSerialNumber = TransferData.ByteArrayToString(value_psn, true, BaseConstants.CommunicationIsBigEndian);
                        }
                    }
                }
            }
            /// <summary>
            /// Reads consecutive 4-byte floats into an array of exactly sensorCellCount entries.
            /// Extra input is ignored and missing values stay 0. Example with 3 cells: 8 bytes fill
            /// two values and give [a, b, 0]; 16 bytes fill three values and the fourth word is
            /// skipped. If any word read is FF FF FF FF, the whole result is replaced by zeros of
            /// the same length.
            /// </summary>
            protected static float[] ReadSensorCalibrationParameters(byte[] rawInputCalibValues, int sensorCellCount, bool bSensorDataIsBigEndian = false)
            {
                float[] arrSensorCalibParams = new float[sensorCellCount];
                int countValuesInter = 0;
                bool bEEPROMError = false;

                for (int i = 0; i < rawInputCalibValues.Length; i += 4)
                {
                    // Stops once the cell count is reached. With a cell count of 0 the loop exits
                    // on its first pass and the result is an empty array.
                    if (countValuesInter >= sensorCellCount)
                    {
                        break;
                    }
                    if (rawInputCalibValues[i] == 0xFF &&
                        rawInputCalibValues[i + 1] == 0xFF &&
                        rawInputCalibValues[i + 2] == 0xFF &&
                        rawInputCalibValues[i + 3] == 0xFF //check for EEPROM error = 0xFFFFFFFF
                        )
                    {
                        //EEPROM Read Error!
                        bEEPROMError = true;
                        break;
                    }
                    //interpret 4 Bytes as float value
                    arrSensorCalibParams[countValuesInter] = TransferData.ConvertBytesTo<float>(rawInputCalibValues, i, bSensorDataIsBigEndian);
                    countValuesInter++;
                }
                // An all-0xFF word discards the values already read as well, not only the rest. An
                // all-zero array later fails CheckSensorCalbrationParameterValidity, so decoding
                // then falls back to dividing by RawValueScaler.
                if(bEEPROMError)
                {
                    arrSensorCalibParams = new float[sensorCellCount];
                }
                return arrSensorCalibParams;
            }
            /// <summary>
            /// Decodes one float per 4-byte word. A byte length that is not a multiple of 4, or any
            /// all-0xFF word, returns the four default factors 1, 10, 100 and 1000. An all-zero
            /// word keeps the default for that index only. Example: 16 bytes whose second word is
            /// zero give [f0, 10, f2, f3]. A zero-length input gives an empty array rather than the
            /// defaults.
            /// </summary>
            protected static float[] ReadDeviceCalibrationGainFactors(byte[] rawInputGainFactorValues, bool bSensorDataIsBigEndian = false)
            {
                bool bInvalid = false;
                float[] arrCalibGainFactors = null;
                float[] arrDefaultGainFactors = new float[4] { 1.0f, 10.0f, 100.0f, 1000.0f };
                if (rawInputGainFactorValues.Length % 4 != 0)
                {
                    bInvalid = true;
                }
                if(!bInvalid)
                {
                    arrCalibGainFactors = new float[rawInputGainFactorValues.Length / 4];
                    int countValuesInter = 0;

                    for (int i = 0; i < rawInputGainFactorValues.Length; i += 4)
                    {
                        if (rawInputGainFactorValues[i] == 0xFF &&
                            rawInputGainFactorValues[i + 1] == 0xFF &&
                            rawInputGainFactorValues[i + 2] == 0xFF &&
                            rawInputGainFactorValues[i + 3] == 0xFF //check for EEPROM error = 0xFFFFFFFF
                            )
                        {
                            //EEPROM Read Error!
                            bInvalid = true;
                            break;
                        }
                        if (rawInputGainFactorValues[i] == 0x00 &&
                            rawInputGainFactorValues[i + 1] == 0x00 &&
                            rawInputGainFactorValues[i + 2] == 0x00 &&
                            rawInputGainFactorValues[i + 3] == 0x00 //check for NotDefined = 0x00000000
                            )
                        {
                            //set calibration gain factor to default:
                            arrCalibGainFactors[countValuesInter] = arrDefaultGainFactors[countValuesInter]; 
                        }
                        else
                        {
                            //interpret 4 Bytes as float value
                            arrCalibGainFactors[countValuesInter] = TransferData.ConvertBytesTo<float>(rawInputGainFactorValues, i, bSensorDataIsBigEndian);
                        }
                        countValuesInter++;
                    }
                }
                // The null check covers the path where the length test failed before any array was
                // allocated.
                if (bInvalid ||arrCalibGainFactors == null)
                    return new float[4] { 1.0f, 10.0f, 100.0f, 1000.0f };
                else
                    return arrCalibGainFactors;
            }

            /// <summary>
            /// Same rules as ReadDeviceCalibrationGainFactors, but the defaults are all zero. An
            /// all-zero word therefore yields 0 for that range whether or not it counts as "not
            /// defined", and a malformed input yields four zeros.
            /// </summary>
            protected static float[] ReadDeviceCalibrationGainOffsets(byte[] rawInputGainOffsetValues, bool bSensorDataIsBigEndian = false)
            {
                bool bInvalid = false;
                float[] arrCalibGainOffsets = null;
                float[] arrDefaultGainOffsets = new float[4] { 0,0,0,0 };

                if (rawInputGainOffsetValues.Length % 4 != 0)
                {
                    bInvalid = true;
                }
                if(!bInvalid)
                {
                    arrCalibGainOffsets = new float[rawInputGainOffsetValues.Length / 4];
                    int countValuesInter = 0;

                    for (int i = 0; i < rawInputGainOffsetValues.Length; i += 4)
                    {
                        if (rawInputGainOffsetValues[i] == 0xFF &&
                            rawInputGainOffsetValues[i + 1] == 0xFF &&
                            rawInputGainOffsetValues[i + 2] == 0xFF &&
                            rawInputGainOffsetValues[i + 3] == 0xFF //check for EEPROM error = 0xFFFFFFFF
                            )
                        {
                            //EEPROM Read Error!
                            bInvalid = true;
                            break;
                        }
                        if (rawInputGainOffsetValues[i] == 0x00 &&
                            rawInputGainOffsetValues[i + 1] == 0x00 &&
                            rawInputGainOffsetValues[i + 2] == 0x00 &&
                            rawInputGainOffsetValues[i + 3] == 0x00 //check for NotDefined = 0x00000000
                            )
                        {
                            //set offset to default:
                            arrCalibGainOffsets[countValuesInter] = arrDefaultGainOffsets[countValuesInter];
                        }
                        else
                        {
                            //interpret 4 Bytes as float value
                            arrCalibGainOffsets[countValuesInter] = TransferData.ConvertBytesTo<float>(rawInputGainOffsetValues, i, bSensorDataIsBigEndian);
                        }
                        countValuesInter++;
                    }
                }
                if (bInvalid || arrCalibGainOffsets == null)
                    return new float[4] { 0, 0, 0, 0 };
                else
                    return arrCalibGainOffsets;
            }
            public bool SensorCalibrationParametersValidated
            {
                get 
                {
                    // Compares the coefficient lengths against MatrixSize. DecodeRawSensorValues
                    // instead compares them against the buffer's cell count, so the polynomial is
                    // applied only when both sizes agree with the stored coefficients.
                    if (NeedDecodingRawValues)
                    {
                        return CheckSensorCalbrationParameterValidity((int)MatrixSize, SensorCalibParameters_C0, SensorCalibParameters_C1, SensorCalibParameters_C2, SensorCalibParameters_C3, SensorCalibParameters_C4);
                    }
                    else
                        return true;
                }
            }
            //#####################################################################################
            //
            public float[] SensorCalibParameters_C0
            {
                get { return m_arrSensorCalibParameters_C0; }
                set { m_arrSensorCalibParameters_C0 = value; }
            }
            public float[] SensorCalibParameters_C1
            {
                get { return m_arrSensorCalibParameters_C1; }
                set { m_arrSensorCalibParameters_C1 = value; }
            }
            public float[] SensorCalibParameters_C2
            {
                get { return m_arrSensorCalibParameters_C2; }
                set { m_arrSensorCalibParameters_C2 = value; }
            }
            public float[] SensorCalibParameters_C3
            {
                get { return m_arrSensorCalibParameters_C3; }
                set { m_arrSensorCalibParameters_C3 = value; }
            }
            public float[] SensorCalibParameters_C4
            {
                get { return m_arrSensorCalibParameters_C4; }
                set { m_arrSensorCalibParameters_C4 = value; }
            }
            /// <summary>
            /// Decodes type, subtype, model (returned as sensorSizeId), cell count and hardware
            /// version from a sensor dictionary. Every out value has a zero or empty default. The
            /// method returns true only when all five keys were found, counted by
            /// countSensorParams. Partial results are still written to the out parameters.
            /// </summary>
            public static bool GetSensorParameters(Dictionary<UInt16, byte[]> dictSensorProperties, out UInt16 sensorTypeId, out UInt16 sensorSubTypeId, out UInt16 sensorSizeId, out UInt16 sensorCellCount, out string sensorHWVersion)
            {
                sensorTypeId = 0;
                sensorSubTypeId = 0;
                sensorSizeId = 0;
                sensorCellCount = 0;
                sensorHWVersion = "";

                int countSensorParams = 0;
                if (dictSensorProperties != null && dictSensorProperties.Count > 0)
                {
                    //Sensor Type
                    byte[] value = null;
                    if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_TYPE, out value))
                    {
                        sensorTypeId = TransferData.ConvertBytesTo<UInt16>(value, 0, BaseConstants.CommunicationIsBigEndian);
                        countSensorParams++;
                    }
                    //Sensor SubType
                    value = null;
                    if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_SUBTYPE, out value))
                    {
                        sensorSubTypeId = TransferData.ConvertBytesTo<UInt16>(value, 0, BaseConstants.CommunicationIsBigEndian);
                        countSensorParams++;
                    }

                    //Sensor Model:
                    value = null;
                    if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_MODEL, out value))
                    {
                        sensorSizeId = TransferData.ConvertBytesTo<UInt16>(value, 0, BaseConstants.CommunicationIsBigEndian);
                        countSensorParams++;
                    }

                    //Number of Cells
                    value = null;
                    if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_NUMOFCELLS, out value))
                    {
                        sensorCellCount = TransferData.ConvertBytesTo<UInt16>(value, 0, BaseConstants.CommunicationIsBigEndian);
                        countSensorParams++;
                    }

                    //Sensor HW Version:
                    value = null;
                    if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_HWVERSION, out value))
                    {
                        sensorHWVersion = TransferData.ByteArrayToString(value, true, BaseConstants.CommunicationIsBigEndian);
                        countSensorParams++;
                    }

                }
                if(countSensorParams == 5)
                    return true;
                else
                    return false;
            }
            /// <summary>
            /// Writes the type, subtype and model ids as byte arrays in the communication byte
            /// order. Dictionary.Add throws if any of these keys already exists, so the dictionary
            /// must not contain them yet. A null dictionary returns false without changes. The ref
            /// is never reassigned.
            /// </summary>
            public static bool SetSensorParameters(ref Dictionary<UInt16, byte[]> dictSensorProperties, UInt16 sensorTypeId, UInt16 sensorSubTypeId, UInt16 sensorSizeId)
            {
                if (dictSensorProperties == null)
                    return false;


                byte[] value = TransferData.ConvertToBytesFrom<UInt16>(sensorTypeId, BaseConstants.CommunicationIsBigEndian);
                dictSensorProperties.Add(BaseConstants.PROP_SENSOR_TYPE, value);
                value = null;

                value = TransferData.ConvertToBytesFrom<UInt16>(sensorSubTypeId, BaseConstants.CommunicationIsBigEndian);
                dictSensorProperties.Add(BaseConstants.PROP_SENSOR_SUBTYPE, value);
                value = null;

                value = TransferData.ConvertToBytesFrom<UInt16>(sensorSizeId, BaseConstants.CommunicationIsBigEndian);
                dictSensorProperties.Add(BaseConstants.PROP_SENSOR_MODEL, value);


                return (dictSensorProperties.ContainsKey(BaseConstants.PROP_SENSOR_TYPE) && dictSensorProperties.ContainsKey(BaseConstants.PROP_SENSOR_SUBTYPE) && dictSensorProperties.ContainsKey(BaseConstants.PROP_SENSOR_MODEL));
            }
            /// <summary>
            /// Returns true only when the cell count key and all five coefficient keys are present.
            /// Coefficients are read only inside the cell count branch, so a dictionary without the
            /// cell count key leaves all five outputs null.
            /// </summary>
            public static bool GetCalibrationParameters(Dictionary<UInt16, byte[]> dictSensorProperties, out float[] sensorCalibParameters_C0, out float[] sensorCalibParameters_C1, out float[] sensorCalibParameters_C2, out float[] sensorCalibParameters_C3, out float[] sensorCalibParameters_C4)
            {
                sensorCalibParameters_C0 = null;
                sensorCalibParameters_C1 = null;
                sensorCalibParameters_C2 = null;
                sensorCalibParameters_C3 = null;
                sensorCalibParameters_C4 = null;

                if(dictSensorProperties != null && dictSensorProperties.Count > 0)
                {
                    UInt16 cellCount = 0;
                    byte[] value_cc = new byte[2];
                    if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_NUMOFCELLS, out value_cc))
                    {
                        // The cell count is decoded only from an exactly two-byte value. Any other
                        // length leaves it at 0, and each coefficient array then comes back empty.
                        if (value_cc.Length == 2)
                        {
                            cellCount = TransferData.ConvertBytesTo<UInt16>(value_cc, 0, BaseConstants.CommunicationIsBigEndian);
                        }


                        byte[] value_c0 = null;
                        if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C0, out value_c0))
                        {
                            sensorCalibParameters_C0 = ReadSensorCalibrationParameters(value_c0, cellCount, BaseConstants.CommunicationIsBigEndian);
                        }
                        byte[] value_c1 = null;
                        if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C1, out value_c1))
                        {
                            sensorCalibParameters_C1 = ReadSensorCalibrationParameters(value_c1, cellCount, BaseConstants.CommunicationIsBigEndian);
                        }
                        byte[] value_c2 = null;
                        if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C2, out value_c2))
                        {
                            sensorCalibParameters_C2 = ReadSensorCalibrationParameters(value_c2, cellCount, BaseConstants.CommunicationIsBigEndian);
                        }
                        byte[] value_c3 = null;
                        if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C3, out value_c3))
                        {
                            sensorCalibParameters_C3 = ReadSensorCalibrationParameters(value_c3, cellCount, BaseConstants.CommunicationIsBigEndian);
                        }
                        byte[] value_c4 = null;
                        if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C4, out value_c4))
                        {
                            sensorCalibParameters_C4 = ReadSensorCalibrationParameters(value_c4, cellCount, BaseConstants.CommunicationIsBigEndian);
                        }
                        return ((sensorCalibParameters_C0 != null) && (sensorCalibParameters_C1 != null) && (sensorCalibParameters_C2 != null) && (sensorCalibParameters_C3 != null) && (sensorCalibParameters_C4 != null));
                    }
                }
                return false;
            }
            /// <summary>
            /// Valid means all five arrays are non-null and each holds exactly sensorCellCount
            /// entries. In addition, at least one element in any one of the arrays must be
            /// non-zero. Example: 4 cells with C1 = [0, 0, 0.5, 0] and the rest all zeros passes,
            /// while five all-zero arrays of length 4 fail.
            /// </summary>
            public static bool CheckSensorCalbrationParameterValidity(int sensorCellCount, float[] sensorCalibParameters_C0, float[] sensorCalibParameters_C1, float[] sensorCalibParameters_C2, float[] sensorCalibParameters_C3, float[] sensorCalibParameters_C4)
            {
                if (sensorCalibParameters_C0 != null && sensorCalibParameters_C0.Length == sensorCellCount && sensorCalibParameters_C1 != null && sensorCalibParameters_C1.Length == sensorCellCount &&
                    sensorCalibParameters_C2 != null && sensorCalibParameters_C2.Length == sensorCellCount && sensorCalibParameters_C3 != null && sensorCalibParameters_C3.Length == sensorCellCount &&
                    sensorCalibParameters_C4 != null && sensorCalibParameters_C4.Length == sensorCellCount)
                {
                    bool bC0valid = Array.Exists(sensorCalibParameters_C0, elem => (elem != 0));
                    bool bC1valid = Array.Exists(sensorCalibParameters_C1, elem => (elem != 0));
                    bool bC2valid = Array.Exists(sensorCalibParameters_C2, elem => (elem != 0));
                    bool bC3valid = Array.Exists(sensorCalibParameters_C3, elem => (elem != 0));
                    bool bC4valid = Array.Exists(sensorCalibParameters_C4, elem => (elem != 0));

                    // The arrays are combined with OR, so a single non-zero coefficient anywhere
                    // is enough. The check does not require each array to be non-zero.
                    return (bC0valid | bC1valid | bC2valid | bC3valid | bC4valid);
                }
                else
                    return false;

            }
            //
            public UInt32 SensorSurfaceAreaInMM2
            {
                get { return m_uiSensorSurfaceAreaInMM2; }
                set { m_uiSensorSurfaceAreaInMM2 = value; }
            }
            /// <summary>
            /// Reads a 4-byte unsigned area in the communication byte order. A missing key or a
            /// null dictionary gives 0 and false. Unlike the other readers, an empty dictionary is
            /// handled by TryGetValue simply not finding the key.
            /// </summary>
            public static bool GetSensorSurfaceAreaInMM2(Dictionary<UInt16, byte[]> dictSensorProperties, out UInt32 sensorSurfaceAreaInMM2)
            {
                sensorSurfaceAreaInMM2 = 0;
                if(dictSensorProperties  != null)
                {
                    byte[] value_surface = null;
                    if (dictSensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_SENSORSURFACEAREA, out value_surface))
                    {
                        sensorSurfaceAreaInMM2 = TransferData.ConvertBytesTo<UInt32>(value_surface, 0, BaseConstants.CommunicationIsBigEndian);
                        return true;
                    }
                }
                return false;
            }




            /// <summary>
            /// decode raw Buffer received before raw rendering is performed
            /// 
            /// calibGainFactors and calibGainOffsets good to become decoded by previous call of own GetCalibGainFactors / GetCalibGainOffsets
            /// sensorCalibParameters good to become decoded by previous call of own GetCalibrationParameters
            ///
            /// </summary>
            public float[] DecodeRawSensorValues(byte[] bufferRaw)
            {
                // The gain arrays are only null if a caller assigned null through the public
                // setters. They are restored here to the standard defaults before decoding.
                if (CalibGainFactors == null)
                {
                    CalibGainFactors = new float[4] { 1.0f, 10.0f, 100.0f, 1000.0f };//initial values of gain factors
                }
                if (CalibGainOffsets == null)
                {
                    CalibGainOffsets = new float[4] { 0, 0, 0, 0 };//initial values of gain offsets
                }

                // Input must be non-empty and contain an even number of bytes; anything else
                // returns null. Example: 6 bytes give 3 cells, each read as a signed 16-bit value
                // starting at offsets 0, 2 and 4.
                if (bufferRaw.Length > 0 && bufferRaw.Length % 2 == 0)
                {
                    int cellCount = bufferRaw.Length / 2;
                    float[] sensorValues = new float[cellCount];

                    int cellIdx = 0;
                    for (int i = 0; i < bufferRaw.Length; i += 2)
                    {
                        short rawT = TransferData.ConvertBytesTo<Int16>(bufferRaw, i, BaseConstants.CommunicationIsBigEndian);
                        // First stage: gain range decoding using this object's CalibGainFactors
                        // and CalibGainOffsets (see DecodeRawIntegerSensorValue for a worked
                        // sample).
                        float retT = DecodeRawIntegerSensorValue(rawT);

                        // The check is repeated for each cell, but its result does not change
                        // within one call. The coefficients must have exactly as many entries as
                        // the buffer has cells, otherwise every cell uses the scaler fallback.
                        bool bCalibParamsAvailable = CheckSensorCalbrationParameterValidity(cellCount, SensorCalibParameters_C0, SensorCalibParameters_C1, SensorCalibParameters_C2, SensorCalibParameters_C3, SensorCalibParameters_C4);
                        if (bCalibParamsAvailable)
                        {
                            // Second stage: the cell's own fourth-order polynomial. Example: x =
                            // 27480 with C1 = 0.0001 and every other coefficient 0 gives 2.748.
                            retT = (float)((SensorCalibParameters_C4[cellIdx] * (retT * retT * retT * retT)) + (SensorCalibParameters_C3[cellIdx] * (retT * retT * retT)) + (SensorCalibParameters_C2[cellIdx] * (retT * retT)) + (SensorCalibParameters_C1[cellIdx] * retT) + SensorCalibParameters_C0[cellIdx]);
                        }
                        else
                        {
                            retT = retT / RawValueScaler;
                        }

                        sensorValues[cellIdx] = retT;
                        cellIdx++;
                    }
                    return sensorValues;

                }
                return null;
            }
            /// <summary>
            /// Builds a new list on each access. The order matters: 0x30 is tested first, because a
            /// high byte with both bits set would also satisfy the 0x20 and 0x10 masks. The 0x00
            /// mask matches any byte, so it acts as the fallback to index 0.
            /// </summary>
            protected List<KeyValuePair<byte, float>> Multipliers
            {
            get
            {
                return
                    new List<KeyValuePair<byte, float> > {
                    new KeyValuePair<byte, float>(0x30, CalibGainFactors[3]),
                    new KeyValuePair<byte, float>(0x20, CalibGainFactors[2]),
                    new KeyValuePair<byte, float>(0x10, CalibGainFactors[1]),
                    new KeyValuePair<byte, float>(0x00, CalibGainFactors[0])
                    };
                    }
            }
            private float findMultiplierFromShort(short raw)
            {
                // Only bits 4 and 5 of the high-order byte select the range.
                byte high = (byte)(raw >> 8);

                foreach (KeyValuePair<byte, float> it in Multipliers)
                {
                    if ((high & it.Key) == it.Key)
                        return it.Value;
                }

                // The 0x00 entry always matches, so this line is reached only if the list had no
                // entries.
                return 0;
            }


            /// <summary>
            /// Same selection order as Multipliers, applied to CalibGainOffsets. The factor and
            /// offset of one sample therefore always come from the same range index.
            /// </summary>
            protected List<KeyValuePair<byte, float>> Offsets
            {
                get
            {
                return
                    new List<KeyValuePair<byte, float> > {
                    new KeyValuePair<byte, float>(0x30, CalibGainOffsets[3]),
                    new KeyValuePair<byte, float>(0x20, CalibGainOffsets[2]),
                    new KeyValuePair<byte, float>(0x10, CalibGainOffsets[1]),
                    new KeyValuePair<byte, float>(0x00, CalibGainOffsets[0])
                    };
                    }
            }
            private float findOffsetFromShort(short raw)
            {
                byte high = (byte)(raw >> 8);

                foreach (KeyValuePair<byte, float> it in Offsets)
                {
                    if ((high & it.Key) == it.Key)
                        return it.Value;
                }

                return 0;
            }
            /// <summary>
            /// Example: raw 0x1ABC has high byte 0x1A. The 0x30 and 0x20 tests fail and 0x10
            /// matches, which selects index 1 (factor 10, offset 0). The low 12 bits are 0xABC =
            /// 2748, giving (2748 + 0) × 10 = 27480. Negative shorts work the same way, because the
            /// mask removes the top four bits.
            /// </summary>
            private float DecodeRawIntegerSensorValue(short raw)
            {
                float multiplier = findMultiplierFromShort(raw);
                float offset = findOffsetFromShort(raw);

                float value = (float)((raw & 0x0FFF) + offset) * multiplier;

                return value;
            }
            /// <summary>
            /// Static twin of the instance decoder that takes the coefficients and gain arrays as
            /// arguments. Null gain arrays are replaced by the defaults. The same even-length rule
            /// applies, and the shared static RawValueScaler is used as the fallback.
            /// </summary>
            public static float[] DecodeRawSensorValues(byte[] bufferRaw, float[] sensorCalibParameters_C0, float[] sensorCalibParameters_C1, float[] sensorCalibParameters_C2, float[] sensorCalibParameters_C3, float[] sensorCalibParameters_C4, float[] arrCalibGainFactors = null, float[] arrCalibGainOffsets = null)
            {
                if (arrCalibGainFactors == null)
                {
                    arrCalibGainFactors = new float[4] { 1.0f, 10.0f, 100.0f, 1000.0f };//initial values of gain factors
                }
                if (arrCalibGainOffsets == null)
                {
                    arrCalibGainOffsets = new float[4] { 0, 0, 0, 0 };//initial values of gain offsets
                }

                if (bufferRaw.Length > 0 && bufferRaw.Length % 2 == 0)
                {
                    int cellCount = bufferRaw.Length / 2;
                    float[] sensorValues = new float[cellCount];

                    int cellIdx = 0;
                    for (int i = 0; i < bufferRaw.Length; i += 2)
                    {
                        short rawT = TransferData.ConvertBytesTo<Int16>(bufferRaw, i, BaseConstants.CommunicationIsBigEndian);
                        float retT = DecodeRawIntegerSensorValue(rawT, arrCalibGainFactors, arrCalibGainOffsets);

                        bool bCalibParamsAvailable = CheckSensorCalbrationParameterValidity(cellCount, sensorCalibParameters_C0, sensorCalibParameters_C1, sensorCalibParameters_C2, sensorCalibParameters_C3, sensorCalibParameters_C4);
                        if (bCalibParamsAvailable)
                        {
                            retT = (float)((sensorCalibParameters_C4[cellIdx] * (retT * retT * retT * retT)) + (sensorCalibParameters_C3[cellIdx] * (retT * retT * retT)) + (sensorCalibParameters_C2[cellIdx] * (retT * retT)) + (sensorCalibParameters_C1[cellIdx] * retT) + sensorCalibParameters_C0[cellIdx]);
                        }
                        else
                        {
                            retT = retT / RawValueScaler;
                        }

                        sensorValues[cellIdx] = retT;
                        cellIdx++;
                    }
                    return sensorValues;

                }
                return null;
            }
            /// <summary>
            /// Plain linear conversion with no range bits and no masking: each signed 16-bit sample
            /// becomes raw × multiplicator + offset. Example: raw −100 with multiplicator 0.5 and
            /// offset 2 gives −48. Empty or odd-length buffers return null.
            /// </summary>
            public static float[] DecodeSensorValues(byte[] bufferRaw, float multiplicator, float offset = 0)
            {
                if (bufferRaw.Length > 0 && bufferRaw.Length % 2 == 0)
                {
                    int cellCount = bufferRaw.Length / 2;
                    float[] sensorValues = new float[cellCount];

                    int cellIdx = 0;
                    for (int i = 0; i < bufferRaw.Length; i += 2)
                    {
                        short rawT = TransferData.ConvertBytesTo<Int16>(bufferRaw, i, BaseConstants.CommunicationIsBigEndian);
                        float retT = rawT * multiplicator + offset;

                        sensorValues[cellIdx] = retT;
                        cellIdx++;
                    }
                    return sensorValues;
                }
                return null;
            }
            /// <summary>
            /// Tests a single bit, with index 0 as the least significant. Example: 0x20 with index
            /// 5 is true.
            /// </summary>
            private bool GetBitFromByteAt(byte aByte, int index)
            {
                return ((aByte & (1 << index)) != 0);
            }
            /// <summary>
            /// Uses the same four-way range selection as findMultiplierFromShort, but reads the
            /// supplied array. That array must hold at least four entries, since indexes 0 to 3 are
            /// read when the list is built.
            /// </summary>
            private static float FindMultiplierFromShortStatic(short raw, float[] calibGainFactors)
            {
                byte high = (byte)(raw >> 8);

                List<KeyValuePair<byte, float>> listMultipliers = new List<KeyValuePair<byte, float>>
                {
                    new KeyValuePair<byte, float>(0x30, calibGainFactors[3]),
                    new KeyValuePair<byte, float>(0x20, calibGainFactors[2]),
                    new KeyValuePair<byte, float>(0x10, calibGainFactors[1]),
                    new KeyValuePair<byte, float>(0x00, calibGainFactors[0])
                };
                foreach (KeyValuePair<byte, float> it in listMultipliers)
                {
                    if ((high & it.Key) == it.Key)
                        return it.Value;
                }
                
                return 0;
            }
            private static float FindOffsetFromShortStatic(short raw, float [] calibGainOffsets)
            {
                byte high = (byte)(raw >> 8);

                List<KeyValuePair<byte, float>> listOffsets = new List<KeyValuePair<byte, float>>
                {
                    new KeyValuePair<byte, float>(0x30, calibGainOffsets[3]),
                    new KeyValuePair<byte, float>(0x20, calibGainOffsets[2]),
                    new KeyValuePair<byte, float>(0x10, calibGainOffsets[1]),
                    new KeyValuePair<byte, float>(0x00, calibGainOffsets[0])
                };
                foreach (KeyValuePair<byte, float> it in listOffsets)
                {
                    if ((high & it.Key) == it.Key)
                        return it.Value;
                }

                return 0;
            }
            /// <summary>
            /// Static form of the range decoding used by the static DecodeRawSensorValues. Example:
            /// 0xF123 has high byte 0xF1, whose bits 4 and 5 are both set, so index 3 applies;
            /// 0x123 = 291 gives (291 + offsets[3]) × factors[3].
            /// </summary>
            public static float DecodeRawIntegerSensorValue(short valueRaw, float [] arrCalibGainFactors, float [] arrCalibGainOffsets)
            {
                float multiplier = FindMultiplierFromShortStatic(valueRaw, arrCalibGainFactors);
                float offset = FindOffsetFromShortStatic(valueRaw, arrCalibGainOffsets);

                float value = (float)((valueRaw & 0x0fff) + offset) * multiplier;

                return value;
            }



            #endregion
        }
        #endregion
        #endregion

        #region Members

        #region INotifyPropertyChanged
        //###################################################################################
        // INotifyPropertyChanged
        //###################################################################################
        //
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Same synchronous raising as in MatrixSensorData. Id and PnPDeviceId use this variant.
        /// </summary>
        protected void NotifyPropertyChangedDispatched([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)  
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// A new instance gets a fresh GUID string in the default constructor. The copy constructor
        /// carries over the source's Id, so a copy shares its identity.
        /// </summary>
        [DataMember(Name = "Id")]
        protected String m_Id = "";

        [DataMember(Name = "PnPDeviceId")]
        protected String m_PnPDeviceId = "";


        /// <summary>
        /// Number of client slots. Every per-slot array below is allocated with this length by
        /// Init, and CheckValidityOfIndex bounds indexes by it.
        /// </summary>
        [DataMember(Name = "ConnectionCount")]
        private uint m_clientConnectionCount = 0;

        /// <summary>
        /// Indexed by client index. A slot may hold null when the arrays were allocated lazily in
        /// InitSensorDataByIndex, so most accessors check for null.
        /// </summary>
        [DataMember(Name = "MatrixSensorData")]
        protected MatrixSensorData[] m_SensorDataArray = null;

        /// <summary>
        /// Visualization position per client index, with -1 for none. It is set from each sensor's
        /// SensorPositionId when data is placed into a slot, and it is not swapped by
        /// SwitchSensorDataIndex.
        /// </summary>
        [DataMember(Name = "PositionMapping")]
        protected int[] m_ClientIdxToPositionMapping = null;
        /// <summary>
        /// Client address per client index. Allocation gives slot i the address i + 1, so 3 slots
        /// get 1, 2 and 3 until SetClientAddress or SwitchSensorDataIndex changes them.
        /// </summary>
        [DataMember(Name = "AddressMapping")]
        protected UInt16[] m_ClientIdxToAddressMapping = null;
        /// <summary>
        /// True only for slots filled through SetSensorDataByIndex. InitSensorDataByIndex with the
        /// public Init overload marks a slot as not defined, and ResetSensorDataDefined clears it.
        /// </summary>
        [DataMember(Name = "SensorDataDefined")]
        private bool[] m_bSensorDataDefined = null;
        /// <summary>
        /// Render parameter variants keyed by RenderParamKey strings. IsInitialized is true only
        /// once this holds at least one entry.
        /// </summary>
        [DataMember(Name = "SensorDeviceParameterVariants")]
        protected Dictionary<string, MatrixSensorDeviceParametersBase> m_dictDeviceParameters = null;

        #endregion

        #region abstract members

        /// <summary>
        /// Abstract members that subclasses supply: the initial sensor data, cloning, generic
        /// render parameter support, the list of supported variants, and the master, client and
        /// sensor compatibility comparisons. The comparisons return text and report their outcome
        /// through the ref flag.
        /// </summary>
        public abstract MatrixSensorData InitialSensorData { get; }

        public abstract object Clone();

        public abstract void SetGenericSensorRenderParametersForConnectedSensor(int clientIndex, ref Dictionary<UInt16, byte[]> sensorProperties);

        public abstract MatrixSensorDeviceParametersBase GetGenericDeviceParameter(int clientIndex, ref Dictionary<UInt16, byte[]> sensorProperties);

        /// <summary>
        /// Called by Init after the slot arrays exist; this is where a subclass is expected to add
        /// its variants through AddSensorRenderParameterVariant.
        /// </summary>
        protected abstract void SetSupportedDeviceParameters();

        public abstract string CompareForMasterCompatibility(int clientIdx, ref Dictionary<UInt16, byte[]> masterProperties, ref bool compatibilitResult);

        public abstract string CompareForClientCompatibility(int clientIdx, ref Dictionary<UInt16, byte[]> clientProperties, ref bool compatibilitResult);

        public abstract string CompareForSensorCompatibility(int clientIdx, ref Dictionary<UInt16, byte[]> sensorProperties, ref bool compatibilitResult);

        #endregion

        #region constructors
        //------------------------------------------------------
        public MatrixDeviceSetInfo()
        {
            // The empty-string assignments are overwritten by the GUID below. The slot arrays stay
            // null until Init is called.
            m_Id = "";
            m_PnPDeviceId = "";

            m_SensorDataArray = null;
            m_clientConnectionCount = 0;
            m_ClientIdxToPositionMapping = null;
            m_ClientIdxToAddressMapping = null;
            m_bSensorDataDefined = null;

            m_dictDeviceParameters = new Dictionary<string, MatrixSensorDeviceParametersBase>();
            m_Id = Guid.NewGuid().ToString();
        }
        //-------------------------------------------------------
        //-------------------------------------------------------
        public MatrixDeviceSetInfo(MatrixDeviceSetInfo other)
        {
            // Copies scalar fields and per-slot arrays element by element. The MatrixSensorData
            // references and the variant parameter objects are shared with the source, not
            // duplicated. The source must have been initialized: its four arrays must be non-null
            // and no longer than its connection count, otherwise the CopyTo calls throw.
            m_Id = "";
            m_PnPDeviceId = "";

            m_SensorDataArray = null;
            m_clientConnectionCount = 0;
            m_ClientIdxToPositionMapping = null;
            m_ClientIdxToAddressMapping = null;
            m_bSensorDataDefined = null;
            m_dictDeviceParameters = new Dictionary<string, MatrixSensorDeviceParametersBase>();

            m_Id = other.m_Id;
            m_PnPDeviceId = other.m_PnPDeviceId;
            m_clientConnectionCount = other.m_clientConnectionCount;
            m_SensorDataArray = new MatrixSensorData[m_clientConnectionCount];
            m_bSensorDataDefined = new bool[m_clientConnectionCount];

            m_ClientIdxToPositionMapping = new int[m_clientConnectionCount];
            m_ClientIdxToAddressMapping = new UInt16[m_clientConnectionCount];

            other.m_SensorDataArray.CopyTo(m_SensorDataArray, 0);
            other.m_bSensorDataDefined.CopyTo(m_bSensorDataDefined, 0);
            other.m_ClientIdxToAddressMapping.CopyTo(m_ClientIdxToAddressMapping, 0);
            other.m_ClientIdxToPositionMapping.CopyTo(m_ClientIdxToPositionMapping, 0);

            // A new dictionary with the same key and value pairs, so adding or removing variants
            // on the copy does not affect the source.
            m_dictDeviceParameters = new Dictionary<string, MatrixSensorDeviceParametersBase>(other.m_dictDeviceParameters);
        }
        //------------------------------------------------------
        public bool Init(uint nSensorConnectionCount)
        {
            // Always rebuilds every per-slot array, which discards any earlier slot data. Each
            // slot gets a new, not yet initialized MatrixSensorData, position -1 and address index
            // + 1.
            m_clientConnectionCount = nSensorConnectionCount;
            m_SensorDataArray = new MatrixSensorData[SensorConnectionCount];
            m_bSensorDataDefined = new bool[SensorConnectionCount];

            m_ClientIdxToPositionMapping = new int[SensorConnectionCount];
            m_ClientIdxToAddressMapping = new UInt16[SensorConnectionCount];
            for (int i = 0; i < SensorConnectionCount; i++)
            {
                m_SensorDataArray[i] = new MatrixSensorData();
                m_ClientIdxToPositionMapping[i] = -1;
                m_ClientIdxToAddressMapping[i] = (UInt16)(i + 1);
            }

            // The return value depends on the subclass. Init reports true only if
            // SetSupportedDeviceParameters added at least one variant.
            SetSupportedDeviceParameters();

            return IsInitialized;
        }
        #endregion

        #region Properties

        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; NotifyPropertyChangedDispatched("Id"); }
        }

        public string PnPDeviceId
        {
            get { return m_PnPDeviceId; }
            set { m_PnPDeviceId = value; NotifyPropertyChangedDispatched("PnPDeviceId"); }
        }

        public uint SensorConnectionCount
        {
            get { return m_clientConnectionCount; }
        }

        /// <summary>
        /// Valid indexes run from 0 to SensorConnectionCount − 1. Indexes -1 and -2 get a warning
        /// log, other negative or too-large indexes get an error log, and every failure returns
        /// false.
        /// </summary>
        bool CheckValidityOfIndex(int clientIndex)
        {
            // -1 and -2 are logged as warnings and rejected.
            if(clientIndex == -1)
            {
                Logger.LogWarn("Sensor data index invalid! (=-1) Maybe Master disturbed!");
                return false;
            }
            else if(clientIndex == -2)
            {
                Logger.LogWarn("Sensor data index invalid! (=-2) Maybe all sensors are disturbed!");
                return false;
            }
            else if (clientIndex < 0)
            {
                Logger.LogError("Sensor data index invalid! Sensor data index smaller 0!");
                return false;
            }
            if (clientIndex >= SensorConnectionCount)
            {
                Logger.LogError("Sensor sensor data index invalid! Sensor data index greater then sensor data count!");
                return false;
            }
            return true;

        }
        /// <summary>
        /// Swaps the sensor data, defined flag and client address of two slots. The visualization
        /// position mapping stays with the slot index. Equal indexes return true without checking
        /// validity. Any exception during the swap results in false.
        /// </summary>
        public bool SwitchSensorDataIndex(int currentSensorIndex, int newSensorIndex)
        {
            if(currentSensorIndex == newSensorIndex)
            {
                return true;
            }
            if(!CheckValidityOfIndex(currentSensorIndex))
            {
                return false;
            }
            if (!CheckValidityOfIndex(newSensorIndex))
            {
                return false;
            }
            try
            {
                MatrixSensorData dataCurrentSen = m_SensorDataArray[currentSensorIndex];
                MatrixSensorData dataNewSensor = m_SensorDataArray[newSensorIndex];
                bool bCurrentDefined = m_bSensorDataDefined[currentSensorIndex];
                bool bNewDefined = m_bSensorDataDefined[newSensorIndex];
                UInt16 adrCurrent = m_ClientIdxToAddressMapping[currentSensorIndex];
                UInt16 adrNew = m_ClientIdxToAddressMapping[newSensorIndex];

                m_SensorDataArray[newSensorIndex] = dataCurrentSen;
                m_SensorDataArray[currentSensorIndex] = dataNewSensor;
                m_bSensorDataDefined[newSensorIndex] = bCurrentDefined;
                m_bSensorDataDefined[currentSensorIndex] = bNewDefined;

                m_ClientIdxToAddressMapping[newSensorIndex] = adrCurrent;
                m_ClientIdxToAddressMapping[currentSensorIndex] = adrNew;

                return true;
            }
            catch (Exception ex)
            {

            }
            return false;
        }

        /// <summary>
        /// Returns one string per slot, in slot order. A slot gets its device serial number only if
        /// its data exists, it is marked defined and its client dictionary is non-null; every other
        /// slot stays empty. Example: 3 slots where only slot 1 is defined give ["", serial, ""].
        /// An exception leaves the entries gathered so far.
        /// </summary>
        public System.Collections.Specialized.StringCollection GetSpecificDeviceSetPositionMapping(bool nullTerminated = true, Endianess communicationEndianess = Endianess.BIG_ENDIAN)
        {
            StringCollection retMapping = new StringCollection();
            try
            {
                for (int clientIdx = 0; clientIdx < SensorConnectionCount; clientIdx++)
                {
                    retMapping.Add("");
                    if (m_SensorDataArray[clientIdx] != null)
                    {
                        if (m_bSensorDataDefined[clientIdx])
                        {
                            if (m_SensorDataArray[clientIdx].ClientProperties != null)
                            {
                                retMapping[clientIdx] = m_SensorDataArray[clientIdx].DeviceSerialNumber;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return retMapping;
        }

        //#######################################################################
        //
        public bool SensorThresholdsAreCalibrated
        {
            get 
            {
                // True as soon as any defined slot with data reports calibrated thresholds.
                // Undefined or empty slots are skipped, and a set with no defined slots returns
                // false.
                for (int clientIdx = 0; clientIdx < m_clientConnectionCount; clientIdx++)
                {
                    if (m_SensorDataArray[clientIdx] == null)
                        continue;
                    if (!IsSensorDataDefined(clientIdx))
                        continue;
                    if (m_SensorDataArray[clientIdx].SensorThresholdParameters.WasCalibrated)
                        return true;
                }
                return false;            
            }
        }
        //#######################################################################
        //
        public bool IsClientIsCurrentlyPluggedAndCompatible(int clientIndex)
        {
            // The plug state getters and setters share the same guard: an invalid index or an
            // empty slot makes getters return false and setters do nothing.
            if (!CheckValidityOfIndex(clientIndex))
                return false;
            if (m_SensorDataArray[clientIndex] == null)
                return false;
            return m_SensorDataArray[clientIndex].ClientIsCurrentlyPluggedAndCompatible;
        }
        public void SetClientConnectionState(int clientIndex, bool clientPluggedAndCompatibleState)
        {
            if (!CheckValidityOfIndex(clientIndex))
                return;
            if (m_SensorDataArray[clientIndex] == null)
                return;
            m_SensorDataArray[clientIndex].ClientIsCurrentlyPluggedAndCompatible = clientPluggedAndCompatibleState;
        }
        public void SetSensorConnectionState(int clientIndex, bool sensorPluggedAndCompatibleState)
        {
            if (!CheckValidityOfIndex(clientIndex))
                return;
            if (m_SensorDataArray[clientIndex] == null)
                return;
            m_SensorDataArray[clientIndex].SensorIsCurrentlyPluggedAndCompatible = sensorPluggedAndCompatibleState;
        }

        public bool IsSensorIsCurrentlyPluggedAndCompatible(int clientIndex)
        {
            if (!CheckValidityOfIndex(clientIndex))
                return false;
            if (m_SensorDataArray[clientIndex] == null)
                return false;
            return m_SensorDataArray[clientIndex].SensorIsCurrentlyPluggedAndCompatible;
        }

        public bool IsClientAndSensorCurrentlyPluggedAndCompatible(int clientIndex)
        {
            if (!CheckValidityOfIndex(clientIndex))
                return false;
            if (m_SensorDataArray[clientIndex] == null)
                return false;
            return ( m_SensorDataArray[clientIndex].ClientIsCurrentlyPluggedAndCompatible && m_SensorDataArray[clientIndex].SensorIsCurrentlyPluggedAndCompatible);
        }
        /// <summary>
        /// Reads the defined flag after the index check. It requires m_bSensorDataDefined to be
        /// allocated, which Init or the copy constructor does.
        /// </summary>
        public bool IsSensorDataDefined(int clientIndex)
        {
            if (!CheckValidityOfIndex(clientIndex))
                return false;

            return m_bSensorDataDefined[clientIndex];
        }

        /// <summary>
        /// Only the flag is cleared; the slot's sensor data, position and address stay in place.
        /// </summary>
        internal void ResetSensorDataDefined (int clientIndex)
        {
            if (!CheckValidityOfIndex(clientIndex))
                return;
            if (m_bSensorDataDefined == null)
                return;
            m_bSensorDataDefined[clientIndex] = false;
            return;
        }
        //
        //
        public string GetIMUDataSupportedVersion(int clientIndex)
        {
            // An invalid index yields an empty string. A valid index assumes the slot holds data.
            if (!CheckValidityOfIndex(clientIndex))
                return "";

            return m_SensorDataArray[clientIndex].IMUDataSupportedVersion;
        }

        //
        //###########################################################
        public UInt16 GetClientAdress(int clientIndex)
        {
            // No index check here, unlike SetClientAddress, so callers must pass an index between
            // 0 and SensorConnectionCount − 1.
            return m_ClientIdxToAddressMapping[clientIndex];
        }
        public bool SetClientAddress(int clientIndex, UInt16 address)
        {
            if (!CheckValidityOfIndex(clientIndex))
                return false;

            m_ClientIdxToAddressMapping[clientIndex] = address;
            return true;
        }

        //###########################################################
        public List<int> GetClientsWithPositionId(int positionId)
        {
            // Several slots can share a position. Example: positions [0, 1, 0] and positionId 0
            // give [0, 2]. An empty list means no slot maps to that position.
            List<int> clientIndizesToPosition = new List<int>();
            for(int clientIdx = 0; clientIdx < SensorConnectionCount; clientIdx++)
            {
                if(m_ClientIdxToPositionMapping[clientIdx] == positionId)
                {
                    clientIndizesToPosition.Add(clientIdx);
                }
            }
            return clientIndizesToPosition;
        }

        public int GetVisualizationPos(int clientIndex)
        {
            if (!CheckValidityOfIndex(clientIndex))
                return -1;

            // -1 is returned both for an invalid index and for a slot with no assigned position,
            // so callers cannot tell the two apart.
            if (m_ClientIdxToPositionMapping[clientIndex] == -1)
                return -1;

            return m_ClientIdxToPositionMapping[clientIndex];
        }
        public void SetVisualizationPosition(int clientIndex, int positionId)
        {
            // Writes the position without an index check; the index must be valid.
            m_ClientIdxToPositionMapping[clientIndex] = positionId;
        }

        public virtual bool IsHorizontalSymmetric
        {
            get 
            { 
                // Even slot counts count as horizontally symmetric. Example: 2 slots gives true
                // and 3 gives false.
                if (SensorConnectionCount % 2 == 0)
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Even positions map to Left and odd positions to Right. Example: position 3 gives Right.
        /// Unassigned (-1) or invalid slots give None.
        /// </summary>
        public virtual HorizontalPosition GetHorizontalPosition(int clientIndex)
        {
            int sensorPosition = GetVisualizationPos(clientIndex);
            if (sensorPosition < 0)
                return HorizontalPosition.None;

            if (sensorPosition % 2 == 0)
            {
                return HorizontalPosition.Left;
            }
            else
            {
                return HorizontalPosition.Right;
            }
        }
        public MatrixSensorData GetSensorDataByIndex(int clientIndex)
        {
            // Direct array access with no index or null check; an empty slot returns null.
            return m_SensorDataArray[clientIndex];
        }
        //
        public void InitSensorDataByIndex(String pnpDeviceId,int clientIndex, MatrixSensorData sensorData)
        {
            // The two public object overloads differ only in the defined flag: Init leaves the
            // slot not defined, while Set marks it defined.
            InitSensorDataByIndex(pnpDeviceId, clientIndex, sensorData,false) ;
        }
        public void SetSensorDataByIndex(String pnpDeviceId, int clientIndex, MatrixSensorData sensorData)
        {
            InitSensorDataByIndex(pnpDeviceId, clientIndex, sensorData,true);
        }

        //
        public void SetSensorDataByIndex(String pnpDeviceId, int clientIndex, ref Dictionary<UInt16, byte[]> sensorProperties)
        {
            // Builds the sensor data from raw sensor properties and marks the slot defined. A null
            // dictionary or an invalid index returns without changes.
            if (!CheckValidityOfIndex(clientIndex))
                return;
            if (sensorProperties == null)
                return;
            InitSensorDataByIndex(pnpDeviceId, clientIndex, ref sensorProperties, true);
        }

        /// <summary>
        /// Generic render parameters are supported only when both the contour point and cell
        /// position point properties exist and are non-empty. Either one missing gives false.
        /// </summary>
        public virtual bool HasGenericRenderParameterSupport(ref Dictionary<UInt16, byte[]> sensorProperties)
        {
            if (sensorProperties == null)
                return false;

            {

                bool hasContourPoints = false;
                bool hasCellPositionPoints = false;

                byte[] valueCPs = null;
                if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CONTOURPOINTS, out valueCPs))
                {
                    if (valueCPs.Length > 0)
                    {
                        hasContourPoints = true;
                    }
                }
                byte[] valueCellPos = null;
                if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_CELLPOSITIONPOINTS, out valueCellPos))
                {
                    if (valueCellPos.Length > 0)
                    {
                        hasCellPositionPoints = true;
                    }
                }

                return hasContourPoints & hasCellPositionPoints;
            }
        }
        //
        private void InitSensorDataByIndex(String pnpDeviceId, int clientIndex, MatrixSensorData sensorData, bool bIsDefined = false)
        {
            // An invalid index or null data leaves everything unchanged. A differing PnP device id
            // replaces the stored one, which raises a change notification.
            if (!CheckValidityOfIndex(clientIndex))
                return;
            if (sensorData == null)
                return;

            if (PnPDeviceId != pnpDeviceId)
            {
                PnPDeviceId = pnpDeviceId;
            }

            // Lazy allocation covers the case where the data and position arrays are null even
            // though the count is non-zero. The defined-flag array is not allocated here, so it
            // must already exist from Init.
            if (m_SensorDataArray == null || m_ClientIdxToPositionMapping == null )
            {
                m_SensorDataArray = new MatrixSensorData[SensorConnectionCount];
                m_ClientIdxToPositionMapping = new int[SensorConnectionCount];
                m_ClientIdxToAddressMapping = new UInt16[SensorConnectionCount];

                for (int i = 0; i < SensorConnectionCount; i++)
                {
                    m_SensorDataArray[i] = null;
                    m_ClientIdxToPositionMapping[i] = -1;
                    m_ClientIdxToAddressMapping[i] = (UInt16)(i + 1);
                }
            }
            m_SensorDataArray[clientIndex] = sensorData;
            if (m_SensorDataArray[clientIndex] != null)
            {
                // Data that was never initialized gets InitMatrixSensor with its own current ids.
                // Because this is a fresh initialization, it also replaces the sensor's property
                // dictionaries with empty ones.
                if (!m_SensorDataArray[clientIndex].IsInitialized)
                {
                    m_SensorDataArray[clientIndex].InitMatrixSensor(m_SensorDataArray[clientIndex].SensorTypeId, m_SensorDataArray[clientIndex].SensorSubTypeId, m_SensorDataArray[clientIndex].SensorVariantId, m_SensorDataArray[clientIndex].SensorPositionId, m_SensorDataArray[clientIndex].MatrixSize, m_SensorDataArray[clientIndex].SensorHWVersion);
                }
            }

            // The outer position mapping takes the sensor's own position id; the render parameters
            // are then looked up by the sensor's ids.
            SetVisualizationPosition(clientIndex, sensorData.SensorPositionId);


            SetRenderParameterForConnectedSensor(clientIndex);
            // The defined flag is set last, so it only changes if every earlier step completed.
            m_bSensorDataDefined[clientIndex] = bIsDefined;
        }
        /// <summary>
        /// Builds a new MatrixSensorData from the type, subtype, model, cell count and hardware
        /// version properties, and places it in the slot. If any of the five is missing, the slot
        /// is left unchanged. Exceptions are logged and the slot's defined flag then keeps its
        /// previous value.
        /// </summary>
        private void InitSensorDataByIndex(String pnpDeviceId, int clientIndex, ref Dictionary<UInt16, byte[]> sensorProperties, bool bIsDefined = false)
        {
            if (!CheckValidityOfIndex(clientIndex))
                return;
            if (sensorProperties == null)
                return;

            try
            {
                MatrixSensorData sensorData = null;
                //
                UInt16 sensorTypeId = 65535;// unknown
                UInt16 sensorVariantId = 65535;// unknown
                UInt16 sensorSubTypeId = 65535;// unknown
                UInt16 numCells = 0;
                string sensorHWVersion = "";
                // The final false argument is passed straight to TransferData.GetDeviceProperty.
                // The 65535 initial values apply only until these calls overwrite the out
                // parameters.
                bool bGotTypeId = TransferData.GetDeviceProperty(sensorProperties, BaseConstants.PROP_SENSOR_TYPE, out sensorTypeId, false);
                bool bGotSubTypeId = TransferData.GetDeviceProperty(sensorProperties, BaseConstants.PROP_SENSOR_SUBTYPE, out sensorSubTypeId, false);
                bool bGotVariantId = TransferData.GetDeviceProperty(sensorProperties, BaseConstants.PROP_SENSOR_MODEL, out sensorVariantId, false);
                bool bGotNumOfCells = TransferData.GetDeviceProperty(sensorProperties, BaseConstants.PROP_SENSOR_NUMOFCELLS, out numCells, false);
                bool bGotHWVersion = false;
                byte[] propVal = new byte[0];
                if (sensorProperties.TryGetValue(BaseConstants.PROP_SENSOR_HWVERSION, out propVal))
                {
                    sensorHWVersion = TransferData.ByteArrayToString(propVal, true, BaseConstants.CommunicationIsBigEndian);
                    bGotHWVersion = true;
                }

                // The non-short-circuit & means all five lookups have already run; every one must
                // have succeeded.
                if (bGotTypeId & bGotSubTypeId & bGotVariantId & bGotNumOfCells & bGotHWVersion)
                {
                    //create here the info!
                    int sensorPositionId = sensorSubTypeId;
                    // The position id is taken from the subtype id. The cell count becomes the
                    // matrix size, so a 16-cell sensor gets MatrixSize 16.
                    sensorData = new MatrixSensorData(sensorTypeId, sensorSubTypeId, sensorVariantId, sensorPositionId, numCells, sensorHWVersion);
                }

                if (sensorData == null)
                    return;

                if(PnPDeviceId != pnpDeviceId)
                {
                    PnPDeviceId = pnpDeviceId;
                }

                if (m_SensorDataArray == null || m_ClientIdxToPositionMapping == null)
                {
                    m_SensorDataArray = new MatrixSensorData[SensorConnectionCount];
                    m_ClientIdxToPositionMapping = new int[SensorConnectionCount];
                    m_ClientIdxToAddressMapping = new UInt16[SensorConnectionCount];
                    for (int i = 0; i < SensorConnectionCount; i++)
                    {
                        m_SensorDataArray[i] = null;
                        m_ClientIdxToPositionMapping[i] = -1;
                        m_ClientIdxToAddressMapping[i] = (UInt16)(i + 1);
                    }
                }

                m_SensorDataArray[clientIndex] = sensorData;
                if (m_SensorDataArray[clientIndex] != null)
                {
                    if (!m_SensorDataArray[clientIndex].IsInitialized)
                    {
                        m_SensorDataArray[clientIndex].InitMatrixSensor(m_SensorDataArray[clientIndex].SensorTypeId, m_SensorDataArray[clientIndex].SensorSubTypeId, m_SensorDataArray[clientIndex].SensorVariantId, m_SensorDataArray[clientIndex].SensorPositionId, m_SensorDataArray[clientIndex].MatrixSize, m_SensorDataArray[clientIndex].SensorHWVersion);
                    }
                }
                SetVisualizationPosition(clientIndex, sensorData.SensorPositionId);

                // With generic support, the subclass builds parameters from the properties, stores
                // them under this sensor's exact variant key (replacing any earlier entry), and
                // the slot reads them back through the normal lookup. Otherwise the slot uses
                // whichever predefined variant matches.
                if (HasGenericRenderParameterSupport(ref sensorProperties))
                {
                    AddSensorRenderParameterVariant(GetGenericDeviceParameter(clientIndex, ref sensorProperties), sensorTypeId, sensorSubTypeId, sensorVariantId, sensorHWVersion);
                    m_SensorDataArray[clientIndex].DeviceParameters = GetSensorDeviceParameterVariant(sensorTypeId, sensorSubTypeId, sensorVariantId, sensorHWVersion);

                    // Runs after DeviceParameters is assigned, so the subclass sees the slot with
                    // its parameters already set.
                    SetGenericSensorRenderParametersForConnectedSensor(clientIndex, ref sensorProperties);
                }
                else
                {
                    SetRenderParameterForConnectedSensor(clientIndex);
                }
                m_bSensorDataDefined[clientIndex] = bIsDefined;
            }
            catch (Exception ex)
            {
                Logger.LogException("InternalSetSensorDataByIndex(...) failed unexpected!", ex);
            }
        }

        /// <summary>
        /// True only when all seven device keys (type, subtype, product version, hardware version,
        /// both firmware versions and serial number) are present. A null or empty dictionary gives
        /// false.
        /// </summary>
        public virtual bool CheckForImportantDeviceProperties(Dictionary<UInt16, byte[]> dictProperties)
        {
            bool bRet = false;
            try
            {
                if (dictProperties != null && dictProperties.Count > 0)
                {
                    //check, if the dict contains all important device property keys :
                    if (dictProperties.ContainsKey(BaseConstants.PROP_DEVICE_TYPE) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_DEVICE_SUBTYPE) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_DEVICE_PRODUCTVERSION) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_DEVICE_HWVERSION) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_DEVICE_FWVERSION_MICROPROC) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_DEVICE_SERIALNUMBER) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_DEVICE_FWVERSION_COMMMODULE))
                    {
                        bRet = true;
                    }   
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("CheckForImportantDeviceProperties(...) failed unexpected!", ex);
            }
            return bRet;
        }
        /// <summary>
        /// True only when all ten sensor keys are present: the five identity keys that
        /// InitSensorDataByIndex needs plus the five calibration coefficient sets. A null or empty
        /// dictionary gives false.
        /// </summary>
        public virtual bool CheckForImportantSensorProperties(Dictionary<UInt16, byte[]> dictProperties)
        {
            bool bRet = false;
            try
            {
                if (dictProperties != null && dictProperties.Count > 0)
                {
                    //check, if the dict contains all important sensor property keys :
                    if (dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_TYPE) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_SUBTYPE) &&                        
                        dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_MODEL) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_NUMOFCELLS) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_HWVERSION) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C0) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C1) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C2) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C3) &&
                        dictProperties.ContainsKey(BaseConstants.PROP_SENSOR_CALIBRATIONDATA_C4))
                    {
                        bRet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("CheckForImportantSensorProperties(...) failed unexpected!", ex);
            }
            return bRet;
        }


        //
        public bool IsInitialized
        {
            // Depends only on the variant dictionary having entries, not on the slot arrays.
            get
            {
                if (m_dictDeviceParameters.Count > 0)
                    return true;
                else
                    return false;
            }
        }
        //
        public static string RenderParamKey(int sensorType = -1, int sensorSubType = -1, int sensorVariantId = -1, string sensorHWVersion ="Unknown")
        {
            // Builds a key from four parts joined by underscores, where a negative id or a
            // hardware version of "unknown" (any letter case) becomes "*". Example: (2, 5, 1,
            // "1.0") gives "T2_ST5_VK1_HW1.0". The defaults give the all-wildcard key
            // "T*_ST*_VK*_HW*".
            string resKey = "T";
            if(sensorType >= 0)
            {
                resKey = resKey + sensorType.ToString();
            }
            else
            {
                resKey = resKey + "*";
            }
            //----------------------------
            string subTypeKey = "ST";
            if (sensorSubType >= 0)
            {
                subTypeKey = subTypeKey + sensorSubType.ToString();
            }
            else
            {
                subTypeKey = subTypeKey + "*";
            }
            //----------------------------
            string variantIdKey = "VK";
            if (sensorVariantId >= 0)
            {
                variantIdKey = variantIdKey + sensorVariantId.ToString();
            }
            else
            {
                variantIdKey = variantIdKey + "*";
            }
            //----------------------------
            string hwVersionKey = "HW";
            if (sensorHWVersion.ToLower() != "unknown")
            {
                hwVersionKey = hwVersionKey + sensorHWVersion;
            }
            else
            {
                hwVersionKey = hwVersionKey + "*";
            }
            return resKey + "_" + subTypeKey + "_" + variantIdKey + "_" + hwVersionKey;
        }

        public bool ExistVariant(int sensorType, int sensorSubType, int sensorVariantId, string sensorHWVersion = "Unknown")
        {
            // Only an exact key match counts; the wildcard fallback used by
            // GetSensorDeviceParameterVariant is not consulted.
            string resKey = RenderParamKey(sensorType, sensorSubType, sensorVariantId, sensorHWVersion);

            return m_dictDeviceParameters.ContainsKey(resKey);
        }
        /// <summary>
        /// Looks up the exact key first, then the all-wildcard key, and returns null if neither
        /// exists. There is no partial matching: a key with only some wildcard parts is found only
        /// when asked for exactly.
        /// </summary>
        public virtual MatrixSensorDeviceParametersBase GetSensorDeviceParameterVariant(int sensorType = -1, int sensorSubType = -1, int sensorVariantId = -1, string sensorHWVersion = "Unknown")
        {
            string resKey = RenderParamKey(sensorType, sensorSubType, sensorVariantId, sensorHWVersion);

            if (m_dictDeviceParameters.ContainsKey(resKey))
            {
                return m_dictDeviceParameters[resKey];
            }
            else if (m_dictDeviceParameters.ContainsKey(RenderParamKey()))
            {
                return m_dictDeviceParameters[RenderParamKey()];
            }
            return null;
        }
        /// <summary>
        /// Removes only the exact key and returns false when it is absent.
        /// </summary>
        public bool RemoveSensorRenderParameterVariant(int sensorType, int sensorSubType, int sensorVariantId, string sensorHWVersion = "Unknown")
        {
            string resKey = RenderParamKey(sensorType, sensorSubType, sensorVariantId, sensorHWVersion);

            if (m_dictDeviceParameters.ContainsKey(resKey))
            {
                return m_dictDeviceParameters.Remove(resKey);
            }
            return false;
        }
        /// <summary>
        /// Adding under an existing key replaces the stored parameters, so at most one variant
        /// exists per key.
        /// </summary>
        public void AddSensorRenderParameterVariant(MatrixSensorDeviceParametersBase sensorRenderParameters, int sensorType = -1, int sensorSubType = -1, int sensorVariantId = -1, string sensorHWVersion = "Unknown")
        {
            string resKey = RenderParamKey(sensorType, sensorSubType, sensorVariantId, sensorHWVersion);

            if (!m_dictDeviceParameters.ContainsKey(resKey))
            {
                m_dictDeviceParameters.Add(resKey, sensorRenderParameters);
            }
            else
            {
                m_dictDeviceParameters[resKey] = sensorRenderParameters;                
            }
        }

        //
        //
        protected virtual bool SetRenderParameterForConnectedSensor(int clientIndex)
        {
            //
            //----------------------
            if (m_SensorDataArray != null)
            {
                // Does its own bounds check instead of CheckValidityOfIndex, so negative indexes
                // are not guarded here. Callers pass indexes that were already checked.
                if(clientIndex < m_SensorDataArray.Length)
                {
                    if (m_SensorDataArray[clientIndex] != null)
                    {
                        int sensorTypeId = m_SensorDataArray[clientIndex].SensorTypeId;
                        int sensorSubTypeId = m_SensorDataArray[clientIndex].SensorSubTypeId;
                        int sensorVariantId = m_SensorDataArray[clientIndex].SensorVariantId;
                        string sensorHWVersion = m_SensorDataArray[clientIndex].SensorHWVersion;


                        // Assigns whatever the lookup returns. When neither the exact nor the
                        // wildcard variant exists, the slot's DeviceParameters becomes null, and
                        // the method still returns true.
                        m_SensorDataArray[clientIndex].DeviceParameters = GetSensorDeviceParameterVariant(sensorTypeId, sensorSubTypeId, sensorVariantId, sensorHWVersion);
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

    }
}
