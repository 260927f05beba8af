/*
 * Writes seek time data as binary files and later hands each written file to the JSON log
 * uploader. Store sets the inspection, short name and media parts on the private LogFileName and
 * creates its folder. It then writes the bytes to a path built from those parts and the current
 * time, recording the base name in SavedNameList. MakeUploadLogFile walks that list, making each
 * entry the current SavedName before passing it to LogDataJson, and empties the list afterwards
 * whatever happens. Store calls for a batch must therefore come before the MakeUploadLogFile call
 * that uploads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanteVo.Properties;
using log4net.Appender;

// ReSharper disable RedundantBaseQualifier
// ReSharper disable UnassignedGetOnlyAutoProperty

namespace LanteVo.Common.Log.Base
{
    /// <summary>
    /// シークタイムログ用抽象クラス
    /// </summary>
    public abstract class SeekTimeLogBase : LogFile
    {
        /// <summary>
        /// Per-instance lock around folder creation, the write and the list update in Store.
        /// </summary>
        private readonly object locker = new object();

        /// <summary>
        /// シークタイムログ用ファイル名生成クラス
        /// </summary>
        protected override LogFile.LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// ログ保存したファイル名を保持するリスト
        /// </summary>
        private List<string> SavedNameList { get; set; } = new List<String>();

        /// <summary>
        /// シークタイムログ用ファイルコンストラクタ
        /// </summary>
        public SeekTimeLogBase() : base(0)
        {
        }

        /// <summary>
        /// OSに依存しないログファイルを作成する
        /// </summary>
        public void MakeUploadLogFile(LogJsonBase.JsonLogCategory category)
        {
            try
            {
                // When JSON output is off nothing is uploaded, yet the finally block still empties
                // the list, so those names are dropped.
                if (JigConfigSetting.IsJsonLogOutput)
                {
                    foreach (var FileName in SavedNameList)
                    {
                        // Each entry is made the current SavedName before FixedSavedFilePath is
                        // read for it in the next call.
                        LogName.SavedName = FileName;
                        // Only the text before the first underscore of Serial is passed, e.g.
                        // AB_12 gives AB; without an underscore the whole value is used.
                        LogDataJson.Instance.Store(category, (((LogFileName) this.LogName).Serial.Split('_')).First(), this.FixedSavedFilePath);
                    }
                }
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                SavedNameList.Clear();
            }
        }

        /// <summary>
        /// ログの格納
        /// </summary>
        /// <param name="inspection">画面表示用検査項目名称</param>
        /// <param name="inspectionShort">ファイル名用検査項目略称</param>
        /// <param name="media">メディアタイプ</param>
        /// <param name="data">格納するログデータ</param>
        public void Store(string inspection, string inspectionShort, string media, byte[] data)
        {
            // The name parts set first feed Directory and Name in LogFileName, so they must be in
            // place before the folder and path are built below.
            try
            {
                ((LogFileName) this.LogName).Inspection = inspection;
                ((LogFileName) this.LogName).InspectionShort = inspectionShort;
                ((LogFileName) this.LogName).Media = media;

                // 排他制御
                lock (locker)
                {
                    // Directory includes the inspection name, so each inspection gets its own
                    // folder, created on first use.
                    if (!Directory.Exists(this.LogName.Directory))
                    {
                        Directory.CreateDirectory(this.LogName.Directory);
                    }

                    // ログファイル名を作成(Fullパス+ファイル名)
                    var fileName = this.LogName.Path;

                    // Binary形式でファイルを作成
                    var writer = new BinaryWriter(new FileStream(fileName, FileMode.Create));
                    // Only the base name without extension is recorded, and that is what
                    // MakeUploadLogFile later feeds back into SavedName.
                    this.LogName.SavedName = Path.GetFileNameWithoutExtension(fileName);
                    // ログ保存したファイル名をリストに追加
                    SavedNameList.Add(this.LogName.SavedName);

                    // 書き込んでファイル閉じる
                    try
                    {
                        // The stream was opened with FileMode.Create, replacing any existing file
                        // at that path; a null array fails here and is wrapped into
                        // JigCustomException.
                        writer.Write(data, 0, data.Length);
                    }
                    catch (JigCustomException)
                    {
                        // 既に作成済みの例外はそのままスロー
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new JigCustomException(ex);
                    }
                    finally
                    {
                        // Closing the BinaryWriter also closes its FileStream, releasing the file
                        // even after a failed write.
                        writer.Close();
                    }
                }

                JigLogManager.Instance.SetInfoAsync("Seek Time Log Saved : " + this.LogName.Path);
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// マスター保存用 Appenderの作成処理
        /// </summary>
        /// <returns></returns>
        protected override AppenderSkeleton CreateMasterAppender()
        {
            // Supplies no master appender for this log type.
            return null;
        }

        /// <summary>
        /// シークタイムログ用のファイル名、ディレクトリを定義する
        /// </summary>
        private class LogFileName : LogFileNameBase
        {
            /// <summary>保存フォルダ名</summary>
            public override string Directory
            {
                // Temporary log folder plus the inspection name and a Data suffix; Inspection Seek
                // gives a SeekData subfolder.
                get { return JigStoreCmdResponse.Common.TmpLogFolder.Data + "/" + this.Inspection + "Data"; }
            }

            /// <summary>「ログ参照」ボタンを押下した際に開くフォルダ名</summary>
            public override string LogOpenDirectory
            {
                get { return JigStoreCmdResponse.Common.LogFileOpenPath.Data + "/" + this.Inspection + "Data"; }
            }

            /// <summary>保存ファイル名</summary>
            public override string Name
            {
                get
                {
                    // Parts are joined with no separators except the underscore before the
                    // timestamp, which is read anew on every access and has one-second resolution.
                    return this.InspectionShort
                           + this.SerialIdFileName
                           + this.InspectionFileName
                           + this.LineCodeFileName
                           + this.JigNumberFileName
                           + this.Media
                           + "_"
                           + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                }
            }

            /// <summary>拡張子</summary>
            public override string Extension
            {
                get { return ".csv"; }
            }

            /// <summary>表示名</summary>
            public string Inspection { get; set; }

            /// <summary>略語名</summary>
            public string InspectionShort { get; set; }

            /// <summary>メディア</summary>
            public string Media { get; set; }

            /// <summary>キー属性使用</summary>
            public string Serial
            {
                get { return KibanIdFileName; }
            }
        }
    }
}
