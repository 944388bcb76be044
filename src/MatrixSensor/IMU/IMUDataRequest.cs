using System;
using System.Collections.Generic;
using System.Linq;
using VisuPress.DataTransfer;

namespace FtdiCommunication.MatrixSensor.IMU
{
    /// <summary>
    /// Gitbt an, wann welche Sensor-Daten von der IMU abgerufen werden sollen
    /// </summary>
    public class IMUDataRequest
    {
        /// <summary>
        /// Der Key ist der Name der Anfrage; der Key in der KeyValuePair ist das Anfrage-Tag. Der Wert in der KeyValuePair ist true, wenn der Wert angefordert werden soll.
        /// </summary>
        protected Dictionary<string, KeyValuePair<string, bool>> m_dictIMURequest;

        /// <summary>
        /// Wenn true, werden Beschleunigungswerte (in m/s²) von der IMU angefordert
        /// </summary>
        public bool Acceleration
        {
            // Every getter and setter indexes by a fixed name. All constructors fill all eight
            // names, so these lookups find their key.
            get { return m_dictIMURequest["Acceleration"].Value; }
            // The setter rebuilds the pair to change only the flag. The protocol tag stored as Key
            // is kept.
            set { m_dictIMURequest["Acceleration"] = new KeyValuePair<string, bool>(m_dictIMURequest["Acceleration"].Key, value); }
        }

        /// <summary>
        /// Wenn true, werden Beschleunigungswerte ohne Gravitation (in m/s²) von der IMU angefordert
        /// </summary>
        public bool LinearAcceleration
        {
            get { return m_dictIMURequest["LinearAcceleration"].Value; }
            set { m_dictIMURequest["LinearAcceleration"] = new KeyValuePair<string, bool>(m_dictIMURequest["LinearAcceleration"].Key, value); }
        }

        /// <summary>
        /// Wenn true, werden Vektoren für Graviation (in m/s²) von der IMU angefordert
        /// </summary>
        public bool GravityVector
        {
            get { return m_dictIMURequest["GravityVector"].Value; }
            set { m_dictIMURequest["GravityVector"] = new KeyValuePair<string, bool>(m_dictIMURequest["GravityVector"].Key, value); }
        }

        /// <summary>
        /// Wenn true, werden Magnetfeldsstärkenwerte (in uT) von der IMU angefordert
        /// </summary>
        public bool MagneticFieldStrength
        {
            get { return m_dictIMURequest["MagneticFieldStrength"].Value; }
            set { m_dictIMURequest["MagneticFieldStrength"] = new KeyValuePair<string, bool>(m_dictIMURequest["MagneticFieldStrength"].Key, value); }
        }

        /// <summary>
        /// Wenn true, werden Winkelratenwerte (in Grad/s) von der IMU angefordert
        /// </summary>
        public bool AngularRate
        {
            get { return m_dictIMURequest["AngularRate"].Value; }
            set { m_dictIMURequest["AngularRate"] = new KeyValuePair<string, bool>(m_dictIMURequest["AngularRate"].Key, value); }
        }

        /// <summary>
        /// Wenn true, werden Eulerwinkel (roll (Wanken), pitch (Nicken), yaw (Gieren)) in Grad von der IMU angefordert
        /// </summary>
        public bool EulerAngles
        {
            get { return m_dictIMURequest["EulerAngles"].Value; }
            set { m_dictIMURequest["EulerAngles"] = new KeyValuePair<string, bool>(m_dictIMURequest["EulerAngles"].Key, value); }
        }

        /// <summary>
        /// Wenn true, werden Quaternionwerte von der IMU angefordert
        /// </summary>
        public bool Quaternion
        {
            get { return m_dictIMURequest["Quaternion"].Value; }
            set { m_dictIMURequest["Quaternion"] = new KeyValuePair<string, bool>(m_dictIMURequest["Quaternion"].Key, value); }
        }

        /// <summary>
        /// Wenn true, wird die Temperatur in °C von der IMU angefordert
        /// </summary>
        public bool Temperature
        {
            get { return m_dictIMURequest["Temperature"].Value; }
            set { m_dictIMURequest["Temperature"] = new KeyValuePair<string, bool>(m_dictIMURequest["Temperature"].Key, value); }
        }


        /// <summary>
        /// Erstellt eine IMU-Anfragedefinition, bei der alle Anfrageschalter auf true stehen.
        /// </summary>
        public IMUDataRequest()
        {
            // The value's Key is the tag sent in the string form. The insertion order here is the
            // order in which pairs appear in GetAsStringDictionary.
            m_dictIMURequest = new Dictionary<string, KeyValuePair<string, bool>>
            {
                { "Acceleration", new KeyValuePair<string, bool>("ACCL", true) },
                { "MagneticFieldStrength", new KeyValuePair<string, bool>("COMP", true) },
                { "AngularRate", new KeyValuePair<string, bool>("GYRO", true) },
                { "EulerAngles", new KeyValuePair<string, bool>("EULR", true) },
                { "Quaternion", new KeyValuePair<string, bool>("QUAT", true) },
                { "LinearAcceleration", new KeyValuePair<string, bool>("LACC", true) },
                { "GravityVector", new KeyValuePair<string, bool>("GRAV", true) },
                { "Temperature", new KeyValuePair<string, bool>("TEMP", true) }
            };
        }


