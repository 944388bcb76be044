using System;
using System.Runtime.Serialization;
using Helpers;
using VisuPress.CoreTypes;

namespace FtdiCommunication.MatrixSensor.Pressure
{
    /// <summary>
    /// Parameter, um die definierten Grenzen von sensitiven Bereichen zu interpretieren. Normalerweise wird die Klasse
    /// für jeden Sensor einzeln benutzt. Um eine Gruppe von Sensoren gleichzeitig zu betrachten, wird die Klasse mit
    /// mehreren benutzt (z.B. 3 o. 6 Fußsohlen). Dabei repräsentiert ein SensorPin einen Sensor. Jeder Sensor sollte
    /// immer die gleichen Parameter benutzen!
    /// </summary>
    [DataContract(Name = "SensorThresholdParameters")]
    public class SensorThresholdParameters : ICloneable
    {
        /// <summary>
        /// Wird beim Laden/Umprogrammieren des Parameterobjekts gecached
        /// </summary>
        private bool? wasCalibrated;
        /// <summary>
        /// Both caches start as null, so WasCalibrated and WasReCalibrated work out their value
        /// from the arrays on first read rather than trusting a stored flag.
        /// </summary>
        private bool? wasReCalibrated;

        /// <summary>
        /// This is written under the name "WasCalibrated" in saved data. No getter reads it, and
        /// calibration state is always derived from the tara arrays.
        /// </summary>
        [DataMember(Name = "WasCalibrated", EmitDefaultValue = false)]
        private bool wasCalibrated_INTERN_USAGE;


        /// <summary>
        /// The number of sensors. Every per-sensor array built by ResetDefaultThresholds has
        /// exactly this length.
        /// </summary>
        [DataMember(Name = "MatrixSize")] private uint matrixSize;
        [DataMember(Name = "LowDefaultTreshold")] private float lowDefaultTreshold;
        [DataMember(Name = "HighDefaultTreshold")] private float highDefaultTreshold;
        [DataMember(Name = "TaraDefaultTreshold")] private float taraDefaultTreshold;
        [DataMember(Name = "NeutralDefaultTreshold")] private float neutralDefaultTreshold;
        [DataMember(Name = "LowThresholds")] private float[] lowThresholds;
        [DataMember(Name = "HighThresholds")] private float[] highThresholds;
        [DataMember(Name = "TaraThresholds")] private float[] taraThresholds;
        [DataMember(Name = "ReTaraThresholds")] private float[] reTaraThresholds;
        /// <summary>
        /// This is added to each tara value before subtracting it from a raw reading in
        /// TaraSensorValues.
        /// </summary>
        [DataMember(Name = "TaraValuesOffset")] private float taraValuesOffset;

        /// <summary>
        /// Ab wann es aktiv ist (nur wenn mindestens soviel Druckstärke (also über den jeweiligen Raw-Werten) herrscht)
        /// </summary>
        [DataMember(Name = "NeutralThresholds")]
        private float[] neutralThresholds;

        /// <summary>
        /// Every constructor path sets it to HighDefaultTreshold through ResetDefaultThresholds;
        /// SensorThresholdParameters(SensorThresholdParameters) then copies the other instance's value.
        /// </summary>
        [DataMember(Name = "MaxSensorValue")] private float maxSensorValue;

        /// <summary>
        /// Erstellt eine typisierte tiefe Kopie dieser Parameterklasse.
        /// </summary>
        public SensorThresholdParameters TypedClone()
        {
            // The copy gets its own arrays, so later changes to either instance's thresholds do
            // not show in the other.
            return new SensorThresholdParameters(this);
        }

        /// <summary>
        /// Erstellt eine tiefe Kopie dieser Parameterklasse.
        /// </summary>
        public object Clone()
        {
            return TypedClone();
        }

