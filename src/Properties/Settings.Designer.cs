namespace FtdiCommunication.Properties
{
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
  public sealed class Settings : global::System.Configuration.ApplicationSettingsBase
  {

    private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

    public static Settings Default
    {
      get { return defaultInstance; }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("-85")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public sbyte RSSIThresholdStreaming
    {
      get
      {
        return ((sbyte)(this["RSSIThresholdStreaming"]));
      }
      set
      {
        this["RSSIThresholdStreaming"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("30")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public long BadSignalCounterLimitStreaming
    {
      get
      {
        return ((long)(this["BadSignalCounterLimitStreaming"]));
      }
      set
      {
        this["BadSignalCounterLimitStreaming"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("True")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool UseCRC32ForTransactions
    {
      get
      {
        return ((bool)(this["UseCRC32ForTransactions"]));
      }
      set
      {
        this["UseCRC32ForTransactions"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("Blue")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::System.Drawing.Color DeviceLEDColorPairing
    {
      get
      {
        return ((global::System.Drawing.Color)(this["DeviceLEDColorPairing"]));
      }
      set
      {
        this["DeviceLEDColorPairing"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("LimeGreen")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::System.Drawing.Color DeviceLEDColorConnected
    {
      get
      {
        return ((global::System.Drawing.Color)(this["DeviceLEDColorConnected"]));
      }
      set
      {
        this["DeviceLEDColorConnected"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("Yellow")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public global::System.Drawing.Color DeviceLEDColorSearching
    {
      get
      {
        return ((global::System.Drawing.Color)(this["DeviceLEDColorSearching"]));
      }
      set
      {
        this["DeviceLEDColorSearching"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("1000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int TimeOutStreamingKeepAliveSignalInMs
    {
      get
      {
        return ((int)(this["TimeOutStreamingKeepAliveSignalInMs"]));
      }
      set
      {
        this["TimeOutStreamingKeepAliveSignalInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("10000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int TimeOutStreamingLiveDataInMs
    {
      get
      {
        return ((int)(this["TimeOutStreamingLiveDataInMs"]));
      }
      set
      {
        this["TimeOutStreamingLiveDataInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("10000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int TimeOutStreamingRecordDataInMs
    {
      get
      {
        return ((int)(this["TimeOutStreamingRecordDataInMs"]));
      }
      set
      {
        this["TimeOutStreamingRecordDataInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("25000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int TimeOutTransferFirmwareUpdateInMs
    {
      get
      {
        return ((int)(this["TimeOutTransferFirmwareUpdateInMs"]));
      }
      set
      {
        this["TimeOutTransferFirmwareUpdateInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("1000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int USBDirect_TimeOutStreamingKeepAliveSignalInMs
    {
      get
      {
        return ((int)(this["USBDirect_TimeOutStreamingKeepAliveSignalInMs"]));
      }
      set
      {
        this["USBDirect_TimeOutStreamingKeepAliveSignalInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("10000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int USBDirect_TimeOutStreamingLiveDataInMs
    {
      get
      {
        return ((int)(this["USBDirect_TimeOutStreamingLiveDataInMs"]));
      }
      set
      {
        this["USBDirect_TimeOutStreamingLiveDataInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("5000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int USBDirect_TimeOutStreamingRecordDataInMs
    {
      get
      {
        return ((int)(this["USBDirect_TimeOutStreamingRecordDataInMs"]));
      }
      set
      {
        this["USBDirect_TimeOutStreamingRecordDataInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("1000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int Wifi_TimeOutStreamingKeepAliveSignalInMs
    {
      get
      {
        return ((int)(this["Wifi_TimeOutStreamingKeepAliveSignalInMs"]));
      }
      set
      {
        this["Wifi_TimeOutStreamingKeepAliveSignalInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("10000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int Wifi_TimeOutStreamingLiveDataInMs
    {
      get
      {
        return ((int)(this["Wifi_TimeOutStreamingLiveDataInMs"]));
      }
      set
      {
        this["Wifi_TimeOutStreamingLiveDataInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("10000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int Wifi_TimeOutStreamingRecordDataInMs
    {
      get
      {
        return ((int)(this["Wifi_TimeOutStreamingRecordDataInMs"]));
      }
      set
      {
        this["Wifi_TimeOutStreamingRecordDataInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("25000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int Wifi_TimeOutTransferFirmwareUpdateInMs
    {
      get
      {
        return ((int)(this["Wifi_TimeOutTransferFirmwareUpdateInMs"]));
      }
      set
      {
        this["Wifi_TimeOutTransferFirmwareUpdateInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("25000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int USBDirect_TimeOutTransferFirmwareUpdateInMs
    {
      get
      {
        return ((int)(this["USBDirect_TimeOutTransferFirmwareUpdateInMs"]));
      }
      set
      {
        this["USBDirect_TimeOutTransferFirmwareUpdateInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("TALMEVIO USB-CLIENT")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string UsbClientNameIdentifier
    {
      get
      {
        return ((string)(this["UsbClientNameIdentifier"]));
      }
      set
      {
        this["UsbClientNameIdentifier"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("TALMEVIO USB-MASTER")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string UsbMasterNameIdentifier
    {
      get
      {
        return ((string)(this["UsbMasterNameIdentifier"]));
      }
      set
      {
        this["UsbMasterNameIdentifier"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("10")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int SyncTimeCheckRetryLimit
    {
      get
      {
        return ((int)(this["SyncTimeCheckRetryLimit"]));
      }
      set
      {
        this["SyncTimeCheckRetryLimit"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("25")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public double SyncTimeAllowedToleranceInMs
    {
      get
      {
        return ((double)(this["SyncTimeAllowedToleranceInMs"]));
      }
      set
      {
        this["SyncTimeAllowedToleranceInMs"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("rec_")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string InternalRecordFileNamePrefix
    {
      get
      {
        return ((string)(this["InternalRecordFileNamePrefix"]));
      }
      set
      {
        this["InternalRecordFileNamePrefix"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("32")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CustomRecordFileNamePrefixLength
    {
      get
      {
        return ((int)(this["CustomRecordFileNamePrefixLength"]));
      }
      set
      {
        this["CustomRecordFileNamePrefixLength"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CustomRecordFileNameSuffixLength
    {
      get
      {
        return ((int)(this["CustomRecordFileNameSuffixLength"]));
      }
      set
      {
        this["CustomRecordFileNameSuffixLength"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string CustomFileNameSuffix
    {
      get
      {
        return ((string)(this["CustomFileNameSuffix"]));
      }
      set
      {
        this["CustomFileNameSuffix"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("_")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string CustomPrefixAndSuffixDelimeter
    {
      get
      {
        return ((string)(this["CustomPrefixAndSuffixDelimeter"]));
      }
      set
      {
        this["CustomPrefixAndSuffixDelimeter"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool UseMultiFileRecording
    {
      get
      {
        return ((bool)(this["UseMultiFileRecording"]));
      }
      set
      {
        this["UseMultiFileRecording"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string CustomFileNamePrefix
    {
      get
      {
        return ((string)(this["CustomFileNamePrefix"]));
      }
      set
      {
        this["CustomFileNamePrefix"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("100")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int MaxRecordDescriptionLength
    {
      get
      {
        return ((int)(this["MaxRecordDescriptionLength"]));
      }
      set
      {
        this["MaxRecordDescriptionLength"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("/records/")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public string InternalRecordFolderPath
    {
      get
      {
        return ((string)(this["InternalRecordFolderPath"]));
      }
      set
      {
        this["InternalRecordFolderPath"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("20")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ushort MinimumBatteryStateForFirmwareUpdate
    {
      get
      {
        return ((ushort)(this["MinimumBatteryStateForFirmwareUpdate"]));
      }
      set
      {
        this["MinimumBatteryStateForFirmwareUpdate"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool CommunicationIsBigEndian
    {
      get
      {
        return ((bool)(this["CommunicationIsBigEndian"]));
      }
      set
      {
        this["CommunicationIsBigEndian"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public double TaraValuesOffset
    {
      get
      {
        return ((double)(this["TaraValuesOffset"]));
      }
      set
      {
        this["TaraValuesOffset"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool CompressBinaryRecords
    {
      get
      {
        return ((bool)(this["CompressBinaryRecords"]));
      }
      set
      {
        this["CompressBinaryRecords"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("True")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool SerializeRecordsAsBinary
    {
      get
      {
        return ((bool)(this["SerializeRecordsAsBinary"]));
      }
      set
      {
        this["SerializeRecordsAsBinary"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("30")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public ushort SensorCellSampleTime
    {
      get
      {
        return ((ushort)(this["SensorCellSampleTime"]));
      }
      set
      {
        this["SensorCellSampleTime"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool ParallelSessionMode
    {
      get
      {
        return ((bool)(this["ParallelSessionMode"]));
      }
      set
      {
        this["ParallelSessionMode"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool DeviceSetConfigFeature_Enabled
    {
      get
      {
        return ((bool)(this["DeviceSetConfigFeature_Enabled"]));
      }
      set
      {
        this["DeviceSetConfigFeature_Enabled"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("True")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool PlantaPress_IgnoreDisturbedCommunication
    {
      get
      {
        return ((bool)(this["PlantaPress_IgnoreDisturbedCommunication"]));
      }
      set
      {
        this["PlantaPress_IgnoreDisturbedCommunication"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool PlantaPress_ShowSaveDialogForRecordFile
    {
      get
      {
        return ((bool)(this["PlantaPress_ShowSaveDialogForRecordFile"]));
      }
      set
      {
        this["PlantaPress_ShowSaveDialogForRecordFile"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool PlantaPress_ShowOpenDialogForRecordFile
    {
      get
      {
        return ((bool)(this["PlantaPress_ShowOpenDialogForRecordFile"]));
      }
      set
      {
        this["PlantaPress_ShowOpenDialogForRecordFile"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool PlantaPress_UseTmpFilesForRecord
    {
      get
      {
        return ((bool)(this["PlantaPress_UseTmpFilesForRecord"]));
      }
      set
      {
        this["PlantaPress_UseTmpFilesForRecord"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool EventTransactionFeature_Enabled
    {
      get
      {
        return ((bool)(this["EventTransactionFeature_Enabled"]));
      }
      set
      {
        this["EventTransactionFeature_Enabled"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("False")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public bool UseGetConnectedDevicesAlternative
    {
      get
      {
        return ((bool)(this["UseGetConnectedDevicesAlternative"]));
      }
      set
      {
        this["UseGetConnectedDevicesAlternative"] = value;
      }
    }

    [global::System.Configuration.UserScopedSettingAttribute()]
    [global::System.Configuration.DefaultSettingValueAttribute("2000")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public int CheckIOErrorIntervallInMs
    {
      get
      {
        return ((int)(this["CheckIOErrorIntervallInMs"]));
      }
      set
      {
        this["CheckIOErrorIntervallInMs"] = value;
      }
    }
  }
}