        /// <summary>
        /// Erstellt eine IMU-Anfragedefinition.
        /// </summary>
        public IMUDataRequest(bool acceleration, bool linearAcceleration, bool gravityVector, bool magneticFieldStrength, bool angularRate, bool eulerAngles, bool quaternion, bool temperature)
        {
            // The dictionary starts with all flags true, and each flag is then overwritten from
            // the arguments. The parameter order differs from the bit order in GetAsBitMaskByte.
            m_dictIMURequest = new Dictionary<string, KeyValuePair<string, bool>>
            {
                { "Acceleration", new KeyValuePair<string, bool>("ACCL", true) },
                { "MagneticFieldStrength", new KeyValuePair<string, bool>("COMP", true) },
                { "AngularRate", new KeyValuePair<string, bool>("GYRO", true) },
                { "EulerAngles", new KeyValuePair<string, bool>("EULR", true) },
                { "Quaternion", new KeyValuePair<string, bool>("QUAT", true) },
                { "LinearAcceleration", new KeyValuePair<string, bool>("LACC", true) },
                { "GravityVector", new KeyValuePair<string, bool>("GRAV", true) },
                { "Temperature", new KeyValuePair<string, bool>("TEMP", true) }
            };
            Acceleration = acceleration;
            LinearAcceleration = linearAcceleration;
            GravityVector = gravityVector;

            MagneticFieldStrength = magneticFieldStrength;
            AngularRate = angularRate;
            EulerAngles = eulerAngles;
            Quaternion = quaternion;
            Temperature = temperature;
        }

        /// <summary>
        /// Erstellt eine IMU-Anfragedefinition.
        /// </summary>
        /// <param name="bitMaskByte">Das Byte, das die Anfrage von Sensordaten im BitMaskByte-Format enthält</param>
        public IMUDataRequest(byte bitMaskByte)
        {
            m_dictIMURequest = new Dictionary<string, KeyValuePair<string, bool>>
            {
                { "Acceleration", new KeyValuePair<string, bool>("ACCL", true) },
                { "MagneticFieldStrength", new KeyValuePair<string, bool>("COMP", true) },
                { "AngularRate", new KeyValuePair<string, bool>("GYRO", true) },
                { "EulerAngles", new KeyValuePair<string, bool>("EULR", true) },
                { "Quaternion", new KeyValuePair<string, bool>("QUAT", true) },
                { "LinearAcceleration", new KeyValuePair<string, bool>("LACC", true) },
                { "GravityVector", new KeyValuePair<string, bool>("GRAV", true) },
                { "Temperature", new KeyValuePair<string, bool>("TEMP", true) }
            };
            // Every flag is overwritten from the byte, so the true defaults above only fill the
            // dictionary.
            SetFromBitMaskByte(bitMaskByte);
        }

        /// <summary>
        /// Erstellt eine IMU-Anfragedefinition.
        /// </summary>
        /// <param name="stringDictionary">Das String-Dictionary, das die Anfrage von Sensordaten enthält</param>
        public IMUDataRequest(string stringDictionary)
        {
            m_dictIMURequest = new Dictionary<string, KeyValuePair<string, bool>>
            {
                { "Acceleration", new KeyValuePair<string, bool>("ACCL", true) },
                { "MagneticFieldStrength", new KeyValuePair<string, bool>("COMP", true) },
                { "AngularRate", new KeyValuePair<string, bool>("GYRO", true) },
                { "EulerAngles", new KeyValuePair<string, bool>("EULR", true) },
                { "Quaternion", new KeyValuePair<string, bool>("QUAT", true) },
                { "LinearAcceleration", new KeyValuePair<string, bool>("LACC", true) },
                { "GravityVector", new KeyValuePair<string, bool>("GRAV", true) },
                { "Temperature", new KeyValuePair<string, bool>("TEMP", true) }
            };
            // A null or empty string turns every flag off. Tags missing from the string are also
            // turned off, not left at true.
            SetFromStringDictionary(stringDictionary);
        }


        /// <summary>
        /// Gibt den übergebenen Booleanwert als Zahl (1 oder 0) als Stringwert zurück
        /// </summary>
        /// <param name="b">Der Wert, der als 1 oder 0 zurückgegeben werden soll</param>
        /// <returns>Der String "1", falls b true ist, sonst der String "0"</returns>
        private string MapBoolTo1or0(bool b)
        {
            if (b) return "1";
            else return "0";
        }

