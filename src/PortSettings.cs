/*
 * Carries the serial-port parameters for one connection: port name, baud rate, parity, stop bits,
 * data bits, handshake mode, and two pairs of read/write timeouts in milliseconds, held as
 * doubles. There are three constructors: a parameterless one with fixed defaults, one taking every
 * value through optional arguments, and a copy constructor. The last two first write the same
 * defaults and then replace every field. All members are value types or strings, so the copy
 * constructor produces an independent copy. The properties pass values through without validation.
 */
namespace FtdiCommunication
{
    public class PortSettings
    {

        #region -------inner instances-------

        string _portName;
        int _baudRate;
        Parity _parity;
        StopBits _stopBits;
        int _dataBits;
        Handshake _hanshakeMode;
        double _serialPortWriteTimeoutInMS;
        double _serialPortReadTimeoutInMS;
        double _readAccessTimeoutInMs;
        double _writeAccessTimeoutInMs;


        #endregion -------inner instances-------




        #region -------constructors-------

        public PortSettings()
        {
            
            // Null until a caller supplies a name; nothing here opens or checks a port.
            _portName = null;
            // The parameterless default is 921600 baud, unlike the 3000000 default argument of the
            // next constructor.
            _baudRate = 921600;
            _parity = Parity.None;
            _stopBits = StopBits.One;
            _dataBits = 8;
            _hanshakeMode = Handshake.None;
            _serialPortWriteTimeoutInMS = -1; // inf timeout for writing!
            _serialPortReadTimeoutInMS = 50;
            _writeAccessTimeoutInMs = 1000;
            _readAccessTimeoutInMs = 1000;
            
        }

        /// <summary>
        /// Passing only a port name yields 3000000 baud, 8 data bits, no parity, one stop bit and
        /// no handshake. It also gives a -1 serial write timeout, a 50 ms serial read timeout and
        /// 1000 ms for both access timeouts.
        /// </summary>
        public PortSettings(string portName, int baudRate = 3000000, Parity parity = Parity.None, StopBits stopBits = StopBits.One, int dataBits = 8, double serialPortWriteTimeoutInMS = -1, double serialPortReadTimeoutInMS = 50, double writeAccessTimeoutInMs = 1000, double readAccessTimeoutInMs = 1000, Handshake handshakeMode = Handshake.None)
        {


            _portName = null;
            _baudRate = 921600;
            _parity = Parity.None;
            _stopBits = StopBits.One;
            _dataBits = 8;
            _hanshakeMode = Handshake.None;
            _serialPortWriteTimeoutInMS = -1; // inf timeout for writing!
            _serialPortReadTimeoutInMS = 50;
            _writeAccessTimeoutInMs = 1000;
            _readAccessTimeoutInMs = 1000;
            // Each field set above is replaced from the matching argument, so the result depends
            // only on the arguments and their defaults.
            _portName = portName;
            _baudRate = baudRate;
            _parity = parity;
            _stopBits = stopBits;
            _dataBits = dataBits;

            _hanshakeMode = handshakeMode;

            _serialPortWriteTimeoutInMS = serialPortWriteTimeoutInMS;
            _serialPortReadTimeoutInMS = serialPortReadTimeoutInMS;
            _writeAccessTimeoutInMs = writeAccessTimeoutInMs;
            _readAccessTimeoutInMs = readAccessTimeoutInMs;
        }
        /// <summary>
        /// A null other throws NullReferenceException at the first property read.
        /// </summary>
        public PortSettings(PortSettings other)
        {

            _portName = null;
            _baudRate = 921600;
            _parity = Parity.None;
            _stopBits = StopBits.One;
            _dataBits = 8;
            _hanshakeMode = Handshake.None;
            _serialPortWriteTimeoutInMS = -1; // inf timeout for writing!
            _serialPortReadTimeoutInMS = 50;
            _writeAccessTimeoutInMs = 1000;
            _readAccessTimeoutInMs = 1000;            
            PortName = other.PortName;
            BaudRate = other.BaudRate;
            Parity = other.Parity;
            StopBits = other.StopBits;
            DataBits = other.DataBits;
            HandshakeMode = other.HandshakeMode;
            SerialPortWriteTimeoutInMS = other.SerialPortWriteTimeoutInMS;
            SerialPortReadTimeoutInMS = other.SerialPortReadTimeoutInMS;
            WriteAccessTimeoutInMs = other.WriteAccessTimeoutInMs;
            ReadAccessTimeoutInMs = other.ReadAccessTimeoutInMs;
        }

        #endregion -------constructors-------

        #region -------PublicProperties-------

        public string PortName { get => _portName; set => _portName = value; }
        public int BaudRate { get => _baudRate; set => _baudRate = value; }
        public Parity Parity { get => _parity; set => _parity = value; }
        public StopBits StopBits { get => _stopBits; set => _stopBits = value; }
        public int DataBits { get => _dataBits; set => _dataBits = value; }
        public Handshake HandshakeMode { get => _hanshakeMode; set => _hanshakeMode = value; }
        /// <summary>
        /// Held as a double, so fractional milliseconds such as 0.5 are kept; the constructors use
        /// -1 here for an unlimited write.
        /// </summary>
        public double SerialPortWriteTimeoutInMS { get => _serialPortWriteTimeoutInMS; set => _serialPortWriteTimeoutInMS = value; }
        public double SerialPortReadTimeoutInMS { get => _serialPortReadTimeoutInMS; set => _serialPortReadTimeoutInMS = value; }
        public double ReadAccessTimeoutInMs { get => _readAccessTimeoutInMs; set => _readAccessTimeoutInMs = value; }
        public double WriteAccessTimeoutInMs { get => _writeAccessTimeoutInMs; set => _writeAccessTimeoutInMs = value; }

        #endregion -------PublicProperties-------
    }
}