        /// <summary>
        /// Erstellt eine neue Parameterklasse.
        /// </summary>
        /// <param name="matrixSize">Die Größe der Matrix, die in den Rohdaten genutzt wird.</param>
        public SensorThresholdParameters(uint matrixSize)
        {
            wasCalibrated = null;
            wasCalibrated_INTERN_USAGE = false;
            wasReCalibrated = null;
            this.matrixSize = 0;
            this.lowDefaultTreshold = 0;
            this.highDefaultTreshold = 50f;
            this.taraDefaultTreshold = 0;
            this.neutralDefaultTreshold = 0;
            this.lowThresholds = null;
            this.highThresholds = null;
            this.taraThresholds = null;
            this.reTaraThresholds = null;
            this.taraValuesOffset = BaseConstants.TaraValuesOffset;
            this.neutralThresholds = null;
            this.maxSensorValue = 0;


            // matrixSize must be set before ResetDefaultThresholds, because that method sizes
            // every array from MatrixSize. With the earlier 0 still in place, all arrays would be
            // empty.
            this.matrixSize = matrixSize;
            // This passes the defaults just assigned above (tara 0, low 0, high 50, neutral 0).
            // The result is matrixSize entries of those values, with MaxSensorValue = 50.
            ResetDefaultThresholds(taraDefaultTreshold, lowDefaultTreshold, highDefaultTreshold, neutralDefaultTreshold);
        }


        /// <summary>
        /// Erstellt einen "tiefen" Kopie einer existierenden Parameterklasse.
        /// </summary>
        /// <param name="thresholdsToCopy">Die zu kopierende Parameterklasse</param>
        public SensorThresholdParameters(SensorThresholdParameters thresholdsToCopy)
        {
            wasCalibrated = null;
            wasCalibrated_INTERN_USAGE = false;
            wasReCalibrated = null;
            this.matrixSize = 0;
            this.lowDefaultTreshold = 0;
            this.highDefaultTreshold = 50f;
            this.taraDefaultTreshold = 0;
            this.neutralDefaultTreshold = 0;
            this.lowThresholds = null;
            this.highThresholds = null;
            this.taraThresholds = null;
            this.reTaraThresholds = null;
            this.taraValuesOffset = BaseConstants.TaraValuesOffset;
            this.neutralThresholds = null;
            this.maxSensorValue = 0;

            // The size must be copied before the reset, so that the target arrays match the source
            // length for the CopyTo calls below.
            this.matrixSize = thresholdsToCopy.MatrixSize;
            ResetDefaultThresholds(thresholdsToCopy.TaraDefaultTreshold, thresholdsToCopy.LowDefaultTreshold, thresholdsToCopy.HighDefaultTreshold, thresholdsToCopy.NeutralDefaultTreshold);

            // Copy customized thresholds
            SetTaraValuesOffset(thresholdsToCopy.TaraValuesOffset);

            // This reads the raw fields, not the TaraThresholds property, which would hand back
            // the re-tara array once re-calibration happened. Both arrays keep their own values
            // this way.
            SetTaraThresholds(thresholdsToCopy.taraThresholds, false);
            // This clears the re-tara cache, so WasReCalibrated is worked out again from the
            // copied values.
            SetTaraThresholds(thresholdsToCopy.reTaraThresholds, true);
            // CopyTo into an array of MatrixSize elements throws if the source array is longer
            // than that.
            SetNeutralThresholds(thresholdsToCopy.NeutralThresholds);
            SetLowThresholds(thresholdsToCopy.LowThresholds);
            SetHighThresholds(thresholdsToCopy.HighThresholds);
            this.MaxSensorValue = thresholdsToCopy.MaxSensorValue;
        }

