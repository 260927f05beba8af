/*
 * Writes a raw byte buffer as one binary .dat file per call under the configured log path. The
 * file name is built from the base-class serial, line code and jig number pieces, plus the current
 * time to the second. The singleton Instance is created in the static constructor. Store is the
 * only entry point; it holds a lock around directory creation, the write and the info log line, so
 * concurrent calls do not interleave. Any failure comes back as JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net.Appender;

using LanteVo.Common.Log.Base;

namespace LanteVo.Common.Log
{
    sealed class DInfoLog : LogFile
    {
        static DInfoLog()
        {
            Instance = new DInfoLog();
        }

        private class LogFileName : LogFileNameBase
        {
            public override string Directory => Properties.Settings.Default.LogPath + @"/Common/DInfoLog";
            
            public override string Name => "DInfoLog_" + SerialIdFileName + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            public override string Extension => ".dat";

            public string OpuSerial { get; set; }
        }

        readonly object locker = new object();

        protected override LogFileNameBase LogName { get; } = new LogFileName();
        
        private List<string> DeleteFileList { get; set; } = new List<string>();

        public DInfoLog() : base(0)
        {

        }

        public static DInfoLog Instance { get; private set; }

        public void Store(byte[] data)
        {
            try
            {
                // The serial comes from the drive response first, then the diag response, then an
                // empty string. A non-empty value gets a trailing underscore, so "ABC" becomes
                // "ABC_".
                var opuSerial = JigStoreCmdResponse.Drive.OpSerial.Data ?? JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5) ?? string.Empty;
                ((LogFileName)this.LogName).OpuSerial = !string.IsNullOrEmpty(opuSerial) ? opuSerial + @"_" : string.Empty;

                lock (locker)
                {
                    if (!Directory.Exists(LogName.Directory))
                    {
                        Directory.CreateDirectory(LogName.Directory);
                    }

                    // FileMode.Create replaces any existing file with the same path, so two stores
                    // in the same second leave only the later data.
                    using (var bw = new BinaryWriter(new FileStream(LogName.Path, FileMode.Create)))
                    {
                        try
                        {
                            // Writes the whole buffer from offset 0; an empty array produces an
                            // empty file.
                            bw.Write(data, 0, data.Length);
                        }
                        catch (JigCustomException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            throw new JigCustomException(ex);
                        }
                    }

                    // Logged inside the lock, after the writer is disposed, so the message goes
                    // out only once the file is closed.
                    JigLogManager.Instance.SetInfoAsync("DInfoLog Log save : " + LogName.Name);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        protected override AppenderSkeleton CreateMasterAppender()
        {
            return null;
        }
    }
}
