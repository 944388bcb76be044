/*
 * Groups the data for one session: an id, a label and a display color, the USB master's device
 * info, a device set of the generic type, serial-port and FT4222 settings, and the master's Wi-Fi
 * network data. Every property setter raises PropertyChanged with its own name so bound views
 * refresh. Changing the color also announces the derived brush. The copy constructor builds a deep
 * copy by calling each member type's copy constructor, and Clone for the device set.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.ComponentModel;
using FtdiCommunication.MatrixSensor.Pressure;

namespace FtdiCommunication
{
    /// <summary>
    /// The type argument must be MatrixDeviceSetInfo or derive from it, and it must have a public
    /// parameterless constructor.
    /// </summary>
    public class SessionInfo<TMatrixDeviceSetInfo>:INotifyPropertyChanged where TMatrixDeviceSetInfo : MatrixDeviceSetInfo, new()
    {
        #region ---interface bindable---
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter that passes no
        /// argument reports itself; an explicit name, as the color setter passes, reports another
        /// property.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        #endregion ---interface bindable---


        /// <summary>
        /// Object members start as null, so code reading USBMasterInfo, PortSettings and the others
        /// on a fresh session must check first.
        /// </summary>
        public SessionInfo()
        {
            _sessionId = "";
            _sessionLabel = "";
            _sessionColor = Colors.Transparent;
            _usbMasterInfo = null;
            _deviceSetInfo = default(TMatrixDeviceSetInfo);
            _portSettings = null;
            _ft4222Settings = null;
            _usbMasterNetwork = null;
        }
        /// <summary>
        /// Requires other and all five of its object members to be non-null, since each is
        /// dereferenced or passed to a copy constructor that reads it; a default-constructed
        /// session cannot be copied this way.
        /// </summary>
        public SessionInfo(SessionInfo<TMatrixDeviceSetInfo> other)
        {

            _sessionId = "";
            _sessionLabel = "";
            _sessionColor = Colors.Transparent;
            _usbMasterInfo = null;
            _deviceSetInfo = default(TMatrixDeviceSetInfo);
            _portSettings = null;
            _ft4222Settings = null;
            _usbMasterNetwork = null;
            // These setters raise PropertyChanged, but no handler can be attached during
            // construction, so nothing is notified.
            SessionId = other.SessionId;
            SessionLabel = other.SessionLabel;
            SessionColor = other.SessionColor;
            USBMasterInfo = new FTDI_USBDeviceInfo(other.USBMasterInfo);
            // The cast throws InvalidCastException if Clone returns an object of another type.
            DeviceSetInfo = (TMatrixDeviceSetInfo)other.DeviceSetInfo.Clone();   // currently there is no native copy constructor for the device class provided. 
            PortSettings = new PortSettings(other.PortSettings);
            USBMasterNetworkInfo = new MasterWifiNetworkConfiguration(other.USBMasterNetworkInfo);
            FT4222Settings = new FT4222Settings(other.FT4222Settings);
        }

        #region -------Public properties-------
        public string SessionId
        {
            get => _sessionId; set
            {
                _sessionId = value;
                NotifyPropertyChanged();
            }
        }
        public string SessionLabel
        {
            get => _sessionLabel; set
            {
                _sessionLabel = value;
                NotifyPropertyChanged();
            }
        }
        public Color SessionColor
        {
            get => _sessionColor; set
            {
                _sessionColor = value;
                NotifyPropertyChanged();
                // SessionColorBrush has no setter or field of its own, so this extra notification
                // is what makes bindings to it refresh.
                NotifyPropertyChanged("SessionColorBrush");
            }
        }
        /// <summary>
        /// Builds a new brush on every read, so two reads never return the same object.
        /// </summary>
        public SolidColorBrush SessionColorBrush { get { return new SolidColorBrush(SessionColor); } }

        public FTDI_USBDeviceInfo USBMasterInfo
        {
            get => _usbMasterInfo; set
            {
                _usbMasterInfo = value;
                NotifyPropertyChanged();
            }
        }
        public TMatrixDeviceSetInfo DeviceSetInfo
        {
            get => _deviceSetInfo; set
            {
                _deviceSetInfo = value;
                NotifyPropertyChanged();
            }
        }
        public PortSettings PortSettings
        {
            get => _portSettings; set
            {
                _portSettings = value;
                NotifyPropertyChanged();
            }
        }
        public FT4222Settings FT4222Settings
        {
            get => _ft4222Settings; set
            {
                _ft4222Settings = value;
                NotifyPropertyChanged();
            }
        }

        public MasterWifiNetworkConfiguration USBMasterNetworkInfo
        {
            get => _usbMasterNetwork;
            set
            {
                _usbMasterNetwork = value;
                NotifyPropertyChanged();
            }
        }

        #endregion -------Public properties-------

        #region -------inner instances-----

        string _sessionId;
        string _sessionLabel;
        Color _sessionColor;
        FTDI_USBDeviceInfo _usbMasterInfo;
        TMatrixDeviceSetInfo _deviceSetInfo;
        PortSettings _portSettings;
        FT4222Settings _ft4222Settings;
        MasterWifiNetworkConfiguration _usbMasterNetwork;

        #endregion -------inner instances-----

    }
}