        /// <summary>
        /// Erstellt einen "tiefen" Kopie einer existierenden Parameterklasse.
        /// Hier lassen sich alternative Größe und Startindex spezifizieren, um,
        /// z. B. aus 3 Thresholds, die Definition für 1 Threshold zu erstellen.
        /// </summary>
        /// <param name="thresholdsToCopy">Die zu kopierende Parameterklasse</param>
        /// <param name="offsetIndex">Der erste Sensor in den existierenden Thresholds, der übernommen werden soll</param>
        /// <param name="newMatrixSize">Wie viele Sensoren ab diesem Index übernommen werden sollen/sein werden</param>
        public SensorThresholdParameters(SensorThresholdParameters thresholdsToCopy, int offsetIndex, uint newMatrixSize)
        {
            wasCalibrated = null;
            wasCalibrated_INTERN_USAGE = false;
            wasReCalibrated = null;
            this.matrixSize = 0;
            this.lowDefaultTreshold = 0;
            this.highDefaultTreshold = 50f;
            this.taraDefaultTreshold = 0;
            this.neutralDefaultTreshold = 0;
            this.lowThresholds = null;
            this.highThresholds = null;
            this.taraThresholds = null;
            this.reTaraThresholds = null;
            this.taraValuesOffset = BaseConstants.TaraValuesOffset;
            this.neutralThresholds = null;
            this.maxSensorValue = 0;

            // The new size is set first, so that ResetDefaultThresholds allocates arrays of
            // newMatrixSize elements as BlockCopy targets.
            this.matrixSize = newMatrixSize;
            ResetDefaultThresholds(thresholdsToCopy.TaraDefaultTreshold, thresholdsToCopy.LowDefaultTreshold, thresholdsToCopy.HighDefaultTreshold, thresholdsToCopy.NeutralDefaultTreshold);

            // Copy customized thresholds
            SetTaraValuesOffset(thresholdsToCopy.TaraValuesOffset);

            // BlockCopy counts in bytes, and a float is 4 bytes, so indices are multiplied by 4.
            // Example: offsetIndex 3, newMatrixSize 3 copies bytes 12..23, which are sensors 3..5.
            // The source must hold at least offsetIndex + newMatrixSize elements, or BlockCopy
            // throws.
            Buffer.BlockCopy(thresholdsToCopy.taraThresholds, (offsetIndex * 4), this.taraThresholds, 0, (int)(this.matrixSize * 4));
            Buffer.BlockCopy(thresholdsToCopy.reTaraThresholds, (offsetIndex * 4), this.reTaraThresholds, 0, (int)(this.matrixSize * 4));
            // Each array is sliced through its own field or getter. NeutralThresholds,
            // LowThresholds and HighThresholds return the raw arrays, so only the tara and re-tara
            // lines need the fields directly.
            Buffer.BlockCopy(thresholdsToCopy.NeutralThresholds, (offsetIndex * 4), this.neutralThresholds, 0, (int)(this.matrixSize * 4));
            Buffer.BlockCopy(thresholdsToCopy.LowThresholds, (offsetIndex * 4), this.lowThresholds, 0, (int)(this.matrixSize * 4));
            Buffer.BlockCopy(thresholdsToCopy.HighThresholds, (offsetIndex * 4), this.highThresholds, 0, (int)(this.matrixSize * 4));

            // set WasCalibrated and WasRecalibrated (will be calculated on first access)
            this.wasCalibrated = null;
            // BlockCopy bypasses SetTaraThresholds, so the caches are cleared here by hand to make
            // both flags reflect the sliced values.
            this.wasReCalibrated = null;
        }


        /// <summary>
        /// Wenn true, wurde der Tara-Vorgang an dem Sensor (oder Sensoren) erfolgreich durchgeführt.
        /// </summary>
        public bool WasCalibrated
        {
            get
            {
                // This reads the property, which returns the re-tara array once re-calibration is
                // detected. So a non-zero re-tara also counts as calibrated.
                if (this.TaraThresholds != null)
                {
                    // The result is cached until SetTaraThresholds or a slicing constructor clears
                    // it. Writing into the returned array directly leaves a stale value.
                    if (!wasCalibrated.HasValue)
                    {
                        // Prüfe, ob alle Werte 0 sind (dann nicht kalibriert)
                        if (ArrayHelper.IfAll(this.TaraThresholds, 0f))
                        {
                            wasCalibrated = false;
                        }
                        else
                        {
                            wasCalibrated = true;
                        }
                    }

                    return wasCalibrated.Value;
                }
                else return false;
            }
        }

        /// <summary>
        /// Wenn true, wurde der Re-Tara-Vorgang an dem Sensor (oder Sensoren) erfolgreich durchgeführt.
        /// </summary>
        public bool WasReCalibrated
        {
            get
            {
                // This uses the field, not TaraThresholds, because that getter calls this property
                // and would recurse.
                if (this.reTaraThresholds != null)
                {
                    // The same caching rule as WasCalibrated applies. Only SetTaraThresholds with
                    // useReTaraValues = true, or the slicing constructor, clears this cache.
                    if (!wasReCalibrated.HasValue)
                    {
                        // Prüfe, ob alle Werte 0 sind (dann nicht kalibriert)
                        if (ArrayHelper.IfAll(this.reTaraThresholds, 0f))
                        {
                            wasReCalibrated = false;
                        }
                        else
                        {
                            wasReCalibrated = true;
                        }
                    }

                    return wasReCalibrated.Value;
                }
                else return false;
            }
        }

        /// <summary>
        /// Größe der Matrix, also, wie viele Sensoren definiert sind
        /// </summary>
        public uint MatrixSize
        {
            get { return matrixSize; }
        }

