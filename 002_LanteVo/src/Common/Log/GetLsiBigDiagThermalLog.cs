/*
 * Saves text data under caller-given file names in a temp folder and later hands every saved file
 * to LogDataJson. Save writes the text plus a newline, records the base name in SavedNameList and
 * keeps the file's extension. MakeUploadLogFile restores each name into LogName.SavedName, calls
 * Store and then clears the list. Unlike the other list-based logs, the upload runs without
 * checking IsJsonLogOutput. No log4net appender is produced.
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
    /// GetLsiBigDiagThermalLogを保存するクラス
    /// </summary>
    internal sealed class GetLsiBigDiagThermalLog
    : LogFile
    {
        #region Members

        /// <summary>
        /// シングルトンのインスタンスを作成
        /// </summary>
        static GetLsiBigDiagThermalLog()
        {
            // Instance is set once by the static constructor, before any use.
            Instance = new GetLsiBigDiagThermalLog();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Passes 0 to the base constructor, where DevLog passes 0x800.
        /// </summary>
        public GetLsiBigDiagThermalLog()
            : base(0)
        {

        }

        #endregion

        #region Properties

        /// <summary>
        /// シングルトンクラスのインスタンス
        /// </summary>
        public static GetLsiBigDiagThermalLog Instance { get; private set; }

        /// <summary>
        /// ログファイル名クラス
        /// </summary>
        protected override LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// 一検査途中で保存されたファイル名の一時的保存場所
        /// </summary>
        private List<string> SavedNameList { get; set; } = new List<string>();

        #endregion

        #region Methods

        public override void MakeUploadLogFile()
        {
            try
            {
                // There is no IsJsonLogOutput check here, so every recorded name is stored
                // whatever that setting is.
                foreach (var name in SavedNameList)
                {
                    LogName.SavedName = name;
                    // "T1_A" is stored under "T1". A null Serial throws and is rewrapped below.
                    LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.GetLsiBigDiagThermalLog, ((LogFileName)LogName).Serial.Split('_').First(), FixedSavedFilePath);
                }

            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                // Only JigCustomException reaches callers.
                throw new JigCustomException(ex);
            }
            finally
            {
                // Empties the list even after a failure, so unsent names are dropped.
                SavedNameList.Clear();
            }
        }

        /// <summary>
        /// GetLsiBigDiagThermalLogを保存する
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <param name="data">保存データ</param>
        public void Save(string fileName, string data)
        {
            try
            {
                //ディレクトリを作成する
                if (!(System.IO.Directory.Exists(LogName.Directory)))
                {
                    // Parent folders are created as needed.
                    System.IO.Directory.CreateDirectory(LogName.Directory);
                }

                //温度センサのログをファイルとして保存する
                string path = LogName.Directory + fileName;
                // Directory ends in '/', so the file name is appended directly. FileMode.Create
                // replaces existing content.
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(data);
                    // WriteLine adds a line terminator after data. A StreamWriter built on a
                    // stream writes UTF-8 without a byte-order mark.
                    sw.Close();
                }
                //一時保存場所を保管
                LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(path);
                // The list holds every name, but ExtensionFromDiag below keeps only the extension
                // of the most recent Save.
                SavedNameList.Add(LogName.SavedName);

                ((LogFileName)LogName).ExtensionFromDiag = System.IO.Path.GetExtension(path);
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
        /// GetLsiBigDiagThermalLogを保存するファイルの基本情報の定義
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
                    // The trailing '/' lets Save build paths by concatenation.
                    return JigStoreCmdResponse.Common.TmpLogFolder.Data + @"/" + "GetLsiBigDiagThermalLog" + @"/";
                }
            }

            /// <summary>
            /// ログ出力上のディレクトリ
            /// </summary>
            public override string LogOpenDirectory
            {
                get
                {
                    // No trailing slash, unlike Directory.
                    return JigStoreCmdResponse.Common.LogFileOpenPath.Data + @"/" + "GetLsiBigDiagThermalLog";
                }
            }

            /// <summary>
            /// 読み込んだファイルの拡張子を格納.ログ名を決定の際には使用しない。
            /// </summary>
            public string ExtensionFromDiag { get; set; }

            /// <summary>
            /// 拡張子
            /// </summary>
            public override string Extension { get { return ExtensionFromDiag; } }

            /// <summary>
            /// json格納用Serial
            /// </summary>
            public string Serial
            {
                get
                {
                    // Read through a cast of LogName in MakeUploadLogFile.
                    return KibanIdFileName;
                }
            }
        }

        #endregion
    }
}
