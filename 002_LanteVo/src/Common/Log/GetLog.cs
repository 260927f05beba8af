/*
 * Saves one binary file under a caller-supplied name in the temp LsiDiagLog folder. When JSON
 * output is enabled and IsSaved holds, the file is passed to LogDataJson. Only the latest Save is
 * tracked, because each call overwrites LogName.SavedName and ExtensionFromDiag, so
 * MakeUploadLogFile stores at most one file. No log4net appender is produced.
 */
using LanteVo.Common.Log.Base;
using log4net.Appender;
using System;
using System.IO;
using System.Linq;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// TeraTerm操作時のログを保存するクラス
    /// </summary>
    internal sealed class GetLog
    : LogFile
    {
        #region Members

        /// <summary>
        /// シングルトンのインスタンスを作成
        /// </summary>
        static GetLog()
        {
            // The static constructor fills Instance once, before first use; the public constructor
            // does not stop other instances from being created.
            Instance = new GetLog();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Passes 0 to the base constructor, where DevLog passes 0x800.
        /// </summary>
        public GetLog()
            : base(0)
        {

        }

        #endregion

        #region Properties

        /// <summary>
        /// シングルトンクラスのインスタンス
        /// </summary>
        public static GetLog Instance { get; private set; }

        /// <summary>
        /// ログファイル名クラス
        /// </summary>
        protected override LogFileNameBase LogName { get; } = new LogFileName();

        #endregion

        #region Methods

        public override void MakeUploadLogFile()
        {
            try
            {
                if (JigConfigSetting.IsJsonLogOutput)
                {
                    // Store runs only when both conditions hold. No name list is kept, so there is
                    // nothing to clear afterwards.
                    if (IsSaved)
                    {
                        // Uses the text before the first '_' of Serial; a null Serial surfaces as
                        // JigCustomException.
                        LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.GetLog, ((LogFileName)LogName).Serial.Split('_').First(), FixedSavedFilePath);
                    }
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// DIAG通信ログを保存する
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <param name="data">保存データ</param>
        public void Save(string fileName,byte[] data)
        {
            try
            {
                //ディレクトリを作成する
                if (!(System.IO.Directory.Exists(LogName.Directory)))
                {
                    // Creates any missing parent folders too.
                    System.IO.Directory.CreateDirectory(LogName.Directory);
                }

                //返信データをDiag形式に変換してバイナリデータとして保存する
                string path = LogName.Directory + fileName;
                // Directory ends in '/', so the name "diag.bin" gives ".../LsiDiagLog/diag.bin".
                // That file then sets SavedName to "diag" and ExtensionFromDiag to ".bin".
                // FileMode.Create truncates an existing file.
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    BinaryWriter bw = new BinaryWriter(fs);
                    bw.Write(data);
                    // Close flushes the writer and closes fs before the using block disposes it.
                    bw.Close();
                }
                //一次保存場所を保管
                LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(path);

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
        /// TeraTerm操作時のログを保存するファイルの基本情報の定義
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
                    // The trailing '/' is required, because Save appends the file name by plain
                    // string concatenation.
                    return JigStoreCmdResponse.Common.TmpLogFolder.Data + @"/" + "LsiDiagLog" + @"/";
                }
            }

            /// <summary>
            /// ログ出力上のディレクトリ
            /// </summary>
            public override string LogOpenDirectory
            {
                get
                {
                    // Unlike Directory, this path has no trailing slash.
                    return JigStoreCmdResponse.Common.LogFileOpenPath.Data + @"/" + "LsiDiagLog";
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
                    // Gives MakeUploadLogFile access to KibanIdFileName through a cast of LogName.
                    return KibanIdFileName;
                }
            }

        }

        #endregion
    }
}
