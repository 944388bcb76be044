/*
 * Checks how DeviceFileInfo splits a record file path into prefix, suffix and extension and builds
 * a local file name, under different values of the shared Settings.Default. Each test changes
 * those settings directly. The readonly fields capture the values when xUnit constructs the class
 * for a test, and Dispose writes them back after that test, so no setting leaks into the next one.
 * The last test calls two private temp-folder methods of MatrixConnectionManager by reflection on
 * an object whose constructor never ran.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using FtdiCommunication;
using FtdiCommunication.MatrixSensor;
using FtdiCommunication.Properties;
using Xunit;

namespace FtdiCommunication.Tests
{
    public class DeviceFileInfoTests : IDisposable
    {
        /// <summary>
        /// The record time comes from this argument. The expected local names format its local-time
        /// form, so they hold in any time zone of the test machine.
        /// </summary>
        private static readonly DateTime Utc = new DateTime(2024, 3, 5, 10, 15, 30, DateTimeKind.Utc);
        private static readonly DateTime Local = Utc.ToLocalTime();

        /// <summary>
        /// Captured per test instance, because xUnit creates a new instance for every test and
        /// disposes it afterwards.
        /// </summary>
        private readonly string _delimiter = Settings.Default.CustomPrefixAndSuffixDelimeter;
        private readonly string _prefix = Settings.Default.CustomFileNamePrefix;
        private readonly string _suffix = Settings.Default.CustomFileNameSuffix;
        private readonly int _suffixLength = Settings.Default.CustomRecordFileNameSuffixLength;

        public void Dispose()
        {
            Settings.Default.CustomPrefixAndSuffixDelimeter = _delimiter;
            Settings.Default.CustomFileNamePrefix = _prefix;
            Settings.Default.CustomFileNameSuffix = _suffix;
            Settings.Default.CustomRecordFileNameSuffixLength = _suffixLength;
        }

        /// <summary>
        /// The delimiter is left at its configured value. The first test expects that value to
        /// split the name at '_'.
        /// </summary>
        private static void EnableCustomPrefixAndSuffix()
        {
            Settings.Default.CustomFileNamePrefix = "P";
            Settings.Default.CustomFileNameSuffix = "S";
            Settings.Default.CustomRecordFileNameSuffixLength = 8;
        }

        [Fact]
        public void PrefixAndSuffix_AreParsedFromRecordName_AndBuildLocalName()
        {
            EnableCustomPrefixAndSuffix();

            // Trace: "rec_ACME_LEFT_20240305-101530.dat" gives prefix "ACME", suffix "LEFT" and
            // extension ".dat". The local name is prefix, local time and suffix joined by '_'. Its
            // time comes from the Utc argument and not from the digits in the name, since those
            // match only when local time is UTC.
            var info = new DeviceFileInfo("/records/rec_ACME_LEFT_20240305-101530.dat", Utc);

            Assert.True(info.IsInitialized);
            Assert.Equal(".dat", info.FileExtension);
            Assert.Equal("ACME", info.FileNamePrefix);
            Assert.Equal("LEFT", info.FileNameSuffix);
            Assert.Equal("ACME_" + Local.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "_LEFT.dat", info.FileNameLocal);
        }

        [Fact]
        public void DefaultSettings_ParseNoPrefix_AndLocalNameIsRecordTimestamp()
        {
            // With the settings as configured, the expected prefix is empty and the local name
            // takes the "record_<local time>" form.
            var info = new DeviceFileInfo("/records/rec_ACME_LEFT_20240305-101530.dat", Utc);

            Assert.True(info.IsInitialized);
            Assert.Equal("", info.FileNamePrefix);
            Assert.Equal("record_" + Local.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".dat", info.FileNameLocal);
        }

        [Fact]
        public void OnlyPrefixFound_LocalNameFallsBackToRecordTimestamp()
        {
            EnableCustomPrefixAndSuffix();

            // Only one part follows "rec" here. The prefix is still read, but with no suffix the
            // local name falls back to the "record_" form.
            var info = new DeviceFileInfo("/records/rec_ACME.bin", Utc);

            Assert.Equal("ACME", info.FileNamePrefix);
            Assert.Equal("", info.FileNameSuffix);
            Assert.Equal("record_" + Local.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bin", info.FileNameLocal);
        }

        [Fact]
        public void DelimiterSettingNotOneCharacter_LeavesInfoUninitialized()
        {
            // The delimiter must be a single character; with two, the constructor leaves the
            // object uninitialized and the prefix empty.
            Settings.Default.CustomPrefixAndSuffixDelimeter = "__";

            var info = new DeviceFileInfo("/records/rec_ACME_LEFT_1.dat", Utc);

            Assert.False(info.IsInitialized);
            Assert.Equal("", info.FileNamePrefix);
        }

        [Fact]
        public void CleanTempFolderForRecordFiles_RemovesTheDownloadFolder_AndReportsSuccess()
        {
            // The manager's constructor needs WPF; the temp folder calls read none of its members.
            object manager = RuntimeHelpers.GetUninitializedObject(typeof(MatrixConnectionManager<SensorDataTests.TestDeviceSet>));
            // Looks up a non-public instance method by name. If the method is renamed or made
            // public, GetMethod returns null and Invoke throws.
            object Call(string name, params object[] args) => manager.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, args);
            // The test expects the returned folder for index 0 to exist already once the path
            // comes back.
            string clientFolder = (string)Call("GetTempFolderForRecordFiles", 0);
            Assert.True(Directory.Exists(clientFolder));

            // Cleaning must report true and delete the folder obtained above.
            Assert.True((bool)Call("CleanTempFolderForRecordFiles"));
            Assert.False(Directory.Exists(clientFolder));
        }
    }
}
