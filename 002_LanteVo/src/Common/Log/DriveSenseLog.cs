/*
 * Writes binary sense log data to files in a temporary log folder and keeps three lists of what
 * was written. Each of the four save methods fills the name parts on the nested LogFileName. Then,
 * under one lock, it creates the folder, writes the bytes to the path returned by
 * JigExtensions.SameFileNameReplace and records the saved name for MakeUploadLogFile; StartUpStore
 * and Store also register the file for later deletion. Clear and StartUpClear delete the
 * registered files, while Apply empties both deletion lists so those files are kept. All methods
 * share the one LogFileName, so each save overwrites the name parts set by the previous one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanteVo.Common.Log;
using LanteVo.Common.Log.Base;
using log4net.Appender;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// センスログ
    /// </summary>
    /// <remarks>
    /// センスログ格納場所を出力する機能のみ所有する
    /// </remarks>
    internal sealed class DriveSenseLog : LogFile
    {
        /// <summary>ファイル操作の排他ロック用</summary>
        private readonly object locker = new object();

        /// <summary>シングルトンクラスのインスタンス</summary>
        public static DriveSenseLog Instance { get; private set; }

        static DriveSenseLog()
        {
            // Created once in the static constructor; callers share this instance, its lists and
            // its lock.
            Instance = new DriveSenseLog();
        }

        /// <summary>
        /// ログファイル名管理クラスを継承したクラス
        /// </summary>
        /// <inheritdoc cref="LogFile.LogFileNameBase"/>
        private class LogFileName : LogFile.LogFileNameBase
        {
            /// <summary>出力先設定</summary>
            public override string Directory => JigStoreCmdResponse.Common.TmpLogFolder.Data + "/SenseLog";

            /// <summary>出力先設定 ファイルオープン用</summary>
            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data + "/SenseLog";

            /// <summary>ファイル名</summary>
            /// <remarks>
            /// 処理名を指定する前提
            /// </remarks>
            public override string Name => "SLog_" + LogTypeName + ProcessName + MediaName + SerialIdFileName + InspectionFileName + LineCodeFileName + JigNumberFileName + $"{DateTime.Now:yyyyMMdd_HHmmss}";
            /// <summary>拡張子</summary>
            public override string Extension => ".bin";

            /// <summary>
            /// ログ種別
            /// </summary>
            /// <remarks>
            /// エラー、スタートアップの場合に指定する
            /// </remarks>
            public string LogTypeName { get; set; }

            /// <summary>処理名 末尾に _ がつくこと</summary>
            public string ProcessName { get; set; }
            /// <summary>媒体名 末尾に _ がつくこと</summary>
            public string MediaName { get; set; }
            /// <summary>光学PUシリアル</summary>
            public string OpuSerial { get; set; }

            /// <summary>シリアルID（基板ID）</summary>
            public string Serial => KibanIdFileName;
        }

        /// <summary>
        /// The single LogFileName the save methods cast to; its settable parts are filled by each
        /// save method right before Name is read.
        /// </summary>
        protected override LogFile.LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>削除対象ファイル一覧</summary>
        private List<string> DeleteFileList { get; set; } = new List<string>();

        /// <summary>起動時の削除対象ファイル一覧</summary>
        private List<string> DeleteStartUpFileList { get; set; } = new List<string>();

        /// <summary>保存したログ名の一覧</summary>
        private List<string> SavedNameList { get; set; } = new List<string>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DriveSenseLog() : base(0)
        {
        }

        /// <summary>
        /// Jsonログ作成
        /// </summary>
        /// <inheritdoc />
        public override void MakeUploadLogFile()
        {
            try
            {
                // Returning early still runs finally, so saved names are discarded without upload
                // when JSON output is off.
                if (!JigConfigSetting.IsJsonLogOutput) return;
                foreach (var savedName in SavedNameList)
                {
                    // Each entry is made current on LogName before FixedSavedFilePath is read in
                    // the next call, so each saved file is stored separately.
                    LogName.SavedName = savedName;
                    // First() of the split takes the board ID part before the first underscore,
                    // e.g. "K001_" gives "K001".
                    LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.DriveSenseLog, ((LogFileName)LogName).Serial.Split('_').First(), FixedSavedFilePath);
                }
            } catch (JigCustomException) {throw;}
            catch (Exception e)
            {
                throw new JigCustomException(e);
            } finally {
                // Clearing in finally means entries are not retried after a failed store.
                SavedNameList.Clear();
            }
        }
        
        /// <summary>
        /// 起動時のセンスログ保存処理
        /// </summary>
        public void StartUpStore(string media, byte[] data)
        {
            try
            {
                // The pickup serial prefers the drive response and otherwise uses the diag
                // response minus its first five characters; with neither, it is empty.
                string pickup = JigStoreCmdResponse.Drive.OpSerial.Data ?? JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5) ?? string.Empty;

                ((LogFileName)LogName).OpuSerial = !string.IsNullOrEmpty(pickup) ? pickup + "_" : string.Empty;
                ((LogFileName)LogName).MediaName = !string.IsNullOrEmpty(media) ? media + "_" : string.Empty;
                ((LogFileName)LogName).ProcessName = string.Empty;
                ((LogFileName)LogName).LogTypeName = "SU_";
                // The "SU_" type prefix and the empty process name set above mark the start-up
                // file in its name, which begins SLog_SU_ followed by the media part.
                JigLogManager.Instance.SetInfoAsync("##### StartUpSenseLog temp output : " + LogName.Name);

                // The lock keeps folder creation, the write and the list updates of one call
                // together against the other save methods on this instance; the name parts above
                // are set before it is taken.
                lock (locker)
                {
                    if (!Directory.Exists(LogName.Directory))
                    {
                        Directory.CreateDirectory(LogName.Directory);
                    }

                    // The path from LogName is passed through JigExtensions.SameFileNameReplace
                    // before writing; File.WriteAllBytes replaces any file already at the returned
                    // path.
                    string filePath = JigExtensions.SameFileNameReplace(LogName.Path);
                    File.WriteAllBytes(filePath, data);
                    // Start-up files go to their own list so StartUpClear removes them without
                    // touching files from Store.
                    DeleteStartUpFileList.Add(filePath);
                    // 保存
                    // アップロードログファイル生成に使用するログ名経由の保存ログ名を保持
                    LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    // Storing the name without extension on LogName and in SavedNameList lets
                    // MakeUploadLogFile make it current again later.
                    SavedNameList.Add(LogName.SavedName);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception e)
            {
                // Other failures, e.g. from the file write, are wrapped in JigCustomException; the
                // lists are updated only after a successful write.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// センスログ保存
        /// </summary>
        /// <param name="media">媒体名称</param>
        /// <param name="process">処理名</param>
        /// <param name="data">センスログのデータ</param>
        /// <remarks>
        /// センスログ保存
        /// <para>処理名を指定し、</para>
        /// <para>取得したデータを「センスログ_処理名_日時.bin」形式でtempフォルダに保存</para>
        /// </remarks>
        public void Store(string media, string process, byte[] data)
        {
            try
            {
                // Same name setup as StartUpStore, except that the process name is set and no type
                // prefix is used; a null or empty process still yields a lone "_".
                string pickup = JigStoreCmdResponse.Drive.OpSerial.Data ?? JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5) ?? string.Empty;

                ((LogFileName)LogName).OpuSerial = !string.IsNullOrEmpty(pickup) ? pickup + "_" : string.Empty;
                ((LogFileName)LogName).MediaName = !string.IsNullOrEmpty(media) ? media + "_" : string.Empty;
                ((LogFileName)LogName).ProcessName = process + "_";
                ((LogFileName)LogName).LogTypeName = string.Empty;
                JigLogManager.Instance.SetInfoAsync("##### SenseLog temp output : " + LogName.Name);

                lock (locker)
                {
                    if (!Directory.Exists(LogName.Directory))
                    {
                        Directory.CreateDirectory(LogName.Directory);
                    }

                    string filePath = JigExtensions.SameFileNameReplace(LogName.Path);
                    File.WriteAllBytes(filePath, data);
                    // Registered for Clear; Apply removes the registration so the file is kept.
                    DeleteFileList.Add(filePath);
                    // 保存
                    // アップロードログファイル生成に使用するログ名経由の保存ログ名を保持
                    LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    SavedNameList.Add(LogName.SavedName);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
        
        /// <summary>
        /// 起動時のセンスログの不要ファイル削除
        /// </summary>
        /// <remarks>
        /// アプリケーション起動時に tempフォルダに保存された計測したセンスログを削除する
        /// </remarks>
        public void StartUpClear()
        {
            // Deletes only files registered by StartUpStore.
            try
            {
                // Each registered file is handled on its own: a missing file or a failed delete is
                // only logged, and the loop moves on.
                foreach (var file in DeleteStartUpFileList)
                {
                    if (File.Exists(file))
                    {
                        // FileInfo.Delete refuses a read-only file, so the attribute is reset to
                        // Normal first; this also drops any other attributes.
                        FileInfo fInfo = new FileInfo(file);
                        // ファイル属性の確認
                        if (((fInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly))
                        {
                            // 読み取り専用属性を解除
                            fInfo.Attributes = FileAttributes.Normal;
                        }

                        try
                        {
                            fInfo.Delete();
                        }
                        catch
                        {
                            // A failed delete does not stop the loop; the file stays on disk but
                            // is dropped from the list in finally.
                            JigLogManager.Instance.SetErrorAsync("Can not file delete. filename : " + file);
                        }
                    }
                    else
                    {
                        JigLogManager.Instance.SetErrorAsync("Registered in \"DeleteStartUpFileList\". But does not file exist. filename : " + file);
                    }
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                // The list is emptied even if the loop throws, so a second call does nothing.
                DeleteStartUpFileList.Clear();
            }
        }

        /// <summary>
        /// センスログの不要ファイル削除
        /// </summary>
        /// <remarks>
        /// tempフォルダに保存された計測したセンスログを削除する
        /// </remarks>
        public void Clear()
        {
            // Deletes only files registered by Store; files from Save, ErrorSave or StartUpStore
            // are not in this list.
            try
            {
                foreach (var file in DeleteFileList)
                {
                    if (File.Exists(file))
                    {
                        FileInfo fInfo = new FileInfo(file);
                        // ファイル属性の確認
                        if (((fInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly))
                        {
                            // 読み取り専用属性を解除
                            fInfo.Attributes = FileAttributes.Normal;
                        }

                        try
                        {
                            fInfo.Delete();
                        } catch
                        {
                            JigLogManager.Instance.SetErrorAsync("Can not file delete. filename : " + file);
                        }
                    }
                    else
                    {
                        JigLogManager.Instance.SetErrorAsync("Registered in \"FileNameList\". But does not file exist. filename : " + file);
                    }
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                DeleteFileList.Clear();
            }
        }

        /// <summary>
        /// 保存したファイルへ反映
        /// </summary>
        /// <remarks>
        /// 保存したファイルを削除対象から外すため、削除対象ファイルリストを
        /// 初期化する
        /// </remarks>
        public void Apply()
        {
            // After Apply, Clear and StartUpClear find empty lists and delete nothing;
            // SavedNameList is left as is, so the files are still uploaded.
            DeleteFileList.Clear();
            DeleteStartUpFileList.Clear();
        }

        /// <summary>
        /// NG時にセンスログ格納
        /// </summary>
        /// <param name="media">メディア名称</param>
        /// <param name="process">処理名</param>
        /// <param name="data">センスログのデータ</param>
        /// <remarks>
        /// センスログ保存
        /// <para>処理名を指定し、</para>
        /// <para>取得したデータを「センスログ_Error_処理名_日時.bin」形式でtempフォルダに保存</para>
        /// <para>保存後のファイル名のみ保持し、削除対象には登録しない</para>
        /// </remarks>
        public void ErrorSave(string media, string process, byte[] data)
        {
            // ErrorSave and Save write the same way as Store but do not register the file for
            // deletion, so Clear never removes them.
            try
            {
                string pickup = JigStoreCmdResponse.Drive.OpSerial.Data ?? JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5) ?? string.Empty;

                ((LogFileName)LogName).OpuSerial = !string.IsNullOrEmpty(pickup) ? pickup + "_" : string.Empty;
                ((LogFileName)LogName).MediaName = !string.IsNullOrEmpty(media) ? media + "_" : string.Empty;
                ((LogFileName)LogName).ProcessName = process + "_";
                ((LogFileName)LogName).LogTypeName = "Error";
                JigLogManager.Instance.SetInfoAsync("##### ErrorSenseLog output : " + LogName.Name);

                // Uses the same lock as the other save methods, so two saves on this instance do
                // not interleave their writes and list updates.
                lock (locker)
                {
                    if (!Directory.Exists(LogName.Directory))
                    {
                        Directory.CreateDirectory(LogName.Directory);
                    }

                    // ファイルを保存
                    string filePath = JigExtensions.SameFileNameReplace(LogName.Path);
                    File.WriteAllBytes(filePath, data);

                    // アップロードログファイル生成に使用するログ名経由の保存ログ名を保持
                    LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    // Only SavedNameList records this file, so MakeUploadLogFile uploads it but no
                    // clear method deletes it.
                    SavedNameList.Add(LogName.SavedName);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// センスログ格納
        /// </summary>
        /// <param name="media">メディア名称</param>
        /// <param name="process">処理名</param>
        /// <param name="data">センスログのデータ</param>
        /// <remarks>
        /// センスログ保存
        /// <para>処理名を指定し、</para>
        /// <para>取得したデータを「センスログ_処理名_日時.bin」形式でtempフォルダに保存</para>
        /// <para>保存後のファイル名のみ保持し、削除対象には登録しない</para>
        /// </remarks>
        public void Save(string media, string process, byte[] data)
        {
            // Identical to ErrorSave except for the empty type prefix, so the file name alone
            // tells the two apart.
            try
            {
                string pickup = JigStoreCmdResponse.Drive.OpSerial.Data ?? JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5) ?? string.Empty;

                ((LogFileName)LogName).OpuSerial = !string.IsNullOrEmpty(pickup) ? pickup + "_" : string.Empty;
                ((LogFileName)LogName).MediaName = !string.IsNullOrEmpty(media) ? media + "_" : string.Empty;
                ((LogFileName)LogName).ProcessName = process + "_";
                ((LogFileName)LogName).LogTypeName = string.Empty;
                // The name is logged before the lock is taken; the path actually written is the
                // one SameFileNameReplace returns inside the lock.
                JigLogManager.Instance.SetInfoAsync("##### SenseLog output : " + LogName.Name);

                lock (locker)
                {
                    if (!Directory.Exists(LogName.Directory))
                    {
                        Directory.CreateDirectory(LogName.Directory);
                    }

                    // ファイルを保存
                    string filePath = JigExtensions.SameFileNameReplace(LogName.Path);
                    File.WriteAllBytes(filePath, data);

                    // アップロードログファイル生成に使用するログ名経由の保存ログ名を保持
                    LogName.SavedName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    SavedNameList.Add(LogName.SavedName);
                }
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
        /// センスログはバイナリで直接保存するため、
        /// このインスタンスでは使用しない
        /// </remarks>
        protected override AppenderSkeleton CreateMasterAppender() => null;
    }
}