        /// <summary>
        /// Gibt das String-Dictionary zurück, das benutzt wird, wenn die Anfrage mit einem String übermittelt werden soll
        /// </summary>
        /// <param name="delimiter">Der Separator (Standardwert ist ';') der verschiedenen Key-Value-Paare</param>
        /// <returns></returns>
        public string GetAsStringDictionary(string delimiter = ";")
        {
            string stringDictionary = "";

            // The output follows the dictionary's enumeration order, which for these entries is
            // the initializer order.
            List<KeyValuePair<string, bool>> stringDictList = m_dictIMURequest.Values.ToList();

            for (int i = 0; i < stringDictList.Count; ++i)
            {
                string key = stringDictList[i].Key;
                string value = MapBoolTo1or0(stringDictList[i].Value);

                // The same delimiter separates a tag from its value and one pair from the next.
                // With all flags on, the result is
                // "ACCL;1;COMP;1;GYRO;1;EULR;1;QUAT;1;LACC;1;GRAV;1;TEMP;1".
                stringDictionary += key + delimiter + value;

                // No delimiter is added after the last value.
                if (i < (stringDictList.Count - 1))
                {
                    stringDictionary += delimiter;
                }
            }

            return stringDictionary;
        }

        /// <summary>
        /// Benutze diese Funktion, um ein serveranfragetaugliches Stringdictionary zu setzen.
        /// </summary>
        /// <param name="stringDictionary">Das Stringdictionary</param>
        public void SetFromStringDictionary(string stringDictionary)
        {
            if (stringDictionary != null && stringDictionary != "")
            {
                // Only ';' is split on here, so only text built with the default delimiter of
                // GetAsStringDictionary reads back as written.
                string[] stringDictArray = stringDictionary.Split(';');

                if (stringDictArray == null || stringDictArray.Length == 0)
                {
                    this.SetFromBitMaskByte(0);
                    return;
                }

                List<KeyValuePair<string, bool>> stringDictList = m_dictIMURequest.Values.ToList();

                for (int i = 0; i < stringDictList.Count; ++i)
                {
                    try
                    {
                        // Setting the value of an existing key does not change entry order, so
                        // ElementAt(i) still visits each name exactly once.
                        KeyValuePair<string, KeyValuePair<string, bool>> kvp = m_dictIMURequest.ElementAt(i);
                        string fillKey = kvp.Key;
                        string keyInDict = kvp.Value.Key;
                        bool alreadyFilledWithValue = kvp.Value.Value;

                        // A flag is true only if the tag is found and the element right after it
                        // is exactly "1". Any other value, or a tag in last position, gives false.
                        int foundIndex = Array.IndexOf(stringDictArray, kvp.Value.Key);
                        if (foundIndex != -1 && (foundIndex + 1) < stringDictArray.Length && stringDictArray[foundIndex + 1] == "1")
                        {
                            m_dictIMURequest[fillKey] = new KeyValuePair<string, bool>(keyInDict, true);
                        }
                        else
                        {
                            m_dictIMURequest[fillKey] = new KeyValuePair<string, bool>(keyInDict, false);
                        }
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                this.SetFromBitMaskByte(0);
            }
        }


        /// <summary>
        /// Gibt die Anfrage von IMU-Sensorendaten als ein BitMaskByte zurück
        /// </summary>
        /// <returns>Ein BitMaskByte, das die Anfrage von IMU-Sensorendaten enthält</returns>
        public byte GetAsBitMaskByte()
        {
            // The bit layout is bit 0 Acceleration, 1 MagneticFieldStrength, 2 AngularRate, 3
            // EulerAngles, 4 Quaternion, 5 LinearAcceleration, 6 GravityVector, 7 Temperature. All
            // eight bits are used. SetFromBitMaskByte must read the same layout.
            byte tmp = 0;
            tmp = TransferData.SetBitInByte(tmp, 0, Acceleration);
            tmp = TransferData.SetBitInByte(tmp, 1, MagneticFieldStrength);
            tmp = TransferData.SetBitInByte(tmp, 2, AngularRate);
            tmp = TransferData.SetBitInByte(tmp, 3, EulerAngles);
            tmp = TransferData.SetBitInByte(tmp, 4, Quaternion);
            tmp = TransferData.SetBitInByte(tmp, 5, LinearAcceleration);
            tmp = TransferData.SetBitInByte(tmp, 6, GravityVector);
            tmp = TransferData.SetBitInByte(tmp, 7, Temperature);
            return tmp;
        }

        /// <summary>
        /// Setzt die Anfragewerte für IMU-Sensorendaten aus einem BitMaskByte
        /// </summary>
        /// <param name="bitMaskByte">Das BitMaskByte, das die Anfrage von IMU-Sensorendaten enthält</param>
        public void SetFromBitMaskByte(byte bitMaskByte)
        {
            // Example: 0x05 sets Acceleration and AngularRate and clears everything else. 0 turns
            // all requests off.
            Acceleration = TransferData.GetBitFromByte(bitMaskByte, 0);
            MagneticFieldStrength = TransferData.GetBitFromByte(bitMaskByte, 1);
            AngularRate = TransferData.GetBitFromByte(bitMaskByte, 2);
            EulerAngles = TransferData.GetBitFromByte(bitMaskByte, 3);
            Quaternion = TransferData.GetBitFromByte(bitMaskByte, 4);
            LinearAcceleration = TransferData.GetBitFromByte(bitMaskByte, 5);
            GravityVector = TransferData.GetBitFromByte(bitMaskByte, 6);
            Temperature = TransferData.GetBitFromByte(bitMaskByte, 7);
        }
    }
}
