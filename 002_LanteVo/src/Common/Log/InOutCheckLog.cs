/*
 * Writes a text payload into a factory-specific InOut folder under the production system data
 * path. The payload is first written as a .tmp file and then renamed to the caller's extension.
 * Apply is the only entry point. The file name joins the factory name, KibanIdFileName and a
 * timestamp to the second, and failures are rethrown as JigCustomException.
 */
using System;
using System.IO;
using log4net.Appender;
using System.Text.RegularExpressions;

using LanteVo.Common.Log.Base;

namespace LanteVo.Common.Log
{
    sealed class InOutCheckLog : LogFile
    {
        static InOutCheckLog()
        {
            Instance = new InOutCheckLog();
        }

        private class LogFileName : LogFileNameBase
        {
            public override string Directory => Properties.Settings.Default.ProductionSystemDataPath + "/" + JigFactoryIni.LineSettings.FactoryName + "/InOut";

            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data;

            public override string Extension => ".tmp";

            public override string Name => "InOut_" + FactoryName + KibanIdFileName + DateTime.Now.ToString("yyyyMMddHHmmss");

            private string FactoryName => JigFactoryIni.LineSettings.FactoryName + "_";
        }

        protected override LogFileNameBase LogName { get; } = new LogFileName();

        public InOutCheckLog() : base(0)
        {

        }

        public static InOutCheckLog Instance { get; private set; }

        public void Apply(string outputData, string extension)
        {
            try
            {
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // Path is read once because Name embeds the current time; reading it again could
                // give a different name.
                var path = LogName.Path;

                // 専用ファイルを作成する
                File.WriteAllText(path, outputData);

                // psmに確定ファイルを作成する
                var rule = LogName.Extension + "$";
                // The "$" anchors the pattern at the end, so only the trailing extension is
                // swapped: "a.tmp" with ".csv" becomes "a.csv". The caller's extension needs its
                // own leading dot.
                var destFile = Regex.Replace(path, rule, extension);
                // If the target already exists, File.Move throws; the .tmp file then stays behind
                // and the error surfaces as JigCustomException.
                File.Move(path, destFile);

                // Taken from the temporary path, which differs from the moved file only in
                // extension.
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
