/*
 * Saves binary crash-report data as files in a temp folder, and later passes each saved file to
 * LogDataJson. Save writes the bytes unchanged and records the file's base name in SavedNameList.
 * MakeUploadLogFile restores each name into LogName.SavedName, calls Store under the
 * CrashReportLog category and clears the list. The ".zip" comes only from the Extension override;
 * no compression happens in this class. No log4net appender is produced.
 */
using LanteVo.Common.Log.Base;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// Crashreportを保存するクラス
    /// </summary>
    internal sealed class CrashReportLog
        : LogFile
    {
        #region Members

        /// <summary>
        /// シングルトンのインスタンスを作成
        /// </summary>
        static CrashReportLog()
        {
            // The static constructor runs once, before Instance is first read. The public
            // constructor can still create further instances with separate lists.
            Instance = new CrashReportLog();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Passes 0 to the base constructor, where DevLog passes 0x800.
        /// </summary>
        public CrashReportLog()
            : base(0)
        {

        }

        #endregion

        #region Properties

        /// <summary>
        /// シングルトンクラスのインスタンス
        /// </summary>
        public static CrashReportLog Instance { get; private set; }

        /// <summary>
        /// ログファイル名クラス
        /// </summary>
        protected override LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// 一検査途中で保存されたファイル名の一時的保存場所
        /// CrashReportをまとめて後でjson変換した際に使用
        /// </summary>
        private List<string> SavedNameList { get; set; } = new List<string>();

        #endregion

        #region Methods

        public override void MakeUploadLogFile()
        {
            try
            {
                // With JSON output disabled nothing is stored, yet the finally block still empties
                // the list.
                if (JigConfigSetting.IsJsonLogOutput)
                {
                    foreach (var name in SavedNameList)
                    {
                        LogName.SavedName = name;
                        // Only the part of Serial before the first '_' is used: "X9_01" gives
                        // "X9". A null Serial throws and is wrapped below.
                        LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.CrashReportLog, ((LogFileName)LogName).Serial.Split('_').First(), FixedSavedFilePath);
                    }
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                // Non-JigCustomException errors are wrapped, so callers handle only that one type.
                throw new JigCustomException(ex);
            }
            finally
            {
                // Clears the list even after a failed Store, so remaining names are not kept for a
                // retry.
                SavedNameList.Clear();
            }
        }

        /// <summary>
        /// ログを保存する
        /// </summary>
        /// <param name="data">保存データ</param>
        public void Save(byte[] data)
        {
            try
            {
                //ディレクトリを作成する
                if (!(System.IO.Directory.Exists(LogName.Directory)))
                {
                    // CreateDirectory builds missing parent folders as well.
                    System.IO.Directory.CreateDirectory(LogName.Directory);
                }

                //Diagのログをバイナリデータとして保存する
                string path = LogName.Path;
                // WriteAllBytes overwrites any file already at this path with the exact bytes
                // given.
                System.IO.File.WriteAllBytes(path, data);

                //一次保存場所を保管
                LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(path);
                // Every successful Save adds one entry, so N saves before MakeUploadLogFile give N
                // Store calls.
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
        /// Crashreportを保存するファイルの基本情報の定義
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
                    // Temp folder plus "/CrashReportLog", with no trailing slash.
                    return JigStoreCmdResponse.Common.TmpLogFolder.Data + @"/" + "CrashReportLog";
                }
            }

            /// <summary>
            /// ログ出力上のディレクトリ
            /// </summary>
            public override string LogOpenDirectory
            {
                get
                {
                    return JigStoreCmdResponse.Common.LogFileOpenPath.Data + @"/" + "CrashReportLog";
                }
            }

            /// <summary>
            /// ログファイル名
            /// </summary>
            public override string Name
            {
                get
                {
                    var serIdN = SerialIdFileName;
                    var inspN = InspectionFileName;
                    var lineN = LineCodeFileName;
                    var jigN = JigNumberFileName;
                    var dateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // Unlike BigDiagLog and DevLog, the name leaves out ReferenceNumberFileName.
                    // The timestamp is taken in local time on each read.
                    return $"CrashReportLog_{serIdN}{inspN}{lineN}{jigN}{dateTime}";
                }
            }

            /// <summary>
            /// 拡張子
            /// </summary>
            public override string Extension { get { return ".zip"; } }

            /// <summary>
            /// json格納用Serial
            /// </summary>
            public string Serial
            {
                get
                {
                    // Public access to KibanIdFileName, read by MakeUploadLogFile through a cast
                    // of LogName.
                    return KibanIdFileName;
                }
            }

        }
        #endregion
    }
}
