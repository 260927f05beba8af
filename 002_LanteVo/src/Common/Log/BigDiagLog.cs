/*
 * Saves text diagnostic data as files in a temp folder, and later hands each saved file to
 * LogDataJson for JSON output. Save creates the folder, writes the text to LogName.Path and
 * appends the file's base name to SavedNameList. MakeUploadLogFile walks that list, puts each name
 * back into LogName.SavedName, calls Store, and then empties the list. Save can therefore run many
 * times within one inspection before a single MakeUploadLogFile call, and both share the
 * singleton's LogName and list. No log4net appender is produced.
 */
using LanteVo.Common.Log.Base;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// BigDiag_logを保存するクラス
    /// </summary>
    internal sealed class BigDiagLog
        : LogFile
    {
        #region Members

        /// <summary>
        /// シングルトンのインスタンスを作成
        /// </summary>
        static BigDiagLog()
        {
            // A static constructor runs once, before Instance is first read, so the singleton
            // exists before any use. The public constructor still allows extra instances, each
            // with its own list.
            Instance = new BigDiagLog();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Passes 0 to the base constructor, where DevLog passes 0x800.
        /// </summary>
        public BigDiagLog()
            : base(0)
        {

        }

        #endregion

        #region Properties

        /// <summary>
        /// シングルトンクラスのインスタンス
        /// </summary>
        public static BigDiagLog Instance { get; private set; }

        /// <summary>
        /// ログファイル名クラス
        /// </summary>
        protected override LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// 一検査途中で保存されたファイル名の一時的保存場所
        /// BigDiagをまとめて後でjson変換した際に使用
        /// </summary>
        private List<string> SavedNameList { get; set; } = new List<string>();

        #endregion

        #region Methods

        public override void MakeUploadLogFile()
        {
            try
            {
                // When JSON output is off nothing is stored, but the finally block still clears
                // the list, so the names collected in this run are dropped.
                if (JigConfigSetting.IsJsonLogOutput)
                {
                    foreach (var name in SavedNameList)
                    {
                        LogName.SavedName = name;
                        // Keeps only the text before the first underscore: "AB_12" gives "AB", and
                        // a value with no '_' is passed whole. A null Serial throws here and
                        // surfaces as JigCustomException.
                        LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.BigDiagLog, ((LogFileName)LogName).Serial.Split('_').First(), FixedSavedFilePath);
                    }
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                // Callers only ever see JigCustomException; an exception that already has that
                // type is rethrown unchanged by the clause above.
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs even when Store throws, so names after the failing one are not retried by a
                // later call.
                SavedNameList.Clear();
            }
        }

        /// <summary>
        /// BigDiagLogを保存する
        /// </summary>
        /// <param name="data">保存データ</param>
        public void Save(string data)
        {
            try
            {
                //ディレクトリを作成する
                if (!(System.IO.Directory.Exists(LogName.Directory)))
                {
                    // CreateDirectory also creates any missing parent folders.
                    System.IO.Directory.CreateDirectory(LogName.Directory);
                }

                //Diagのログをテキストデータとして保存する
                string path = LogName.Path;
                // WriteAllText replaces any existing file at this path.
                System.IO.File.WriteAllText(path, data);

                //一時保存場所を保管
                LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(path);

                //保存したログファイル名を保管しておく
                SavedNameList.Add(LogName.SavedName);
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ログ出力用のappenderを生成する。
        /// </summary>
        /// <returns>生成されたappender</returns>
        protected override AppenderSkeleton CreateMasterAppender()
        {
            return null; // このログはファイルへの書き込みを伴わない。
        }

        #endregion

        #region Internals

        /// <summary>
        /// BigDiag_logを保存するファイルの基本情報の定義
        /// </summary>
        private class LogFileName
            : LogFileNameBase
        {
            /// <summary>
            /// 一時保存場所
            /// </summary>
            public override string Directory
            {
                get
                {
                    // Joins the configured temp folder and a fixed subfolder with '/', with no
                    // trailing slash.
                    return JigStoreCmdResponse.Common.TmpLogFolder.Data + @"/" + "BigDiagLog";
                }
            }

            /// <summary>
            /// ログ出力上のディレクトリ
            /// </summary>
            public override string LogOpenDirectory
            {
                get
                {
                    return JigStoreCmdResponse.Common.LogFileOpenPath.Data + @"/" + "BigDiagLog";
                }
            }

            /// <summary>
            /// ログファイル名
            /// </summary>
            public override string Name
            {
                get
                {
                    // Name is rebuilt on every read, so its local-time timestamp (to the second,
                    // as yyyyMMdd_HHmmss) is the time of that read. No separators are added here,
                    // so any separators must already be part of the pieces.
                    var refNum = ReferenceNumberFileName;
                    var serIdN = SerialIdFileName;
                    var inspN = InspectionFileName;
                    var lineN = LineCodeFileName;
                    var jigN = JigNumberFileName;
                    var dateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    return $"BigDiagLog_{refNum}{serIdN}{inspN}{lineN}{jigN}{dateTime}";
                }
            }

            /// <summary>
            /// json格納用Serial
            /// </summary>
            public string Serial
            {
                get
                {
                    // Exposes KibanIdFileName publicly, because MakeUploadLogFile casts LogName to
                    // this class to read it.
                    return KibanIdFileName;
                }
            }
        }

        #endregion
    }
}
