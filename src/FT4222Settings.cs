/*
 * Holds one set of FT4222 options: clock rate, SPI slave protocol, drive strengths for the SPI
 * clock, I/O and SSO lines, the GPIO suspend-out flag, per-pin GPIO directions, the GPIO port used
 * for writes, a write-buffer timeout and an SPI transaction index. The parameterless constructor
 * fills in fixed defaults. The copy constructor starts from those same defaults and then takes
 * every value from another instance, cloning the pin-direction array so the copy does not share
 * it. The properties read and write the fields with no checks.
 */
using static TT_FTD2XX_NET.TT_FTDI;

namespace FtdiCommunication
{
    public class FT4222Settings
    {
        #region -------inner instances-----
        FT4222_ClockRate _clockRate;
        SPI_SlaveProtocol _spi_SlaveProtocol;
        SPI_DrivingStrength _clockStrength;
        SPI_DrivingStrength _ioStrength;
        SPI_DrivingStrength _sSOStrength;
        bool _gpio_suspendout;
        GPIO_Dir[] _gpio_PinDirections;
        GPIO_Port _gpio_PortForWrite;
        int _timeoutEmptyWriteBufferInMs;
        byte _spi_transactionIndex;


        #endregion -------inner instances-----





        #region -------constructors-------

        public FT4222Settings()
        {



            _clockRate = FT4222_ClockRate.SYS_CLK_60;
            _spi_SlaveProtocol = SPI_SlaveProtocol.SPI_SLAVE_NO_PROTOCOL;
            _clockStrength = SPI_DrivingStrength.DS_4MA;
            _ioStrength = SPI_DrivingStrength.DS_4MA;
            _sSOStrength = SPI_DrivingStrength.DS_4MA;
            _gpio_suspendout = true;
            // Four entries, each the zero value of GPIO_Dir until set; nothing enforces that
            // length later, since the property setter accepts any array.
            _gpio_PinDirections = new GPIO_Dir[4];
            _gpio_PortForWrite = GPIO_Port.PORT_0;
            _timeoutEmptyWriteBufferInMs = 1000;
            _spi_transactionIndex = 0;

        }

        /// <summary>
        /// Throws NullReferenceException when other is null, because every assignment below reads
        /// from it.
        /// </summary>
        public FT4222Settings(FT4222Settings other)
        {



            // These repeat the parameterless constructor's defaults and are all replaced from
            // other below.
            _clockRate = FT4222_ClockRate.SYS_CLK_60;
            _spi_SlaveProtocol = SPI_SlaveProtocol.SPI_SLAVE_NO_PROTOCOL;
            _clockStrength = SPI_DrivingStrength.DS_4MA;
            _ioStrength = SPI_DrivingStrength.DS_4MA;
            _sSOStrength = SPI_DrivingStrength.DS_4MA;
            _gpio_suspendout = true;
            _gpio_PinDirections = new GPIO_Dir[4];
            _gpio_PortForWrite = GPIO_Port.PORT_0;
            _timeoutEmptyWriteBufferInMs = 1000;
            _spi_transactionIndex = 0;


            
            ClockRate = other.ClockRate;
            SPI_SlaveProtocol = other.SPI_SlaveProtocol;
            SPI_ClockStrength = other.SPI_ClockStrength;
            SPI_IOStrength = other.SPI_IOStrength;
            SPI_SSOStrength = other.SPI_SSOStrength;
            GPIO_Suspendout = other.GPIO_Suspendout;
            // The array is copied, so changing a pin direction through one instance does not
            // change the other.
            GPIO_PinDirections = (GPIO_Dir[])other.GPIO_PinDirections?.Clone();
            GPIO_PortForWrite = other.GPIO_PortForWrite;
            TimeoutEmptyWriteBufferInMs = other.TimeoutEmptyWriteBufferInMs;
            SPI_TransactionIndex = other.SPI_TransactionIndex;
            
        }

        #endregion -------constructors-------

        #region -------PublicProperties-------

        public FT4222_ClockRate ClockRate { get => _clockRate; set => _clockRate = value; }
        public SPI_SlaveProtocol SPI_SlaveProtocol { get => _spi_SlaveProtocol; set => _spi_SlaveProtocol = value; }
        public SPI_DrivingStrength SPI_ClockStrength { get => _clockStrength; set => _clockStrength = value; }
        public SPI_DrivingStrength SPI_IOStrength { get => _ioStrength; set => _ioStrength = value; }
        public SPI_DrivingStrength SPI_SSOStrength { get => _sSOStrength; set => _sSOStrength = value; }
        public bool GPIO_Suspendout { get => _gpio_suspendout; set => _gpio_suspendout = value; }
        /// <summary>
        /// Stores the caller's array reference as is, so later edits to that array show through
        /// here; null or an array of another length is accepted.
        /// </summary>
        public GPIO_Dir[] GPIO_PinDirections { get => _gpio_PinDirections; set => _gpio_PinDirections = value; }
        public GPIO_Port GPIO_PortForWrite { get => _gpio_PortForWrite; set => _gpio_PortForWrite = value; }
        /// <summary>
        /// No range check: zero or negative values pass straight through to whatever reads this.
        /// </summary>
        public int TimeoutEmptyWriteBufferInMs { get => _timeoutEmptyWriteBufferInMs; set => _timeoutEmptyWriteBufferInMs = value; }
        /// <summary>
        /// A byte, so values run from 0 to 255.
        /// </summary>
        public byte SPI_TransactionIndex { get => _spi_transactionIndex; set => _spi_transactionIndex = value; }

        #endregion -------PublicProperties-------

    }
}
