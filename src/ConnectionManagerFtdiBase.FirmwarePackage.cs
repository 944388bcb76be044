/*
 * Prepares a firmware update and checks the hardware it needs. ExtractFirmwareZip unpacks an
 * update archive into a fixed folder under the temp path and returns the full paths of the
 * extracted files. ReadFirmwareUpdate takes such a list, turns each file name into an
 * UpdateOperation in UpdateOperations, and returns a combined info text. CheckMaster needs exactly
 * one FTDI USB master and opens it. CheckClients compares the addresses in UpdateOperations with
 * the clients that master reports, then probes each client and its battery. Every check reports
 * failures through _updateStateChanged, and when that callback returns true the same check starts
 * again from the beginning.
 */
#pragma warning disable IDE0060 // Nicht verwendete Parameter entfernen
#pragma warning disable IDE0028 // Initialisierung der Sammlung vereinfachen
#pragma warning disable IDE0079 // Unnötige Unterdrückung entfernen
#pragma warning disable IDE0090 // "new(...)" verwenden
#pragma warning disable IDE0039 // Lokale Funktion in Lambda-/anonyme Methode konvertieren
#pragma warning disable IDE0019 // Musterabgleich verwenden.
#pragma warning disable IDE0305 // Sammlungsinitialisierung vereinfachen

using Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Compression;
using VisuPress.Logging;
using VisuPress.CoreTypes;