        /// <summary>
        /// Die Standardschwelle für den lowTreshold-Wert des Sensors
        /// </summary>
        public float LowDefaultTreshold
        {
            get { return this.lowDefaultTreshold; }
        }

        /// <summary>
        /// Die Standardschwelle für den highTreshold-Wert des Sensors
        /// </summary>
        public float HighDefaultTreshold
        {
            get { return this.highDefaultTreshold; }
        }

        /// <summary>
        /// Die Standardschwelle für den taraTreshold-Wert des Sensors
        /// </summary>
        public float TaraDefaultTreshold
        {
            get { return this.taraDefaultTreshold; }
        }

        /// <summary>
        /// Die Standardschwelle für den neutralTreshold-Wert des Sensors
        /// </summary>
        public float NeutralDefaultTreshold
        {
            get { return this.neutralDefaultTreshold; }
        }

        /// <summary>
        /// Schwelle, ab der der angeschlossene Sensor als "gedrückt" gezählt wird (Tara-Wert + low threshold)
        /// </summary>
        public float[] LowThresholds
        {
            get { return this.lowThresholds; }
        }

        /// <summary>
        /// Schwelle, ab der der angeschlossene Sensor als annähernd am Anschlag gezählt wird
        /// </summary>
        public float[] HighThresholds
        {
            get { return this.highThresholds; }
        }

        /// <summary>
        /// Der Rohwert bei minimaler Belastung des angeschlossenen Sensors und Tara. Wird
        /// bei Beginn einer Messung als "Bezugswert" für die low/high-Treshold-Bestimmung verwendet.
        /// </summary>
        public float[] TaraThresholds
        {
            get
            {
                // Re-tara takes precedence whenever any re-tara value is non-zero. Otherwise the
                // first tara is returned.
                if (this.WasReCalibrated)
                {
                    return this.reTaraThresholds;
                }
                return this.taraThresholds;
            }
        }
        /// <summary>
        /// Der Rohwert bei minimaler Belastung des angeschlossenen Sensors und eventuellem Re-Tara.
        /// Wenn nicht zweimal getarat wurde, steht hier 0! Der entsprechende Threshold wird beim Abgleich dann
        /// stattdessen einfach direkt als 0 angenommen. Um den gültigen Rohwert zu bekommen,
        /// sollte man TaraThresholds benutzen (welches immer den aktuellsten Wert zurück gibt).
        /// </summary>
        public float[] ReTaraThresholds
        {
            get { return this.reTaraThresholds; }
        }


        /// <summary>
        /// Der Wert, der auf die Raw-Werte addiert wird (standardmäßig BaseConstants.TaraValuesOffset)
        /// </summary>
        public float TaraValuesOffset
        {
            get { return this.taraValuesOffset; }
        }

        /// <summary>
        /// Setzt den Wert, der auf die Raw-Werte addiert wird (standardmäßig BaseConstants.TaraValuesOffset)
        /// </summary>
        public void SetTaraValuesOffset(float newTaraValuesOffset)
        {
            this.taraValuesOffset = newTaraValuesOffset;
        }

        /// <summary>
        /// Rohwert (ab wann der Sensor aktiv ist)
        /// </summary>
        public float[] NeutralThresholds
        {
            get { return this.neutralThresholds; }
            // The setter stores the reference, unlike SetNeutralThresholds, which copies values.
            // Its length is not checked against MatrixSize.
            set { this.neutralThresholds = value; }
        }

        /// <summary>
        /// Maximaler Sensorwert, der bei diesem Sensor vorkommt.
        /// </summary>
        public float MaxSensorValue
        {
            get { return this.maxSensorValue; }
            // ResetDefaultThresholds overwrites this with the high default on every call.
            set { this.maxSensorValue = value; }
        }


