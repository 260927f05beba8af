/*
 * Appends one tab-separated line per failed or retried test to a daily NG log file. SaveAppend
 * finds a file it can lock and writes the KeyItem names as a single header row when it creates
 * one. It then fills each column from the status and from the shared command responses and
 * settings, falling back to '-' where a value is null. Any failure is thrown as a
 * JigCustomException.
 */
using static LanteVo.JigController;
using LanteVo.Common.Log.Base;
using static LanteVo.Common.JigStoreCmdResponse;
using log4net.Appender;
using System;
using System.IO;
using System.Text;

namespace LanteVo.Common.Log
{
    internal sealed class NgLog : LogFile
    {
        /// <summary>
        /// Column order of both the header and the records; Max ends the loops and is not written.
        /// NgDetail is the last column, so it alone has no tab after it.
        /// </summary>
        public enum KeyItem
        {
            SoftVersion,
            PwbId,
            Judge,
            Date,
            LineNo,
            JigNo,
            Tact,
            Error,
            ErrorNo,
            NgDetail,
            Max,
        }

        public static NgLog Instance { get; private set; }
        protected override LogFileNameBase LogName { get; } = new LogFileName();
        private const string NoData = "-";

        static NgLog() => Instance = new NgLog();
        public NgLog() : base(0) { }

        /// <summary>
        /// Called with the status of a test that did not pass; any state other than RETRIED is
        /// written as FAIL.
        /// </summary>
        public void SaveAppend(JigController.Status status)
        {
            try
            {
                // フォルダの存在チェック
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // ファイル名変更
                string filePath = LogName.Path;
                // Same locking probe as the other data logs: the base name, then Name_01 up to
                // Name_99. Each file is created with a header if missing and accepted only if it
                // opens with FileShare.None. A held file moves the loop on to the next suffix, and
                // once index passes 99 the method throws.
                int index = 0;
                while (true)
                {
                    if (index > 99)
                    {
                        throw new FileLoadException("The file could not be opened.");
                    }

                    if (!File.Exists(filePath))
                    {
                        using (var sw = new StreamWriter(filePath))
                        {
                            for (var i = KeyItem.SoftVersion; i < KeyItem.Max; i++)
                            {
                                sw.Write(i.ToString());
                                if (i != KeyItem.NgDetail)
                                {
                                    sw.Write("\t");
                                }
                            }
                            sw.Write(Environment.NewLine);
                        }
                    }

                    try
                    {
                        using (File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { break; }
                    }
                    catch
                    {
                        index++;
                        filePath = Path.Combine(LogName.Directory, $"{LogName.Name}_{index.ToString("D2")}{LogName.Extension}");
                    }
                }

                // Records are appended in Shift_JIS.
                using (var sw = new StreamWriter(
                    filePath, true, Encoding.GetEncoding("shift_jis")))
                {
                    for (var i = KeyItem.SoftVersion; i < KeyItem.Max; i++)
                    {
                        switch (i)
                        {
                            case KeyItem.SoftVersion:
                                sw.Write(JigCommon.ApplicationVersionStr);
                                break;
                            case KeyItem.PwbId:
                                // kibanId, taken from SubKibanId when IsCpboxMode is set and from
                                // KibanId otherwise, is written if not null; otherwise trayId is
                                // written, and '-' if both are null.
                                string trayId = JigStoreCmdResponse.Common.TrayIdStr.Data;
                                string kibanId = JigCommon.IsCpboxMode ? JigStoreCmdResponse.Common.SubKibanId.Data : JigStoreCmdResponse.Common.KibanId.Data;
                                sw.Write(kibanId ?? trayId ?? NoData);
                                break;
                            case KeyItem.Judge:
                                if (status.State == Status.STATE.RETRIED)
                                {
                                    sw.Write("RETRY");
                                }
                                else
                                {
                                    sw.Write("FAIL");
                                }
                                break;
                            case KeyItem.Date:
                                // UTC timestamp, while the file name uses the local date.
                                sw.Write(DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                                break;
                            case KeyItem.LineNo:
                                sw.Write(JigFactoryIni.LineSettings.LineCode);
                                break;
                            case KeyItem.JigNo:
                                sw.Write(JigFactoryIni.LineSettings.JigNumber);
                                break;
                            case KeyItem.Tact:
                                sw.Write(status.Time.ToString());
                                break;
                            case KeyItem.Error:
                                sw.Write(Error.ErrorInspection.Data ?? NoData);
                                break;
                            case KeyItem.ErrorNo:
                                sw.Write(Error.ErrorNo.Data ?? NoData);
                                break;
                            case KeyItem.NgDetail:
                                string data = NoData;
                                // Line breaks in the detail text are removed so that one failure
                                // stays on one line of the file.
                                if (Error.DetailMessage.Data != null)
                                {
                                    data = Error.DetailMessage.Data
                                                               .Replace("\r\n", string.Empty)
                                                               .Replace("\n", string.Empty)
                                                               .Replace("\r", string.Empty);
                                }
                                sw.Write(data);
                                break;
                            default:
                                break;
                        }

                        if (i != KeyItem.NgDetail)
                        {
                            sw.Write("\t");
                        }
                    }
                    sw.Write(Environment.NewLine);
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

        protected override AppenderSkeleton CreateMasterAppender() => null;

        public class LogBuffer : LogBase.ILogCustomTimeBuffer
        {
            public DateTime Time { get; set; }
            public string TimeFormat { get; set; }
            public string InsertEnd { get; set; }
            public string Message { get; set; }
        }

        private class LogFileName : LogFileNameBase
        {
            public override string Directory =>
            Properties.Settings.Default.LogPath +
            "/Common/NgLog";

            /// <summary>
            /// The NgLog_ prefix is followed by the inspection, line code and jig number parts and
            /// the local date, so files differ by those parts and by day.
            /// </summary>
            public override string Name =>
            "NgLog_" +
            this.InspectionFileName +
            this.LineCodeFileName +
            this.JigNumberFileName +
            DateTime.Now.ToString("yyyyMMdd");

            public override string TempName => "NgLog";
            public override string Extension { get; } = ".dat";
        }
    }
}