namespace FtdiCommunication
{
    public abstract partial class ConnectionManagerFtdiBase : IConnectionManagerFtdiBase
    {
        private async Task<bool> CheckClients()
        {
            // The connected client addresses are requested through the master currently stored in
            // CurrentUSBMasterInfo, so that master must already be set.
            var clientAddresses = await Communication.GetConnectedDevices(CurrentUSBMasterInfo.PnPDeviceId);

            // The two arrays are indexed by client index and have opposite meanings: true in
            // reqBatteryState means the battery is fine, while true in reqConnectionState means
            // the client did not answer.
            bool[] reqBatteryState = ArrayHelper.CreateAndInitArray((int)ConnectionCount, true);
            bool[] reqConnectionState = ArrayHelper.CreateAndInitArray((int)ConnectionCount, false);

            // Only operations aimed at a specific client count here, because the general update
            // address does not name a device that could be found.
            IEnumerable<UpdateOperation> uOps = UpdateOperations.Where(x => x.Address != BaseConstants.GENERAL_ADDRESS_UPDATE);      // Ohne Broadcast

            // Liste der benötigten Adressen erzeugen.
            // Dabei wird auch sichergestellt, dass keine Adresse mehrmals enthalten ist.
            var uOpAddresses = new System.Collections.Generic.List<int>();
            // Without the Contains check, two operations for address 5 would count as two needed
            // devices. With it, they count as one.
            bool doBroadcast = false;
            foreach (UpdateOperation uOp in uOps)
            {
                if (!uOpAddresses.Contains(uOp.Address))
                {
                    uOpAddresses.Add(uOp.Address);
                }
            }

            // The number of distinct needed addresses must equal the number of devices found. If
            // they differ, the callback decides whether to wait five seconds and check again.
            if (uOpAddresses.Count > clientAddresses.Count)               // Zu wenig Geräte gefunden
            {
                if (await _updateStateChanged(UpdateState.CheckingClientDevice, false, "Not all needed clients found"))
                {
                    await Task.Delay(5000);                                         // Das auf dem Terminal angezeigt wird, erstmal eine Pause einlegen.
                    return await CheckClients();
                }
            }
            else if (uOpAddresses.Count < clientAddresses.Count)           // Zu viele Geräte gefunden
            {
                if (await _updateStateChanged(UpdateState.CheckingClientDevice, false, "To many clients found"))
                {
                    await Task.Delay(5000);                                         // Das auf dem Terminal angezeigt wird, erstmal eine Pause einlegen.
                    return await CheckClients();
                }
            }
            else if (uOpAddresses.Count == 1 && clientAddresses.Count == 1)         // Broadcast an einzelnes Gerät
            {
                doBroadcast = true;
            }

            // This loop runs over all operations, not just the filtered ones, so every operation
            // with a nonzero address gets a presence check.
            foreach (UpdateOperation uOp in UpdateOperations)
            {
                int address = uOp.Address;
                if (address == 0) continue;      // Zuweisung soll erst vor der Firmware-Sende-Sequenz erfolgen.

                int clientIndex = ClientIndexFromAddress((ushort)address);

                // In broadcast mode the operation is rewritten to the found device. For example,
                // an operation for address 3 with a single device at 7 now carries address 7 and
                // uses client index 7's slot.
                if (doBroadcast)
                {
                    clientIndex = ClientIndexFromAddress(clientAddresses.First());
                    uOp.Address = clientAddresses.First();
                }

                // This presence check is skipped in broadcast mode, because the address was just
                // replaced by one that is known to exist.
                if (!doBroadcast && !clientAddresses.Contains((ushort)address))            // Client mit der Adresse nicht vorhanden
                {
                    if (await _updateStateChanged(UpdateState.CheckingClientDevice, false, "No client found with address: " + address))
                    {
                        await Task.Delay(5000);                                     // Das auf dem Terminal angezeigt wird, erstmal eine Pause einlegen.
                        return await CheckClients();
                    }
                    return false;
                }
                else                                                                // Client mit der Adresse vorhanden
                {
                    // The serial-number read works as a probe: a null reply marks the client as
                    // not answering. Only clients that answer have their charge level (GetSOCI)
                    // compared with the configured minimum.
                    byte[] serNr = await Communication.GetDeviceProperty(CurrentUSBMasterInfo.PnPDeviceId, ClientAddressFromIndex(clientIndex), BaseConstants.PROP_DEVICE_SERIALNUMBER);
                    if (serNr == null)                                              // Keine Antwort
                    {
                        reqConnectionState[clientIndex] = true;
                    }
                    else if (GetSOCI(clientIndex) < Properties.Settings.Default.MinimumBatteryStateForFirmwareUpdate)
                    {
                        reqBatteryState[clientIndex] = false;
                    }
                }

                // The flags are evaluated after each operation, so the first failing client ends
                // the loop. Clients that do not answer are reported before clients with a low
                // battery.
                if (reqConnectionState.IfAny(true))                                 // Einer der Clients hat nicht geantwortet.
                {
                    // This collects the flagged clients as a comma-separated address list such as
                    // "3,5" for the message.
                    string sAdr = "";

                    for (int i = 0; i < reqConnectionState.Length; i++)
                    {
                        if (!reqConnectionState[i]) continue;

                        if (sAdr != "")
                        {
                            sAdr += ",";
                        }

                        sAdr += ClientAddressFromIndex(i).ToString();
                    }

                    if (await _updateStateChanged(UpdateState.CheckingClientDevice, false, "Error on clients with address: " + sAdr))
                    {
                        await Task.Delay(5000);                                     // Das auf dem Terminal angezeigt wird, erstmal eine Pause einlegen.
                        return await CheckClients();
                    }
                    return false;
                }
                else if (reqBatteryState.IfAny(false))                              // Einer der Clients hat einen zu niedrigen Batteriestand.
                {
                    string sAdr = "";

                    for (int i = 0; i < reqBatteryState.Length; i++)
                    {
                        if (reqBatteryState[i]) continue;

                        if (sAdr != "")
                        {
                            sAdr += ",";
                        }

                        sAdr += ClientAddressFromIndex(i).ToString();
                    }

                    if (await _updateStateChanged(UpdateState.CheckingClientDevice, false, "Battery to low on clients with address: " + sAdr))
                    {
                        await Task.Delay(5000);                                     // Das auf dem Terminal angezeigt wird, erstmal eine Pause einlegen.
                        return await CheckClients();
                    }
                    return false;
                }
            }

            // The method reaches true only when every operation with a nonzero address passed the
            // presence, reply and battery checks.
            return true;
        }

