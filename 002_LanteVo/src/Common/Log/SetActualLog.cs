/*
 * Writes a production-data text payload into the factory's send folder under the production system
 * data path. The payload is first written as a .tmp file and then renamed to the caller's
 * extension. Apply is the only entry point. The file name is "PDM_" plus the factory name,
 * KibanIdFileName and a timestamp to the second, and failures are rethrown as JigCustomException.
 */
using System;
using System.IO;
using log4net.Appender;
using System.Text.RegularExpressions;

using LanteVo.Common.Log.Base;

namespace LanteVo.Common.Log
{
    sealed class SetActualLog : LogFile
    {
        private static string jsonFactory;

        static SetActualLog()
        {
            jsonFactory = "SKZ";
            Instance = new SetActualLog();
        }

        private class LogFileName : LogFileNameBase
        {
            public override string Directory => Properties.Settings.Default.ProductionSystemDataPath + "/" + JigFactoryIni.LineSettings.FactoryName+"/send";

            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data;

            public override string Extension => ".tmp";

            public override string Name => "PDM_" + FactoryName + KibanIdFileName + DateTime.Now.ToString("yyyyMMddHHmmss");

            private string FactoryName => JigFactoryIni.LineSettings.FactoryName + "_";
        }

        protected override LogFileNameBase LogName { get; } = new LogFileName();

        public SetActualLog() : base(0)
        {

        }

        public static SetActualLog Instance { get; private set; }

        public void Apply(string outputData, string extension)
        {
            try
            {
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // Path is read once because Name embeds the current time, so the written and
                // renamed file share one base name.
                var path = LogName.Path;

                // 専用ファイルを作成する
                File.WriteAllText(path, outputData);

                // psmに確定ファイルを作成する
                var rule = LogName.Extension + "$";
                // Anchored with "$", so only the trailing extension is swapped: "a.tmp" with
                // ".txt" becomes "a.txt". The caller's extension needs its leading dot.
                var destFile = Regex.Replace(path, rule, extension);
                // If the target already exists, File.Move throws; the .tmp file then remains and
                // the error comes back as JigCustomException.
                File.Move(path, destFile);

                LogName.SavedName = Path.GetFileNameWithoutExtension(path);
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
