/*
 * Saves raw OS log bytes as files and later registers each saved file for JSON upload. Save writes
 * the byte array to the path built from the nested LogFileName, then records the file name without
 * extension both on LogName.SavedName and in SavedNameList. MakeUploadLogFile walks that list,
 * hands each entry to LogDataJson and then empties the list. Both methods share SavedNameList and
 * the single LogName instance, and the singleton is created in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanteVo.Common.Log;
using LanteVo.Common.Log.Base;
using log4net.Appender;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// OSログ
    /// </summary>
    /// <remarks>
    /// OSログのデータをファイルに保存する
    /// </remarks>
    internal sealed class DiagOsLog : LogFile
    {
        /// <summary>シングルトンクラスのインスタンス</summary>
        public static DiagOsLog Instance { get; private set; }

        static DiagOsLog()
        {
            Instance = new DiagOsLog();
        }

        protected override LogFile.LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>保存したログ名の一覧（アップロードログファイル生成後にクリアする）</summary>
        private List<string> SavedNameList { get; set; } = new List<string>();

        /// <summary>
        /// ログファイル名管理クラスを継承したクラス
        /// </summary>
        /// <inheritdoc cref="LogFile.LogFileNameBase"/>
        private class LogFileName : LogFile.LogFileNameBase
        {
            /// <summary>出力先設定</summary>
            public override string Directory => JigStoreCmdResponse.Common.TmpLogFolder.Data + "/Oslog";

            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data + "/Oslog";

            /// <summary>ファイル名</summary>
            public override string Name =>
                "OSLog_" + KibanIdFileName + (JigConfigSetting.IsDriveSoloInspection ? DriveSerialFileName : string.Empty) + $"{DateTime.Now:yyyyMMdd_HHmmss}" + "_" + InspectionFileName + LineCodeFileName + JigNumberFileName.Replace("_", string.Empty);

            /// <summary>拡張子</summary>
            public override string Extension => ".oslog";
            /// <summary>
            /// Used only as the source of the serial passed to the JSON store, where the part
            /// before the first underscore is taken, so a value such as "K001_" yields "K001".
            /// </summary>
            public string Serial => KibanIdFileName;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DiagOsLog() : base(0)
        {
        }

        /// <summary>
        /// Jsonログ生成
        /// </summary>
        /// <inheritdoc />
        public override void MakeUploadLogFile()
        {
            try
            {
                // Returning here still runs the finally block, so the saved name list is emptied
                // even when JSON output is switched off.
                if (!JigConfigSetting.IsJsonLogOutput) return;
                foreach (var savedName in SavedNameList)
                {
                    // Each saved name is made current on LogName before FixedSavedFilePath is read
                    // in the next call, so every entry is stored under its own path.
                    LogName.SavedName = savedName;
                    LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.DiagOsLog, ((LogFileName)LogName).Serial.Split('_')[0], FixedSavedFilePath);
                }
            } catch (JigCustomException) {throw;}
            catch (Exception e)
            {
                // Any other failure is wrapped in JigCustomException; one already of that type
                // passes through unchanged.
                throw new JigCustomException(e);
            } finally {
                SavedNameList.Clear();
            }
        }

        /// <summary>
        /// OSログ格納
        /// </summary>
        /// <param name="data">OSログのデータ</param>
        /// <remarks>
        /// 取得したデータをOSログフォルダに保存し、保存後のファイル名を保持する
        /// </remarks>
        public void Save(byte[] data)
        {
            try
            {
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }
                string filePath = LogName.Path;
                // File.WriteAllBytes replaces a file that already has this path, and the name
                // carries the time only to the second.
                File.WriteAllBytes(filePath, data);

                // アップロードログファイル生成に使用するログ名経由の保存ログ名を保持
                LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                SavedNameList.Add(LogName.SavedName);
            }
            catch (JigCustomException) { throw; }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// マスタファイル用Appender作成
        /// </summary>
        /// <remarks>
        /// OSログはバイナリで直接保存するため、
        /// このインスタンスでは使用しない
        /// </remarks>
        protected override AppenderSkeleton CreateMasterAppender() => null;
    }
}