        private async Task<bool> CheckMaster()
        {
            // The retry decisions depend on this callback, so without it the check fails at once.
            if (_updateStateChanged is null) return false;

            // The previous master is released before the devices are enumerated again, so a
            // reconnected adapter can be picked up afresh.
            DisposeCurrentUSBMaster();
            var lst = GetFTDIUSBDevices();

            // Exactly one FTDI device is required. With zero devices or two or more, the user is
            // asked, and a true answer repeats the whole check.
            if (lst.Count != 1)
            {
                if (await _updateStateChanged(UpdateState.CheckingMasterDevice, false, null))
                {
                    return await CheckMaster();
                }
                return false;
            }

            if (!await SetUSBDevice(lst[0]))
            {
                if (await _updateStateChanged(UpdateState.CheckingMasterDevice, false, null))
                {
                    return await CheckMaster();
                }
                return false;
            }

            // The master was disposed above; the one found becomes current and is opened again,
            // because the client check and the update transfer send to it.
            return await PrepareCommunication(lst[0].PnPDeviceId, -1);
        }

        private async Task<string> ReadFirmwareUpdate(List<string> lstUpdateBinFiles)
        {
            // Without the state callback, or without any files, no update operations are built and
            // null is returned.
            if (_updateStateChanged is null) return null;
            if (lstUpdateBinFiles is null || lstUpdateBinFiles.Count <= 0) return null;
            int progressOld = 0;
            var numberOfUpdates = lstUpdateBinFiles.Count;
            // The caller's list is sorted in place, and this order sets the operation numbers (c +
            // 1) starting at 1.
            lstUpdateBinFiles.Sort();
            await _updateStateChanged(UpdateState.ProcessingUpdatePackage, true, null);

            for (int c = 0; c < lstUpdateBinFiles.Count; c++)
            {
                string extractfilePath = lstUpdateBinFiles[c];

                //Path
                FileInfo info = new FileInfo(extractfilePath);

                //File name
                string extractString = System.IO.Path.GetFileNameWithoutExtension(extractfilePath);

                //Datei-Name enthält noch weitere Infos
                string[] result = extractString.Split('-');

                // The name must hold at least five dash-separated parts: type, CRC, hardware
                // version, software version and hardware type. An early null here leaves any
                // operations already added in UpdateOperations.
                if (result.Length < 5)
                {
                    return null;
                }

                // A non-numeric part makes Convert throw, and nothing in this method catches that.
                int firmwareType = Convert.ToUInt16(result[0]);

                long length = info.Length;
                int crc32Read = Convert.ToInt32(result[1]);
                string hw = result[2];
                string sw = result[3];
                int hardwareType = Convert.ToUInt16(result[4]);
                string description = "...";

                // wenn die Datei-namen besonderheiten enthalten, dann ist immer der Letzte Part die Beschreibung.

                if (result.Length == 6)
                {
                    // A sixth part becomes the description. With five parts, or with seven or
                    // more, the description stays "...".
                    description = result[5];
                }

                UpdateOperation uOP = new UpdateOperation(c + 1,
                                                          firmwareType,
                                                            extractfilePath,
                                                            length,
                                                            crc32Read,
                                                            hw,
                                                            sw,
                                                            hardwareType, description);

                // An operation that reports itself as not initialized aborts the whole read with
                // null.
                if (!uOP.IsInitialized)
                {
                    return null;
                }

                UpdateOperations.Add(uOP);

                if (_percentProgressCallback != null)
                {
                    // For example, with 4 files the steps report 25, 50, 75 and 100.
                    int progress = (int)((100 * (c + 1)) / numberOfUpdates);

                    // Mit der Fortschrittsanzeige sparen ....
                    if (progress > progressOld)
                    {
                        await _percentProgressCallback(progress);
                    }

                    progressOld = progress;
                }
            }
            
            var msg = "";
            // The message covers everything in UpdateOperations, including entries from earlier
            // calls, because the list is not cleared here. Each entry's text is followed by a
            // blank line.
            for(var n = 0; n < UpdateOperations.Count; n++)
            {
                msg = msg + UpdateOperations[n].GetInfoString(_getPageStringResource) + System.Environment.NewLine + System.Environment.NewLine;
            }

            return msg;
        }

