using System;

namespace FtdiCommunication
{
    /// <summary>
    /// Control an update with all its data.
    /// </summary>
    public class UpdateOperation
    {
        /// <summary>
        /// Enumeration to control an operations state.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public enum OperationState
        {
            /// <summary>
            /// Update is waiting for execution.
            /// </summary>
            [System.Runtime.Serialization.EnumMember]
            [System.ComponentModel.Description("Waiting")]
            Waiting,
            /// <summary>
            /// Update is processing.
            /// </summary>
            [System.Runtime.Serialization.EnumMember]
            [System.ComponentModel.Description("Processing")]
            Processing,
            /// <summary>
            /// Update is done.
            /// </summary>
            [System.Runtime.Serialization.EnumMember]
            [System.ComponentModel.Description("Done")]
            Done,
            /// <summary>
            /// Update has failed.
            /// </summary>
            [System.Runtime.Serialization.EnumMember]
            [System.ComponentModel.Description("Failed")]
            Failed,
            /// <summary>
            /// Update was canceled by the application.
            /// </summary>
            [System.Runtime.Serialization.EnumMember]
            [System.ComponentModel.Description("Canceled")]
            Canceled,
            /// <summary>
            /// Update was avoided as there is no version change.
            /// </summary>
            [System.Runtime.Serialization.EnumMember]
            [System.ComponentModel.Description("Avoided")]
            Avoided
        }

        byte _bErrorCode;
        /// <summary>
        /// Gets or sets an error code.
        /// </summary>
        public byte ErrorCode { get { return _bErrorCode; } set { this._bErrorCode = value; } }
        OperationState _am;

        /// <summary>
        /// Gets the state of the operation.
        /// </summary>
        public OperationState State { get { return _am; } set { this._am = value; } }
        int _iIdx;
        /// <summary>
        /// Gets the internal index of the operation.
        /// </summary>
        public int Index { 
            get { return _iIdx; }            
            private set { _iIdx = value; }
        }
        int _iOrder;
        /// <summary>
        /// Gets the order of the operation.
        /// </summary>
        public int Order { 
            get { return _iOrder; }            
            private set { _iOrder = value; }
        }
        string _strBinFile;
        /// <summary>
        /// Gets the binary file to flash.
        /// </summary>
        public string BinaryFile { 
            get { return _strBinFile; }           
            private set { _strBinFile = value; }
        }
        long _lBinSize;
        /// <summary>
        /// Gets the size of the binary file to flash.
        /// </summary>
        public long BinarySize { 
            get { return _lBinSize; }           
            private set { _lBinSize = value; }
        }
        int _iAddress;
        /// <summary>
        /// Gets the transceiver address for the device to update.
        /// </summary>
        public int Address { 
            get { return _iAddress; }           
            set { _iAddress = value; }
        }
        string _strTargetId;
        /// <summary>
        /// Gets the target to update [Comm|uC].
        /// </summary>
        public string TargetId { 
            get { return _strTargetId; }            
            private set { _strTargetId = value; }
        }
        string _strVersion;
        /// <summary>
        /// Gets a description for the versions or version diff to update.
        /// </summary>
        public string Version { 
            get { return _strVersion; }            
            private set { _strVersion = value; }
        }
        int _iAfterFinishDelay;
        /// <summary>
        /// Gets the custom delay after completing the update operation.
        /// </summary>
        public int AfterFinishDelay { 
            get { return _iAfterFinishDelay; }            
            private set { _iAfterFinishDelay = value; }
        }
        string _strMore;
        /// <summary>
        /// Gets further description for the update operation.
        /// </summary>
        public string More { 
            get { return _strMore; }            
            private set { _strMore = value; }
        }

        bool _bInitialized;
        /// <summary>
        /// Gets the initialization state after construction.
        /// </summary>
        public bool IsInitialized { get => _bInitialized; private set => _bInitialized = value; }

