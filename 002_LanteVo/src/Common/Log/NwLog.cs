/*
 * Runs one external capture process per host and port and turns each capture into a saved .pcap
 * file. Start launches the process writing to a tmp file named after host and port, keeps it in a
 * dictionary keyed host_port, and appends its PID to a PID file. Stop or StopAll kills it, waits
 * until the file can be opened, and renames it within tmp to a timestamped name. Fixed moves
 * NwLog-*.pcap files from tmp to the log directory. Startup and StopAll kill processes still
 * listed in the PID file.
 */
using LanteVo.Common.Log.Base;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Linq;

namespace LanteVo.Common.Log
{
    internal sealed class NwLog : LogFile
    {
        public static NwLog Instance { get; private set; }
        protected override LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// Taken by Start around the HostName change, the process launch, the dictionary insert and
        /// the PID file write.
        /// </summary>
        private readonly object locker = new object();
        /// <summary>
        /// PID file beside the assembly, holding one PID per line; Start appends to it and
        /// StopProcessByPidFile deletes it.
        /// </summary>
        private readonly string pidFilePath = Path.Combine(Path.GetDirectoryName(typeof(LanteVo.JigMain).Assembly.Location), "tmp/NwLog-pid.txt");
        /// <summary>
        /// Running captures keyed hostName_port. Stop removes its entry even when saving fails, and
        /// StopAll clears them all.
        /// </summary>
        private readonly Dictionary<string, Process> nwLogProcessDic = new Dictionary<string, Process>();
        private List<string> DeleteFileList { get; set; } = new List<string>();

        static NwLog() => Instance = new NwLog();

        public NwLog() : base(0) { }

