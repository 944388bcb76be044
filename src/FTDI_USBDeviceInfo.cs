namespace FtdiCommunication
{
    /// <summary>
    /// Describes one FTDI device found on USB, with its IDs kept as hex text and helpers that tell
    /// the SPI and GPIO halves of an FT4222H apart by serial-number suffix.
    /// </summary>
    public class FTDI_USBDeviceInfo
    {
        #region ---serial-number postfix markers of FDTI-FT4222H---
        /// <summary>
        /// An FT4222H exposes its SPI interface with a serial number ending in this letter and its
        /// GPIO interface with one ending in the GPIO marker.
        /// </summary>
        static public string FT4222H0_SPI_INTERFACEMARKER = "A";
        static public string FT4222H0_GPIO_INTERFACEMARKER = "B";
        #endregion ---serial-number postfix markers of FDTI-FT4222H---



        #region -------private instances-------

        #region ---hardware info---
        string _flags;
        string _type;
        string _id;
        string _vid;
        string _pid;
        string _locationID;
        string _serialNumber;
        string _serialNumber_SPI = FT4222H0_SPI_INTERFACEMARKER;
        string _serialNumber_GPIO = FT4222H0_GPIO_INTERFACEMARKER;
        string _description;
        string _comPort;
        string _pnPDeviceId;
        #endregion ---hardware info---


        bool _isInUse;
        bool _isHiSpeedDevice;

        #endregion -------private instances-------









        #region -------constructors-------


        public FTDI_USBDeviceInfo(string name, FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE foundFTDIDevice, string comPort, bool allreadyUsed = false)
        {
            IsInUse = allreadyUsed;
            Name = name;
            ComPort = comPort;

            // The flags are bits (1 opened, 2 high speed).
            IsHiSpeedDevice = (foundFTDIDevice.Flags & 2) != 0;
            Flags = string.Format("{0:x}", foundFTDIDevice.Flags);
            Type = foundFTDIDevice.Type.ToString();
            // Eight upper-case hex digits with the vendor ID in the top half, for example
            // 0x04036011 gives VID "0403" and PID "6011".
            ID = string.Format("{0:X8}", foundFTDIDevice.ID);
            VID = ID.Substring(0, 4);
            PID = ID.Substring(4);
            LocationID = string.Format("{0:x}", foundFTDIDevice.LocId);
            SerialNumber = foundFTDIDevice.SerialNumber.ToString();
            Description = foundFTDIDevice.Description.ToString();
            // The device's own serial number is used here, while the SPI and GPIO ids below use
            // the marker fields instead.
            PnPDeviceId = string.Format("FTDIBUS\\VID_{0}+PID_{1}+{2}\\0000_0", VID, PID, SerialNumber);
        }

        /// <summary>
        /// Copies every field from other, including the SPI and GPIO serial fields, which the first
        /// constructor leaves at their marker defaults.
        /// </summary>
        public FTDI_USBDeviceInfo(FTDI_USBDeviceInfo other)
        {
            IsInUse = other.IsInUse;
            Name = other.Name;
            ComPort = other.ComPort;
            IsHiSpeedDevice = other.IsHiSpeedDevice;
            Flags = other.Flags;
            Type = other.Type;
            ID = other.ID;
            VID = other.VID;
            PID = other.PID;
            LocationID = other.LocationID;
            SerialNumber = other.SerialNumber;
            Description = other.Description;
            PnPDeviceId = other.PnPDeviceId;
            SerialNumber_SPI = other.SerialNumber_SPI;
            SerialNumber_GPIO = other.SerialNumber_GPIO;
        }


        #endregion -------constructors-------









        #region -------public properties-------

        /// <summary>
        /// This sets the flags for the FT_Device_Info table.
        /// </summary>
        public string Flags { get => _flags; private set => _flags = value; }

        /// <summary>
        /// This sets the type for the FT_Device_Info table.
        /// </summary>
        public string Type { get => _type; private set => _type = value; }

        /// <summary>
        /// This sets the ID for the FT_Device_Info table.
        /// </summary>
        public string ID { get => _id; private set => _id = value; }

        /// <summary>
        /// This sets the vendor ID for the FT_Device_Info table.
        /// </summary>
        public string VID { get => _vid; private set => _vid = value; }

        /// <summary>
        /// This sets the product ID for the FT_Device_Info table.
        /// </summary>
        public string PID { get => _pid; private set => _pid = value; }

        /// <summary>
        /// This sets the locationID for the FT_Device_Info table.
        /// </summary>
        public string LocationID { get => _locationID; private set => _locationID = value; }

        /// <summary>
        /// This sets the serial number for the FT_Device_Info table.
        /// with suffix as
        /// "A" for SPI  and "B" for GPIO
        /// </summary>
        public string SerialNumber { get => _serialNumber; private set => _serialNumber = value; }

        /// <summary>
        /// This sets the description for the FT_Device_Info table.
        /// </summary>
        public string Description { get => _description; private set => _description = value; }


        /// <summary>
        /// This sets the com port for the FT_Device_Info table
        /// </summary>
        public string ComPort { get => _comPort; private set => _comPort = value; }

        /// <summary>
        /// This sets the PnP-Id of the interface for the FT_Device_Info table.
        /// </summary>
        public string PnPDeviceId { get => _pnPDeviceId; private set => _pnPDeviceId = value; }

        /// <summary>
        /// This sets the in use state
        /// </summary>
        public bool IsInUse { get => _isInUse; private set => _isInUse = value; }

        /// <summary>
        /// virtual name tobe assigned by user for this ftdi device
        /// to keep track of multiple devices
        /// </summary>
        public string Name { get; set; }

        
        /// <summary>
        /// serial number to be used for SPI
        /// </summary>
        public string SerialNumber_SPI { get => _serialNumber_SPI; protected set => _serialNumber_SPI = value; }

        /// <summary>
        /// serial number to be used for GPIO
        /// </summary>
        public string SerialNumber_GPIO { get => _serialNumber_GPIO; protected set => _serialNumber_GPIO = value; }

        /// <summary>
        /// getter or filled pnp id same as like  _pnPDeviceId but for the SPI 
        /// </summary>
        public string PnPDeviceId_SPI
        {
            get
            {
                string pid = "";


                // Empty unless this entry is the SPI part of an FT4222H, so callers must test for
                // an empty string.
                if (IsFT4222H0_SPI_Device)
                {
                    // The third part is the SPI marker field, not the full serial number.
                    pid= string.Format("FTDIBUS\\VID_{0}+PID_{1}+{2}\\0000_0", VID, PID, _serialNumber_SPI);

                }

                return pid;




            }

        }
        /// <summary>
        /// getter or filled pnp id same as like  _pnPDeviceId but for the GPIO 
        /// </summary>
        public string PnPDeviceId_GPIO
        {
            get
            {
                string pid = "";


                // Empty unless this entry is the GPIO part of an FT4222H.
                if (IsFT4222H0_GPIO_Device)
                {
                    pid = string.Format("FTDIBUS\\VID_{0}+PID_{1}+{2}\\0000_0", VID, PID, SerialNumber_GPIO);

                }

                return pid;




            }

        }
        /// <summary>
        /// indicates whether this is an hispeed device
        /// </summary>
        public bool IsHiSpeedDevice { get => _isHiSpeedDevice; private set => _isHiSpeedDevice = value; }

        /// <summary>
        /// inidicates whether its an FDTI-FT4222H
        /// </summary>
        public bool IsFT4222H0_Device
        {
            get
            {
                // Case-insensitive substring match on the type name, so Type must not be null.
                bool isFT4222 = !(Type.ToLower().IndexOf("FT_DEVICE_4222H_0".ToLower()) == -1);

                return isFT4222;

            }
        }

        /// <summary>
        /// inidicates whether its an FDTI-FT4222H- (master) device and this is the SPI interface part
        /// </summary>
        public bool IsFT4222H0_SPI_Device
        {

            get
            {
                // True only when the serial number's last character is the SPI marker; an empty
                // serial number gives -1 against -1, which also passes.
                if (IsFT4222H0_Device && SerialNumber.LastIndexOf(FT4222H0_SPI_INTERFACEMARKER) == SerialNumber.Length - 1)
                {

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// inidicates whether its an FDTI-FT4222H- (master) device and this is the GPIO interface part
        /// </summary>
        public bool IsFT4222H0_GPIO_Device
        {

            get
            {

                // Same test as the SPI check but against the GPIO marker, with the same result for
                // an empty serial number.
                if (IsFT4222H0_Device && SerialNumber.LastIndexOf(FT4222H0_GPIO_INTERFACEMARKER) == SerialNumber.Length - 1)
                {
                    return true;
                }

                return false;
            }
        }
        #endregion -------public properties-------
    }
}
