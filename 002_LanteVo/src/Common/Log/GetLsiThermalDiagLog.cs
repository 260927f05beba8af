/*
 * Saves a text diag result under a caller-chosen file name in the temporary log folder and, when
 * JSON log output is on, passes the saved file on for upload. Save must run before
 * MakeUploadLogFile. Save records the saved name and the extension taken from the given file name,
 * and the Extension property and the upload then reuse them. The upload is keyed by the
 * KibanIdFileName text before its first underscore. Errors are rethrown as JigCustomException.
 */
using System;
using System.IO;
using System.Linq;
using log4net.Appender;

using LanteVo.Common.Log.Base;
namespace LanteVo.Common.Log
{
    sealed class GetLsiThermalDiagLog : LogFile
    {
        static GetLsiThermalDiagLog()
        {
            Instance = new GetLsiThermalDiagLog();
        }

        private class LogFileName : LogFileNameBase
        {
            public override string Directory => JigStoreCmdResponse.Common.TmpLogFolder.Data + @"/GetLsiThermalDiagLog/";
            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data + @"/GetLsiThermalDiagLog";
            public string ExtensionFromDiag { get; set; }
            /// <summary>
            /// Not fixed: it returns whatever the last Save took from its file name, and null
            /// before any Save.
            /// </summary>
            public override string Extension => ExtensionFromDiag;
            public string Serial => KibanIdFileName;
        }

        protected override LogFileNameBase LogName { get; } = new LogFileName();

        public GetLsiThermalDiagLog() : base(0)
        {

        }

        public static GetLsiThermalDiagLog Instance { get; private set; }

        public override void MakeUploadLogFile()
        {
            try
            {
                // Nothing is uploaded unless JSON output is enabled and the base class reports a
                // saved file. Split('_').First() keeps the text before the first underscore, so
                // "K123_" gives "K123".
                if (JigConfigSetting.IsJsonLogOutput && IsSaved)
                {
                    LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.GetLsiThermalDiagLog,
                        ((LogFileName)this.LogName).Serial.Split(new char[] { '_' }).First(), FixedSavedFilePath);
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

        public void Save(string fileName, string data)
        {
            try
            {

                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // Directory already ends with a slash, so the name is appended directly:
                // "diag.txt" yields ".../GetLsiThermalDiagLog/diag.txt".
                var path = LogName.Directory + fileName;

                using (var fsDiag = new FileStream(path, FileMode.Create))
                {
                    StreamWriter sw = new StreamWriter(fsDiag);
                    // WriteLine appends a line break after the data.
                    sw.WriteLine(data);
                    sw.Close();
                }

                // For "diag.txt", SavedName becomes "diag" and ExtensionFromDiag becomes ".txt". A
                // name without an extension leaves ExtensionFromDiag empty.
                LogName.SavedName = Path.GetFileNameWithoutExtension(path);
                ((LogFileName)this.LogName).ExtensionFromDiag = Path.GetExtension(path);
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