        /// <summary>
        /// Errors, including a duplicate key, are only logged and not thrown, so the caller cannot
        /// tell from the call whether capture started.
        /// </summary>
        public void Start(string exePath, int etherNo, string hostName, string port)
        {
            try
            {
                string key = hostName + "_" + port;

                if (nwLogProcessDic.ContainsKey(key))
                {
                    throw new ArgumentException($"hostname is already registered. {key}");
                }

                // The key ends up inside a quoted filter argument, so a double quote in host or
                // port would break the command line.
                if (key.IndexOf('"') >= 0)
                {
                    throw new ArgumentException($"invalid host or port. {key}");
                }

                // lock (Dictionary型) しているため、これ以上はブロック不要
                lock (locker)
                {
                    // NwLog実行と共に hostname を変更する
                    ((LogFileName)LogName).HostName = $@"[{hostName}_{port}]";
                    // Example: etherNo 2, host plc1 and port 502 give -i 2 -w
                    // tmp\NwLog-…[plc1_502].pcap -f"host plc1 and port 502". The write path is
                    // relative to the current directory, which the child process inherits.
                    string arg = $"-i {etherNo.ToString()} -w tmp\\{LogName.TempName + LogName.Extension} -f\"host {hostName} and port {port}\"";

                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = arg,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardInput = false,
                        RedirectStandardOutput = true
                    };

                    JigLogManager.Instance.SetInfoAsync($"Execute application : {startInfo.FileName} {startInfo.Arguments}");
                    Process process = Process.Start(startInfo);
                    JigLogManager.Instance.SetInfoAsync($"Start capture Network Log : [{key}]");
                    nwLogProcessDic.Add(key, process);

                    // The PID file is created empty if missing, then each PID is appended, so
                    // several captures share one file.
                    if (!File.Exists(pidFilePath))
                    {
                        using (FileStream fs = File.Create(pidFilePath))
                        {
                            JigLogManager.Instance.SetInfoAsync($"Create file. {pidFilePath}");
                            fs.Close();
                        }
                    }

                    // PIDファイル作成
                    using (var sw = new StreamWriter(pidFilePath, true))
                    {
                        sw.WriteLine(process.Id.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync($"Error ocuur start capture Network Log. {e.Message}");
            }
        }

        /// <summary>
        /// An unknown key and any save error are logged, and the key is removed from the dictionary
        /// in every case.
        /// </summary>
        public async Task Stop(string hostName, string port)
        {
            try
            {
                string key = hostName + "_" + port;

                if (!nwLogProcessDic.ContainsKey(key))
                {
                    throw new ArgumentException($"host {key} is not registered.");
                }

                // 保存
                await Save(key);
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync($"Error ocuur stop capture Network Log. {e.Message}");
            }
            finally
            {
                nwLogProcessDic.Remove(hostName + "_" + port);
            }
        }

        public async Task StopAll()
        {
            try
            {
                // いま動いてるものの保存
                foreach (var kvp in nwLogProcessDic)
                {
                    // Save reads the dictionary but does not change it, so it can be awaited while
                    // iterating; the entries are cleared in finally.
                    await Save(kvp.Key);
                }

                // PIDファイルに存在するプロセスの停止
                StopProcessByPidFile();
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetWarnAsync($"Network Log process force end failure. {e.Message}");
            }
            finally
            {
                nwLogProcessDic.Clear();
            }
        }

        /// <summary>
        /// Call at start-up to kill capture processes whose PIDs are still in the PID file.
        /// </summary>
        public void Startup()
        {
            try
            {
                // PIDファイルに存在するプロセスの停止
                StopProcessByPidFile();
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetWarnAsync($"Network Log process force end failure. {e.Message}");
            }
        }

        public void Delete()
        {
            try
            {
                // The path is relative to the current directory; the NwLog-* pattern also matches
                // a NwLog-pid.txt in that folder.
                var files = Directory.GetFileSystemEntries("tmp", "NwLog-*");

                foreach (var item in files)
                {
                    File.Delete(item);
                }
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync(e.Message);
            }
        }

        public void Fixed()
        {
            try
            {
                // Each NwLog-*.pcap in tmp is moved under LogName.Directory with its file name
                // kept; the first failure ends the loop and is only logged.
                string[] pcapFiles = Directory.GetFileSystemEntries("tmp", "NwLog-*.pcap");

                if (pcapFiles.Count() > 0)
                {
                    string dir = LogName.Directory;

                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    foreach (var item in pcapFiles)
                    {
                        File.Move(item, $@"{dir}/{Path.GetFileName(item)}");
                    }
                }
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync(e.Message);
            }
        }

        protected override AppenderSkeleton CreateMasterAppender() => null;

        // Network Log 保存
        private async Task Save(string key)
        {
            try
            {
                // Kills the process, waits for its exit, then releases the handle; the dictionary
                // entry is left for the caller to remove.
                var id = nwLogProcessDic[key].Id;
                nwLogProcessDic[key].Kill();
                nwLogProcessDic[key].WaitForExit();
                nwLogProcessDic[key].Close();
                nwLogProcessDic[key].Dispose();

                // NwLog停止と共に hostname を変更する
                ((LogFileName)LogName).HostName = $@"[{key}]";
                string tempPath = LogName.TempPath;

                // Waits one second, then polls every 100 ms for an exclusive open for up to 5 s,
                // so the move runs only after the killed process has let go of the file. On
                // timeout the exception is logged and the file stays under its temp name.
                await Task.Delay(1000);

                // 念のため TimeOut 処理を組んでおく
                Stopwatch sw = Stopwatch.StartNew();
                while (true)
                {
                    FileStream fs = null;
                    if (sw.ElapsedMilliseconds > 5_000)
                    {
                        throw new ArgumentException($"Could not access Network Log file. \"{tempPath}\"");
                    }

                    try
                    {
                        fs = new FileStream(tempPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    }
                    catch
                    {
                        await Task.Delay(100);
                        continue;
                    }
                    finally
                    {
                        if (fs != null)
                        {
                            fs.Close();
                        }
                    }
                    break;
                }

                ((LogFileName)LogName).HostName = $@"[{key}]";
                // Name adds the serial ID part and the local time as yyyyMMdd_HHmmss.
                // SavedTempPath is tmp/ plus that name and .pcap, so the file is renamed inside
                // tmp and later moved on by Fixed.
                LogName.SavedName = LogName.Name;

                // tmp フォルダから データフォルダに移動
                File.Move(tempPath, ((LogFileName)LogName).SavedTempPath);

                JigLogManager.Instance.SetInfoAsync($"Saved Network Log \"{((LogFileName)LogName).SavedTempPath}\"");
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync(e.Message);
            }
        }

        /// <summary>
        /// Each line is a PID. If GetProcessById throws for a line, for example because that
        /// process no longer exists, the catch skips it. A PID now held by a process other than
        /// tshark is left running, and the file is deleted afterwards.
        /// </summary>
        private void StopProcessByPidFile()
        {
            try
            {
                if (File.Exists(pidFilePath))
                {
                    using (var sr = new StreamReader(pidFilePath))
                    {
                        while (sr.Peek() > -1)
                        {
                            var pid = sr.ReadLine();
                            try
                            {
                                using (var p = Process.GetProcessById(Convert.ToInt32(pid)))
                                {
                                    if (p == null) { continue; }
                                    if (p.ProcessName != "tshark") { continue; }
                                    p.Kill();
                                    p.WaitForExit();
                                    p.Close();
                                    JigLogManager.Instance.SetInfoAsync( $"Network Log capture process force end. hostname: {pid}" );
                                }
                            }
                            catch { }
                        }
                        Task.Run(async () => { await Task.Delay(1000); });
                    }

                    File.Delete(pidFilePath);
                }
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync(e.Message);
            }
        }

        private class LogFileName : LogFileNameBase
        {
            /// <summary>
            /// With IsDriveInspection the captures go into an NwLog subfolder of TmpLogFolder;
            /// otherwise they go into TmpLogFolder itself.
            /// </summary>
            public override string Directory
            {
                get
                {
                    if (JigConfigSetting.IsDriveInspection)
                    {
                        return $"{JigStoreCmdResponse.Common.TmpLogFolder.Data}/{"NwLog"}";
                    }
                    else
                    {
                        return $"{JigStoreCmdResponse.Common.TmpLogFolder.Data}";
                    }
                }
            }

            /// <summary>
            /// TempName has no time part, so Start and Save build the same name for one host and
            /// port.
            /// </summary>
            public override string TempName => "NwLog-" +
            this.InspectionFileName +
            this.LineCodeFileName +
            this.JigNumberFileName +
            this.HostName;

            public override string Name =>
            "NwLog-" +
            this.SerialIdFileName +
            this.InspectionFileName +
            this.LineCodeFileName +
            this.JigNumberFileName +
            this.HostName +
            "_" +
            DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // 実際に退避したファイルパスフォルダ + ファイル名
            public string SavedTempPath => "tmp/" + SavedName + Extension;

            public string HostName { get; set; }

            public override string Extension { get; } = ".pcap";
        }
    }
}