        /// <summary>
        /// Setzt die Defaultwerte der Thresholds (und setzt implizit dabei die Thresholds entsprechend um)
        /// </summary>
        /// <param name="taraTreshold">Neuer Standardschwellenwert für den Tarawert</param>
        /// <param name="lowTreshold">Neuer Standardschwellenwert für den Lowwert</param>
        /// <param name="highTreshold">Neuer Standardschwellenwert für den Highwert</param>
        /// <param name="neutralTreshold">Neuer Standardschwellenwert für den Neutralwert</param>
        public void ResetDefaultThresholds(float taraTreshold, float lowTreshold, float highTreshold, float neutralTreshold)
        {
            // The defaults must be stored first, because the fills below read them back through
            // the properties.
            taraDefaultTreshold = taraTreshold;
            lowDefaultTreshold = lowTreshold;
            highDefaultTreshold = highTreshold;
            neutralDefaultTreshold = neutralTreshold;
            // The arrays are replaced below, so the cached calibration flags are read anew.
            wasCalibrated = null;
            wasReCalibrated = null;

            // Tara-Thresholds
            taraThresholds = new float[this.MatrixSize];
            for (int i = 0; i < taraThresholds.Length; ++i) taraThresholds[i] = this.TaraDefaultTreshold;

            // Re-Tara-Thresholds
            reTaraThresholds = new float[this.MatrixSize];
            // Re-tara is filled with 0, so WasReCalibrated stays false until a second tara is set,
            // and TaraThresholds returns the first tara array.
            for (int i = 0; i < reTaraThresholds.Length; ++i) reTaraThresholds[i] = 0f;


            // Low-Thresholds
            lowThresholds = new float[this.MatrixSize];
            for (int i = 0; i < lowThresholds.Length; ++i) lowThresholds[i] = this.LowDefaultTreshold;

            // High-Thresholds
            highThresholds = new float[this.MatrixSize];
            for (int i = 0; i < highThresholds.Length; ++i) highThresholds[i] = this.HighDefaultTreshold;
            // MaxSensorValue is tied to the high default. Any value set earlier through the
            // property is lost here.
            this.MaxSensorValue = this.HighDefaultTreshold;

            // Neutral-Thresholds
            neutralThresholds = new float[this.MatrixSize];
            for (int i = 0; i < neutralThresholds.Length; ++i) neutralThresholds[i] = this.NeutralDefaultTreshold;
        }

        /// <summary>
        /// Setzt die entsprechenden Tara-Thresholds (die Werte werden kopiert)
        /// Setze es mit useReTaraValues = true, um den zweiten Tara (Re-Tara) anzugeben
        /// </summary>
        /// <param name="newTaraTresholds">Neue Thresholds</param>
        /// <param name="useReTaraValues">Optional. Wenn true, wird der zweite Tara verwendet.</param>
        public void SetTaraThresholds(float[] newTaraTresholds, bool useReTaraValues = false)
        {
            // Only the cache of the array being written is cleared. The other flag keeps its
            // cached value.
            if (useReTaraValues)
            {
                this.wasReCalibrated = null;
                // The values are copied into the existing array, starting at 0. A null argument
                // throws, and an array longer than MatrixSize throws. A shorter one overwrites
                // only the leading entries.
                newTaraTresholds.CopyTo(this.reTaraThresholds, 0);
            }
            else
            {
                this.wasCalibrated = null;
                newTaraTresholds.CopyTo(this.taraThresholds, 0);
            }
        }

        /// <summary>
        /// Setzt die entsprechenden Low-Thresholds (die Werte werden kopiert)
        /// </summary>
        /// <param name="newLowTresholds">Neue Thresholds</param>
        public void SetLowThresholds(float[] newLowTresholds)
        {
            // The same copy rule applies to low, high and neutral: the existing array is kept, and
            // the source must not be longer than it.
            newLowTresholds.CopyTo(this.lowThresholds, 0);
        }

        /// <summary>
        /// Setzt die entsprechenden High-Thresholds (die Werte werden kopiert)
        /// </summary>
        /// <param name="newHighTresholds">Neue Thresholds</param>
        public void SetHighThresholds(float[] newHighTresholds)
        {
            newHighTresholds.CopyTo(this.highThresholds, 0);
        }

        /// <summary>
        /// Setzt die entsprechenden Neutral-Thresholds (die Werte werden kopiert)
        /// </summary>
        /// <param name="newNeutralTresholds">Neue Thresholds</param>
        public void SetNeutralThresholds(float[] newNeutralTresholds)
        {
            newNeutralTresholds.CopyTo(this.neutralThresholds, 0);
        }

