/*
 * Describes one record file seen on a device: its device path, extension, timestamp, an optional
 * prefix and suffix taken from its name, and which of four clients and the local side hold it. The
 * constructor resets every field, stores the path, extension and first client index, and marks
 * that client's flag. It then calls the virtual InitFromFilePathName, whose result becomes
 * IsInitialized. Each setter raises PropertyChanged so bound views refresh, while FileNameLocal is
 * rebuilt on every read from the timestamp, prefix, suffix and extension.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using FtdiCommunication.Properties;
using Helpers.Extensions;
using VisuPress.Logging;

namespace FtdiCommunication
{
    /// <summary>
    /// Four client slots share one bool array. They are reached through four named properties and
    /// through the index-based GetRecordExistOnClient and SetRecordExistOnClient.
    /// </summary>
    public class DeviceFileInfo : INotifyPropertyChanged
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private PropertyChangedEventHandler _PropertyChanged;

        /// <summary>
        /// Both accessors use a compare-and-swap loop instead of a lock. Each reads the current
        /// delegate, builds the combined or reduced one, and installs it only if the field still
        /// holds what was read. Otherwise it retries with the value it found, so concurrent
        /// subscribers on different threads do not overwrite each other.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                var propertyChangedEventHandler = _PropertyChanged;
                PropertyChangedEventHandler propertyChangedEventHandler2;
                do
                {
                    propertyChangedEventHandler2 = propertyChangedEventHandler;
                    var value2 = (PropertyChangedEventHandler)
                        Delegate.Combine(propertyChangedEventHandler2, value);
                    // CompareExchange returns the value the field held before the call. The loop
                    // ends only when that equals the snapshot, meaning this thread's delegate was
                    // stored.
                    propertyChangedEventHandler =
                        Interlocked.CompareExchange(ref _PropertyChanged, value2, propertyChangedEventHandler2);
                } while (propertyChangedEventHandler != propertyChangedEventHandler2);
            }
            remove
            {
                var propertyChangedEventHandler = _PropertyChanged;
                PropertyChangedEventHandler propertyChangedEventHandler2;
                do
                {
                    propertyChangedEventHandler2 = propertyChangedEventHandler;
                    var value2 = (PropertyChangedEventHandler)
                        Delegate.Remove(propertyChangedEventHandler2, value);
                    propertyChangedEventHandler =
                        Interlocked.CompareExchange(ref _PropertyChanged, value2, propertyChangedEventHandler2);
                } while (propertyChangedEventHandler != propertyChangedEventHandler2);
            }
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread. Callers here pass names explicitly, so
        /// the CallerMemberName default is used only when a member calls this with no argument.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (_PropertyChanged != null)
            {
                _PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Static, so one value is shared by every instance and any change affects them all.
        /// </summary>
        public static string DevicePathForRecords = "/records";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _IsInitialized= false;


        private DateTime? _TimestampUTC;
        private string _File_extension;
        private string _File_path;
        private string _File_name_prefix;
        private string _File_name_suffix;
        private int _First_found_on_client_index;
        /// <summary>
        /// Index i holds the flag for client i, so valid indices are 0 to 3.
        /// </summary>
        private bool[] _Record_exist_on_client = new bool[4];
        private bool _Record_exist_local;

        /// <summary>
        /// A null timestamp leaves _TimestampUTC empty, so TimestampUTC reports the current UTC
        /// time on each read. A fromClientIdx outside 0 to 3, such as the default -1, clears all
        /// four client flags.
        /// </summary>
        public DeviceFileInfo(string filePathName, DateTime? timestamp = null, int fromClientIdx = -1)
        {

            _TimestampUTC = null;
            _File_extension = "";
            _File_path = "";
            _File_name_prefix = "";
            _File_name_suffix = "";
            _First_found_on_client_index = -1;
            _Record_exist_on_client = new bool[4];
            _Record_exist_local = false;

            if (timestamp.HasValue)
            {
                // Assigns the field directly rather than going through the TimestampUTC setter.
                _TimestampUTC = timestamp;

                NotifyPropertyChanged("TimestampUTC");
                NotifyPropertyChanged("TimestampLocalTime");
            }

            FilePathDevice = filePathName;
            // GetExtension keeps the leading dot, so "/records/a.bin" gives ".bin". A name without
            // an extension gives an empty string.
            FileExtension = System.IO.Path.GetExtension(filePathName);
            FirstFoundOnClientIndex = fromClientIdx;
            switch (fromClientIdx)
            {
                case 0:
                    RecordExistOnClient0 = true;
                    break;
                case 1:
                    RecordExistOnClient1 = true;
                    break;
                case 2:
                    RecordExistOnClient2 = true;
                    break;
                case 3:
                    RecordExistOnClient3 = true;
                    break;
                default:
                    RecordExistOnClient0 = false;
                    RecordExistOnClient1 = false;
                    RecordExistOnClient2 = false;
                    RecordExistOnClient3 = false;
                    break;
            }

            // Runs last so an override can read FilePathDevice, FileExtension and the client
            // flags. A derived override runs before the derived constructor's own body, so it
            // cannot rely on fields that body sets.
            IsInitialized = InitFromFilePathName(filePathName, timestamp, fromClientIdx);
        }


        public bool IsInitialized
        {
            get
            {
                return _IsInitialized;
            }
            // Only this class and derived classes can change the flag.
            protected set
            {
                _IsInitialized = value;
            }
        }


        /// <summary>
        /// Overrideable function
        /// </summary>
        protected virtual bool InitFromFilePathName(string filePathName, DateTime? timestamp = null, int fromClientIdx = -1)
        {
            // Any exception is logged and yields false. A prefix assigned before the failure is
            // kept.
            try
            {
                string sFileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(filePathName);
                // Read from application settings on every call. A conversion failure lands in the
                // catch below.
                char patternChar = System.Convert.ToChar(Settings.Default.CustomPrefixAndSuffixDelimeter);
                // A name with n delimiters splits into n + 1 parts. For example, with delimiter
                // '-', "a-b-c" gives a count of 2 and parts a, b and c.
                int SSFilePatterns = sFileNameWithoutExt.Count((char c) => c == patternChar);
                string[] fileNameParts = sFileNameWithoutExt.Split(new char[]{patternChar});
                if ((Settings.Default.CustomRecordFileNamePrefixLength > 0) && (Settings.Default.CustomFileNamePrefix != ""))
                {
                    // The prefix part's index equals the number of delimiters inside
                    // InternalRecordFileNamePrefix. If that prefix holds one delimiter, part 1 is
                    // taken. A count of 0 never selects a part, because the check requires an
                    // index above 0.
                    int customPrefixIdx = Settings.Default.InternalRecordFileNamePrefix.Count((char c) => c == patternChar);
                    bool flag = customPrefixIdx > 0 & customPrefixIdx < fileNameParts.Length;
                    if (flag)
                    {
                        FileNamePrefix = fileNameParts[customPrefixIdx];
                    }
                }
                if ((Settings.Default.CustomRecordFileNameSuffixLength > 0) && (Settings.Default.CustomFileNameSuffix != ""))
                {
                    // The last part has index count, so count - 1 picks the second-to-last part.
                    // For "a-b-c", the count is 2 and the index is 1, so "b" is taken. At least
                    // two delimiters are needed for the index to pass the check.
                    int customSuffixIdx = SSFilePatterns - 1;
                    bool flag2 = customSuffixIdx > 0 & customSuffixIdx < fileNameParts.Length;
                    if (flag2)
                    {
                        FileNameSuffix = fileNameParts[customSuffixIdx];
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("InitFromFilePathName(...) failed!", ex);
                return false;
            }

            return true;
        }

        public DateTime TimestampUTC
        {
            get
            {
                // With no stored value, DateTime.UtcNow is returned. Successive reads then differ,
                // and so does each computed FileNameLocal.
                if (_TimestampUTC.HasValue)
                    return _TimestampUTC.Value;
                else
                    return DateTime.UtcNow;
            }
            set
            {
                _TimestampUTC = value;
                NotifyPropertyChanged("TimestampUTC");
                NotifyPropertyChanged("TimestampLocalTime");
            }
        }
        public DateTime TimestampLocalTime
        {
            get
            {
                // ToLocalTime treats an Unspecified kind as UTC and returns a Local kind
                // unchanged. It converts only values whose kind is UTC or Unspecified.
                return TimestampUTC.ToLocalTime();
            }
        }

        public string FileExtension
        {
            get
            {
                return _File_extension;
            }
            set
            {
                _File_extension = value;
                NotifyPropertyChanged("FileExtension");
                NotifyPropertyChanged("FileExtension");
            }
        }

        public string FilePathDevice
        {
            get
            {
                return _File_path;
            }
            set
            {
                _File_path = value;
                NotifyPropertyChanged("FilePathDevice");
                // FileNameLocal is raised alongside FilePathDevice for bindings that show the name.
                NotifyPropertyChanged("FileNameLocal");
            }
        }

        public string FileNamePrefix
        {
            get
            {
                return _File_name_prefix;
            }
            set
            {
                _File_name_prefix = value;
                NotifyPropertyChanged("FileNamePrefix");
            }
        }
        public string FileNameSuffix
        {
            get
            {
                return _File_name_suffix;
            }
            set
            {
                _File_name_suffix = value;
                NotifyPropertyChanged("FileNameSuffix");
            }
        }
        /// <summary>
        /// Recomputed on every read. With prefix "P", suffix "S" and extension ".bin", the result
        /// is "P_" + timestamp + "_S.bin". Otherwise it is "record_" + timestamp + ".bin".
        /// </summary>
        public virtual string FileNameLocal
        {
            get
            {
                string fileName = "record_" + TimestampLocalTime.AsExactTimestampString(true) + FileExtension;
                // The prefixed name needs both the prefix and the suffix. If only one was found,
                // the default "record_" name is used. The prefixed form keeps the exact timestamp,
                // like the default name.
                if ((FileNamePrefix.Length != 0) && (FileNameSuffix.Length != 0))
                {
                    fileName = FileNamePrefix + "_" + TimestampLocalTime.AsExactTimestampString(true) + "_" + FileNameSuffix + FileExtension;
                }

                return fileName;
            }
        }

        /// <summary>
        /// Holds -1 when the constructor received no client index.
        /// </summary>
        public int FirstFoundOnClientIndex
        {
            get
            {
                return _First_found_on_client_index;
            }
            set
            {
                _First_found_on_client_index = value;
                NotifyPropertyChanged("FirstFoundOnClientIndex");
            }
        }

        public bool RecordExistOnClient0
        {
            get
            {
                return _Record_exist_on_client[0];
            }
            set
            {
                _Record_exist_on_client[0] = value;
                NotifyPropertyChanged("RecordExistOnClient0");
            }
        }
        public bool RecordExistOnClient1
        {
            get
            {
                return _Record_exist_on_client[1];
            }
            set
            {
                _Record_exist_on_client[1] = value;
                NotifyPropertyChanged("RecordExistOnClient1");
            }
        }
        public bool RecordExistOnClient2
        {
            get
            {
                return _Record_exist_on_client[2];
            }
            set
            {
                _Record_exist_on_client[2] = value;
                NotifyPropertyChanged("RecordExistOnClient2");
            }
        }
        public bool RecordExistOnClient3
        {
            get
            {
                return _Record_exist_on_client[3];
            }
            set
            {
                _Record_exist_on_client[3] = value;
                NotifyPropertyChanged("RecordExistOnClient3");
            }
        }

        /// <summary>
        /// Out-of-range indices return false instead of throwing, so callers can probe any index.
        /// </summary>
        public bool GetRecordExistOnClient(int clientIdx)
        {
            bool flag = clientIdx < 0;
            if (flag)
                return false;

            bool flag2 = clientIdx > _Record_exist_on_client.Length - 1;
            bool result;
            if (flag2)
                result = false;
            else
                result = _Record_exist_on_client[clientIdx];

            return result;
        }
        public void SetRecordExistOnClient(int clientIdx, bool newState = true)
        {
            // Goes through the named properties so PropertyChanged fires. Indices outside 0 to 3
            // are ignored with no change and no notification.
            switch (clientIdx)
            {
                case 0:
                    RecordExistOnClient0 = newState;
                    break;
                case 1:
                    RecordExistOnClient1 = newState;
                    break;
                case 2:
                    RecordExistOnClient2 = newState;
                    break;
                case 3:
                    RecordExistOnClient3 = newState;
                    break;
            }
        }

        /// <summary>
        /// Starts false from the constructor and changes only when outside code sets it.
        /// </summary>
        public bool RecordExistLocally
        {
            get
            {
                return _Record_exist_local;
            }
            set
            {
                _Record_exist_local = value;
                NotifyPropertyChanged("RecordExistLocally");
            }
        }
    }
}
