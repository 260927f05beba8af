/*
 * Creates an empty .txt file in the configured TimPath whose name is KibanIdFileName followed by
 * the time string passed to Apply; the file holds no content, so its name carries the information.
 * Apply records the saved name, and any failure surfaces as JigCustomException.
 */
using LanteVo.Properties;
using log4net;
using log4net.Appender;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// Log File
    /// </summary>
    internal sealed class TimPrintLog : Base.LogFile
    {
        /// <summary>
        /// Instance
        /// </summary>
        public static TimPrintLog Instance { get; private set; } = null;

        /// <summary>
        /// TimPrint LogFile Name
        /// </summary>
        protected override sealed LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// Constructor
        /// </summary>
        public TimPrintLog() : base(0) { }

        static TimPrintLog()
        {
            Instance = new TimPrintLog();
        }

        public void Apply(string timPrintTime)
        {
            try
            {
                if (!System.IO.Directory.Exists(LogName.Directory))
                {
                    System.IO.Directory.CreateDirectory(LogName.Directory);
                }

                (LogName as LogFileName).TimPrintTime = timPrintTime;

                // Name includes TimPrintTime, so it is set before the path is read.
                string path = LogName.Path;

                // File.Create truncates an existing file of the same name, and Dispose releases
                // the handle at once.
                System.IO.File.Create(path).Dispose();

                LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(path);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (System.Exception exception)
            {
                throw new JigCustomException(exception);
            }
        }
        
        protected override AppenderSkeleton CreateMasterAppender()
        {
            return null;
        }

        /// <summary>
        /// LogFileName Structure
        /// </summary>
        private class LogFileName : Base.LogFile.LogFileNameBase
        {
            /// <summary>
            /// Files go straight into the configured TimPath rather than under the common log
            /// folder.
            /// </summary>
            public override string Directory => Settings.Default.TimPath;

            /// <summary>
            /// Set by each Apply call and kept until the next one.
            /// </summary>
            public string TimPrintTime { get; set; }

            /// <summary>
            /// 拡張子を返します。
            /// </summary>
            /// <value>定数".txt"を返す。</value>
            public override string Extension => ".txt";

            /// <summary>
            /// ファイル名を返します。
            /// </summary>
            /// <value>生成した日付で命名したファイルを返す。</value>
            public override string Name => KibanIdFileName + TimPrintTime;
        }
    }
}