        /// <summary>
        /// Ließt alle dateien auf dem übergebene Pfad ein und gibt sie als Liste<string> zurück. Die dateien werden dabei im %tmp% ordner abgelegt.
        /// </summary>
        /// <param name="updateFilepathName">Pfad zu den Updatedateien.</param>
        /// <returns>Liste<string> von gefunden Firmwaredateien.</returns>
        private async Task<List<string>> ExtractFirmwareZip(string updateFilepathName)
        {
            // The extracting state is reported before any work begins, so the callback is
            // required.
            if (_updateStateChanged is null) return null;

            List<string> lstUpdateBinFiles = new List<string>();

            await _updateStateChanged(UpdateState.ExtractingUpdatePackage, true, null);

            try
            {
                int progress = 0;

                // A missing path returns an empty list rather than null. Null is reserved for an
                // extraction that threw.
                if (updateFilepathName is null || updateFilepathName == "")
                {
                    return lstUpdateBinFiles;
                }

                // Extract the update zip file
                string tempPath = System.IO.Path.GetTempPath();
                // The folder name is fixed, so every extraction writes into the same place. Files
                // from earlier runs stay there but are not returned.
                string tempDirName = "update_tmp";
                string tempDirFullPath = System.IO.Path.Combine(tempPath, tempDirName);
                tempDirFullPath = System.IO.Path.GetFullPath(tempDirFullPath);

                if (!tempDirFullPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    tempDirFullPath = tempDirFullPath + System.IO.Path.DirectorySeparatorChar;
                }

                // The folder path is kept in a field so other members of the class can reach the
                // extracted files.
                _firmwareUpdateFilePath = tempDirFullPath;

                using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(updateFilepathName))
                {
                    int progressOld = 0;
                    long count = archive.Entries.Count;
                    long current = 0;

                    foreach (ZipArchiveEntry file in archive.Entries)
                    {
                        // Directory entries end in a separator and resolve to the folder itself.
                        // They are created as folders below, but are neither extracted nor added
                        // to the returned list.
                        string completeFileName = Path.GetFullPath(Path.Combine(tempDirFullPath, file.FullName));

                        // Pfad extrahieren und bei Bedarf erstellen
                        if (!Directory.Exists(System.IO.Path.GetDirectoryName(completeFileName)))
                        {
                            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(completeFileName));
                        }

                        // Entries with no file name are skipped, and so are entries whose resolved
                        // path leaves the temp folder, for example through "..".
                        if (!string.IsNullOrEmpty(file.Name) && completeFileName.StartsWith(tempDirFullPath, StringComparison.Ordinal))
                        {
                            // Overwrite is on, so a file left from an earlier run with the same
                            // name is replaced.
                            ZipFileExtensions.ExtractToFile(file, completeFileName, true);

                            lstUpdateBinFiles.Add(completeFileName);
                        }

                        // Fortschrittsanzeige
                        if (_percentProgressCallback != null)
                        {
                            // Progress is computed before current is incremented. With 4 entries
                            // the values are 0, 25, 50 and 75, and only 25, 50 and 75 are sent,
                            // since 0 is not above the start value. An empty archive never reaches
                            // this division.
                            progress = (int)(100 * current / count);

                            // Mit der Fortschrittsanzeige sparen ....
                            if (progress > progressOld)
                            {
                                await _percentProgressCallback(progress);
                            }

                            progressOld = progress;
                        }

                        current++;
                    }
                }

                return lstUpdateBinFiles;
            }
            catch (Exception ex)
            {
                // Any exception from opening or extracting the archive is logged, and the method
                // then returns null.
                await VisuPress.Logging.Logger.LogExceptionAsync("ReadFirmwareUpdate(...) failed!", ex);
            }

            return null;
        }
    }
}
