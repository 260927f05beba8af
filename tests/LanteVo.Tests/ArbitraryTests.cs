/*
 * Runs the Arbitrary command family's jig-side commands one at a time through Dispatch, each test
 * inside Isolated.Run, and checks that they pass, fail or store values. Every test first loads the
 * family definition, then runs named commands with their defined request and response objects or
 * with substitutes passed in. Dispatch.Fails expects the program's JigCustomException. The
 * commands read static stores such as TmpLogFolder, CpboxIpAddress, IsSeqSkip, ImagePackageId and
 * ModelType, and JigFactoryIni settings, so each test sets these before the command that reads
 * them. Some tests first build the input: a WAV tone, a shell script as the capture tool, a
 * firmware folder or log text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using LanteVo.Common;
using LanteVo.Common.Log;
using NAudio.Wave;
using Xunit;
using static LanteVo.Common.JigJsonArbitrary;
using static LanteVo.Common.JigStoreCmdResponse.Common;

namespace LanteVo.Tests
{
    /// <summary>
    /// Arbitrary.json: the jig-side commands (command prompt, sound FFT, CP-BOX address, shutdown
    /// wait, network-log capture, message, skip decisions, traceability from logs).
    /// </summary>
    [Collection("LanteVo")]
    public class ArbitraryTests
    {
        [Fact]
        public void CommandPrompt_JudgesOutput_MismatchAndTimeoutFail()
        {
            Isolated.Run(() =>
            {
                var arb = Dispatch.Load("Arbitrary");
                Dispatch.Run(arb, "CommandPromptEcho");
                // The defined command passes, so swapping only the response object isolates the
                // judge: a Judge string the output never contains makes the step fail.
                Dispatch.Fails(arb, "CommandPromptEcho", null, new CommandPromptResponseData { Judge = "not printed", Timeout = 5000 });
                var sw = Stopwatch.StartNew();
                // A "sleep 5" command with a 300 ms timeout must fail.
                Dispatch.Fails(arb, "CommandPromptEcho", new CommandPromptRequestData { Command = "sleep 5" }, new CommandPromptResponseData { Timeout = 300 });
                // The elapsed time under 3000 ms shows the command stops at its timeout rather
                // than waiting the five seconds for the process.
                Assert.True(sw.ElapsedMilliseconds < 3000);
            });
        }

        [Fact]
        public void SoundFFT_PeakInBandPasses_OtherToneFails()
        {
            Isolated.Run(() =>
            {
                var arb = Dispatch.Load("Arbitrary");
                // A fresh folder named by the current ticks keeps recordings from other runs out
                // of the folder the command searches.
                TmpLogFolder.Data = Path.Combine(JigSession.Folder, "tmp", "fft" + DateTime.Now.Ticks);
                Directory.CreateDirectory(TmpLogFolder.Data);
                void Tone(string name, double hz)
                {
                    // One second of mono 16-bit audio at 44100 Hz is 44100 samples. The sine has
                    // amplitude 0.5, so its spectrum holds a single peak at hz.
                    using (var w = new WaveFileWriter(Path.Combine(TmpLogFolder.Data, name), new WaveFormat(44100, 16, 1)))
                    {
                        for (var i = 0; i < 44100; i++)
                        {
                            w.WriteSample((float)(0.5 * Math.Sin(2 * Math.PI * hz * i / 44100)));
                        }
                    }
                }
                // A 3000 Hz tone passes SoundFFTBeep's judgement.
                Tone("Beep_1.wav", 3000);
                Dispatch.Run(arb, "SoundFFTBeep");
                // The newest beep recording is the one judged.
                Tone("Beep_2.wav", 1000);
                // Moving the write time one second ahead makes Beep_2 the newest file even if both
                // files were written within the same clock tick.
                File.SetLastWriteTimeUtc(Path.Combine(TmpLogFolder.Data, "Beep_2.wav"), DateTime.UtcNow.AddSeconds(1));
                // The 1000 Hz tone is now the newest recording, and it fails.
                Dispatch.Fails(arb, "SoundFFTBeep");
            });
        }

        [Fact]
        public void CpBoxIpAddress_ByJigNumber_PastEndFails()
        {
            Isolated.Run(() =>
            {
                var arb = Dispatch.Load("Arbitrary");
                Dispatch.Run(arb, "CpBoxIpAddress");
                Assert.Equal("192.168.10.11", CpboxIpAddress.Data);
                JigFactoryIni.LineSettings.JigNumber = "20";
                Dispatch.Run(arb, "CpBoxIpAddress");
                Assert.Equal("192.168.10.30", CpboxIpAddress.Data);
                // Jig number 21 lies past the end of the range and fails.
                JigFactoryIni.LineSettings.JigNumber = "21";
                Dispatch.Fails(arb, "CpBoxIpAddress");
            });
        }

        [Fact]
        public void ShutdownState_TargetStillAnswering_TimesOutFail()
        {
            Isolated.Run(() =>
            {
                var arb = Dispatch.Load("Arbitrary");
                // With a 500 ms timeout polled every 100 ms, about five checks fit before the
                // command gives up and fails.
                Dispatch.Fails(arb, "ShutdownState", new ShutdownStateRequestData { Timeout = 500, Interval = 100 });
            });
        }

        [Fact]
        public void CaptureNetworkLog_StartsToolOnTargetAndStops_StopWithoutStartFails()
        {
            Isolated.Run(() =>
            {
                var arb = Dispatch.Load("Arbitrary");
                TmpLogFolder.Data = Path.Combine(JigSession.Folder, "tmp", "cap" + DateTime.Now.Ticks);
                Directory.CreateDirectory(TmpLogFolder.Data);
                // A capture tool that writes its arguments where it was told to write.
                var tool = Path.Combine(TmpLogFolder.Data, "capture.sh");
                // The script walks its arguments. When the previous argument was -w, it writes the
                // whole argument line into that file. exec sleep 30 then keeps the process alive
                // until the stop command ends it.
                File.WriteAllText(tool, "#!/bin/sh\nfor a; do [ \"$prev\" = -w ] && echo \"$*\" > \"$a\"; prev=$a; done\nexec sleep 30\n");
                // The script needs the execute bit before the command can start it.
                Process.Start("chmod", "+x " + tool).WaitForExit();
                Dispatch.Run(arb, "CapturePlcStart", new CaptureNetworkLogStartRequestData { ExePath = tool, EtherNo = 2, VarKey = "plc", VarPort = "port" });
                var file = Path.Combine(TmpLogFolder.Data, "127.0.0.1_50200.pcapng");
                // The tool runs on its own, so the test polls until the file appears.
                JigSession.Until(() => File.Exists(file), "capture file");
                Assert.Equal("-i 2 -f host 127.0.0.1 and port 50200 -w " + file + "\n", File.ReadAllText(file));
                Dispatch.Run(arb, "CapturePlcStop");
                // With no capture left running, a second stop fails.
                Dispatch.Fails(arb, "CapturePlcStop");
            });
        }

        [Fact]
        public void SkipAndTraceability_ModelTypeAndPreinstallDecideSkip_LogValuesStored()
        {
            Isolated.Run(() =>
            {
                var arb = Dispatch.Load("Arbitrary");
                // No model read yet: the decision is refused.
                Dispatch.Fails(arb, "IfModelType");
                JigStoreCmdResponse.Diag.ModelType.Data = JigStoreCmdResponse.Diag.ModelTypeEnum.CEX;
                Dispatch.Run(arb, "IfModelType");
                // A CEX model does not set the skip flag; a Testkit model does.
                Assert.False(IsSeqSkip.Data);
                JigStoreCmdResponse.Diag.ModelType.Data = JigStoreCmdResponse.Diag.ModelTypeEnum.Testkit;
                Dispatch.Run(arb, "IfModelType");
                Assert.True(IsSeqSkip.Data);

                // The preinstall is skipped when the image package brings no preinstall path file.
                IsSeqSkip.Data = false;
                // A unique package id gives a fresh firmware folder on each run.
                ImagePackageId.Data = "IMG" + DateTime.Now.Ticks;
                var firm = Path.Combine(Properties.Settings.Default.FirmPath, ImagePackageId.Data);
                Directory.CreateDirectory(firm);
                File.WriteAllText(Path.Combine(firm, "preinstall_path1.txt"), "pkg");
                Dispatch.Run(arb, "IfPreinstallNonExecute");
                Assert.False(IsSeqSkip.Data);
                File.Delete(Path.Combine(firm, "preinstall_path1.txt"));
                Dispatch.Run(arb, "IfPreinstallNonExecute");
                Assert.True(IsSeqSkip.Data);

                // The EAP log as the EAP loader's lines reach it.
                EapLog.Instance.Write("boot\nEFUSE: REV_ID=3 (20240101), CHIP_ID=0123456789abcdef\nRCx1 Lane0 EOM w=12 h=34\n");
                // The log is written in the background, so the test waits until its last line
                // reaches the temp file. FileShare.ReadWrite lets the test read while the logger
                // still holds the file open.
                JigSession.Until(() =>
                {
                    using (var r = new StreamReader(new FileStream(EapLog.Instance.TempFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        return r.ReadToEnd().Contains("h=34");
                }, "EAP log written");
                Dispatch.Run(arb, "TraceabilityFromEapLog");
                // The date in parentheses after REV_ID becomes efc_revision and the CHIP_ID value
                // becomes efc_uniquid. The whole EOM line is stored as efc_rcx1.
                Assert.Equal("20240101", TraceabilityDataJson.Instance.Load("efc_revision"));
                Assert.Equal("0123456789abcdef", TraceabilityDataJson.Instance.Load("efc_uniquid"));
                Assert.Equal("RCx1 Lane0 EOM w=12 h=34", TraceabilityDataJson.Instance.Load("efc_rcx1"));

                // The SoC log needs the NAND ID log beside it; without it the step fails.
                SocLog.Instance.Write("SerialNum: 0x0123456789ABCDEF\nG6 Memory Vendor: 0x1, RevisionID: 0x3\n");
                JigSession.Until(() =>
                {
                    using (var r = new StreamReader(new FileStream(SocLog.Instance.TempFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        return r.ReadToEnd().Contains("RevisionID");
                }, "SoC log written");
                // The path is new, so no NAND file exists yet and the next step fails.
                JigStoreCmdResponse.Soc.NandFilePath.Data = Path.Combine(JigSession.Folder, "tmp", "nand" + DateTime.Now.Ticks + ".log");
                Dispatch.Fails(arb, "TraceabilityFromSocLog");
                // A NAND file without any IDs is enough for the step to pass.
                File.WriteAllText(JigStoreCmdResponse.Soc.NandFilePath.Data, "no ids\n");
                Dispatch.Run(arb, "TraceabilityFromSocLog");
                Assert.Equal("0x0123456789ABCDEF", TraceabilityDataJson.Instance.Load("main_soc_fuseid"));
                Assert.Equal("0x1", TraceabilityDataJson.Instance.Load("g6_vendor"));
                Assert.Equal("0x3", TraceabilityDataJson.Instance.Load("g6_revision"));
                // What the logs do not hold is stored empty.
                Assert.Equal("", TraceabilityDataJson.Instance.Load("nand_uid_0"));
            });
        }
    }
}