        /// <summary>
        /// Generates an information string for display purpose.
        /// </summary>
        /// <param name="getStringResouceHandler"></param>
        /// <returns></returns>
        public string GetInfoString(GetPageStringResourceDelegate getStringResouceHandler)
        {
            string strAddr = "Device";
            string strTarget = "Component";

            bool bAddr = false;
            bool bTarget = false;
            if (getStringResouceHandler != null)
            {
                // Resource keys are formed from the address number and target id, for example
                // "UpdateInfoString_ADDRESS_0" and "UpdateInfoString_TARGET_uC"; a null or empty
                // result falls back to the built-in English text.
                strAddr = getStringResouceHandler("UpdateInfoString_ADDRESS_" + this.Address.ToString());
                if (strAddr != null && strAddr != "")
                {
                    bAddr = true;
                }
                

                strTarget = getStringResouceHandler("UpdateInfoString_TARGET_" + this.TargetId);
                if (strTarget != null && strTarget != "")
                {
                    bTarget = true;
                }
            }

            if (!bAddr)
            {
                // Address 0 is shown as the master device, any other address as a client device
                // with its number.
                if (this.Address == 0)
                {
                    strAddr = "Master Device";
                }
                else
                {
                    strAddr = "Client Device " + this.Address.ToString();
                }
            }

            // Only "Comm" and "uC" get a fallback name; any other target id keeps the text
            // "Component" or whatever the resource handler returned.
            if (!bTarget)
            {
                if (this.TargetId == "Comm")
                {
                    strTarget = "Communication";
                }
                else if (this.TargetId == "uC")
                {
                    strTarget = "Microprocessor";
                }
            }

            return "(" + this.Index.ToString() + ") " +
                "Update " + strAddr + ", " + strTarget + "," + Environment.NewLine +
                "Version: " + this.Version + "," + Environment.NewLine +
                "(" + this.More + ")";
        }

        /// <summary>
        /// Generates a semicolon separated information string.
        /// </summary>
        public string OperationalInfoString
        {
            get
            {
                // An operation that failed verification yields an empty string rather than partial
                // values.
                if (this.IsInitialized)
                {
                    return string.Format("Version;{0};Target;{1};FileSize;{2}", this.Version, this.TargetId, this.BinarySize.ToString());
                }
                else { return ""; }
            }
        }

        /// <summary>
        /// Constructs an update operation instance.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="order"></param>
        /// <param name="binFile"></param>
        /// <param name="binSize"></param>
        /// <param name="address"></param>
        /// <param name="targetId"></param>
        /// <param name="version"></param>
        /// <param name="afterFinishDelay"></param>
        /// <param name="more"></param>
        public UpdateOperation(int index, int order, string binFile, long binSize, int address, string targetId, string version, int afterFinishDelay, string more)
        {
            // Fields start at sentinel values such as -1 and null, so a property left unset fails
            // VerifyOperation.
            this._bErrorCode = 0x00;
            this._am = OperationState.Waiting;
            this._iIdx = -1;
            this._iOrder = -1;
            this._strBinFile = null;
            this._lBinSize = -1;
            this._iAddress = -1;
            this._strTargetId = null;
            this._strVersion = null;
            this._strMore = null;
            this._iAfterFinishDelay = -1;

            this.Index = index;
            this.Order = order;
            this.BinaryFile = binFile;
            this.BinarySize = binSize;
            this.Address = address;
            this.TargetId = targetId;
            this.Version = version;
            this.AfterFinishDelay = afterFinishDelay;
            this.More = more;

            // Construction never throws on bad arguments; callers must check IsInitialized before
            // using the operation.
            this.IsInitialized = VerifyOperation();
        }

        /// <summary>
        /// Consistency check for initialization.
        /// </summary>
        private bool VerifyOperation()
        {
            // Length >= 0 always holds once a string is non-null, so an empty file name, version
            // or More still passes; BinarySize must be at least one and TargetId exactly "Comm" or
            // "uC", case-sensitive.
            if (this.Index >= 0 &&
                this.Order >= 0 &&
                this.BinaryFile != null && this.BinaryFile.Length >= 0 &&
                this.BinarySize > 0 &&
                this.Address >= 0 &&
                this.TargetId != null && (this.TargetId == "Comm" || this.TargetId == "uC") &&
                this.Version != null && this.Version.Length >= 0 && this.AfterFinishDelay >= 0 &&
                this.More != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
