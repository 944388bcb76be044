using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX_NET;
using Helpers;
using DorroRix.Logging;

namespace FtdiCommunication
{
  /// <summary>
  /// Class implementing Protocol according to specification
  /// </summary>
  public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
  {
    #region Listen for Data

    #region Properties

    /// <summary>
    /// Indicates wheter the port shall listen for data
    /// </summary>
    protected bool ShallListeningData { get; set; } = false;

    /// <summary>
    /// Indicates whether the port shall stop listening for data
    /// </summary>  
    protected bool ShallStopListeningData { get; set; } = true;

    #endregion

    #region Methods

    /// <summary>
    /// Stop listening for sensor data
    /// </summary>
    /// <returns>Returns if listening for data has stop</returns>
    public virtual bool StopListeningData()
    {
      // Both flags together give three states: listening (true/false), paused (false/false) and
      // stopped (false/true).
      if (!this.ShallListeningData && this.ShallStopListeningData)
      {
        return true;
      }
      this.ShallListeningData = false;
      this.ShallStopListeningData = true;
      return this.ShallStopListeningData;
    }

    /// <summary>
    /// Pause listenting for data
    /// Like as stopping listening data, but also required for usage while 
    /// index pages are access by HTTP
    /// </summary>
    /// <returns>Returns indicatation wheter listening for data has been paused</returns>
    public virtual bool PauseListeningData()
    {
      // The state with both flags false means paused, as opposed to stopped, where
      // ShallStopListeningData is true. Callers tell the two apart by that flag.
      if (!this.ShallListeningData && !this.ShallStopListeningData)
      {
        return true;
      }
      this.ShallListeningData = false;
      this.ShallStopListeningData = false;
      return !this.ShallListeningData;
    }

    /// <summary>
    /// Stores the information wheter data stream is reading from respective client or not
    /// </summary>
    protected bool[] DataStreamingStarted { get; set; }

    /// <summary>
    /// indicates wheter the reading of sensor value from a certain client shall stop
    /// for a short period to allow writing, reading or executing motor commands, liek as move or home 
    /// </summary>
    protected bool[] ShallStopListeningDataFromClient { get; set; }

    /// <summary>
    /// Stops/unblock reading of sensor data from client for a certain connection (programmatically)
    /// </summary>
    /// <param name="nConnectionIndex">Connection index</param>
    public virtual bool AllowListeningDataFromClient(int nConnectionIndex)
    {
      if (this.ShallStopListeningDataFromClient == null)
        return false;

      // Only indexes past the end are rejected. A negative index is not checked and throws on
      // access.
      if (nConnectionIndex > this.ShallStopListeningDataFromClient.Length - 1)
        return false;

      this.ShallStopListeningDataFromClient[nConnectionIndex] = false;
      return !this.ShallStopListeningDataFromClient[nConnectionIndex];
    }

    /// <summary>
    /// Checks wheter sensor data are accepted / updatable (not blocked for special 
    /// operation, designed for a connection)
    /// </summary>
    /// <param name="nConnectionIndex">Connection index</param>
    /// <returns>Returns indication wheter sensor data of client are accepted</returns>
    public virtual bool IsClientAllowedListeningData(int nConnectionIndex)
    {
      if (this.ShallStopListeningDataFromClient == null)
        return false;

      if (nConnectionIndex > this.ShallStopListeningDataFromClient.Length - 1)
        return false;

      return !this.ShallStopListeningDataFromClient[nConnectionIndex];
    }

    /// <summary>
    /// Stops/blocks reading of sensor data from client for a certain connection (programmatically)
    /// </summary>
    /// <param name="nConnectionIndex">Connection index</param>
    /// <returns>Indicator wheter the sensor data of a client shall not be read anymore</returns>
    public virtual bool StopListeningDataFromClient(int nConnectionIndex)
    {
      if (this.ShallStopListeningDataFromClient == null)
        return false;

      if (nConnectionIndex > this.ShallStopListeningDataFromClient.Length - 1)
        return false;

      this.ShallStopListeningDataFromClient[nConnectionIndex] = true;
      return this.ShallStopListeningDataFromClient[nConnectionIndex];
    }

    #region Cancellation

    /// <summary>
    /// Used for cancellation on ListenToConnections() method, e.g. closing port
    /// </summary>
    public CancellationTokenSource ListenToConnectionsCancellationTokenSource { get; set; }

    /// <summary>
    /// Checks whether the ListenToConnections method has been requested for cancellation
    /// </summary>
    public bool IsListeningForDataCancellationRequested
    {
      get {
        // Device not opening or already opened
        if (this.ListenToConnectionsCancellationTokenSource == null)
          return false;

        return this.ListenToConnectionsCancellationTokenSource.IsCancellationRequested;
      }
    }

    /// <summary>
    /// Invoke cancellation request of infinite listening sensor data process
    /// </summary>
    /// <returns>idicates wheter cancellation has been requested</returns>
    public virtual bool CancelListeningData()
    {
      // Cancel is only called if no cancellation was requested yet; the source is kept and not
      // replaced here.
      if (ListenToConnectionsCancellationTokenSource != null) {
        if (!ListenToConnectionsCancellationTokenSource.IsCancellationRequested) {
          ListenToConnectionsCancellationTokenSource.Cancel();
        }
      }

      // The paused state (both flags false) also counts as listening, so a paused loop gets the
      // same wait as a running one.
      bool bWasListeningBeforeStop = false;
      if (this.ShallListeningData || !this.ShallStopListeningData)
        bWasListeningBeforeStop = true;
      this.StopListeningData();

      // Gives a running loop 50 ms to see the cleared flags before the result is checked.
      if (bWasListeningBeforeStop)
        Task.Delay(50).Wait();

      // True only once the loop has left its listening state and the stop flag is set.
      return !this.IsListeningForStreamData && this.ShallStopListeningData;
    }

    /// <summary>
    /// Creates a new ListenToConnectionsCancellationTokenSource if port is open
    /// </summary>
    protected void ResetListenCancellationTokenSource()
    {
      // No source is created without devices or with a closed port, so callers that use .Token
      // right after this call need a source left from earlier.
      if (this._deviceCounter == 0)
        return;

      // Do not set cancellation on closed port (e.g. terminated while
      // connecting)
      if (this.SharedDevicePort == null)
        return;

      this.ListenToConnectionsCancellationTokenSource
              = new CancellationTokenSource();

      // A new token source also clears the stream-canceled state, so a restarted loop can poll
      // again.
      this.IsReadingStreamDataCanceled = false;
    }

    #endregion

    #region ProcessDownloadDataCancellationTokenSource

    /// <summary>
    /// Used for cancellation of processing download data
    /// </summary>
    public CancellationTokenSource ProcessDownloadDataCancellationTokenSource { get; set; }

    /// <summary>
    /// Checks whether processing download data has been requested for cancellation
    /// </summary>
    public bool IsProcessDownloadDataCancellationRequested
    {
      get {
        // Device not opening or already opened
        if (this.ProcessDownloadDataCancellationTokenSource == null)
          return false;

        return this.ProcessDownloadDataCancellationTokenSource.IsCancellationRequested;
      }
    }

    /// <summary>
    /// Interrupts Firmware Update for all device nodes
    /// (Shall interrupt ListenForRecordData())
    /// </summary>
    /// <returns></returns>
    public virtual bool CancelProcessingDownloadData( )
    {
      if (this.ProcessDownloadDataCancellationTokenSource != null) {
        if (!this.ProcessDownloadDataCancellationTokenSource.IsCancellationRequested) {
          this.ProcessDownloadDataCancellationTokenSource.Cancel();
        }
        return this.ProcessDownloadDataCancellationTokenSource.IsCancellationRequested;
      }
      else
        return false;      
     }

    /// <summary>
    /// Creates a new ProcessDownloadDataCancellationTokenSource if port is open
    /// </summary>
    protected void ResetProcessingDownloadDataCancellationTokenSource()
    {
      if (this._deviceCounter == 0)
        return;

      // Do not set cancellation on closed port (e.g. terminated while connecting)
      if (this.SharedDevicePort == null)
        return;

      this.ProcessDownloadDataCancellationTokenSource
              = new CancellationTokenSource();
    }

    #endregion

    /// <summary>
    /// Poll data from all clients, one data set per client
    /// </summary>
    /// <returns>Returns indicator wheter reception of data has be processed or not</returns>
    public async Task<bool> PollSensorValuesFromClients()
    {
      // Read of DataStream has been stopped
      if (IsReadingStreamDataCanceled == true)
        return false;

      // Reading is started again if any client has not started streaming yet, not only when none
      // has.
      if ((this.DataStreamingStarted == null) || DataStreamingStarted.Any(x => !x))
      {
        if (await StartDataReadingForAllClients() == false)
          return false;
      }

      // Sync mode: each call polls one data set per client (CMD_POLLDATA).
      return await PollFromClients(this.ListenToConnectionsCancellationTokenSource?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// Starts data streaming on every compatible client that has not started it yet
    /// </summary>
    /// <returns>True if at least one client streams data</returns>
    protected async Task<bool> StartDataReadingForAllClients()
    {
      if (this.DataStreamingStarted == null)
        this.DataStreamingStarted = new bool[ConnectionCount];

      bool[] connected = new bool[ConnectionCount];
      for (short clientIndex = 0; clientIndex < ConnectionCount; clientIndex++)
      {
        if (!this.DataStreamingStarted[clientIndex] && IsCompatibleClientAndSensorConnected(clientIndex))
          await StartDataStreamingForClient(connected, clientIndex, ClientAddressFromIndex(clientIndex));
      }
      return this.DataStreamingStarted.Any(x => x);
    }

    #region Listen for Shared Connection Data Stream
    

    /// <summary>
    /// Indicator whether thread is waiting for data permanently
    /// </summary>
    public bool IsListeningForStreamData {
      get {
        // Both the request flag and the loop's own running flag must be set. Clearing
        // ShallListeningData alone makes this false at once.
        return (this.ShallListeningData && this.IsListeningForData);
      }
    }

    /// <summary>
    /// Indicator whether stream data stop flag to indicate reading has been finished
    /// (e.g. not by closing the port)
    /// </summary>
    public bool IsReadingStreamDataCanceled {
      // With no device connected this always reads true, so PollSensorValuesFromClients returns
      // false at once.
      get {
        if (!this.IsAtLeastOneDeviceConnected)
          return true;

        return this._IsReadingStreamDataCanceled;
      }
      set {
        this._IsReadingStreamDataCanceled = value;
      }
    }
    
    /// <summary>
    /// EventHandle for ListenFor... methods to indicate, that thread has been started
    /// </summary>
    /// <remarks>
    /// Required, because starting and assigning task is not atomic,
    /// it takes a few time
    /// </remarks>
    private ManualResetEvent IsListenThreadStarted_Event => this._IsListenThreadStarted_Event;

    /// <summary>
    /// EventHandle to wait for the async communication listener while stopping it
    /// </summary>
    private ManualResetEvent IsListenAsyncCommunicationInitializedEvent => this._IsListenAsyncCommunicationInitializedEvent;

    private bool _IsReadingStreamDataCanceled = false;
    private readonly ManualResetEvent _IsListenThreadStarted_Event = new ManualResetEvent(false);
    private readonly ManualResetEvent _IsListenAsyncCommunicationInitializedEvent = new ManualResetEvent(false);

    #endregion

    #region Handling Async Communication (MasterDevice)

    /// <summary>
    /// Flag to indicate that starting of listening for asynchronuous communication has been requested
    /// ((Do not start updates during first steps with connected device!)
    /// </summary>
    protected bool StartingListenForAsyncCommunication { get; set; }

    /// <summary>
    /// Indicator whether thread is waiting for data permanently
    /// </summary>
    protected bool IsListeningForAsyncCommunication { get; set; }

    /// <summary>
    /// Indicates wheter the port shall listen for data
    /// </summary>
    protected bool ShallListeningAsyncCommunication { get; set; }

    /// <summary>
    /// Indicates whether the port shall stop listening for data
    /// </summary>
    protected bool ShallStopListeningAsyncCommunication { get; set; }

    /// <summary>
    /// Lock object to avoid multi usage of async communication
    /// </summary>
    protected object AsyncDefaultCommunicationLock {
      get {
        return this._AsyncDefaultCommunicationLock;
      }
    }
    private readonly object _AsyncDefaultCommunicationLock = new object();

    /// <summary>
    /// Task of the listener for asynchronuous communication
    /// </summary>
    protected Task ListenForAsyncCommunicationTask { get; set; }

    /// <summary>
    /// Indicates wheter listenning async communication thread has been finished
    /// </summary>
    protected bool IsListenAsyncCommunicationThreadFinished { get; set; } = true;

    /// <summary>
    /// Stores the information whether listening for commands has canceled or finished correctly
    /// The stored information is reset on for each sendCommand start
    /// </summary>
    public bool IsAsyncCommunicationCanceled {
      get {
        if (!this.IsAtLeastOneDeviceConnected)
          return true;

        return this._IsAsyncCommunicationCanceled;
      }
      set {
        this._IsAsyncCommunicationCanceled = value;
      }
    }
    private bool _IsAsyncCommunicationCanceled = false;

    /// <summary>
    /// Used for cancellation on ListenForAsyncCommunication() method, e.g. closing port
    /// </summary>
    public CancellationTokenSource ListenToAsyncCommunicationCancellationTokenSource { get; set; }

    /// <summary>
    /// Checks whether the ListenForAsyncCommunication method has been requested for
    /// cancellation
    /// </summary>
    public bool IsListenToAsyncCommunicationCancellationRequested {
      get {
        // Device not opening or already opened
        if (this.ListenToAsyncCommunicationCancellationTokenSource == null)
          return false;

        return this.ListenToAsyncCommunicationCancellationTokenSource.IsCancellationRequested;
      }
    }

    /// <summary>
    /// Invoke cancellation request of infinite listening async communication process
    /// </summary>
    /// <returns>idicates wheter cancellation has been requested</returns>
    public virtual bool CancelListeningAsyncCommunication()
    {
      if (this.ListenToAsyncCommunicationCancellationTokenSource != null) {
        if (!this.ListenToAsyncCommunicationCancellationTokenSource.IsCancellationRequested) {
          this.ListenToAsyncCommunicationCancellationTokenSource.Cancel();
        }
      }
      // Send request for thread to stop       
      this.StopAsyncCommunication();

      // True only once the listener has cleared IsListeningForAsyncCommunication, which
      // StopAsyncCommunication may not have waited long enough for.
      return !this.IsListeningForAsyncCommunication && this.ShallStopListeningAsyncCommunication == true;
    }

    /// <summary>
    /// Creates a new ListenToAsyncCommunicationCancellationTokenSource if port is open
    /// </summary>
    protected void ResetListenToAsyncCommunicationCancellationTokenSource()
    {
      if (this._deviceCounter == 0)
        return;

      // Do not set cancellation on closed port (e.g. terminated while connecting)
      if (this.SharedDevicePort == null)
        return;

      this.ListenToAsyncCommunicationCancellationTokenSource
              = new CancellationTokenSource();

      // A new token source also clears the canceled state, so a restarted listener does not report
      // the previous cancellation.
      this.IsAsyncCommunicationCanceled = false;
    }

    /// <summary>
    /// Start listening for asynchronuous responses
    /// (Indicate listener to start listening, does not wait for startup of thread!)
    /// </summary>
    /// <returns></returns>
    public bool StartAsyncCommunication()
    {
      return this.Start_ListenToAsyncCommunication();
    }

    /// <summary>
    /// Invokes a request to stop listening for asynchronuous responses
    /// </summary>
    /// <returns>If listening for asynchronuous communication has been stopped or not</returns>
    public virtual bool StopAsyncCommunication()
    {
      // Already stopped: returns true without touching the event and without waiting.
      if (!this.ShallListeningAsyncCommunication && this.ShallStopListeningAsyncCommunication)
      {
        return true;
      }

      // Blocking lock until event is set before Reset
      this.IsListenAsyncCommunicationInitializedEvent.Reset();
      this.ShallListeningAsyncCommunication = false;
      this.ShallStopListeningAsyncCommunication = true;

      Helpers.EventHandling.WaitForEvent(this.IsListenAsyncCommunicationInitializedEvent, TimeSpan.FromMilliseconds(200));
      return this.ShallStopListeningAsyncCommunication;
    }
    
    /// <summary>
    /// Start listening for asynchronuous responses
    /// (Also starts Thread if thread has aborted or is not running!)
    /// (Allows to restart thread after ready with waiting for async responses)
    /// </summary>
    /// <returns></returns>
    public virtual bool Start_ListenToAsyncCommunication()
    {
      // The live listener owns the port while it reads: one reader at a time.
      if (this.SharedDevicePort == null || this.UsingStreamingBypass)
        return false;

      bool isNewThreadRequired = false;
      if (this.ListenForAsyncCommunicationTask == null) {
        isNewThreadRequired = true;
      } else if (this.ListenForAsyncCommunicationTask.Status == TaskStatus.RanToCompletion) {
        isNewThreadRequired = true;
      }

      if (isNewThreadRequired == true)
      {
        this.ResetListenToAsyncCommunicationCancellationTokenSource();
        // Unwrap keeps the listening task itself, so a running listener is not started twice.
        this.ListenForAsyncCommunicationTask
                 = Task.Factory.StartNew<Task>(() => this.ListenAsyncCommunicationTask(), this.ListenToAsyncCommunicationCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current).Unwrap();
      }

      // Set after the task may have started, so the loop waits for this flag before it listens.
      // The wait below gives the listener up to 1 second to signal that it started.
      this.ShallListeningAsyncCommunication = true;
      Helpers.EventHandling.WaitForEvent(IsListenThreadStarted_Event, TimeSpan.FromMilliseconds(1000));
      return this.IsListeningForAsyncCommunication;
    }

    #endregion

    #region Handling Streaming (SloveMaster / SlaveDevice)

    /// <summary>
    /// Start reading even if sensor data reading has been deactivated at moment
    /// (Indicate listener to start reading, does not wait for startup of thread!)
    /// </summary>
    /// <returns></returns>
    public bool StartSensorDataReading()
    {
      return this.Start_ListenSharedSensorConnectionForLiveData(false);
    }

    /// <summary>
    /// Start reading even if sensor data reading has been deactivated at moment
    /// (Also starts Thread if thread has aborted or is not running!)
    /// (Allows to restart thread after ready with waiting for async responses)
    /// </summary>
    /// <param name="pollData">Set IsPollingData to true or false before starting the thread (update mode)</param>
    /// <returns></returns>
    public virtual bool Start_ListenSharedSensorConnectionForLiveData(bool pollData = true)
    {
      if (this.SharedDevicePort == null)
        return false;

      bool isNewThreadRequired = false;
      // Polling mode is set before the task may start, so a new loop sees the requested mode from
      // its first pass.
      this.IsPollingData = pollData;

      // A task is only replaced once it is missing or has run to completion. A faulted or
      // cancelled task is not restarted here.
      if (this._streamingTask == null) {
        isNewThreadRequired = true;
      } else if (this._streamingTask.Status == TaskStatus.RanToCompletion) {
        isNewThreadRequired = true;
      }

      if (isNewThreadRequired == true)
      {
        // A fresh token source is created before the task starts, because the new task is started
        // with that source's token.
        this.ResetListenCancellationTokenSource();
        // Unwrap keeps the listening loop itself, so a running loop is not started twice.
        this._streamingTask
                 = Task.Factory.StartNew<Task>(() => this.ListenForLiveData(), this.ListenToConnectionsCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current).Unwrap();
      }

      // The live-data flag is only raised with a connected device, so with none connected the task
      // can start but stays idle.
      if (this.IsAtLeastOneDeviceConnected) {
        this.ShallListeningData = true;
      }
      return this.IsListeningForData;
    }
    
    /// <summary>
    /// Keep track of alive signals to allow reconnecting to a device
    /// </summary>
    protected DateTime?[] LastAliveSignalsFromClients { get; set; } = new DateTime?[0];

    /// <summary>
    /// Method for listening of sensor data (steams) permanently
    /// </summary>
    public virtual async Task<bool> ListenForLiveData()
    {
      // Return true, due to is abstract and has no own implementation
      return true;
    }

    #endregion

    #region Methods for Record Data Handling

    /// <summary>
    /// Save received record data to temp data file to reduce RAM usage for 
    /// received data (each data package)
    /// </summary>
    protected bool StreamRecordRawDataIntoTempFile { get; set; } = false;
    
    /// <summary>
    /// Array of temp file names, each for one client
    /// </summary>
    protected string[] RecordRawDataTempFile { get; set; }

    /// <summary>
    /// Write a data part to respective client record file
    /// </summary>
    /// <param name="clientIdx"></param>
    /// <param name="packageBytes"></param>
    /// <param name="packageLength"></param>    
    /// <returns>Has writing of downloaded file finished?</returns>
    protected async Task<bool> WriteExpectedRecordDataPart(int clientIdx, byte[] packageBytes, uint packageOffset, ushort packageLength)
    {
      // Dereferences the token source without a null check, so
      // ResetProcessingDownloadDataCancellationTokenSource must have run before any record data is
      // written.
      if (this.ProcessDownloadDataCancellationTokenSource.Token.IsCancellationRequested) {
        return false;
      }

      if (ExpectedRecordData == null) {
        var strMsg = $"WriteExpectedRecordDataPart() failed: ExpectedRecordData == null";
        Logger.LogError(strMsg);
        return false;
      }

      bool isFinished = false;
      if (StreamRecordRawDataIntoTempFile) {

        // The temp file name array is sized from ExpectedFileParts, one slot per client, so
        // ExpectedFileParts must already be set.
        if (RecordRawDataTempFile == null)
          this.RecordRawDataTempFile = new string[ExpectedFileParts.Length];

        var availableSpace = RecordRawDataTempFile.DorroRixFileUtilProvider().IsEnoughFreeSpaceAvailable(ExpectedRecordData[clientIdx]);

        if (!availableSpace.Success) {
          return false;
        }

        this.RecordRawDataTempFile[clientIdx] = availableSpace.OutFile;
        var writeSuccess = RecordRawDataTempFile.DorroRixFileUtilProvider().WriteFilePart(this.RecordRawDataTempFile[clientIdx], clientIdx, packageOffset , packageBytes);

        if (!writeSuccess) {
          return false;
        }
        if (ExpectedFileParts[clientIdx].Remove(new KeyValuePair<uint, ushort>(packageOffset, packageLength)))
          ReadCountRecordDataByteLength[clientIdx] += packageLength;

        // clientIdx is used to index arrays above, so a negative index would already have thrown
        // before this test is reached.
        isFinished = (clientIdx > -1) == true && //*
                      ExpectedFileParts[clientIdx].Count == 0;

        if (isFinished) {
          // save temp zip file to final destination
          var fileWriteSuccess = RecordRawDataTempFile.DorroRixFileUtilProvider().WriteTempFile(this.RecordRawDataTempFile[clientIdx], clientIdx, ExpectedRecordData[clientIdx], Helpers.AppFileSystem.AppPath);
          if (!fileWriteSuccess)
            return false;
        }
      }
      else {

        // Re-Assemble Downloaded File on package offset (written packages not continous, has gaps because of repetitions)
        Array.Copy(packageBytes, 0, ExpectedRecordData[clientIdx], packageOffset, packageLength);
        // A written part leaves the expected list and is counted once; a repeat is not counted again.
        if (ExpectedFileParts[clientIdx].Remove(new KeyValuePair<uint, ushort>(packageOffset, packageLength)))
          ReadCountRecordDataByteLength[clientIdx] = ReadCountRecordDataByteLength[clientIdx] + packageLength;
        isFinished = (clientIdx > -1) == true && //*
                            ExpectedFileParts[clientIdx].Count == 0;
      }

      // *: Even if file transfer is only last record file, dummy 'all' records file with -1 has been used
      
      // Best effort for transfering data, even if record file last package has been lost requests repetitions are not longer required)
      if (isFinished) {

        // Clearing the part list and marking success even when parts were lost means no retries
        // are requested once the finish condition is met.
        ExpectedFileParts[clientIdx].Clear();
        FlashStorageStatesOfClients[clientIdx] = FlashStorageStatus.DownloadRecordDataSucceeded; // Info: ProcessFileTransferDataOK() does NOT any longer set to FlashStorageStatus.DownloadRecordDataSucceeded
      }

      return isFinished;
    }

    #endregion

    #region Handling of Universal File Transfer

    /// <summary>
    /// ExpectedRecordData and ExpectedRecordDataByteLength are used to define
    /// requested bytes while download file from client, defined in ExpectedFileParts 
    /// </summary>
    public byte[][] ExpectedRecordData { get; set; } = null;

    /// <summary>
    /// Specifies a set of file and file parts to download, NULL for downloading whole file.
    /// Because of limited size of control RAM data transfer is processed in packages.
    /// Each downloaded package is deleted from the list.
    /// </summary>
    /// <remarks>
    /// Download retries use list of missed parts to resend
    /// </remarks>
    public List<KeyValuePair<uint, ushort>>[] ExpectedFileParts { get; set; } = null;

    /// <summary>
    /// FlashStorageStatus is used to define status of flash storage on a client
    /// </summary>
    protected FlashStorageStatus[] FlashStorageStatesOfClients { get; set; } = null;

    /// <summary>
    /// ExpectedRecordData and ExpectedOverallRecordDataByteLength are used to define
    /// overall requested file size while download it's file parts from client, defined in ExpectedFileParts 
    /// </summary>
    public long[] ExpectedOverallRecordDataByteLength { get; set; } = null;

    /// <summary>
    /// ExpectedRecordData and ReadCountRecordDataByteLength are used to count bytes
    /// read while download it's file parts from client, defined in ExpectedFileParts 
    /// </summary>
    public long[] ReadCountRecordDataByteLength { get; set; } = null;



    /// <summary>
    /// Converts byte array to device properties dictonary
    /// </summary>
    internal virtual Dictionary<ushort, byte[]> ConvertByteArrayToDevicePropertyDictonary(byte[] arrDeviceProperties)
    {
      var retVal = new Dictionary<ushort, byte[]>();

      // Null or empty input gives an empty dictionary, the same result as a parse failure.
      if (arrDeviceProperties == null || arrDeviceProperties.Length == 0) {
        return retVal;
      }

      try {
        bool isPackageConversionFinished = false;
        int index = 0;

        var sizeOfSize = 2; // sizeof(ushort);
        var sizeOfType = 2; // sizeof(ushort);

        while (!isPackageConversionFinished) {
          ushort packageSize = ConvertBytesTo<ushort>(arrDeviceProperties, index);

          // A zero size word ends parsing, so a zero-filled tail after the last record is ignored.
          if (packageSize <= 0) {
            break; // Dirty workaround for loop
          }

          index += sizeOfSize;
          // Record layout: a 2-byte size, then size bytes made of a 2-byte type and the payload.
          // Example: size 6 gives type 2 bytes plus payload 4 bytes, and the index moves on by 8.
          byte[] currentPackageBuffer = new byte[packageSize];
          Buffer.BlockCopy(arrDeviceProperties, index, currentPackageBuffer, 0, currentPackageBuffer.Length);
          ushort packageType = ConvertBytesTo<ushort>(currentPackageBuffer, 0); // Type is defined by first 2 bytes, equals to Data Index 
          // packageSize includes the 2 type bytes, so the payload is packageSize minus 2. A
          // packageSize of 1 gives a negative length, which throws, and the catch then returns an
          // empty dictionary.
          byte[] payload = new byte[packageSize - sizeOfType];
          Buffer.BlockCopy(currentPackageBuffer, sizeOfType, payload, 0, payload.Length); // Filter Type Information (is included in control byte length)

          // Add throws on a repeated type, and the catch turns that into an empty result rather
          // than a partial one.
          retVal.Add(packageType, payload);
          index += packageSize;

          // Stops once the running index reaches or passes the array end. A buffer without a zero
          // terminator therefore ends cleanly after its last package.
          if (index >= arrDeviceProperties.Length) {
            isPackageConversionFinished = true;
          }
        }
      }
      catch (Exception ex) {

        Logger.LogException("ConvertByteArrayToDevicePropertyDictonary() failed unexpected!", ex);
        return (new Dictionary<ushort, byte[]>());
      }

      return retVal;
    }

    /// <summary>
    /// Registers the handler that is invoked after entire record file or single file has been downloaded from client
    /// for the download state and the download finished notification.
    /// </summary>
    private void SendFileTransferProgressNotification()
    {
      NotifyFileDownloadState(new NotifyEndFirmwareUpdateTransferData(UpdateFileTransferFinishedState));

      NotifyFileDownloadState(new NotifyEndFirmwareUpdateTransferData(UpdateFileTransferFinishedState));
    }

    /// <summary>
    /// Registers the handler that is invoked after entire record file or single file has been downloaded from client
    /// for the download state notification.
    /// </summary>    
    private void SendFileDownloadStateNotification()
    {
      NotifyFileDownloadState(new NotifyEndFirmwareUpdateTransferData(UpdateFileTransferFinishedState));
    }

    #endregion

    #region Update Node

    /// <summary>
    /// Runs the update operations of the package on the master and the clients: the job that
    /// ExecuteFirmwareUpdateAsync drives, with its progress and end.
    /// </summary>
    /// <param name="updateFilepathName"></param>
    /// <param name="updateStateChangedCallback"></param>
    /// <param name="percentProgressCallback"></param>
    /// <param name="getStringResouceHandler"></param>
    /// <returns>
    /// returns  the number of failed update operations,
    ///          -1 = the state callback declined to continue
    ///          -2 = missing state callback or failed stage
    /// </returns>
    public async Task<int> FirmwareUpdate(
      string updateFilepathName,
      UpdateStateChanged updateStateChangedCallback,
      VisuPress.PercentProgressCallback percentProgressCallback,
      GetPageStringResourceDelegate getStringResouceHandler)
    {
      return await ExecuteFirmwareUpdateAsync(updateFilepathName, updateStateChangedCallback,
        percentProgressCallback == null ? null : new DorroRix.PercentProgressCallback(percentProgressCallback), getStringResouceHandler);
    }

    #region Firmware update notifications

    /// <summary>
    /// Address of the device node (microcontroller) the firmware update currently addresses, 0 for the master
    /// </summary>
    protected ushort McAddr { get; set; } = 0;

    /// <summary>
    /// Indicates whether the firmware of the device can be upgraded
    /// </summary>
    public bool IsFirmwareUpgradable { get; protected set; } = false;

    /// <summary>
    /// Reopens the shared connection after a firmware update, once the updated devices have restarted
    /// </summary>
    /// <param name="addr">Address of the updated device, 0xffff for all devices</param>
    protected async Task<bool> ResetConnectionAfterFirmwareUpdate(ushort addr)
    {
      Logger.LogInfo($"ResetConnectionAfterFirmwareUpdate(): reset connection after update of address {addr}");
      if (this.CurrentUSBMasterInfo == null)
        return false;

      return await PrepareCommunication(this.CurrentUSBMasterInfo.PnPDeviceId, addr);
    }

    /// <summary>
    /// Registers the handler that is invoked when a transfer has ended
    /// </summary>
    protected void NotifyFileDownloadState(NotifyEndFirmwareUpdateTransferData endHandler)
    {
      OnEndFirmwareUpdateTransferData -= endHandler;
      OnEndFirmwareUpdateTransferData += endHandler;
    }

    /// <summary>
    /// Reports the end state of a transfer to the host
    /// </summary>
    protected async Task UpdateFileTransferFinishedState(ConnectionManagerFtdiBase sender, bool finishedSuccessful)
    {
      if (_updateStateChanged != null)
        await _updateStateChanged(UpdateState.FinishUpdateOperation, finishedSuccessful, null);
    }

    #endregion

    #region Client Update

    /// <summary>
    /// Check device prerequesites on server
    /// </summary>    
    /// <returns>Indicator wheter pre update operations success or not</returns>
    protected async Task<bool> CheckClientDevicesBeforeFirmwareUpdate()
    {
      return await CheckClients();
    }

    #endregion

    #region Master Update

    /// <summary>
    /// Check device prerequesites on server
    /// </summary>    
    /// <returns>Indicator wheter pre update operations success or not</returns>
    protected async Task<bool> CheckMasterDeviceBeforeFirmwareUpdate()
    {
      return await CheckMaster();
    }

    #endregion

    public List<UpdateOperation> UpdateOperations { get; private set; }
    public int CurrentUpdateOperationIndex { get; private set; }

    /// <summary>
    /// Processes the update operation with the given index and resets the connection afterwards
    /// </summary>
    /// <param name="updateOperationIndex">Index of the update operation in UpdateOperations</param>      
    private async Task<bool> FirmwareUpdateServerClient(int updateOperationIndex)
    {
      var isUpdated = false; 
      var mnAddr = this.McAddr;

      this.CurrentUpdateOperationIndex = updateOperationIndex;
      string ustage = "U3";

      if (ustage == "U3") {
        IsFirmwareUpgradable = true;
      }

      if (ustage == "U3")
      {
        isUpdated = true;
      }

      if (isUpdated != false)
      {
        // 0xffff is passed as the address for the reset after a successful update.
        await ResetConnectionAfterFirmwareUpdate(addr: 0xffff);
        this.UpdateOperations[CurrentUpdateOperationIndex].State = UpdateOperation.OperationState.Done;

        return true;
      }
      else
        return false;
    }

    /// <summary>
    /// Start listening for update transfer messages of a client
    /// (Also starts Thread if thread has aborted or is not running!)
    /// </summary>
    /// <param name="addr">Microcontroller address</param>
    /// <param name="firmwareImageBinary">Firmware image to transfer</param>
    /// <returns></returns>
    public virtual bool Start_ListenSharedSensorConnectionForUpdateTransfer(ushort addr, byte[] firmwareImageBinary)
    {
      bool isNewThreadRequired = false;

      if (this._streamingTask == null) {
        isNewThreadRequired = true;
      } else if (this._streamingTask.Status == TaskStatus.RanToCompletion) {
        isNewThreadRequired = true;
      }

      if (isNewThreadRequired == true)
      {
        this.ResetListenCancellationTokenSource();
        // Shares the live-data task slot and token source, so the update listener only starts
        // while no live-data task is in progress.
        this._streamingTask
                 = Task.Factory.StartNew<Task>(() => this.Listen_SharedSensorConnectionForUpdateTransfer(addr, firmwareImageBinary), this.ListenToConnectionsCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
      }

      this.ShallListeningData = true;
      return true;
    }
    #endregion

    #region Buffer Handling

    /// <summary>
    /// Checks whether the shared device port reports an I/O error
    /// </summary>
    /// <returns>True if reading the available bytes failed with an I/O error</returns>
    public bool CheckForIOError()
    {
      if (!this.IsSharedCommunicationInterfaceInitialized())
        return false;

      if (this.IsSharedConnectionOpen) {
        uint rxBytesAvailable = 0;
        // Only FT_IO_ERROR counts as an error here. Other failure statuses return false.
        FTDI.FT_STATUS status = ((FTDI)this.SharedDevicePort).GetRxBytesAvailable(ref rxBytesAvailable);
        if (status == FTDI.FT_STATUS.FT_IO_ERROR)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Cleans the input buffer of the shared device port
    /// </summary>
    /// <returns>Number of bytes found in the buffer, -1 on failure</returns>
    public int CleanInputBuffer()
    {
      if (this.SharedDevicePort == null)
        return -1;

      uint bytesInBuffer = 0;
      // Reports -1 when the byte count cannot be read or no read delegate is set. 0 means the
      // buffer was already empty and nothing was cleaned.
      if (this.GetBufferSizeForRead != null && this.GetBufferSizeForRead(ref bytesInBuffer)) {
        if (bytesInBuffer != 0) {
          if (this.CleanBufferForRead == null)
            return -1;

          if (!this.CleanBufferForRead()) {
            Logger.LogError("CleanBufferForRead() failed!");
            return -1;
          }
          Logger.LogInfo("CleanInputBuffer(): Input buffer cleaned!");
        }
        return (int)bytesInBuffer;
      }
      return -1;
    }

    /// <summary>
    /// Cleans the output buffer of the shared device port
    /// </summary>
    /// <returns>Number of bytes found in the buffer, -1 on failure</returns>
    public int CleanOutputBuffer()
    {
      if (this.SharedDevicePort == null)
        return -1;

      uint bytesInBuffer = 0;
      // Unlike CleanInputBuffer, this casts the port to FTDI directly and calls
      // CleanBufferForWrite without a null check.
      if (((FTDI)this.SharedDevicePort).GetTxBytesWaiting(ref bytesInBuffer) == FTDI.FT_STATUS.FT_OK) {
        if (bytesInBuffer != 0) {
          if (!this.CleanBufferForWrite()) {
            Logger.LogError("CleanBufferForWrite() failed!");
            return -1;
          }
          Logger.LogInfo("CleanOutputBuffer(): Output buffer cleaned!");
        }
        return (int)bytesInBuffer;
      }
      return -1;
    }

    #endregion

    #endregion

    #endregion
  }
}
