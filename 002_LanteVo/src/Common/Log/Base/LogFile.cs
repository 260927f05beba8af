/*
 * Extends the buffered logger with file handling. Each subclass supplies a LogFileNameBase that
 * builds the working, temporary, saved and open paths from settings and jig state, and the members
 * here open those files, wait on locks and finalise them. SavedName on that object is the shared
 * mutable state: DetachFile and subclasses set it when a file is finalised, IsSaved and the saved
 * and open paths depend on it, and ClearSavedName resets it. DetachFile requires the subclass
 * appender to be a log4net FileAppender. Unexpected exceptions from file work are wrapped in
 * JigCustomException, while ones already of that type pass through unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using log4net.Appender;

namespace LanteVo.Common.Log.Base
{
    public abstract class LogFile : LogBase
    {
        /// <summary>
        /// Base defaults come from property initializers and are read once, when an instance is
        /// constructed. Subclasses that override with expression bodies instead recompute the value
        /// on every access.
        /// </summary>
        protected abstract class LogFileNameBase
        {
            /// <summary>
            /// These initializers run when the instance is created even if a subclass overrides the
            /// property, so the settings and response data they read must be available at that
            /// point.
            /// </summary>
            public virtual string Directory { get; } = Properties.Settings.Default.LogPath;
            public virtual string LogOpenDirectory { get; } = JigStoreCmdResponse.Common.LogFileOpenPath.Data;
            public virtual string Extension { get; } = ".log";
            public virtual string TempName { get; } = string.Empty;
            public virtual string Name { get; } = string.Empty;
            public string SavedName { get; set; } = string.Empty;

            /// <summary>
            /// TempPath is relative to the process's current directory, under tmp. Every path is a
            /// name plus Extension, so an empty SavedName yields a path that ends in the bare
            /// extension.
            /// </summary>
            public string TempPath => System.IO.Path.Combine("tmp", TempName + Extension);
            public string Path => System.IO.Path.Combine(Directory, Name + Extension);
            public string SavedPath => System.IO.Path.Combine(Directory, SavedName + Extension);
            public string LogOpenPath => System.IO.Path.Combine(LogOpenDirectory, SavedName + Extension);

            /// <summary>
            /// 基盤リファレンス
            /// </summary>
            protected string ReferenceNumberFileName
            {
                get
                {
                    // Each of these name parts is empty when its source is null or empty, and
                    // otherwise ends with an underscore, so parts can be concatenated directly;
                    // for example, a value AB12 gives AB12_.
                    string referenceNumber = JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data;
                    return string.IsNullOrEmpty(referenceNumber)
                            ? string.Empty
                            : referenceNumber + "_";
                }
            }

            /// <summary>
            /// 基盤シリアル(申番号)
            /// </summary>
            protected string ProductSerialFileName
            {
                get
                {
                    string productSerial = JigStoreCmdResponse.Barcode.ProductSerial.Data;
                    return string.IsNullOrEmpty(productSerial)
                            ? string.Empty
                            : productSerial + "_";
                }
            }

            /// <summary>
            /// シリアルまたは基板ID(申なし版)
            /// </summary>
            protected string SerialIdFileName
            {
                get
                {
                    // ドライブ検査の場合
                    if (JigConfigSetting.IsDriveInspection && !string.IsNullOrEmpty(DriveSerialFileName))
                    {
                        return DriveSerialFileName;
                    }

                    // CP-ONジグの場合
                    if (JigCommon.IsCpboxMode)
                    {
                        // 基板IDがマスターのみを採用する。
                        return SubKibanIdFileName;
                    }

                    // 基板IDが取れない場合は、基盤IDを記載する。
                    if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data) &&
                        !string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ProductSerial.Data))
                    {
                        // 基盤バーコードのみ
                        return ProductSerialFileName;
                    }
                    else if (
                        !string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data) &&
                        !string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ProductSerial.Data))
                    {
                        // 基盤バーコードと基板ID両方ありの場合
                        return ProductSerialFileName + KibanIdFileName;
                    }
                    else
                    {
                        // 基盤IDのみ
                        return KibanIdFileName;
                    }
                }
            }

            /// <summary>
            /// 基板ID(申なし版)
            /// </summary>
            protected string KibanIdFileName
            {
                get
                {
                    var filenName = string.Empty;

                    // CP-ONの場合
                    if (JigCommon.IsCpboxMode)
                    {
                        filenName = JigStoreCmdResponse.Common.SubKibanId.Data;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                        {
                            filenName = JigStoreCmdResponse.Common.KibanId.Data;
                        }
                    }

                    return string.IsNullOrEmpty(filenName)
                            ? string.Empty
                            : filenName + "_";

                }
            }

            /// <summary>
            /// サブ基板ID(申なし版)
            /// </summary>
            protected string SubKibanIdFileName
            {
                get
                {

                    var filenName = string.Empty;

                    if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.SubKibanId.Data))
                    {
                        filenName = JigStoreCmdResponse.Common.SubKibanId.Data;
                    }

                    return string.IsNullOrEmpty(filenName)
                            ? string.Empty
                            : filenName + "_";

                }
            }

            /// <summary>
            /// ドライブシリアル
            /// </summary>
            protected string DriveSerialFileName
            {
                get
                {
                    // The ?? operator skips only null, so an empty string in the Common value
                    // stops the chain and the Diag value is not used.
                    string driveSerial = JigStoreCmdResponse.Common.DriveSerial.Data ?? JigStoreCmdResponse.Diag.DriveSerial.Data ?? string.Empty;
                    return string.IsNullOrEmpty(driveSerial)
                            ? string.Empty
                            : driveSerial + "_";
                }
            }

            /// <summary>
            /// ラインID
            /// </summary>
            protected string LineCodeFileName => JigFactoryIni.LineSettings.LineCode + "_";

            /// <summary>
            /// ジグID
            /// </summary>
            protected string JigNumberFileName => JigFactoryIni.LineSettings.JigNumber + "_";

            /// <summary>
            /// 検査対象情報
            /// </summary>
            protected string InspectionFileName => JigFactoryIni.LineSettings.Inspection + "_";
        }

        /// <summary>
        /// The members below read this on every call, so a subclass needs to return the same
        /// instance each time for SavedName to persist between calls.
        /// </summary>
        protected abstract LogFileNameBase LogName { get; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LogFile(int capacity) : base(capacity)
        {
        }

        /// <summary>
        /// テンポラリーファイルのパスを取得する。
        /// </summary>
        public string TempFilePath => LogName.TempPath;

        /// <summary>
        /// ファイルが保存された際のファイルパスを取得する。
        /// </summary>
        public string SavedFilePath => LogName.SavedPath;

        /// <summary>
        /// ファイルが保存された際のファイルパスを取得する。
        /// </summary>
        public string FixedSavedFilePath => LogName.LogOpenPath;

        /// <summary>
        /// ファイルが保存されたかどうか
        /// </summary>
        public bool IsSaved => !string.IsNullOrEmpty(LogName.SavedName);


        /// <summary>
        /// アップロードログファイル作成
        /// </summary>
        public virtual void MakeUploadLogFile()
        {
            // Subclasses that produce an upload file override this method; the base version throws
            // NotImplementedException.
            throw new NotImplementedException("MakeUploadLogFile is not Implemented.");
        }

        public void ClearSavedName()
        {
            LogName.SavedName = string.Empty;
        }

        /// <summary>
        /// 設定されているパスを開く。
        /// </summary>
        /// <returns>成功フラグ</returns>
        public bool OpenFile()
        {
            // Opens the working log path, not the temporary or the saved one.
            return OpenFile(LogName.Path);
        }

        /// <summary>
        /// 設定されているパスを開く。
        /// </summary>
        /// <param name="isEnd"></param>
        /// <returns>成功フラグ</returns>
        public bool OpenFile(bool isEnd)
        {
            // true opens the finalised copy under LogOpenDirectory named by SavedName; false opens
            // the temporary file.
            if (isEnd)
            {
                return OpenFileSaved();
            }

            return OpenFileTemp();
        }

        /// <summary>
        /// テンポラリのパスを開く。
        /// </summary>
        /// <returns>成功フラグ</returns>
        public bool OpenFileTemp()
        {
            return OpenFile(LogName.TempPath);
        }

        /// <summary>
        /// 設定されているパスを開く。
        /// </summary>
        /// <returns>成功フラグ</returns>
        public bool OpenFileSaved()
        {
            return OpenFile(LogName.LogOpenPath);
        }

        /// <summary>
        /// ロックが解除されるまで待機
        /// </summary>
        protected void WaitUnlockFile()
        {
            // ファイルがロックされているかどうか
            bool IsFileLocked(string filePath)
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        return false;
                    }

                    // Opening with FileShare.None succeeds only when no other handle is open, so
                    // any failure, including access denied, counts as locked. A missing file
                    // counts as unlocked.
                    using (File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        return false;
                    }
                }
                catch
                {
                    return true;
                }
            }

            // 既存のファイルがロックされていたら、待機 < 2000[ms] * 5回 >
            var isExistLock = false;
            // Six checks with a 2000 ms sleep between them. The last check, at index 5, breaks
            // before sleeping, so the total wait is at most 5 × 2000 = 10000 ms, and an error is
            // reported before each sleep.
            for (var index = 0; index < 6; index++)
            {
                isExistLock = IsFileLocked(LogName.Path);

                if (!isExistLock)
                {
                    break;
                }

                if (index == 5)
                {
                    break;
                }

                JigLogManager.Instance.SetErrorAsync("Other process locked file. Please Terminate other process. FilePath : " + LogName.Path);

                Thread.Sleep(2000);
            }

            if (isExistLock)
            {
                // This exception is thrown as is, not wrapped in JigCustomException.
                throw new FileLoadException("Other process locked file. Can not saved file.");
            }
        }

        /// <summary>
        /// 現在出力中のログファイルを切り離し、最終名に変更する。
        /// </summary>
        /// <param name="is0">0kByteであっても変更する。</param>
        protected void DetachFile(bool is0 = false)
        {
            try
            {
                // The cast fails unless the appender is a FileAppender, and that failure is
                // wrapped below like any other.
                var appender = (FileAppender)Appender;
                var path = appender.File;

                // 現在のファイルサイズが0の場合、処理をしない。
                var fi = new FileInfo(path);
                // An empty file is left in place and SavedName is left unchanged unless is0 is
                // true.
                if (fi.Length == 0 && !is0)
                {
                    return;
                }

                // Pointing the appender at a side file and reactivating it releases the appender's
                // handle on the current file, so File.Move can take it. Anything written while the
                // appender targets the side file is deleted along with it at the end.
                var tmp = path + '_';
                appender.File = tmp;
                appender.ActivateOptions();

                // ディレクトリがない場合は、作成する。
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // ファイルが確定される前のファイル名を保持する。
                // JIG_LOGにファイルパスを記載する為。
                LogName.SavedName = Path.GetFileNameWithoutExtension(LogName.Path.SameFileNameReplace());
                // SavedName is set from the name that SameFileNameReplace returns for
                // LogName.Path, and the move targets SavedPath built from that name.
                File.Move(path, LogName.SavedPath);
                // Reactivating on the original path lets logging continue under the same working
                // file name after the old file has been moved away.
                appender.File = path;
                appender.ActivateOptions();
                File.Delete(tmp);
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

        private bool OpenFile(string path)
        {
            try
            {
                // A missing file is reported as false, not as an error; only a failure while
                // opening an existing file throws.
                if (File.Exists(path))
                {
                    JigCommon.OpenFile(path);
                    return true;
                }

                return false;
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
    }
}