        /// <summary>
        /// Nomiert einen bestimmten Wert mit dem Low- und High-Treshold und rechnet ihn in einen Zielbereich um.
        /// </summary>
        /// <param name="sensor_values">Die mit dem Index entsprechenden Werte, die normiert werden sollen</param>
        /// <param name="normalize_minimum">Der Minimalwert, in den der Rohwert umgerechnet werden soll</param>
        /// <param name="normalize_maximum">Der Maximalwert, in den der Rohwert umgerechnet werden soll</param>
        /// <returns>Einen Float, der zwischen normalize_minimum und normalize_maximum liegt</returns>
        public float[] NormalizeSensorValues(float[] sensor_values, float normalize_minimum, float normalize_maximum)
        {
            // The output has the input's length. Thresholds are indexed by the same i, so more
            // values than MatrixSize throws IndexOutOfRangeException.
            float[] ret = new float[sensor_values.Length];

            for (int i = 0; i < sensor_values.Length; ++i)
            {
                // Each sensor is scaled with its own low/high pair, so a new Scaler is built for
                // every index.
                Scaler scaler = new Scaler(this.lowThresholds[i], this.highThresholds[i]);
                ret[i] = scaler.ScaleValue(sensor_values[i], normalize_minimum, normalize_maximum);
            }


            return ret;
        }

        /// <summary>
        /// Tara die Rohwerte eines beliebigen Arrays mit der TaraTreshold.
        /// </summary>
        /// <param name="sensor_values">Die mit dem Index entsprechenden Werte, die getarat werden sollen</param>
        /// <returns>Das Array, das die getarten Daten enthält</returns>
        public float[] TaraSensorValues(float[] sensor_values)
        {
            float[] ret = new float[sensor_values.Length];
            // This picks re-tara or tara with the same rule as the TaraThresholds getter, so
            // results match what that property returns.
            if (this.WasReCalibrated)
            {
                // If the stored array is missing or too short for the input, it is replaced by a
                // zero-filled one. That drops the stored values, and all sensors are then tared
                // against 0 + taraValuesOffset.
                if (this.reTaraThresholds == null || this.reTaraThresholds.Length < sensor_values.Length)
                {
                    this.reTaraThresholds = new float[sensor_values.Length];
                }

                // Hier: Umrechnung auf default-threshold-Wertebereich
                for (int i = 0; i < sensor_values.Length; ++i)
                {
                    // Example: raw 120, re-tara 100, offset 5 gives 15. A raw reading of 90 would
                    // give -15 and is clamped to 0 below.
                    float tmp = sensor_values[i] - (this.reTaraThresholds[i] + this.taraValuesOffset);

                    // Readings below the tara reference never come out negative.
                    if (tmp < 0)
                    {
                        tmp = 0;
                    }
                    ret[i] = tmp;
                }
            }
            else
            {
                // This is the same growth rule as above, applied to the first tara array.
                if (this.taraThresholds == null || this.taraThresholds.Length < sensor_values.Length)
                {
                    this.taraThresholds = new float[sensor_values.Length];
                }

                // Hier: Umrechnung auf default-threshold-Wertebereich
                for (int i = 0; i < sensor_values.Length; ++i)
                {
                    // Example: raw 50, tara 40, offset 2 gives 8. Any reading at or below 42 gives
                    // 0.
                    float tmp = sensor_values[i] - (this.taraThresholds[i] + this.taraValuesOffset);

                    if (tmp < 0)
                    {
                        tmp = 0;
                    }
                    ret[i] = tmp;
                }
            }


            return ret;
        }


        /// <summary>
        /// Interne Notiz in diesem Objekt, ob es kalibriert wurde.
        /// Der eigentliche Wert hierfür soll generell über WasCalibrated abgefragt werden
        /// (es wird beim Speichern aber wasCalibrated_INTERN_USAGE gesetzt, wasCalibrated hat dann immer Wert false beim Speichern)
        /// </summary>
        [OnSerializing]
        void OnSerializing(StreamingContext c)
        {
            this.wasCalibrated_INTERN_USAGE = false;
            bool intern_usage_Previous = this.wasCalibrated_INTERN_USAGE;
        }


        /// <summary>
        /// DataContractSerializer does not run constructors. Fields missing from the saved data
        /// stay null, which is why re-tara is rebuilt here.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext c)
        {
            // Data saved without "ReTaraThresholds" gets a re-tara array of MatrixSize elements
            // filled with 0, so WasReCalibrated stays false and TaraThresholds returns the loaded
            // tara.
            if (this.reTaraThresholds == null)
            {
                this.reTaraThresholds = new float[this.MatrixSize];
                for (int i = 0; i < this.reTaraThresholds.Length; ++i)
                {
                    this.reTaraThresholds[i] = 0f;
                }

                // The cache is cleared so WasReCalibrated is worked out from the rebuilt array on
                // first access.
                this.wasReCalibrated = null;
            }
        }
    }
}
