/*
 * Drives a jig inspection. Setup loads a fixed set of device JSON files, the inspection and
 * sequence data and the settings. It then checks the version hashes and name cross-references, and
 * builds the ProcessInfo tree that mirrors the sequence. RunAsync loops one unit at a time: start
 * settings, the setup subs, and the main sequences (each main's subs, each sub's commands, each
 * command invoked by reflection). It then runs a pass, fail or retry finalize chosen from the
 * exception raised. NowStatus, WholeInfo and the JigStoreCmdResponse store carry the state shared
 * with the UI and logs. NowStatus.State decides which logs are kept, where they are moved and
 * which sound plays, and ProcessNextPreparateAsync's flags decide whether the loop repeats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using LanteVo.Common;
using LanteVo.Common.Log;
using LanteVo.Properties;
using System.IO.Compression;
using ZXing;
using System.Speech.Synthesis;

namespace LanteVo
{ 
    /// <summary>
    /// Holds the loaded data and run state for one jig. Setup must complete before RunAsync,
    /// because RunAsync dereferences Sequence, Inspection, Settings and ProcessInfo without null
    /// checks.
    /// </summary>
    public sealed class JigController
    {
        //*************
        // Two Variables
        //*************

        public WholeInformation
            WholeInfo { get; private set; }
        /// <summary>
        /// One entry per main, in Sequence.MainNames order, rebuilt by StepSetup. ProcessAsync and
        /// MainTaskAsync index it by main id and TotalTime sums it, so its order must match the
        /// enumeration order of Sequence.SequenceDic.
        /// </summary>
        public ProcessInformation[]
            ProcessInfo { get; private set; }

        /// <summary>
        /// Per-unit run state, cleared by AppStartSettingAsync at the start of each loop. Its State
        /// decides the finalize logs, the Pass or Fail log folder, whether traceability data is
        /// applied or reverted, and the sound played in AppEndSettingAsync.
        /// </summary>
        public Status
            NowStatus { get; private set; }


        //***************
        // Three Variables
        //***************

        public ProcessInformation
            SetupProcessInfo { get; private set; }

        /// <summary>
        /// Device definitions keyed by their JsonName. CmdTaskAsync resolves a command's base name
        /// here and ConfirmDisconnection walks the same keys. A repeated JsonName makes
        /// Dictionary.Add throw in JsonSetup, and that reaches the caller of Setup as a
        /// JigCustomException.
        /// </summary>
        private Dictionary<string, JigJsonBase>
            JigLoadData { get; set; }
        /// <summary>
        /// Maps each sub name to its ordered (base name, command name) pairs. Every sub list held
        /// by Sequence is resolved through InspectDic.
        /// </summary>
        private JigJsonInspectionData
            Inspection { get; set; }
        /// <summary>
        /// Main and sub ordering, the setup, finalize and next-preparation sub lists, and per-main
        /// flags such as IsMulti, IsRetry, WaitNames and SkipTo.
        /// </summary>
        private JigJsonSequenceData
            Sequence { get; set; }
        /// <summary>
        /// Loaded once per JsonSetup call. AppStartSettingAsync calls Setup and later StartLog on
        /// every entry in list order, on each loop.
        /// </summary>
        private List<SettingBase>
            Settings { get; set; }

        /// <summary>
        /// Maps JigFactoryIni.LineSettings.Inspection to the code SetFailureSetup uses as a StepNo
        /// prefix and, padded to two digits, as the process code. Some names share a code; SI3 and
        /// CarloFwWrite both give "5", so they select the same StepNoMaster rows.
        /// </summary>
        private readonly Dictionary<string, string> setFailureProcessCode
            = new Dictionary<string, string> {
                { "PI", "1" }, { "DI", "2" }, { "SI1", "3" }, { "SI2", "4" }, { "SI3", "5" }, { "CarloFwWrite", "5" },
                { "NoisePlay", "6" }, { "SLCD", "6" }, { "HVT", "7" }, { "CMT", "8" }
            };

        /// <summary>
        /// Created and started by ProcessAsync, so it is null until the first main run.
        /// PassFinalizeAsync, FailFinalizeAsync and RetryFinalizeAsync stop it and copy its elapsed
        /// time into NowStatus.Time.
        /// </summary>
        private Stopwatch
            TotalTimeStopwatch { get; set; }

        /// <summary>
        /// Plays the pass or fail sound at the end of AppEndSettingAsync.
        /// </summary>
        private JigSound
            SoundPlayer { get; set; }
        /// <summary>
        /// Given the first installed voice and a slowed rate by VoiceSetup.
        /// </summary>
        private SpeechSynthesizer
            SpeechPlayer { get; set; }

        private string
            StepNoMaster
        {
            // Built again on every read from JigCommon.SequencePathBase, so it follows that base
            // path. SetFailureSetup reads the CSV found here.
            get { return JigCommon.SequencePathBase + "/" + "StepNoMaster.csv"; }
        }

        // ====================================


        public JigController()
        {
            // Only containers are created here. Sequence, Inspection, Settings and ProcessInfo
            // stay null until Setup or Reset runs.
            WholeInfo = new WholeInformation();
            NowStatus = new Status();

            JigLoadData = new Dictionary<string, JigJsonBase>();
            SoundPlayer = new JigSound();
            SpeechPlayer = new SpeechSynthesizer();
        }

        /// <summary>
        /// Order matters. JsonSetup fills JigLoadData, Inspection and Sequence, which VersionSetup
        /// hashes, JsonDiffSetup cross-checks, and StepSetup and SetFailureSetup walk. Each step
        /// wraps its own failures in JigCustomException, so this catch only passes them on.
        /// </summary>
        public void Setup()
        {
            try
            {
                JsonSetup();
                VersionSetup();
                JsonDiffSetup();

                StepSetup();
                VoiceSetup();
                LogSetup();
                SetFailureSetup();
            }
            catch (JigCustomException)
            {
                throw;
            }
        }

        /// <summary>
        /// Same reload chain as Setup but without LogSetup. NwLog is not started again, and
        /// leftover tmp files and Tmp folders are not moved to Dust.
        /// </summary>
        public void Reset()
        {
            try
            {
                JsonSetup();
                VersionSetup();
                JsonDiffSetup();

                StepSetup();
                VoiceSetup();
                SetFailureSetup();
            }
            catch (JigCustomException)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Deletes the ticket file that PicsyTicketSetup reads from ../Cert/ when the server
        /// setting lacks "Verification". The path is relative to the process working directory, and
        /// a missing file is skipped.
        /// </summary>
        public async Task BeforeExit()
        {
            var path = "../Cert/";
            var filename = "ticket";

            var file = path + filename;
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            await Task.Delay(0);
        }

        public async Task AfterExit()
        {
            await Task.Delay(0);
        }

        // ====================================

        private string[]
            ReadEndStr
        { get; } = { "\r\n", "\n", "\r" };


        // ====================================

        private void JsonSetup()
        {
            // Each device definition is created, loads itself through Setup, and is filed under
            // its JsonName. After that come the inspection and sequence data and the settings. A
            // failure anywhere stops the method with JigLoadData partly filled, and any exception
            // that is not a JigCustomException is wrapped in one.
            try
            {
                // A fresh dictionary on every call lets Reset reload without Dictionary.Add
                // hitting keys from the previous load.
                JigLoadData = new Dictionary<string, JigJsonBase>();

                var diag = new JigJsonDiag();
                diag.Setup();
                JigLoadData.Add(diag.JsonName, diag);

                var diagAuth = new JigJsonDiagAuth();
                diagAuth.Setup();
                JigLoadData.Add(diagAuth.JsonName, diagAuth);

                var kernelDiag = new JigJsonKernelDiag();
                kernelDiag.Setup();
                JigLoadData.Add(kernelDiag.JsonName, kernelDiag);

                var netLoad = new JigJsonNetworkLoader();
                netLoad.Setup();
                JigLoadData.Add(netLoad.JsonName, netLoad);

                var emc = new JigJsonEmc();
                emc.Setup();
                JigLoadData.Add(emc.JsonName, emc);

                var eapSoc = new JigJsonEapSoc();
                eapSoc.Setup();
                JigLoadData.Add(eapSoc.JsonName, eapSoc);

                var arbi = new JigJsonArbitrary();
                arbi.Setup();
                JigLoadData.Add(arbi.JsonName, arbi);

                var picsy = new JigJsonPicsy();
                picsy.Setup();
                JigLoadData.Add(picsy.JsonName, picsy);

                var pic = new JigJsonPic();
                pic.Setup();
                JigLoadData.Add(pic.JsonName, pic);

                var eap = new JigJsonEap();
                eap.Setup();
                JigLoadData.Add(eap.JsonName, eap);

                var barcode = new JigJsonBarcode();
                barcode.Setup();
                JigLoadData.Add(barcode.JsonName, barcode);

                var hdmiTester = new JigJsonHdmiTester();
                hdmiTester.Setup();
                JigLoadData.Add(hdmiTester.JsonName, hdmiTester);

                var eMs = new JigJsonElectricalSafetyMultiAnalyzer();
                eMs.Setup();
                JigLoadData.Add(eMs.JsonName, eMs);

                var fanTest = new JigJsonFanTester();
                fanTest.Setup();
                JigLoadData.Add(fanTest.JsonName, fanTest);

                var groundBond = new JigJsonGroundBondTester();
                groundBond.Setup();
                JigLoadData.Add(groundBond.JsonName, groundBond);

                var drive = new JigJsonDrive();
                drive.Setup();
                JigLoadData.Add(drive.JsonName, drive);

                var plc = new JigJsonPlc();
                plc.Setup();
                JigLoadData.Add(plc.JsonName, plc);

                var raspi = new JigJsonRaspberryPi();
                raspi.Setup();
                JigLoadData.Add(raspi.JsonName, raspi);

                var rfid = new JigJsonRfid();
                rfid.Setup();
                JigLoadData.Add(rfid.JsonName, rfid);

                var smallDiag = new JigJsonSmallDiag();
                smallDiag.Setup();
                JigLoadData.Add(smallDiag.JsonName, smallDiag);

                var starChart = new JigJsonStarChart();
                starChart.Setup();
                JigLoadData.Add(starChart.JsonName, starChart);

                var sftpLsDiag = new JigJsonSftpLsiDiag();
                sftpLsDiag.Setup();
                JigLoadData.Add(sftpLsDiag.JsonName, sftpLsDiag);

                var sftpSoundPlayer = new JigJsonSftpSoundPlayer();
                sftpSoundPlayer.Setup();
                JigLoadData.Add(sftpSoundPlayer.JsonName, sftpSoundPlayer);

                var pSys = new JigJsonProductionSystem();
                pSys.Setup();
                JigLoadData.Add(pSys.JsonName, pSys);

                var printer = new JigJsonNgPrinter();
                printer.Setup();
                JigLoadData.Add(printer.JsonName, printer);

                var weight = new JigJsonWeightHv60Kgv();
                weight.Setup();
                JigLoadData.Add(weight.JsonName, weight);

                var cg6000 = new JigJsonWeightCg6000();
                cg6000.Setup();
                JigLoadData.Add(cg6000.JsonName, cg6000);


                //**************************
                // Inspection, Sequence setup
                //**************************

                Inspection = new JigJsonInspectionData();
                // Inspection and Sequence are loaded after all device files, since VersionSetup
                // and JsonDiffSetup need all three.
                Inspection.Setup();

                Sequence = new JigJsonSequenceData();
                Sequence.Setup();


                //**************
                // Setting setup
                //**************

                Settings = new List<SettingBase>();

                // The settings list was just replaced, so each call swaps in newly loaded setting
                // objects rather than adding to the old ones.
                var trace = new JigTraceabilitySafety();
                trace.Load();
                Settings.Add(trace);

                var regisSet = new PlcRegisterSetting();
                regisSet.Load();
                Settings.Add(regisSet);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Reads version.txt under SequencePathBase/&lt;Inspection&gt;, and in release mode checks
        /// its hash lines against the loaded data. A second version.txt directly under
        /// SequencePathBase supplies only the package version, from its first line.
        /// </summary>
        private void VersionSetup()
        {
            try
            {
                var path = Path.Combine(
                    JigCommon.SequencePathBase, JigFactoryIni.LineSettings.Inspection, "version.txt");

                if (File.Exists(path))
                {
                    var lineList = new List<string>();

                    using (var sr = new StreamReader(path))
                    {
                        const char
                            comment = '#';

                        var
                            key = string.Empty;

                        string
                            line;
                        // A line starting with '#' is skipped and a line starting with '$' becomes
                        // the current key. Lines under "$ Hash" are collected in order. Any other
                        // line goes to SetVersionInfo with the current key, so when a key has
                        // several lines the last one is kept.
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.First() == comment)
                            {
                                continue;
                            }

                            if (line.First() == '$')
                            {
                                key = line;
                                continue;
                            }

                            if (key == "$ Hash")
                            {
                                lineList.Add(line);
                                continue;
                            }

                            WholeInfo.SetVersionInfo(key, line);
                        }
                    }

                    // Only release mode enforces the hashes. The first collected hash line must
                    // equal the device-plus-inspection hash and the second the
                    // inspection-plus-sequence hash; further lines are ignored.
                    if (JigConfigSetting.IsRelease)
                    {
                        if (lineList.Count < 2)
                        {
                            throw new ArgumentException(
                                "It is release mode. But hash data is not included in \"version.txt\".");
                        }

                        var sequenceHash = Sequence.JsonHashData.ToByteString();
                        var inspectionHash = Inspection.JsonHashData.ToByteString();
                        byte[]
                            jigHash = null;

                        // XORs every device hash byte by byte into an array the length of the
                        // first device's hash, so the result does not depend on JigLoadData's
                        // enumeration order. For example, first bytes 0x0F and 0xF0 combine to
                        // 0xFF.
                        foreach (var data in JigLoadData.Values)
                        {
                            if (jigHash == null)
                            {
                                jigHash = new byte[data.JsonHashData.Length];
                            }

                            for (int i = 0; i < data.JsonHashData.Length; i++)
                            {
                                jigHash[i] ^= data.JsonHashData[i];
                            }
                        }

                        // Each combined value is the ToByteString text of one hash followed by the
                        // other, passed through ToSHA256ComputeHash and compared as a string with
                        // the matching version.txt line.
                        var testDetailHash = (jigHash.ToByteString() + inspectionHash).ToSHA256ComputeHash();
                        var testHash = (inspectionHash + sequenceHash).ToSHA256ComputeHash();

                        if (lineList[0] != testDetailHash)
                        {
                            throw new ArgumentException("Detail & Inspection hash different.");
                        }

                        if (lineList[1] != testHash)
                        {
                            throw new ArgumentException("Inspection & Sequence hash different.");
                        }
                    }
                }
                else
                {
                    // Outside release mode a missing file is accepted, and the version properties
                    // keep the placeholder texts set by WholeInformation.
                    if (JigConfigSetting.IsRelease)
                    {
                        throw new FileNotFoundException(
                            "It is release mode. But \"version.txt\" does not exist.");
                    }
                }

                // This second file is optional in every mode, and only its first line is read.
                var path2 = Path.Combine(JigCommon.SequencePathBase, "version.txt");
                if (File.Exists(path2))
                {
                    using (var sr = new StreamReader(path2))
                    {
                        string
                            line;
                        if ((line = sr.ReadLine()) != null)
                        {
                            WholeInfo.SetVersionInfo("$ Inspection Version", line);
                        }
                    }
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        // Json diff.C
        private void JsonDiffSetup()
        {
            // Checks every sub-name list that RunAsync later resolves through
            // Inspection.InspectDic against the inspection keys. It then checks every (base,
            // command) pair in the inspection against JigLoadData, so a bad name fails during
            // Setup rather than partway through a unit.
            try
            {
                var inspList = Inspection.InspectDic.Keys.ToArray();

                // JsonDiff structure 1:
                JigCommon.ArrayContailns(inspList, Sequence.SetupSubName, 
                    Inspection.JsonName, Sequence.JsonName);
                JigCommon.ArrayContailns(inspList, Sequence.SetupFailFinalizeSubName,
                    Inspection.JsonName, Sequence.JsonName);
                JigCommon.ArrayContailns(inspList, Sequence.SetupRetryFinalizeSubName,
                    Inspection.JsonName, Sequence.JsonName);
                JigCommon.ArrayContailns(inspList, Sequence.PassFinalizeSubName,
                    Inspection.JsonName, Sequence.JsonName);
                JigCommon.ArrayContailns(inspList, Sequence.FailFinalizeSubName,
                    Inspection.JsonName, Sequence.JsonName);
                JigCommon.ArrayContailns(inspList, Sequence.RetryFinalizeSubName,
                    Inspection.JsonName, Sequence.JsonName);
                JigCommon.ArrayContailns(inspList, Sequence.NextPreparateSubName,
                    Inspection.JsonName, Sequence.JsonName);

                // JsonDiff structure 2:
                foreach (var subsen in Sequence.SequenceDic.Values)
                {
                    // Each main contributes its own sub list plus its override finalize lists,
                    // which FailFinalizeAsync and RetryFinalizeAsync may run instead of the global
                    // lists.
                    JigCommon.ArrayContailns(inspList, subsen.SubNames,
                        Inspection.JsonName, Sequence.JsonName);
                    JigCommon.ArrayContailns(inspList, subsen.OverrideFailFinalize,
                        Inspection.JsonName, Sequence.JsonName);
                    JigCommon.ArrayContailns(inspList, subsen.OverrideRetryFinalize,
                        Inspection.JsonName, Sequence.JsonName);
                }

                // Sequence diff
                foreach (var inspect in Inspection.InspectDic.Values)
                {
                    foreach (var item in inspect)
                    {
                        // A missing device file and a missing command are reported separately.
                        // CmdTaskAsync indexes both dictionaries directly, so these are the
                        // lookups it would otherwise fail on.
                        if (JigLoadData.ContainsKey(item.Item1))
                        {
                            if (!JigLoadData[item.Item1].CmdList.ContainsKey(item.Item2))
                            {
                                throw new ArgumentException("\"" + item.Item1 + "." + item.Item2 +
                                    "\" of \"inspection\" is not include in \"" +
                                    JigLoadData[item.Item1].JsonName + "\"");
                            }
                        }
                        else
                        {
                            throw new ArgumentException("\"" + item.Item1 +
                                "\" of \"inspection\" is not found file name \"");
                        }
                    }
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }


        /// <summary>
        /// Builds the display and timing tree. SetupProcessInfo gets one sub per setup sub name.
        /// ProcessInfo gets one entry per main, each holding its subs, and each sub holds its
        /// commands from InspectDic. The indexes in this tree are the main, sub and command ids
        /// that ProcessAsync, MainTaskAsync and SubTaskAsync record in NowStatus; setup subs get no
        /// Cmd array.
        /// </summary>
        private void StepSetup()
        {
            try
            {
                // JigMonitorForm で必要
                SetupProcessInfo = new ProcessInformation
                {
                    Name = "Setup"
                };

                {
                    var subNames = Sequence.SetupSubName;
                    var subLength = subNames.Length;
                    SetupProcessInfo.Sub = new SubProcessInformation[subLength];

                    for (int s = 0; s < subLength; s++)
                    {
                        SetupProcessInfo.Sub[s] = new SubProcessInformation
                        {
                            Name = subNames[s]
                        };
                    }
                }

                var mainNames = Sequence.MainNames;
                var mainLength = mainNames.Length;
                ProcessInfo = new ProcessInformation[mainLength];

                for (int m = 0; m < mainLength; m++)
                {
                    ProcessInfo[m] = new ProcessInformation
                    {
                        Name = mainNames[m]
                    };

                    // A main listed in MainNames but absent from SequenceDic, or a sub absent from
                    // InspectDic, throws KeyNotFoundException here, which is wrapped into
                    // JigCustomException.
                    var subNames = Sequence.SequenceDic[mainNames[m]].SubNames;
                    var subLength = subNames.Length;
                    ProcessInfo[m].Sub = new SubProcessInformation[subLength];

                    for (int s = 0; s < subLength; s++)
                    {
                        ProcessInfo[m].Sub[s] = new SubProcessInformation
                        {
                            Name = subNames[s]
                        };

                        var cmdList = Inspection.InspectDic[subNames[s]];
                        var cmdLength = cmdList.Length;
                        ProcessInfo[m].Sub[s].Cmd = new CmdProcessInformation[cmdLength];

                        for (int i = 0; i < cmdLength; i++)
                        {
                            ProcessInfo[m].Sub[s].Cmd[i] = new CmdProcessInformation
                            {
                                BaseName = cmdList[i].Item1,
                                CmdName = cmdList[i].Item2
                            };
                        }
                    }
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }


        /// <summary>
        /// Picks the first installed voice; with none installed, First throws and Setup fails. Rate
        /// -3 lies in SpeechSynthesizer's -10 to 10 range and is slower than the default 0.
        /// </summary>
        private void VoiceSetup()
        {
            try
            {
                var voiceInfo = SpeechPlayer.GetInstalledVoices().First();
                SpeechPlayer.SelectVoice(voiceInfo.VoiceInfo.Name);
                SpeechPlayer.Rate = -3;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Runs from AppStartSettingAsync at the start of every loop, right after
        /// JigStoreCmdResponse.Reset. A PicsyServer setting containing "Verification" takes the
        /// ticket and certificate from a zip under ../Cert/; any other setting reads a plain
        /// two-line ticket file.
        /// </summary>
        private void PicsyTicketSetup()
        {
            try
            {
                if (Properties.Settings.Default.PicsyServer.Contains("Verification"))
                {
                    var certPath = "../Cert/";
                    if (Directory.Exists(certPath))
                    {
                        // Only the first matching zip is opened. Directory.GetFiles does not
                        // guarantee any order of its results.
                        var verificationFiles = Directory.GetFiles(certPath, "*ticket*.zip");
                        if (verificationFiles.Length > 0)
                        {
                            using (var archive = ZipFile.OpenRead(verificationFiles.First()))
                            {
                                foreach (var file in archive.Entries)
                                {
                                    // get ticket
                                    if (file.FullName.Contains("ticket"))
                                    {
                                        using (var sr = new StreamReader(file.Open()))
                                        {
                                            // The user id is the text after the last '_' of the
                                            // entry name, so entry "x_y_z" gives "z". The ticket
                                            // is the entry's first line, and when several entries
                                            // match, the last one processed sets both.
                                            JigStoreCmdResponse.Picsy.UserId.Data
                                                = file.FullName.Split('_').Last();
                                            JigStoreCmdResponse.Picsy.Ticket.Data
                                                = sr.ReadLine();
                                        }
                                    }

                                    // get pem
                                    if (file.FullName.Contains("pem"))
                                    {
                                        // The destination is resolved to a full path and must stay
                                        // under the certificate folder, so an entry named
                                        // "../x.pem" is refused with IOException. An existing file
                                        // at the destination is overwritten.
                                        var certRoot = Path.GetFullPath(certPath);
                                        var destination = Path.GetFullPath(Path.Combine(certRoot, file.FullName));
                                        if (!destination.StartsWith(certRoot, StringComparison.OrdinalIgnoreCase))
                                        {
                                            throw new IOException(
                                                "Archive entry is outside the certificate directory: " + file.FullName);
                                        }

                                        file.ExtractToFile(destination, true);

                                        // CertificatePath stores the relative form, certPath plus
                                        // the entry name, not the resolved destination.
                                        JigStoreCmdResponse.Picsy.CertificatePath.Data
                                            = certPath + file.FullName;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Line one of ../Cert/ticket is the user id and line two the ticket. A missing
                    // folder or file only shows a message box and sets neither value.
                    var certPath = "../Cert/";
                    var certFile = "ticket";
                    var certFilePath = certPath + certFile;
                    if (Directory.Exists(certPath))
                    {
                        if (File.Exists(certFilePath))
                        {
                            using (var sr = new StreamReader(certFilePath))
                            {
                                JigStoreCmdResponse.Picsy.UserId.Data = sr.ReadLine();
                                JigStoreCmdResponse.Picsy.Ticket.Data = sr.ReadLine();

                                // A ticket ending in TIME plus zero or more digits is accepted
                                // only for PreNetLoadDL, which then removes every TIME<digits>
                                // run, so "abcTIME42" becomes "abc". PreNetLoadDL without that
                                // ending is rejected, and so is the ending on any other
                                // inspection.
                                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.Ticket.Data) && Regex.IsMatch(JigStoreCmdResponse.Picsy.Ticket.Data, "TIME[0-9]*$"))
                                {
                                    if (JigFactoryIni.LineSettings.Inspection == "PreNetLoadDL")
                                    {
                                        JigStoreCmdResponse.Picsy.Ticket.Data = Regex.Replace(JigStoreCmdResponse.Picsy.Ticket.Data, "TIME[0-9]*", string.Empty, RegexOptions.Singleline);
                                    }
                                    else
                                    {
                                        throw new ArgumentException("FAIL:Jig software configuration is strange(error1)");
                                    }
                                }
                                else if (JigFactoryIni.LineSettings.Inspection == "PreNetLoadDL")
                                {
                                    throw new ArgumentException("FAIL:Jig software configuration is strange(error2)");
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show("no ticket file");
                        }
                    }
                    else
                    {
                        MessageBox.Show("no ticket Directory");
                    }
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }


        /// <summary>
        /// Starts NwLog, then moves leftovers into one timestamped Dust folder. These are the
        /// non-empty files in the relative tmp folder and this jig's folders under LogPath/Tmp. The
        /// Dust subfolder is created only when something is moved, and zero-length files stay in
        /// tmp.
        /// </summary>
        private void LogSetup()
        {
            try
            {
                NwLog.Instance.Startup();


                // Dust 移動
                var tmp = new DirectoryInfo("tmp");
                var dust = Properties.Settings.Default.LogPath + "/Dust/";
                var saveDust = dust + $"{JigFactoryIni.LineSettings.Inspection}_{JigFactoryIni.LineSettings.LineCode}_{JigFactoryIni.LineSettings.JigNumber}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}";

                if (!Directory.Exists(dust))
                {
                    Directory.CreateDirectory(dust);
                }

                // GetFiles throws when the tmp folder does not exist, and that makes Setup fail.
                foreach (var file in tmp.GetFiles())
                {
                    if (file.Length > 0)
                    {
                        if (!Directory.Exists(saveDust))
                        {
                            Directory.CreateDirectory(saveDust);
                        }

                        File.Move(file.FullName, saveDust + "/" + file.Name);
                    }
                }


                // フォルダ 移動
                var startPath = Properties.Settings.Default.LogPath + "/Tmp/";

                if (!Directory.Exists(startPath))
                {
                    Directory.CreateDirectory(startPath);
                }

                var startDir = new DirectoryInfo(startPath);

                // The wildcard matches the folder names RunAsync builds, such as "SI1_L2_05_*", so
                // folders of other jigs sharing LogPath are left alone.
                foreach (var dir in startDir.GetDirectories($"{JigFactoryIni.LineSettings.Inspection}_{JigFactoryIni.LineSettings.LineCode}_{JigFactoryIni.LineSettings.JigNumber}*"))
                {
                    if (!Directory.Exists(saveDust))
                    {
                        Directory.CreateDirectory(saveDust);
                    }

                    Directory.Move(dir.FullName, saveDust + "/" + dir.Name);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Loads this inspection's StepNoMaster rows into ProductionSystem.StepNo. It then checks
        /// that every main/sub pair of the sequence, and each pass-finalize sub, has a row keyed
        /// "Main : Sub".
        /// </summary>
        private void SetFailureSetup()
        {
            try
            {
                // プロ設以外はスルーする
                if (!JigFactoryIni.FeatureSettings.Pdm.CheckStepNo)
                {
                    return;
                }

                JigLogManager.Instance.SetInfoAsync("Check Step No start.");

                JigStoreCmdResponse.ProductionSystem.StepNo.Data = new Dictionary<string, Tuple<string, string>>();
                JigStoreCmdResponse.ProductionSystem.ProcessCode.Reset();

                // An inspection without a code stops Setup, because no StepNo rows could be
                // selected for it.
                if (!setFailureProcessCode.ContainsKey(JigFactoryIni.LineSettings.Inspection))
                {
                    var message = "Inspection does not contained in error code. Inspection:[" + JigFactoryIni.LineSettings.Inspection + "]";
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new ArgumentException(message);
                }

                // Reads StepNoMaster as Shift_JIS and skips the header line. It splits each row on
                // commas and keeps column 6 as the process name, column 2 as the step number and
                // column 1 as the error number, each with quotes removed. The query is lazy and
                // runs at ToDictionary below, where a row with fewer than seven fields throws
                // IndexOutOfRangeException.
                var exsp = File.ReadAllLines(StepNoMaster, Encoding.GetEncoding("Shift_JIS")).Skip(1).Select(stepNoFileLine => new { sNoFL = stepNoFileLine, splitStepNo = stepNoFileLine.Split(',') }).Select(b => new { ProcessName = b.splitStepNo[6].Replace("\"", string.Empty), StepNo = b.splitStepNo[2].Replace("\"", string.Empty), ErrNo = b.splitStepNo[1].Replace("\"", string.Empty) });

                var inspectionNo = setFailureProcessCode[JigFactoryIni.LineSettings.Inspection];

                // For SI1 the code "3" is stored as "03"; a two-digit code is stored unchanged.
                JigStoreCmdResponse.ProductionSystem.ProcessCode.Data = inspectionNo.PadLeft(2, '0');
                JigLogManager.Instance.SetDebugAsync("InspectionNo is " + inspectionNo + ".");
                // A row is kept when its step number begins with the code as text. A repeated
                // process name among the kept rows makes ToDictionary throw ArgumentException,
                // which leaves this method as a JigCustomException.
                JigStoreCmdResponse.ProductionSystem.StepNo.Data = exsp.Where(x => x.StepNo.StartsWith(inspectionNo)).ToDictionary(x => x.ProcessName, x => new Tuple<string, string>(x.StepNo, x.ErrNo));

                var 
                    divide = " : ";

                // The key must match the CSV text exactly, including the spaces around the colon:
                // main "A" with sub "B" is looked up as "A : B".
                foreach (var Sqnc in Sequence.SequenceDic)
                {
                    var Mn = Sqnc.Key;
                    var Sb = Sqnc.Value.SubNames;
                    for (var i = 0; i < Sb.Count(); i++)
                    {
                        if (!JigStoreCmdResponse.ProductionSystem.StepNo.Data.ContainsKey(Mn + divide + Sb[i]))
                        {
                            var message = "StepNo does not find in error code. MainName:[" + Mn + "]/SubName:[" + Sb[i] + "]";
                            JigLogManager.Instance.SetErrorAsync(message);
                            throw new ArgumentException(message);
                        }
                    }
                }
                
                // Pass-finalize subs are checked under GetPassFinalizeMainName, the same main name
                // PassFinalizeAsync reports to the production system.
                for (var i = 0; i < Sequence.PassFinalizeSubName.Count(); i++)
                {
                    if (!JigStoreCmdResponse.ProductionSystem.StepNo.Data.ContainsKey(Sequence.GetPassFinalizeMainName + divide + Sequence.PassFinalizeSubName[i]))
                    {
                        var message = "StepNo does not find in error code. MainName:[" + Sequence.GetPassFinalizeMainName + "]/SubName:[" + Sequence.PassFinalizeSubName[i] + "]";
                        JigLogManager.Instance.SetErrorAsync(message);
                        throw new ArgumentException(message);
                    }
                }

                JigLogManager.Instance.SetInfoAsync("Check Step No end.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }


        // ====================================


        public class WholeInformation
        {
            /// <summary>
            /// Starts in standby with nothing requested. RunAsync clears IsStandBy before setup and
            /// AppEndSettingAsync sets it again, and CanExit and CanEnd wait on it.
            /// </summary>
            public WholeInformation()
            {
                PassCount = 0;
                FailCount = 0;

                IsLoop = false;
                IsAbort = false;
                IsExit = false;
                IsStandBy = true;
                IsStart = false;
                IsReload = false;

                SeqAppVersion = "Is not set sequence application version.";
                SeqDataVersion = "Is not set sequence data version.";
                SeqDataType = "Is not set sequence data type.";

                RetryHolder = new JigWholeRetryHolder();
            }


            /// <summary>
            /// Kept across loops. PassFinalizeAsync adds a pass only after all pass subs succeed,
            /// while FailFinalizeAsync adds a fail on every call, including the reload and reboot
            /// paths.
            /// </summary>
            public int PassCount { get; set; }
            public int FailCount { get; set; }

            public string SeqAppVersion { get; private set; }
            public string SeqDataVersion { get; private set; }
            public string SeqDataType { get; private set; }
            public string SeqPackageVersion { get; private set; }

            /// <summary>
            /// Shared with the UI and the run loop. IsLoop decides whether RunAsync repeats,
            /// IsStart, IsExit and IsReload end the waits in ProcessNextPreparateAsync, and IsAbort
            /// is read by ThrowIfAbort.
            /// </summary>
            public bool IsLoop { get; set; }
            public bool IsAbort { get; set; }
            public bool IsExit { get; set; }
            public bool IsStandBy { get; set; }
            public bool IsStart { get; set; }
            public bool IsReload { get; set; }

            /// <summary>
            /// ProcessSetupAsync and ProcessAsync call UpdateRetry, and RunAsync asks CanRetry to
            /// choose the retry or fail finalize. AppStartSettingAsync calls Retried and the fail
            /// and pass finalizes call Finished.
            /// </summary>
            public JigWholeRetryHolder RetryHolder { get; set; }


            // ====================================


            // 全体の終了
            public async Task<bool> CanExit()
            {
                // Raises IsExit, asks JigTaskMonitor to stop, then polls IsStandBy every 100 ms.
                // If standby is not reached within AbortTimeOutMs (100000 ms, 100 s), IsExit is
                // cleared again and false is returned.
                var timeout = new Stopwatch();
                var result = true;

                IsExit = true;
                await JigTaskMonitor.ForceExit();

                timeout.Start();
                while (!IsStandBy)
                {
                    if (timeout.ElapsedMilliseconds > AbortTimeOutMs)
                    {
                        IsExit = false;
                        return false;
                    }

                    await Task.Delay(100);
                }

                return result;
            }

            // Abort用
            public async Task<bool> CanEnd()
            {
                // Same wait as CanExit but through IsAbort and JigTaskMonitor.ForceEnd.
                // SubTaskAsync's ThrowIfAbort checks stop a running sequence at its next command
                // boundary.
                var timeout = new Stopwatch();
                var result = true;

                IsAbort = true;
                await JigTaskMonitor.ForceEnd();

                timeout.Start();
                while (!IsStandBy)
                {
                    if (timeout.ElapsedMilliseconds > AbortTimeOutMs)
                    {
                        IsAbort = false;
                        return false;
                    }

                    await Task.Delay(100);
                }

                return result;
            }

            // Abort用
            public void ThrowIfAbort()
            {
                // Throws a plain ArgumentException, which SubTaskAsync wraps into
                // JigCustomException. The abort therefore follows the normal failure path,
                // including retry or fail finalize.
                if (IsAbort)
                {
                    throw new ArgumentException("Executing Abort!!!");
                }
            }

            /// <summary>
            /// Keys must match exactly, including the "$ " prefix used in version.txt, and unknown
            /// keys are ignored. Export Version and Inspection Version are also copied into
            /// JigCommon.
            /// </summary>
            public void SetVersionInfo(string key, string value)
            {
                switch (key)
                {
                    case "$ App Version":
                        SeqAppVersion = value;
                        break;

                    case "$ Export Version":
                        SeqDataVersion = value;
                        JigCommon.SeqVersion = value;
                        break;

                    case "$ Export Type":
                        SeqDataType = value;
                        break;

                    case "$ Inspection Version":
                        SeqPackageVersion = value;
                        JigCommon.SeqPackageVersion = value;
                        break;
                }
            }
        }

        // ====================================


        public class Status
        {
            /// <summary>
            /// Unit-level states. RunAsync moves through WAIT, SETUP and RUN, then PASSING to
            /// PASSED, FAILING to FAILED, or RETRYING to RETRIED. ENDING precedes RELOAD or IDLE
            /// for reload and reboot requests.
            /// </summary>
            public enum STATE
            {
                WAIT,
                SETUP,
                CONNECT,
                RUN,
                ENDING,
                PASSING,
                FAILING,
                RETRYING,
                PASSED,
                FAILED,
                RETRIED,
                RELOAD,
                IDLE
            }

            /// <summary>
            /// Judge derived from STATE by the State setter and stored in
            /// JigStoreCmdResponse.Common.Result.
            /// </summary>
            public enum RESULT
            {
                UNKNOWN,
                PASS,
                FAIL
            }


            public Status()
            {
                Clear();
            }


            /// <summary>
            /// Ids of mains shown as active: multi mains while they run, and the current single
            /// main, pruned by ProcessAsync. ProcessAsync's finally reads the first listed id that
            /// still has a sub entry.
            /// </summary>
            public List<int>
                MainIdList { get; set; }
            /// <summary>
            /// Main id to the index of its current sub. MainTaskAsync adds the entry, updates it
            /// per sub and removes it only on success, so a failed main keeps pointing at its
            /// failing sub.
            /// </summary>
            public Dictionary<int, int>
                SubIdDic { get; set; }
            /// <summary>
            /// (main id, sub id) to the index of the current command. SubTaskAsync removes the
            /// entry only after every command succeeds, which lets MainTaskAsync name the failing
            /// command.
            /// </summary>
            public Dictionary<Tuple<int, int>, int>
                CmdIdDic { get; set; }

            public TimeSpan
                Time { get; set; }
            public Stopwatch
                Timer { get; set; }

            /// <summary>
            /// The state lives in JigStoreCmdResponse.Common.State, and every assignment also
            /// rewrites Common.Result. PASSED gives PASS; FAILED, RETRIED, RELOAD and IDLE give
            /// FAIL; any other state gives UNKNOWN.
            /// </summary>
            public STATE
                State
            {
                get { return JigStoreCmdResponse.Common.State.Data; }
                set
                {
                    JigStoreCmdResponse.Common.State.Data = value;

                    switch (value)
                    {
                        case STATE.PASSED:
                            JigStoreCmdResponse.Common.Result.Data = RESULT.PASS;
                            break;
                        case STATE.FAILED:
                        case STATE.RETRIED:
                        case STATE.RELOAD:
                        case STATE.IDLE:
                            JigStoreCmdResponse.Common.Result.Data = RESULT.FAIL;
                            break;

                        default:
                            JigStoreCmdResponse.Common.Result.Data = RESULT.UNKNOWN;
                            break;
                    }
                }
            }

            public string
                StartTime { get; private set; }
            public string
                EndTime { get; private set; }

            /// <summary>
            /// True only for FAILED, PASSED and RETRIED. RELOAD and IDLE report FAIL as a result
            /// but are not counted here.
            /// </summary>
            public bool
                IsFilnalized
            {
                get { return State == STATE.FAILED || State == STATE.PASSED || State == STATE.RETRIED; }
            }


            public void StartTimeSet()
            {
                StartTime = DateTimeGet();
            }

            public void EndTimeSet()
            {
                EndTime = DateTimeGet();
            }

            /// <summary>
            /// Called from the constructor and by AppStartSettingAsync on each loop. The
            /// collections and the Stopwatch are replaced, and setting State to WAIT also resets
            /// Common.Result to UNKNOWN.
            /// </summary>
            public void Clear()
            {
                MainIdList = new List<int>();
                SubIdDic = new Dictionary<int, int>();
                CmdIdDic = new Dictionary<Tuple<int, int>, int>();

                Time = TimeSpan.Zero;
                Timer = new Stopwatch();

                State = STATE.WAIT;

                StartTime = string.Empty;
                EndTime = string.Empty;
            }


            /// <summary>
            /// Local time with milliseconds and the UTC offset appended. 13:05:09.250 at offset
            /// +01:00 gives yyyyMMdd130509.250+0100.
            /// </summary>
            private string DateTimeGet()
            {
                var current = DateTime.Now;
                var zoneInfo = TimeZoneInfo.Local;
                var utcOffset = zoneInfo.GetUtcOffset(current);

                return current.ToString("yyyyMMddHHmmss.fff+") + utcOffset.ToString("hhmm");
            }
        }


        /// <summary>
        /// Per-step display state shared by mains and subs: name, attempt count, state and time.
        /// </summary>
        public abstract class BaseProcessInformation
        {
            public enum STATE
            {
                STANDBY,
                RUNNING,
                COMPLETE,
                ERROR,
                SKIP
            }


            public BaseProcessInformation()
            {
                Name = string.Empty;

                TryNum = 0;
                State = STATE.STANDBY;
                Time = TimeSpan.Zero;
            }


            public string   Name { get; set; }
            public int      TryNum { get; set; }
            public STATE    State { get; set; }

            public virtual TimeSpan Time { get; set; }


            /// <summary>
            /// Resets state, time and attempt count but keeps Name, so the tree StepSetup built is
            /// reused on every loop.
            /// </summary>
            public virtual void Clear()
            {
                State = STATE.STANDBY;
                Time = TimeSpan.Zero;
                TryNum = 0;
            }
        }

        public class ProcessInformation : BaseProcessInformation
        {
            public ProcessInformation()
            {
            }


            /// <summary>
            /// A main's time is the sum of its subs' times, so subs of 2 s and 3 s give 5 s. Only
            /// the getter is overridden, so an assignment such as the one in base Clear goes to the
            /// inherited property, which this getter never reads.
            /// </summary>
            public override TimeSpan Time
            {
                get
                {
                    var time = TimeSpan.Zero;

                    if (Sub != null)
                    {
                        foreach (var t in Sub)
                        {
                            time += t.Time;
                        }
                    }

                    return time;
                }
            }

            public SubProcessInformation[] Sub { get; set; }


            /// <summary>
            /// Clears the main and each of its subs but keeps the Sub array itself.
            /// </summary>
            public override void Clear()
            {
                base.Clear();

                if (Sub != null)
                {
                    foreach (var t in Sub)
                    {
                        t.Clear();
                    }
                }
            }
        }

        public class SubProcessInformation : BaseProcessInformation
        {
            public SubProcessInformation()
            {
            }


            /// <summary>
            /// Names only; commands have no state or timing, and their positions match the indexes
            /// stored in CmdIdDic.
            /// </summary>
            public CmdProcessInformation[] Cmd { get; set; }


            public override void Clear()
            {
                base.Clear();
            }
        }

        public class CmdProcessInformation
        {
            public CmdProcessInformation()
            {
                BaseName = string.Empty;
                CmdName = string.Empty;
            }


            /// <summary>
            /// BaseName is the JigLoadData key and CmdName the key in that entry's CmdList.
            /// </summary>
            public string   BaseName { get; set; }
            public string   CmdName { get; set; }
        }


        // ====================================


        public async Task RunAsync()
        {
            // Each pass inspects one unit. At least one pass runs, and further passes depend on
            // IsLoop, which ProcessNextPreparateAsync sets. A reload or reboot request leaves the
            // method by exception after AppEndSettingAsync has run, skipping the
            // ProcessNextPreparateAsync call at the bottom.
            do
            {
                try
                {
                    try
                    {
                        // 起動開始時の関数
                        JigStoreCmdResponse.Common.TmpLogFolder.Reset();
                        JigStoreCmdResponse.Common.TmpLogFolderName.Reset();
                        // The name is Inspection_LineCode_JigNumber_yyyyMMdd_HHmmss. LogSetup
                        // matches leftovers by its prefix, and LogMove takes the date from its
                        // second-to-last '_' piece.
                        JigStoreCmdResponse.Common.TmpLogFolderName.Data = JigFactoryIni.LineSettings.Inspection + "_" + JigFactoryIni.LineSettings.LineCode + "_" + JigFactoryIni.LineSettings.JigNumber + "_"
                            + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        JigStoreCmdResponse.Common.TmpLogFolder.Data = Properties.Settings.Default.LogPath + "/Tmp/" + JigStoreCmdResponse.Common.TmpLogFolderName.Data;

                        if (!Directory.Exists(JigStoreCmdResponse.Common.TmpLogFolder.Data))
                        {
                            Directory.CreateDirectory(JigStoreCmdResponse.Common.TmpLogFolder.Data);
                        }

                        JigLogManager.Instance.SetInfoAsync("[PROCESS][ApplicationStartSetting][START]");

                        NowStatus.State = Status.STATE.WAIT;
                        await AppStartSettingAsync();

                        JigLogManager.Instance.SetInfoAsync("[PROCESS][ApplicationStartSetting][END]");

                        try
                        {
                            // Leaving standby here is what CanExit and CanEnd wait on.
                            // AppEndSettingAsync's finally restores it after success and failure
                            // alike.
                            WholeInfo.IsStandBy = false;
                            JigForm.Instance.EnableStop();

                            try
                            {
                                JigLogManager.Instance.SetInfoAsync("[PROCESS][ApplicationSetUp][START]");

                                NowStatus.State = Status.STATE.SETUP;
                                await AppSetupAsync();

                                JigLogManager.Instance.SetInfoAsync("[PROCESS][ApplicationSetUp][END]");


                                try
                                {
                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][ProcessSetUp][START]");

                                    await ProcessSetupAsync();

                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][ProcessSetUp][END]");
                                }
                                catch (Exception)
                                {
                                    // ProcessSetupAsync only throws JigCustomException. Whether it
                                    // counted a retry decides between the setup retry finalize,
                                    // ending RETRIED, and the setup fail finalize, ending FAILED.
                                    // Both rethrow, so AppFinalizeAsync and DisconnectAllAsync
                                    // still run before the outer catch reports the error.
                                    if (WholeInfo.RetryHolder.CanRetry())
                                    {
                                        JigLogManager.Instance.SetInfoAsync("[PROCESS][RetrySetUpFinalize][START]");

                                        NowStatus.State = Status.STATE.RETRYING;
                                        await ProcessSetupRetryFinalizeAsync();
                                        NowStatus.State = Status.STATE.RETRIED;

                                        JigLogManager.Instance.SetInfoAsync("[PROCESS][RetrySetUpFinalize][END]");

                                        throw;
                                    }

                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][FailSetUpFinalize][START]");

                                    NowStatus.State = Status.STATE.FAILING;
                                    await ProcessSetupFailFinalizeAsync();
                                    NowStatus.State = Status.STATE.FAILED;

                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][FailSetUpFinalize][END]");

                                    throw;
                                }


                                // ProcessAsync and PassFinalizeAsync turn every failure into
                                // JigCustomException, so the single catch below sees all of them.
                                // A failure in pass finalize takes the same retry or fail path as
                                // a failure in a main.
                                try
                                {
                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][MainProcess][START]");

                                    NowStatus.State = Status.STATE.RUN;
                                    await ProcessAsync();

                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][MainProcess][END]");


                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][PassFinalize][START]");

                                    NowStatus.State = Status.STATE.PASSING;
                                    await PassFinalizeAsync();
                                    NowStatus.State = Status.STATE.PASSED;

                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][PassFinalize][END]");
                                }
                                catch (JigCustomException e)
                                {
                                    var c = e.DepartureException;

                                    // The departure exception is compared by exact type, so a
                                    // subclass of the reload or reboot exception takes the retry
                                    // or fail path. For reload and reboot, fail finalize and next
                                    // preparation run first. The inner exception itself is then
                                    // thrown, so the typed catches below log it and pass it out of
                                    // RunAsync.
                                    if (c.GetType() == typeof(JigReloadRequiredException))
                                    {
                                        JigLogManager.Instance.SetInfoAsync("[PROCESS][ReloadBeforeFinalize][START]");

                                        NowStatus.State = Status.STATE.ENDING;
                                        await FailFinalizeAsync();
                                        await ProcessNextPreparateAsync();
                                        NowStatus.State = Status.STATE.RELOAD;

                                        JigLogManager.Instance.SetInfoAsync("[PROCESS][ReloadBeforeFinalize][END]");

                                        throw c;
                                    }
                                    else if (c.GetType() == typeof(JigRebootRequiredException))
                                    {
                                        JigLogManager.Instance.SetInfoAsync("[PROCESS][RebootBeforeFinalize][START]");

                                        NowStatus.State = Status.STATE.ENDING;
                                        await FailFinalizeAsync();
                                        await ProcessNextPreparateAsync();
                                        NowStatus.State = Status.STATE.IDLE;

                                        JigLogManager.Instance.SetInfoAsync("[PROCESS][RebootBeforeFinalize][END]");

                                        throw c;
                                    }

                                    // Without reload or reboot, a counted retry runs the retry
                                    // finalize and ends RETRIED; otherwise the fail finalize runs
                                    // and ends FAILED.
                                    if (WholeInfo.RetryHolder.CanRetry())
                                    {
                                        JigLogManager.Instance.SetInfoAsync("[PROCESS][RetryFinalize][START]");

                                        NowStatus.State = Status.STATE.RETRYING;
                                        await RetryFinalizeAsync();
                                        NowStatus.State = Status.STATE.RETRIED;

                                        JigLogManager.Instance.SetInfoAsync("[PROCESS][RetryFinalize][END]");

                                        throw;
                                    }

                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][FailFinalize][START]");

                                    NowStatus.State = Status.STATE.FAILING;
                                    await FailFinalizeAsync();
                                    NowStatus.State = Status.STATE.FAILED;

                                    JigLogManager.Instance.SetInfoAsync("[PROCESS][FailFinalize][END]");

                                    throw;
                                }
                            }
                            finally
                            {
                                // Runs after setup, main and finalize whether they succeeded or
                                // not, and before the connections are closed.
                                JigLogManager.Instance.SetInfoAsync("[PROCESS][ApplicationFinalize][START]");

                                await AppFinalizeAsync();

                                JigLogManager.Instance.SetInfoAsync("[PROCESS][ApplicationFinalize][END]");
                            }
                        }
                        finally
                        {
                            JigLogManager.Instance.SetInfoAsync("[PROCESS][DisconnectionAll][START]");

                            await DisconnectAllAsync();

                            JigLogManager.Instance.SetInfoAsync("[PROCESS][DisconnectionAll][END]");
                        }
                    }
                    catch (JigReloadRequiredException e)
                    {
                        JigLogManager.Instance.SetInfoAsync("Reload sequence file. " + e);
                        throw;
                    }
                    catch (JigRebootRequiredException e)
                    {
                        JigLogManager.Instance.SetInfoAsync("Reboot for lantevo update." + e);
                        throw;
                    }
                    catch (JigCustomException e)
                    {
                        // A RETRIED state set by the retry finalize is kept; any other state
                        // becomes FAILED, so AppEndSettingAsync and LogMove treat the unit as
                        // failed.
                        if (NowStatus.State != Status.STATE.RETRIED)
                        {
                            NowStatus.State = Status.STATE.FAILED;
                        }

                        try
                        {
                            // The report has its own try, so a failure while building it is logged
                            // together with the original exception instead of escaping RunAsync.
                            var arr = JigErrorDefinition.GetErrorData(e.ArrivalInfo);
                            JigLogManager.Instance.SetErrorAsync(string.Format("ErrorCode : {0}", arr.ErrorCodeToString()));
                            var div = JigErrorDefinition.GetErrorData(e.DepartureInfo);
                            JigLogManager.Instance.SetErrorAsync(string.Format("ErrorCode : {0}", div.ErrorCodeToString()));

                            // ReadEndStr lists "\r\n" first because String.Split tries separators
                            // in array order at each position. "a\r\nb" therefore gives ["a", "b"]
                            // rather than ["a", "", "b"].
                            foreach (var message in e.AppendMessage.Split(ReadEndStr, StringSplitOptions.None))
                            {
                                JigLogManager.Instance.SetErrorAsync(message);
                            }
                            foreach (var message in e.AppendNgDialogMessage.Split(ReadEndStr, StringSplitOptions.None))
                            {
                                JigLogManager.Instance.SetErrorAsync(message);
                            }
                            // Without a dialog message the printer log gets only the first line of
                            // AppendMessage; with one, the whole exception is handed over.
                            if (e.DepartureInfo.NgDialogMessage == null)
                            {
                                NgPrinterLog.Instance.StoreErrorMapps(div.ErrorCodeToString(), e.AppendMessage.Split(ReadEndStr, StringSplitOptions.None)[0]);
                            }
                            else
                            {
                                NgPrinterLog.Instance.StoreErrorMapps(div.ErrorCodeToString(), e);
                            }
                            // The departure info and its error data are stored so
                            // GetJigErrorMessage can build the next-inspection dialog from them.
                            JigStoreCmdResponse.Common.JigErrorInfo.Data.Add(e.DepartureInfo, div);
                            div.ErrorCodeToString().SetErrorPrintDetail(e.AppendMessage);
                        }
                        catch (Exception except)
                        {
                            JigLogManager.Instance.SetErrorAsync(except.ToString() + "\n" + e);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other exception marks the unit FAILED, even over an earlier RETRIED,
                        // and is logged in full.
                        NowStatus.State = Status.STATE.FAILED;
                        JigLogManager.Instance.SetErrorAsync(e.ToString());
                    }
                }
                finally
                {
                    JigLogManager.Instance.SetInfoAsync("Application End Setting");

                    // Also runs when a reload or reboot exception is leaving the method, so logs
                    // are moved and standby is restored in those cases too.
                    await AppEndSettingAsync();
                }

                // Reached only when nothing escaped the try. Through IsLoop it decides whether
                // another unit is inspected.
                await ProcessNextPreparateAsync();
            }
            while (WholeInfo.IsLoop);
        }


        /// <summary>
        /// Clears what the previous loop left: NowStatus, the response store, the ticket data, the
        /// ProcessInfo tree, the abort and reload flags and the retry holder. It then prepares
        /// traceability and settings and clears the saved log names before writing the version
        /// lines. SetupProcessInfo is not among the items cleared here.
        /// </summary>
        private async Task AppStartSettingAsync()
        {
            NowStatus.Clear();
            JigStoreCmdResponse.Reset();

            // Addd SDK for Picsy
            PicsyTicketSetup();

            // Reset default setting
            foreach (var process in ProcessInfo)
            {
                process.Clear();
            }

            // Reset the saved data
            WholeInfo.IsAbort = false;
            WholeInfo.IsReload = false;
            WholeInfo.RetryHolder.Retried();

            JigTraceabilityTempSetting.Setup();

            foreach (var setting in Settings)
            {
                setting.Setup();
            }


            LogStart();


            // Write version
            JigLogManager.Instance.SetInfoAsync("$$$$$ MAPPS Version " + JigCommon.ApplicationVersionStr + " $$$$$");
            JigLogManager.Instance.SetInfoAsync("$$$$$ Inspection Version " + WholeInfo.SeqPackageVersion + " $$$$$");
            JigLogManager.Instance.SetInfoAsync("$$$$$ NAVI Version " + WholeInfo.SeqAppVersion + " $$$$$");
            JigLogManager.Instance.SetInfoAsync("$$$$$ DATA Version " + WholeInfo.SeqDataVersion + " $$$$$");
            JigLogManager.Instance.SetInfoAsync("$$$$$ DATA Type " + WholeInfo.SeqDataType + " $$$$$");


            // Write setting log
            foreach (var setting in Settings)
            {
                setting.StartLog();
            }


            await Task.Delay(0);
        }

        private async Task AppSetupAsync()
        {
            await Task.Delay(0);
        }


        /// <summary>
        /// Runs each setup sub's commands in order, marking SetupProcessInfo subs by position; this
        /// matches StepSetup because both walk Sequence.SetupSubName. subId advances only after a
        /// sub completes, so in the catches it indexes the sub that failed.
        /// </summary>
        private async Task ProcessSetupAsync()
        {
            var subId = 0;

            try
            {
                SetupProcessInfo.State = BaseProcessInformation.STATE.RUNNING;

                foreach (var key in Sequence.SetupSubName)
                {
                    SetupProcessInfo.Sub[subId].State = BaseProcessInformation.STATE.RUNNING;

                    foreach (var cmdName in Inspection.InspectDic[key])
                    {
                        await CmdTaskAsync(cmdName.Item1, cmdName.Item2);
                    }

                    SetupProcessInfo.Sub[subId].State = BaseProcessInformation.STATE.COMPLETE;
                    subId++;
                }

                SetupProcessInfo.State = BaseProcessInformation.STATE.COMPLETE;
            }
            catch (JigCustomException e)
            {
                // A JigCustomException flagged ForceRetryDisable is never counted as a retry;
                // otherwise IsSetupRetry decides whether RunAsync's CanRetry can succeed. Plain
                // exceptions carry no such flag, so only IsSetupRetry applies to them.
                if (e.ForceRetryDisable)
                {
                    e.AddMessage($"Force Retry Disable.");
                    JigLogManager.Instance.SetInfoAsync("Force Retry Disable.");
                }
                else if (Sequence.IsSetupRetry)
                {
                    WholeInfo.RetryHolder.UpdateRetry();
                    JigLogManager.Instance.SetInfoAsync("IsRetry ON main name : Setup");
                }

                SetupProcessInfo.State = BaseProcessInformation.STATE.ERROR;
                SetupProcessInfo.Sub[subId].State = BaseProcessInformation.STATE.ERROR;

                e.AddMessage("Setup Task Error.");
                JigLogManager.Instance.SetErrorAsync("Setup Task Error.");

                throw;
            }
            catch (Exception e)
            {
                if (Sequence.IsSetupRetry)
                {
                    WholeInfo.RetryHolder.UpdateRetry();
                    JigLogManager.Instance.SetInfoAsync("IsRetry ON main name : Setup");
                }

                SetupProcessInfo.State = BaseProcessInformation.STATE.ERROR;
                SetupProcessInfo.Sub[subId].State = BaseProcessInformation.STATE.ERROR;

                var jig = new JigCustomException(e);
                jig.AddMessage("Setup Task Error.");
                JigLogManager.Instance.SetErrorAsync("Setup Task Error.");

                throw jig;
            }
        }

        /// <summary>
        /// Runs every setup fail sub even when earlier ones fail, logging each failure. It does not
        /// throw, so RunAsync always reaches its rethrow, and RetryHolder.Finished is called after
        /// the loop.
        /// </summary>
        private async Task ProcessSetupFailFinalizeAsync()
        {
            try
            {
                foreach (var key in Sequence.SetupFailFinalizeSubName)
                {
                    try
                    {
                        foreach (var cmdName in Inspection.InspectDic[key])
                        {
                            await CmdTaskAsync(cmdName.Item1, cmdName.Item2);
                        }
                    }
                    catch (JigCustomException e)
                    {
                        JigLogManager.Instance.SetErrorAsync("Setup Fail Process SubTask Error. Execute Next SubTask.");
                        JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
                    }
                    catch (Exception e)
                    {
                        JigLogManager.Instance.SetErrorAsync("Setup Fail Process SubTask Error. Execute Next SubTask.");
                        JigLogManager.Instance.SetErrorAsync(e.ToString());
                    }
                }

                WholeInfo.RetryHolder.Finished();
            }
            catch (JigCustomException e)
            {
                JigLogManager.Instance.SetErrorAsync("Setup Fail Process Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync("Setup Fail Process Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.ToString());
            }
        }

        /// <summary>
        /// Same pattern for the setup retry subs, except that RetryHolder.Finished is not called.
        /// </summary>
        private async Task ProcessSetupRetryFinalizeAsync()
        {
            try
            {
                foreach (var key in Sequence.SetupRetryFinalizeSubName)
                {
                    try
                    {
                        foreach (var cmdName in Inspection.InspectDic[key])
                        {
                            await CmdTaskAsync(cmdName.Item1, cmdName.Item2);
                        }
                    }
                    catch (JigCustomException e)
                    {
                        JigLogManager.Instance.SetErrorAsync("Setup Retry Process SubTask Error. Execute Next SubTask.");
                        JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
                    }
                    catch (Exception e)
                    {
                        JigLogManager.Instance.SetErrorAsync("Setup Retry Process SubTask Error. Execute Next SubTask.");
                        JigLogManager.Instance.SetErrorAsync(e.ToString());
                    }
                }
            }
            catch (JigCustomException e)
            {
                JigLogManager.Instance.SetErrorAsync("Setup Retry Process Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync("Setup Retry Process Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.ToString());
            }
        }


        /// <summary>
        /// Walks the mains in SequenceDic order. A multi main starts without waiting and is kept in
        /// taskDic under its name. A single main first awaits the mains named in its WaitNames and
        /// then runs to completion before the next one starts. mainId is the enumeration position
        /// and indexes ProcessInfo.
        /// </summary>
        private async Task ProcessAsync()
        {
            try
            {
                // Running multi mains by name. An entry is awaited and removed only when a later
                // main lists it in WaitNames, so a multi main named in no WaitNames is not awaited
                // in this method.
                var taskDic = new Dictionary<string, Task>();

                int mainId = -1;

                string skipTo = string.Empty;

                // The total stopwatch and NowStatus.Timer start here, after setup, so setup time
                // is not part of them.
                TotalTimeStopwatch = new Stopwatch();
                TotalTimeStopwatch.Start();

                NowStatus.Timer.Restart();
                NowStatus.StartTimeSet();

                foreach (var main in Sequence.SequenceDic)
                {
                    // foreach variables are fresh per iteration in C# 5 and later, so each of
                    // these lambdas sees its own main.
                    Func<Task> waitMainAsync = async () =>
                    {
                        foreach (var mainKey in main.Value.WaitNames)
                        {
                            if (!string.IsNullOrEmpty(mainKey))
                            {
                                // A failure of a multi main surfaces here, in the main that waits
                                // for it.
                                await taskDic[mainKey];
                                taskDic.Remove(mainKey);
                                NowStatus.MainIdList.Remove(Sequence.GetMainId(mainKey));
                            }
                        }
                    };

                    // Runs one main through JigRetryExecutor with retry count RetryNum.Main. The
                    // error callback does the retry bookkeeping and then rethrows with the
                    // original stack trace through ExceptionDispatchInfo.
                    Func<int, Task> runMainAsync = async id =>
                    {
                        ProcessInfo[id].State = BaseProcessInformation.STATE.RUNNING;

                        await JigRetryExecutor.RetryCountDesignationErrorAsync(() =>
                        {
                            return MainTaskAsync(main.Key, id);
                        },
                        ex =>
                        {
                            var jigException = ex as JigCustomException;
                            // As in ProcessSetupAsync, ForceRetryDisable takes precedence over the
                            // main's IsRetry flag.
                            if (jigException != null && jigException.ForceRetryDisable)
                            {
                                jigException.AddMessage("Force Retry Disable.");
                                JigLogManager.Instance.SetInfoAsync("Force Retry Disable.");
                            }
                            else if (main.Value.IsRetry)
                            {
                                WholeInfo.RetryHolder.UpdateRetry();
                                JigLogManager.Instance.SetInfoAsync("IsRetry ON main name : " + main.Key);
                            }

                            ExceptionDispatchInfo.Capture(ex).Throw();
                        },
                        exception: null, retryCount: (uint)RetryNum.Main);

                        ProcessInfo[id].State = BaseProcessInformation.STATE.COMPLETE;
                    };

                    mainId++;

                    // While a skip target is set, each main is marked SKIP together with all its
                    // subs, until the main whose name equals skipTo runs and clears it. If no
                    // later main has that name, every remaining main is skipped.
                    if (!string.IsNullOrEmpty(skipTo))
                    {
                        var mainName = ProcessInfo[mainId].Name;
                        if (mainName != skipTo)
                        {
                            JigLogManager.Instance.SetInfoAsync("[MAIN][" + mainName + "][SKIP]");

                            ProcessInfo[mainId].State = BaseProcessInformation.STATE.SKIP;

                            // ToList forces the lazy Select, so the assignments actually happen.
                            ProcessInfo[mainId].Sub.Select(s =>
                            {
                                return s.State = BaseProcessInformation.STATE.SKIP;
                            }).ToList();

                            continue;
                        }

                        JigLogManager.Instance.SetInfoAsync("<------- Skip End -------");

                        skipTo = string.Empty;
                    }


                    // A multi main enters MainIdList when started and leaves it when a waiting
                    // main has awaited it.
                    if (main.Value.IsMulti)
                    {
                        NowStatus.MainIdList.Add(mainId);

                        taskDic.Add(main.Key, runMainAsync(mainId));
                    }
                    else
                    {
                        await waitMainAsync();

                        // Before a single main is added, one stale id is dropped. With multi mains
                        // still running, that is the first listed id whose main is not in taskDic;
                        // with none running, it is the single remaining id.
                        if (taskDic.Count > 0)
                        {
                            if (NowStatus.MainIdList.Count > 0)
                            {
                                int? deleted = null;
                                foreach (var id in NowStatus.MainIdList)
                                {
                                    if (!taskDic.Keys.Contains(Sequence.MainNames[id]))
                                    {
                                        deleted = id;
                                        break;
                                    }
                                }
                                if (deleted != null)
                                {
                                    NowStatus.MainIdList.Remove((int)deleted);
                                }
                            }
                            else
                            {
                                JigLogManager.Instance.SetErrorAsync("can not status mainidlist delete.");
                            }
                        }
                        else
                        {
                            if (NowStatus.MainIdList.Count == 1)
                            {
                                // Infoに表示するために。C＃の場合は同期処理なのでリストに入れないとみえないが仕様として同期待ちを行った場合はリストから削除している。
                                NowStatus.MainIdList.RemoveAt(0);
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync("main id over 1 added.");
                            }
                        }

                        NowStatus.MainIdList.Add(mainId);

                        await runMainAsync(mainId);
                    }

                    // IsSeqSkip is set by commands. It is checked after each single main finishes,
                    // and for a multi main right after it is started, before it ends. The jump
                    // target comes from that main's SkipTo.
                    if (JigStoreCmdResponse.Common.IsSeqSkip.Data)
                    {
                        JigStoreCmdResponse.Common.IsSeqSkip.Reset();

                        var mainName = ProcessInfo[mainId].Name;

                        skipTo = Sequence.SequenceDic[mainName].SkipTo;

                        if (!string.IsNullOrEmpty(skipTo))
                        {
                            JigLogManager.Instance.SetInfoAsync("------- Skip [" + skipTo + "] ------->");
                        }
                        else
                        {
                            JigLogManager.Instance.SetWarnAsync("Try to skip a sequence, but \"skipTo\" was not registered.");
                        }
                    }
                }
            }
            catch (JigCustomException e)
            {
                e.AddMessage("Process Task Error.");
                JigLogManager.Instance.SetErrorAsync("Process Task Error.");
                throw;
            }
            catch (Exception e)
            {
                var jig = new JigCustomException(e);
                jig.AddMessage("Process Task Error");
                JigLogManager.Instance.SetErrorAsync("Process Task Error");
                throw jig;
            }
            finally
            {
                // On any exit, the first still-listed main that has a current sub is recorded with
                // that sub as the production-system position. This relies on SubIdDic still holding that main's
                // entry, which only happens after a failure.
                if (NowStatus.MainIdList.Any(id => NowStatus.SubIdDic.ContainsKey(id)))
                {
                    var listedId = NowStatus.MainIdList.First(id => NowStatus.SubIdDic.ContainsKey(id));
                    var process = ProcessInfo[listedId];
                    JigStoreCmdResponse.ProductionSystem.MainSeqName.Data = process.Name;
                    JigStoreCmdResponse.ProductionSystem.SubSeqName.Data = process.Sub[NowStatus.SubIdDic[listedId]].Name;
                }
            }
        }


        /// <summary>
        /// Runs the pass subs in order, publishing each as the production-system main and sub name
        /// so a failure records where it stopped. Pass count and end timing change only after every
        /// sub succeeds. On failure the exception returns to RunAsync, which then runs a retry or
        /// fail finalize.
        /// </summary>
        private async Task PassFinalizeAsync()
        {
            try
            {
                JigStoreCmdResponse.ProductionSystem.MainSeqName.Data = Sequence.GetPassFinalizeMainName;
                foreach (var key in Sequence.PassFinalizeSubName)
                {
                    JigStoreCmdResponse.ProductionSystem.SubSeqName.Data = key;

                    foreach (var cmdName in Inspection.InspectDic[key])
                    {
                        await CmdTaskAsync(cmdName.Item1, cmdName.Item2);
                    }
                }

                WholeInfo.RetryHolder.Finished();
                WholeInfo.PassCount++;

                TotalTimeStopwatch.Stop();
                NowStatus.Time = TotalTimeStopwatch.Elapsed;
                NowStatus.Timer.Stop();
                NowStatus.EndTimeSet();
            }
            catch (JigCustomException e)
            {
                NgPrinterLog.Instance.StoreSequence(JigStoreCmdResponse.ProductionSystem.MainSeqName.Data, JigStoreCmdResponse.ProductionSystem.SubSeqName.Data);
                e.AddMessage("Pass Process Task Error.");
                JigLogManager.Instance.SetErrorAsync("Pass Process Task Error.");
                throw;
            }
            catch (Exception e)
            {
                NgPrinterLog.Instance.StoreSequence(JigStoreCmdResponse.ProductionSystem.MainSeqName.Data, JigStoreCmdResponse.ProductionSystem.SubSeqName.Data);
                var jig = new JigCustomException(e);
                jig.AddMessage("Pass Process Task Error.");
                JigLogManager.Instance.SetErrorAsync("Pass Process Task Error.");
                throw jig;
            }
        }


        /// <summary>
        /// Uses the override fail list of the first ERROR main in ProcessInfo order when that list
        /// is non-empty, and otherwise the global fail list. Errors are only logged. The finally
        /// always stops timing and counts a fail, including on the reload and reboot paths that
        /// also call this method.
        /// </summary>
        private async Task FailFinalizeAsync()
        {
            try
            {
                var str = GetFailMainName();

                if (!string.IsNullOrEmpty(str) && Sequence.SequenceDic[str].OverrideFailFinalize.Length > 0)
                {
                    JigLogManager.Instance.SetInfoAsync("Execute Override FailFinalize.");

                    await OverrideFailFinalizeAsync(Sequence.SequenceDic[str].OverrideFailFinalize);

                    return;
                }

                await OverrideFailFinalizeAsync(Sequence.FailFinalizeSubName);
            }
            catch (JigCustomException e)
            {
                JigLogManager.Instance.SetErrorAsync("Fail Process Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync("Fail Process Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.ToString());
            }
            finally
            {
                WholeInfo.RetryHolder.Finished();

                TotalTimeStopwatch.Stop();
                NowStatus.Time = TotalTimeStopwatch.Elapsed;
                NowStatus.Timer.Stop();
                NowStatus.EndTimeSet();

                WholeInfo.FailCount++;
                // The number of mains as text, for example "4" for four mains.
                JigStoreCmdResponse.Error.SequenceCount.Data = Sequence.MainNames.Length.ToString();
            }
        }

        /// <summary>
        /// Chooses between a main's override retry list and the global list by the same rule as
        /// FailFinalizeAsync. Unlike FailFinalizeAsync, its finally neither calls
        /// RetryHolder.Finished nor adds to FailCount.
        /// </summary>
        private async Task RetryFinalizeAsync()
        {
            try
            {
                var str = GetRetryMainName();

                if (!string.IsNullOrEmpty(str) && Sequence.SequenceDic[str].OverrideRetryFinalize.Length > 0)
                {
                    JigLogManager.Instance.SetInfoAsync("Execute Override RetryFinalize.");

                    await OverrideRetryFinalizeAsync(Sequence.SequenceDic[str].OverrideRetryFinalize);

                    return;
                }

                await OverrideRetryFinalizeAsync(Sequence.RetryFinalizeSubName);
            }
            catch (JigCustomException e)
            {
                JigLogManager.Instance.SetErrorAsync("Retry Process Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync("Retry Process Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.ToString());
            }
            finally
            {
                TotalTimeStopwatch.Stop();
                NowStatus.Time = TotalTimeStopwatch.Elapsed;
                NowStatus.Timer.Stop();
                NowStatus.EndTimeSet();

                JigStoreCmdResponse.Error.SequenceCount.Data = Sequence.MainNames.Length.ToString();
            }
        }


        /// <summary>
        /// Logs the summed main time and deletes the image and data files whose paths the unit left
        /// in JigStoreCmdResponse. In mass production, any state other than FAILED, RETRIED
        /// included, clears the sound-recorder and drive-sense logs; otherwise they are applied.
        /// Errors are logged and not rethrown.
        /// </summary>
        private async Task AppFinalizeAsync()
        {
            JigLogManager.Instance.SetInfoAsync("Total Tact Time:[" + TotalTime().ToString() +"]");
            try
            {
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.IndividualImage.Data))
                {
                    File.Delete(JigStoreCmdResponse.Picsy.IndividualImage.Data);
                }

                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.ManufacturingImage.Data))
                {
                    File.Delete(JigStoreCmdResponse.Picsy.ManufacturingImage.Data);
                }

                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.KernelImage.Data))
                {
                    File.Delete(JigStoreCmdResponse.Picsy.KernelImage.Data);
                }

                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.SmcuData.Data))
                {
                    File.Delete(JigStoreCmdResponse.Picsy.SmcuData.Data);
                }

                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Soc.NandFilePath.Data))
                {
                    File.Delete(JigStoreCmdResponse.Soc.NandFilePath.Data);
                }

                if (JigConfigSetting.IsMassPro && NowStatus.State != Status.STATE.FAILED)
                {
                    SoundRecorderLog.Instance.Clear();
                    DriveSenseLog.Instance.Clear();
                }
                else
                {
                    SoundRecorderLog.Instance.Apply();
                    DriveSenseLog.Instance.Apply();
                }
            }
            catch (JigCustomException e)
            {
                JigLogManager.Instance.SetErrorAsync("Application Finalize Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync("Application Finalize Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.ToString());
            }

            await Task.Delay(0);
        }

        /// <summary>
        /// When ConfirmDisconnection throws, the remaining JigLoadData keys are skipped; this
        /// wrapper only logs the failure and returns.
        /// </summary>
        private async Task DisconnectAllAsync()
        {
            try
            {
                await ConfirmDisconnection();
            }
            catch (JigCustomException e)
            {
                JigLogManager.Instance.SetErrorAsync("Disconnect All Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync("Disconnect All Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.ToString());
            }
        }

        /// <summary>
        /// Three separately guarded stages (totals and traceability, log closing and moving, end
        /// sound), so a failure in one does not stop the next. The finally restores IsStandBy,
        /// which ends any CanExit or CanEnd wait.
        /// </summary>
        private async Task AppEndSettingAsync()
        {
            try
            {
                try
                {
                    if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                    {
                        // The total-count line is written only when KibanId was set during the
                        // unit.
                        InspectionTotalCountLog.Instance.SaveAppend(JigStoreCmdResponse.Common.KibanId.Data, NowStatus.State.ToString(), TotalTime().ToString());
                    }

                    // Only PASSED applies the temporary traceability data. FAILED, RETRIED, IDLE
                    // and RELOAD revert it, and other states such as WAIT do neither.
                    switch (NowStatus.State)
                    {
                        case Status.STATE.PASSED:
                            JigTraceabilityTempSetting.Apply();
                            JigLogManager.Instance.SetInfoAsync("[PASS] Successfully completed!!");
                            break;
                        case Status.STATE.FAILED:
                            JigTraceabilityTempSetting.Revert();
                            JigLogManager.Instance.SetInfoAsync("[FAIL] Error Fail");

                            // The NG print transfer happens only for FAILED, with the printer
                            // feature on, and when neither abort nor exit was requested.
                            if (JigFactoryIni.FeatureSettings.Printer && (!WholeInfo.IsAbort && !WholeInfo.IsExit))
                            {
                                JigNgPrinter.Instance.NgPrintTransfer();
                            }
                            break;
                        case Status.STATE.RETRIED:
                            JigTraceabilityTempSetting.Revert();
                            JigLogManager.Instance.SetInfoAsync("[RETRY] Sequence Retry.");
                            break;
                        case Status.STATE.IDLE:
                            JigTraceabilityTempSetting.Revert();
                            JigLogManager.Instance.SetInfoAsync("[IDLE] System Idling.");
                            break;
                        case Status.STATE.RELOAD:
                            JigTraceabilityTempSetting.Revert();
                            JigLogManager.Instance.SetInfoAsync("[RELOAD] Sequence reload.");
                            break;
                    }
                }
                catch (Exception e)
                {
                    JigLogManager.Instance.SetErrorAsync("Failed to total result export data.");
                    JigLogManager.Instance.SetErrorAsync(e.Message);
                }

                try
                {
                    await LogEnd();
                    await LogMove();
                }
                catch (Exception e)
                {
                    JigLogManager.Instance.SetErrorAsync("Fail to log error.");
                    JigLogManager.Instance.SetErrorAsync(e.Message);
                }

                try
                {
                    SoundPlayer.StopSound();

                    // Only PASSED and FAILED play a sound; other states just stop any sound
                    // already playing.
                    if (NowStatus.State == Status.STATE.PASSED)
                    {
                        await SoundPlayer.PlaySoundAsync(JigSound.SE.PASS);
                    }
                    else if (NowStatus.State == Status.STATE.FAILED)
                    {
                        await SoundPlayer.PlaySoundAsync(JigSound.SE.FAIL);
                    }
                }
                catch (Exception e)
                {
                    JigLogManager.Instance.SetErrorAsync("Fail to speak voice.");
                    JigLogManager.Instance.SetErrorAsync(e.Message);
                }
            }
            catch (JigCustomException e)
            {
                JigLogManager.Instance.SetErrorAsync("App End Setting Task Error.");
                JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
            }
            finally
            {
                WholeInfo.IsStandBy = true;
            }
        }

        /// <summary>
        /// Runs one main's subs in order, each through JigRetryExecutor with RetryNum.Sub, timing
        /// each sub and storing a tact entry. TryNum counts calls of this method. Sub times are
        /// added with +=, so time from earlier attempts stays in the totals.
        /// </summary>
        private async Task MainTaskAsync(string mainName, int mainId)
        {
            DriveCmdLog.Instance.WriteJobTag(mainName);

            var stopwatch = new Stopwatch();
            var tactLog = new JigTactLog.StoreProcess
            {
                MainName = ProcessInfo[mainId].Name,
                MainId = mainId
            };

            try
            {
                JigLogManager.Instance.SetInfoAsync("[MAIN][" + mainName + "][START]");


                var subNames = Sequence.SequenceDic[mainName].SubNames;

                var subId = -1;
                // The entry can already exist when this method is called again for the same main;
                // the first loop step resets it to sub 0 because subId starts at -1.
                if (!NowStatus.SubIdDic.ContainsKey(mainId))
                {
                    NowStatus.SubIdDic.Add(mainId, 0);
                }

                ProcessInfo[mainId].TryNum++;

                foreach (var subName in subNames)
                {
                    NowStatus.SubIdDic[mainId] = ++subId;

                    ProcessInfo[mainId].Sub[subId].State = BaseProcessInformation.STATE.RUNNING;
                    tactLog.SubId = subId;
                    tactLog.SubName = ProcessInfo[mainId].Sub[subId].Name;

                    stopwatch.Restart();

                    tactLog.StartTimeSet();

                    await JigRetryExecutor.RetryCountDesignationErrorAsync(() =>
                    {
                        return SubTaskAsync(subName, mainId, subId);
                    },
                    ex =>
                    {
                        ExceptionDispatchInfo.Capture(ex).Throw();
                    },
                    exception: null, retryCount: (uint)RetryNum.Sub);

                    stopwatch.Stop();

                    NowStatus.Time = TotalTimeStopwatch.Elapsed;

                    ProcessInfo[mainId].Sub[subId].Time += stopwatch.Elapsed;
                    tactLog.Time = ProcessInfo[mainId].Sub[subId].Time;
                    JigTactLog.Instance.Store(tactLog);

                    ProcessInfo[mainId].Sub[subId].State = BaseProcessInformation.STATE.COMPLETE;

                    JigLogManager.Instance.SetInfoAsync("[SUB][" + subName + "][COMPLETED][TIME][" + stopwatch.Elapsed.ToString() + "]");
                }

                // Removing the entry only on success is what lets the catches below and
                // ProcessAsync's finally find the failing sub.
                NowStatus.SubIdDic.Remove(mainId);
            }
            catch (JigCustomException e)
            {
                // Because SubIdDic still points at the failing sub, its state, time and tact entry
                // are updated. The NG printer log and error print info get the main and sub, and
                // the exception gets the main, sub and command names.
                stopwatch.Stop();

                var subId = NowStatus.SubIdDic[mainId];
                ProcessInfo[mainId].Sub[subId].State = BaseProcessInformation.STATE.ERROR;
                ProcessInfo[mainId].Sub[subId].Time += stopwatch.Elapsed;
                tactLog.Time = ProcessInfo[mainId].Sub[subId].Time;
                JigTactLog.Instance.Store(tactLog);

                ProcessInfo[mainId].State = BaseProcessInformation.STATE.ERROR;
                e.AddMessage(string.Format("Sequence Faild. info : Main - \"{0}\" / Sub - \"{1}\"", 
                    ProcessInfo[mainId].Name, 
                    ProcessInfo[mainId].Sub[NowStatus.SubIdDic[mainId]].Name));

                NgPrinterLog.Instance.StoreSequence(ProcessInfo[mainId].Name, ProcessInfo[mainId].Sub[subId].Name);
                ProcessInfo[mainId].Name.SetErrorPrintInfo(stopwatch.Elapsed.ToString());
                JigLogManager.Instance.SetInfoAsync("[SUB][" + ProcessInfo[mainId].Sub[NowStatus.SubIdDic[mainId]].Name + "][ERROR][TIME][" + stopwatch.Elapsed.ToString() + "]");

                var jobset = new Tuple<int, int>(mainId, subId);
                var main = ProcessInfo[mainId].Name;
                var sub = ProcessInfo[mainId].Sub[NowStatus.SubIdDic[mainId]].Name;
                // The command name is found through CmdIdDic, whose entry SubTaskAsync leaves in
                // place when a command fails.
                var job = ProcessInfo[mainId].Sub[NowStatus.SubIdDic[mainId]].Cmd[NowStatus.CmdIdDic[jobset]].CmdName;
                e.AddJobName(main, sub, job);

                throw;
            }
            catch (Exception e)
            {
                // A non-Jig exception gets the same bookkeeping except the job names, and is
                // wrapped before it leaves.
                stopwatch.Stop();

                var subId = NowStatus.SubIdDic[mainId];
                ProcessInfo[mainId].Sub[subId].State = BaseProcessInformation.STATE.ERROR;
                ProcessInfo[mainId].Sub[subId].Time += stopwatch.Elapsed;
                tactLog.Time = ProcessInfo[mainId].Sub[subId].Time;
                JigTactLog.Instance.Store(tactLog);

                ProcessInfo[mainId].State = BaseProcessInformation.STATE.ERROR;
                var jig = new JigCustomException(e);
                jig.AddMessage(string.Format("Sequence Faild. info : Main - \"{0}\" / Sub - \"{1}\"",
                    ProcessInfo[mainId].Name,
                    ProcessInfo[mainId].Sub[NowStatus.SubIdDic[mainId]].Name));
                
                NgPrinterLog.Instance.StoreSequence(ProcessInfo[mainId].Name, ProcessInfo[mainId].Sub[subId].Name);
                ProcessInfo[mainId].Name.SetErrorPrintInfo(stopwatch.Elapsed.ToString());
                JigLogManager.Instance.SetInfoAsync("[SUB][" + ProcessInfo[mainId].Sub[NowStatus.SubIdDic[mainId]].Name + "][ERROR][TIME][" + stopwatch.Elapsed.ToString() + "]");

                throw jig;
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync("[MAIN][" + mainName + "][END]");
            }
        }

        /// <summary>
        /// Runs one sub's commands in order, recording the current index in CmdIdDic and checking
        /// the abort flag before and after each command. An abort therefore takes effect at a
        /// command boundary and does not interrupt a running command.
        /// </summary>
        private async Task SubTaskAsync(string subName, int mainId, int subId)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("[SUB][" + subName + "][START]");

                var cmdNames = Inspection.InspectDic[subName];

                var cmdId = -1;

                var mainSubId = new Tuple<int, int>(mainId, subId);
                if (!NowStatus.CmdIdDic.ContainsKey(mainSubId))
                {
                    NowStatus.CmdIdDic.Add(mainSubId, 0);
                }

                ProcessInfo[mainId].Sub[subId].TryNum++;

                foreach (var cmdName in cmdNames)
                {
                    NowStatus.CmdIdDic[mainSubId] = ++cmdId;

                    WholeInfo.ThrowIfAbort();
                    await CmdTaskAsync(cmdName.Item1, cmdName.Item2);
                    WholeInfo.ThrowIfAbort();
                }

                NowStatus.CmdIdDic.Remove(mainSubId);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync("[SUB][" + subName + "][END]");
            }
        }

        /// <summary>
        /// Looks up the command in the device's CmdList as ("Class.Method", argument, target),
        /// finds that method by reflection and awaits the Task it returns on the device's stored
        /// class instance. With func "Foo.Bar" under base name "Dev", the type is
        /// LanteVo.Command.Dev.Foo, the method is Bar(arg, target), and the instance is
        /// ClsInstances["Foo"].
        /// </summary>
        private async Task CmdTaskAsync(string baseName, string cmdName)
        {
            var fullCmdName = baseName + "." + cmdName;
            try
            {
                JigLogManager.Instance.SetInfoAsync("[CMD][" + fullCmdName + "][START]");

                var cmd = JigLoadData[baseName].CmdList[cmdName];

                var func = cmd.Item1;
                var arg = cmd.Item2;
                var target = cmd.Item3;

                // Only the first two dot-separated parts are used; a func without a dot throws
                // IndexOutOfRangeException, which is wrapped below.
                var component = func.Split('.');

                var clsName = component[0];
                var mthName = component[1];

                // The class is looked up as LanteVo.Command.<baseName>.<Class>. The overload is
                // chosen by the runtime types of arg and target, so both must be non-null, and the
                // method must take exactly those two types.
                var methodInfo = Type.GetType("LanteVo.Command." + baseName + "." + clsName).GetMethod(mthName, new[] { arg.GetType(), target.GetType() });
                var clsInstance = JigLoadData[baseName].ClsInstances[clsName];

                // An exception thrown before the invoked method's first await arrives wrapped in
                // TargetInvocationException and is wrapped again below. One thrown after that
                // comes through the awaited Task unwrapped.
                await (Task)methodInfo.Invoke(clsInstance, new[] { arg, target });
            }
            catch (JigCustomException e)
            {
                e.AddMessage($"Error command name : {fullCmdName}");
                throw;
            }
            catch (Exception e)
            {
                var jig = new JigCustomException(e);
                jig.AddMessage($"Error command name : {fullCmdName}");
                throw jig;
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync("[CMD][" + fullCmdName + "][END]");
            }
        }


        /// <summary>
        /// Visits every JigLoadData key. Depending on the direct base type of
        /// LanteVo.&lt;key&gt;Command, it calls Disconnect, Stop or the awaited serial Disconnect
        /// on the entry's ClsBaseInstance. The first failure is wrapped and thrown, and the
        /// remaining keys are not visited.
        /// </summary>
        private async Task ConfirmDisconnection()
        {
            await Task.Delay(0);

            JigLogManager.Instance.SetInfoAsync("Confirm disconnection.");

            foreach (var key in JigLoadData.Keys)
            {
                var typeName = "Socket";

                try
                {
                    // A device class is expected at LanteVo.<key>Command. Only its direct base
                    // type is compared, so a class two levels below a connection base is logged as
                    // disconnected without any call being made.
                    var cls = Type.GetType("LanteVo." + key + "Command");

                    if (cls != null)
                    {
                        // The socket Disconnect and Stop methods are invoked without awaiting any
                        // result; only the serial Disconnect is awaited as a Task.
                        if (cls.BaseType == typeof(SocketClientBase))
                        {
                            cls.GetMethod("Disconnect").Invoke(JigLoadData[key].ClsBaseInstance, null);
                        }
                        else if (cls.BaseType == typeof(SocketServerBase))
                        {
                            cls.GetMethod("Stop").Invoke(JigLoadData[key].ClsBaseInstance, null);
                        }
                        else if (cls.BaseType == typeof(SerialBase))
                        {
                            await (Task) cls.GetMethod("Disconnect").Invoke(JigLoadData[key].ClsBaseInstance, null);
                            typeName = "Serial";
                        }

                        JigLogManager.Instance.SetInfoAsync("LanteVo." + key + "Command " + typeName + " disconnected.");
                    }
                    else
                    {
                        JigLogManager.Instance.SetWarnAsync(key  + " is not exist class name. Did only data loading.");
                    }
                }
                catch (Exception e)
                {
                    var jig = new JigCustomException(e);
                    jig.AddMessage(typeName + " preprocess error. Key : " + key);
                    throw jig;
                }
            }
        }


        /// <summary>
        /// Decides whether RunAsync loops again. With no next-preparation subs, the operator is
        /// asked whether to continue, and on No the method waits for start, exit or reload. With
        /// subs, they run as a background task, and the wait ends when that task finishes or a flag
        /// is raised. An exit requested before entry skips all of this and stops the loop.
        /// </summary>
        private async Task ProcessNextPreparateAsync()
        {
            var preSubNames = Sequence.NextPreparateSubName;
            var isCanceled = preSubNames.Length == 0;

            if (!WholeInfo.IsExit)
            {
                if (isCanceled)
                {
                    var message = "\n\n" + GetJigErrorMessage();

                    var dialog = JigForm.Instance.ModalDialog(
                        "Do next inspection？\nYes(Y), No(N) :" + message, "confirm", MessageBoxButtons.YesNo);

                    if (dialog == DialogResult.No)
                    {
                        JigForm.Instance.EnableRestart();

                        // Polls every 50 ms with no timeout; the flags are set outside this
                        // method.
                        while (!WholeInfo.IsStart && !WholeInfo.IsExit && !WholeInfo.IsReload)
                        {
                            await Task.Delay(50);
                        }
                    }
                }
                else
                {
                    // After a failure the error summary stays in a non-modal dialog while
                    // preparation runs, and the finally below closes it.
                    if (NowStatus.State == Status.STATE.FAILED)
                    {
                        var message = GetJigErrorMessage();

                        JigForm.Instance.OpenAutoDialog(message);
                    }

                    var newTask = Task.Run(async () =>
                    {
                        foreach (var key in preSubNames)
                        {
                            foreach (var c in Inspection.InspectDic[key])
                            {
                                await CmdTaskAsync(c.Item1, c.Item2);
                            }
                        }
                    });

                    // A start, exit or reload flag ends the polling but does not cancel the
                    // preparation, which is still awaited below before the method continues.
                    while (!WholeInfo.IsStart && !WholeInfo.IsExit && !WholeInfo.IsReload && !newTask.IsCompleted && !newTask.IsFaulted)
                    {
                        await Task.Delay(50);
                    }

                    JigForm.Instance.EnableRestart();

                    try
                    {
                        await newTask;
                    }
                    catch (JigCustomException e)
                    {
                        // Reboot and reload requests from preparation set IDLE or RELOAD and throw
                        // the inner exception out to RunAsync. Other failures are logged and,
                        // unless exiting, shown in a Yes/No dialog.
                        if (e.DepartureException.GetType() == typeof(JigRebootRequiredException))
                        {
                            NowStatus.State = Status.STATE.IDLE;
                            JigLogManager.Instance.SetInfoAsync("Reboot. " + e.DepartureException);
                            throw e.DepartureException;
                        }
                        
                        if (e.DepartureException.GetType() == typeof(JigReloadRequiredException))
                        {
                            NowStatus.State = Status.STATE.RELOAD;
                            JigLogManager.Instance.SetInfoAsync("Reload sequence file. " + e.DepartureException);
                            throw e.DepartureException;
                        }

                        if (!WholeInfo.IsExit)
                        {
                            var message = e.AppendMessage;
                            JigLogManager.Instance.SetErrorAsync(message);
                            var dialog = JigForm.Instance.ModalDialog(
                            "Do next inspection？\nYes(Y), No(N) :" + message, "confirm", MessageBoxButtons.YesNo);

                            if (dialog == DialogResult.No)
                            {
                                while (!WholeInfo.IsStart && !WholeInfo.IsExit && !WholeInfo.IsReload)
                                {
                                    await Task.Delay(50);
                                }
                            }
                        }
                    }
                    finally
                    {
                        JigForm.Instance.CloseAutoDialog();
                    }
                }

                // Exit or reload ends the loop; otherwise IsStart is reset for the next pass and
                // IsLoop keeps RunAsync going.
                if (WholeInfo.IsExit || WholeInfo.IsReload)
                {
                    WholeInfo.IsLoop = false;
                }
                else
                {
                    WholeInfo.IsStart = false;
                    WholeInfo.IsLoop = true;
                }

                JigForm.Instance.DisenableStartStopButton();
            }
            else
            {
                WholeInfo.IsLoop = false;
            }
        }

        /// <summary>
        /// Builds the dialog text from every stored error. An entry with NgDialogMessage
        /// contributes only those lines. Any other entry gives "ErrorCode : &lt;code&gt;", the
        /// error's message and the entry's own message lines, each followed by a newline. With no
        /// stored errors the result is empty.
        /// </summary>
        internal static string GetJigErrorMessage()
        {
            var message = string.Empty;

            foreach (var jigInfo in JigStoreCmdResponse.Common.JigErrorInfo.Data)
            {
                if (jigInfo.Key.NgDialogMessage != null)
                {
                    foreach (var key in jigInfo.Key.NgDialogMessage)
                    {
                        message += key + "\n";
                    }
                    continue;
                }

                var JigError = jigInfo.Value;

                message += "ErrorCode : " + JigError.ErrorCodeToString() + "\n";
                message += JigError.Message + "\n";

                foreach (var key in jigInfo.Key.Message)
                {
                    message += key + "\n";
                }
            }

            return message;
        }


        private void LogStart()
        {
            // Deleted saved file name
            SocLog.Instance.ClearSavedName();
            EapLog.Instance.ClearSavedName();
            EmcLog.Instance.ClearSavedName();
            PlcLog.Instance.ClearSavedName();
            JigLog.Instance.ClearSavedName();
            GetLog.Instance.ClearSavedName();
            GetLsiThermalDiagLog.Instance.ClearSavedName();
            VEepromLog.Instance.ClearSavedName();

            if (JigConfigSetting.IsDriveInspection)
            {
                DriveCmdLog.Instance.ClearSavedName();
            }
        }

        /// <summary>
        /// Detaches the per-device log files, then writes the traceability, facility, tact and WLAN
        /// records with the final state. FAILED and RETRIED keep the NwLog files and append to the
        /// NG log; every other state, RELOAD and IDLE included, deletes the NwLog and DevLog files.
        /// </summary>
        private async Task LogEnd()
        {
            await SocLog.Instance.DetachFile();
            await EapLog.Instance.DetachFile();
            await EmcLog.Instance.DetachFile();
            await PlcLog.Instance.DetachFile();
            await NwLog.Instance.StopAll();
            await DevLog.Instance.DetachFile();

            TraceabilityDataLog.Instance.Apply(NowStatus);
            TraceabilityDataJson.Instance.Store(NowStatus.State);

            FacilityDataJson.Instance.Apply(NowStatus);

            JigTactLog.Instance.Store(JigTactLog.Key.SeqVersion, WholeInfo.SeqDataVersion);
            JigTactLog.Instance.Store(JigTactLog.Key.Judge, NowStatus.State.ToString());
            JigTactLog.Instance.Store(JigTactLog.Key.Tact, TotalTime().ToString());
            JigTactLog.Instance.Apply();

            WlanDataLog.Instance.Store(WlanDataLog.Key.Judge, NowStatus.State.ToString());
            WlanDataLog.Instance.Apply();

            if (JigConfigSetting.IsDriveInspection)
            {
                await DriveCmdLog.Instance.DetachFile();
            }

            if (NowStatus.State == Status.STATE.FAILED || NowStatus.State == Status.STATE.RETRIED)
            {
                if (JigConfigSetting.IsDriveInspection)
                {
                    DriveNgLog.Instance.SaveAppend();
                }
                else
                {
                    NgLog.Instance.SaveAppend(NowStatus);
                }

                NwLog.Instance.Fixed();
            }
            else
            {
                NwLog.Instance.Delete();
                DevLog.Instance.Delete();
            }
        }

        /// <summary>
        /// Moves this unit's Tmp folder to LogPath/Pass or LogPath/Fail under a date folder. The
        /// folder gets a prefix chosen in this order: drive serial (drive inspection only),
        /// SubKibanId in CPBOX mode, KibanId, then product serial. States outside the listed ones
        /// get no Pass or Fail segment.
        /// </summary>
        private async Task LogMove()
        {
            var seCName = string.Empty;

            var driveId = JigStoreCmdResponse.Common.DriveSerial.Data ?? JigStoreCmdResponse.Diag.DriveSerial.Data ?? string.Empty;
            var kibanId = JigStoreCmdResponse.Common.KibanId.Data ?? string.Empty;
            var subId = JigStoreCmdResponse.Common.SubKibanId.Data ?? string.Empty;
            var sysId = JigStoreCmdResponse.Barcode.ProductSerial.Data ?? string.Empty;

            // ドライブがある場合はドライブ
            if (JigConfigSetting.IsDriveInspection && !string.IsNullOrEmpty(driveId))
            {
                seCName = driveId + "_";
            }
            // CPBOXは枝番
            else if (JigCommon.IsCpboxMode)
            {
                // This branch does not check SubKibanId for empty, so an empty value still gives
                // the prefix "_".
                seCName = subId + "_";
            }
            // 旧モードの方は機番
            else if (!string.IsNullOrEmpty(kibanId))
            {
                seCName = kibanId + "_";
            }
            // Destinyモードの方は機番
            else if (!string.IsNullOrEmpty(sysId))
            {
                seCName = sysId + "_";
            }

            var savePath = Properties.Settings.Default.LogPath;
            JigLogManager.Instance.SetInfoAsync("Properties.Settings.Default.LogPath : " + Properties.Settings.Default.LogPath);

            switch (NowStatus.State)
            {
                case Status.STATE.PASSED:
                    savePath += "/Pass/";
                    break;

                case Status.STATE.FAILED:
                case Status.STATE.RETRIED:
                case Status.STATE.RELOAD:
                case Status.STATE.IDLE:
                    savePath += "/Fail/";
                    break;
            }

            var tmp = JigStoreCmdResponse.Common.TmpLogFolderName.Data.Split('_');

            // Counting from the end keeps the date right even if Inspection or LineCode contains
            // '_'. For "SI1_L2_05_<yyyyMMdd>_<HHmmss>" the second-to-last piece is the date.
            savePath += tmp[tmp.Length - 2] + "/";

            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            // With LogPath D:/Log, state FAILED and KibanId K1, the target is
            // D:/Log/Fail/<yyyyMMdd>/K1_SI1_L2_05_<yyyyMMdd>_<HHmmss>.
            JigStoreCmdResponse.Common.LogFileOpenPath.Data = savePath + seCName + JigStoreCmdResponse.Common.TmpLogFolderName.Data;

            Directory.Move(JigStoreCmdResponse.Common.TmpLogFolder.Data, JigStoreCmdResponse.Common.LogFileOpenPath.Data);

            LogDataJson.Instance.State = NowStatus.State;

            JigLogManager.Instance.SetInfoAsync("movePath : " + savePath);
            JigLogManager.Instance.SetInfoAsync("JigStoreCmdResponse.Common.TmpLogFolderName.Data : " + JigStoreCmdResponse.Common.TmpLogFolderName.Data);
            JigLogManager.Instance.SetInfoAsync("JigStoreCmdResponse.Common.LogFileOpenPath.Data : " + JigStoreCmdResponse.Common.LogFileOpenPath.Data);
            JigLogManager.Instance.SetInfoAsync(string.Format("Common.Log.LogDataJson.Instance.State : {0}", LogDataJson.Instance.State));
            JigLogManager.Instance.SetInfoAsync("FixedSavedFilePath : " + JigLog.Instance.FixedSavedFilePath);
            JigLogManager.Instance.SetInfoAsync("SavedFilePath : " + JigLog.Instance.SavedFilePath);

            // モデル別アップロード策定
            EmcLog.Instance.MakeUploadLogFile();
            EapLog.Instance.MakeUploadLogFile();
            SocLog.Instance.MakeUploadLogFile();
            DiagOsLog.Instance.MakeUploadLogFile();
            DriveCmdLog.Instance.MakeUploadLogFile();
            DriveSenseLog.Instance.MakeUploadLogFile();
            VEepromLog.Instance.MakeUploadLogFile();
            TrickPlaySeekTimeLog.Instance.MakeUploadLogFile();
            TwoPointSeekTimeLog.Instance.MakeUploadLogFile();
            OtpLog.Instance.MakeUploadLogFile();
            SoundRecorderLog.Instance.MakeUploadLogFile();
            GetLog.Instance.MakeUploadLogFile();
            GetLsiThermalDiagLog.Instance.MakeUploadLogFile();
            BigDiagLog.Instance.MakeUploadLogFile();
            GetLsiBigDiagThermalLog.Instance.MakeUploadLogFile();

            // The main jig log is detached before its saved file is moved to the fixed path, whose
            // folder is created first when missing.
            await JigLogManager.Instance.DetachFile();

            if (!Directory.Exists(Path.GetDirectoryName(JigLog.Instance.FixedSavedFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(JigLog.Instance.FixedSavedFilePath));
            }
            File.Move(JigLog.Instance.SavedFilePath, JigLog.Instance.FixedSavedFilePath);

            Directory.Delete(JigStoreCmdResponse.Common.TmpLogFolder.Data, true);

            JigLog.Instance.MakeUploadLogFile();

            if (JigConfigSetting.IsDriveInspection)
            {
                DriveDataLog.Instance.Store(DriveDataLog.Key.Name, JigLog.Instance.FixedSavedFilePath);
                DriveFtDataLog.Instance.Store(DriveFtDataLog.Key.Name, JigLog.Instance.FixedSavedFilePath);
                DriveDataLog.Instance.Apply(NowStatus);
                DriveFtDataLog.Instance.Apply(NowStatus);
            }

            var sumPath = "C:\\SummaryDisplay";
            var sumFile = sumPath + "\\" + "LogAnalyzer.exe";

            // For a FAILED unit on the CSPI, CSPI2 or CSSI2 inspections, the summary tool under
            // C:\SummaryDisplay is started on the moved log folder when its executable exists; it
            // is not waited for.
            if (NowStatus.State == Status.STATE.FAILED)
            {
                var failLine =
                    JigFactoryIni.LineSettings.Inspection == "CSPI" ||
                    JigFactoryIni.LineSettings.Inspection == "CSPI2" ||
                    JigFactoryIni.LineSettings.Inspection == "CSSI2";

                if (failLine)
                {
                    if (File.Exists(sumFile))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = sumFile,
                            WorkingDirectory = sumPath,
                            Arguments = JigStoreCmdResponse.Common.LogFileOpenPath.Data,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                        });
                    }
                }
            }
        }


        /// <summary>
        /// Sums the main times, each itself a sum of its sub times, so mains of 5 s and 4 s give 9
        /// s. Setup subs are not included because SetupProcessInfo is not part of ProcessInfo.
        /// </summary>
        private TimeSpan
            TotalTime()
        {
            var totalTime = new TimeSpan(0);

            foreach (var main in ProcessInfo)
            {
                totalTime += main.Time;
            }

            return totalTime;
        }


        /// <summary>
        /// Returns the first main in ProcessInfo order whose state is ERROR, or empty when none
        /// failed, as after a pass-finalize failure. When several concurrent mains failed, the
        /// earliest in order wins.
        /// </summary>
        private string GetFailMainName()
        {
            for (int i = 0; i < ProcessInfo.Length; i++)
            {
                if (ProcessInfo[i].State == BaseProcessInformation.STATE.ERROR)
                {
                    return ProcessInfo[i].Name;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs each listed sub in turn. A failing sub is logged and the next one still runs, so
        /// command failures do not leave this method.
        /// </summary>
        private async Task OverrideFailFinalizeAsync(string[] sequence)
        {
            foreach (var key in sequence)
            {
                try
                {
                    foreach (var cmdName in Inspection.InspectDic[key])
                    {
                        await CmdTaskAsync(cmdName.Item1, cmdName.Item2);
                    }
                }
                catch (JigCustomException e)
                {
                    JigLogManager.Instance.SetErrorAsync("Fail Process SubTask Error. Execute Next SubTask.");
                    JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
                }
                catch (Exception e)
                {
                    JigLogManager.Instance.SetErrorAsync("Fail Process SubTask Error. Execute Next SubTask.");
                    JigLogManager.Instance.SetErrorAsync(e.ToString());
                }
            }
        }

        /// <summary>
        /// Same rule as GetFailMainName: first ERROR main in order, or empty.
        /// </summary>
        private string GetRetryMainName()
        {
            for (int i = 0; i < ProcessInfo.Length; i++)
            {
                if (ProcessInfo[i].State == BaseProcessInformation.STATE.ERROR)
                {
                    return ProcessInfo[i].Name;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same pattern as OverrideFailFinalizeAsync for the retry lists: failures are logged and
        /// the next sub still runs.
        /// </summary>
        private async Task OverrideRetryFinalizeAsync(string[] sequence)
        {
            foreach (var key in sequence)
            {
                try
                {
                    foreach (var cmdName in Inspection.InspectDic[key])
                    {
                        await CmdTaskAsync(cmdName.Item1, cmdName.Item2);
                    }
                }
                catch (JigCustomException e)
                {
                    JigLogManager.Instance.SetErrorAsync("Retry Process SubTask Error. Execute Next SubTask.");
                    JigLogManager.Instance.SetErrorAsync(e.AppendMessage);
                }
                catch (Exception e)
                {
                    JigLogManager.Instance.SetErrorAsync("Retry Process SubTask Error. Execute Next SubTask.");
                    JigLogManager.Instance.SetErrorAsync(e.ToString());
                }
            }
        }


        /// <summary>
        /// Upper bound in milliseconds for the standby waits in CanExit and CanEnd; 100000 ms is
        /// 100 s.
        /// </summary>
        private const int AbortTimeOutMs = 100000;

        /// <summary>
        /// Retry counts passed to JigRetryExecutor for mains and subs; both are 0.
        /// </summary>
        private struct RetryNum
        {
            public const int Main = 0;
            public const int Sub = 0;
        }
    }
}
