/*
 * Appends one tab-separated NG record per call to a daily text file whose first line names the
 * columns. SaveAppend creates the folder and looks for a file it can open exclusively, falling
 * back to numbered variants. When that file is new it writes the KeyItem names as a header, then
 * writes a row whose columns follow the same KeyItem order, with "-" for absent values. Row values
 * come from the shared JigStoreCmdResponse data and from the saved paths of JigLog, DriveCmdLog
 * and DriveSenseLog, so those paths appear only if those logs are saved before this call.
 */
using System;
using System.IO;
using LanteVo.Common.Log.Base;
using log4net.Appender;
using LanteVo.Properties;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// NGログクラス
    /// </summary>
    /// <remarks>
    /// シングルトンクラス
    /// </remarks>
    internal sealed class DriveNgLog : LogFile
    {
        /// <summary>
        /// シングルトンクラスのインスタンス
        /// </summary>
        public static DriveNgLog Instance { get; private set; }

        static DriveNgLog()
        {
            Instance = new DriveNgLog();
        }

        /// <summary>
        /// NGログ管理キー
        /// </summary>
        public enum KeyItem
        {
            ///<summary>判定</summary>
            Judge = 0,
            ///<summary>日時</summary>
            Date,
            ///<summary>工程番号</summary>
            LineNo,
            ///<summary>ジグ番号</summary>
            JigNo,
            ///<summary>PWB-ID</summary>
            PwbId,
            ///<summary>光学ピックアップユニットシリアル</summary>
            OpuSerial,
            ///<summary>エラーNo</summary>
            ErrorNo,
            ///<summary>ジョブNo</summary>
            JobNo,
            ///<summary>NG詳細</summary>
            NgDetail,
            ///<summary>ソフトバージョン</summary>
            SoftVersion,
            ///<summary>ファイル名</summary>
            Name,
            ///<summary>品番</summary>
            Item,
            ///<summary>ファームウェア<br/>アップデート前確認</summary>
            UpdateFirmInq,
            ///<summary>光学ピックアップ<br/>ユニットリードデータ</summary>
            OpReadData,
            ///<summary>コマンド実行記録ログ</summary>
            CmdLog,
            ///<summary>センスログ</summary>
            SenseLog,

            /// <summary>キー総数</summary>
            Max
        }

        protected override LogFile.LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// データが無い場合の出力値
        /// </summary>
        private const string NoData = "-";

        /// <summary>
        /// ログファイル名管理クラスを継承したクラス
        /// </summary>
        /// <inheritdoc cref="LogFile.LogFileNameBase"/>
        private class LogFileName : LogFile.LogFileNameBase
        {
            /// <summary>出力先設定</summary>
            public override string Directory => Settings.Default.LogPath + "/Common/NgLog";

            /// <summary>
            /// ファイル名
            /// </summary>
            /// <remarks><para>NgLog_検査名_工程番号_ジグ番号_yyyyMMdd.dat</para></remarks>
            public override string Name =>
                "NgLog_" +
                InspectionFileName +
                LineCodeFileName +
                JigNumberFileName +
                $"{DateTime.Now:yyyyMMdd}";

            /// <summary>一時ファイル名を固定化</summary>
            public override string TempName => "NgLog";

            /// <summary>拡張子</summary>
            public override string Extension => ".dat";
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DriveNgLog() : base(0)
        {
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        public void SaveAppend()
        {
            try
            {
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // The first candidate is the base path; it is replaced below only when the file
                // cannot be opened exclusively.
                var filePath = LogName.Path;

                for (var cnt = 0; ;)
                {
                    // Gives up after the base path and the suffixed paths _01 to _99 have all
                    // failed: after the failure on _99, cnt becomes 100 and this check throws,
                    // which the outer catch wraps in JigCustomException.
                    if (cnt > 99) throw new FileLoadException("The file could not be opened.");

                    // ファイルが新規作成の場合、ヘッダー(1行目)格納
                    if (!File.Exists(filePath))
                    {
                        // Only reached for a file that does not yet exist, including each newly
                        // tried numbered variant, so every file starts with its own header line.
                        using (var sw = new StreamWriter(filePath))
                        {
                            // Writes the enum member names Judge through SenseLog; Max only marks
                            // the end and is not a column.
                            for (var keyItem = KeyItem.Judge; keyItem < KeyItem.Max; keyItem++)
                            {
                                sw.Write(keyItem);
                                // SenseLog is the last column, so no tab trails the line; the data
                                // row below uses the same rule so header and rows line up.
                                if (keyItem != KeyItem.SenseLog) sw.Write("\t");
                            }

                            sw.Write(Environment.NewLine); //改行追加
                        }
                    }

                    // ファイルの書き込み状況をチェックし、問題なければループを抜ける
                    try
                    {
                        // Opening with FileShare.None fails while any other handle is open on the
                        // file; the handle is closed at once and the append below reopens the
                        // file.
                        using (File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            break;
                        }
                    }
                    catch
                    {
                        // The second attempt uses suffix _01, the third _02, and so on; Name is
                        // evaluated again here, so the suffixed name carries the current date.
                        cnt++;
                        filePath =
                            System.IO.Path.Combine(LogName.Directory, LogName.Name + "_" + cnt.ToString("D2") + LogName.Extension);
                    }
                }

                // アペンド書込
                using (var sw = new StreamWriter(filePath, true))
                {
                    for (var keyItem = KeyItem.Judge; keyItem < KeyItem.Max; keyItem++)
                    {
                        switch (keyItem)
                        {
                            case KeyItem.Judge: sw.Write("NG"); break;
                            // Row times are in UTC, while the date in the file name comes from
                            // local time.
                            case KeyItem.Date: sw.Write($"{DateTime.UtcNow:yyyy/MM/dd HH:mm:ss}"); break;
                            case KeyItem.LineNo: sw.Write(JigFactoryIni.LineSettings.LineCode); break;
                            case KeyItem.JigNo: sw.Write(JigFactoryIni.LineSettings.JigNumber); break;
                            case KeyItem.PwbId:
                                // The serial is taken from the common response first, then the
                                // diag response; the PWB-ID column falls back to the board ID and
                                // finally to "-".
                                string driveSerial = JigStoreCmdResponse.Common.DriveSerial.Data ?? JigStoreCmdResponse.Diag.DriveSerial.Data;
                                string kibanId = JigStoreCmdResponse.Common.KibanId.Data;
                                sw.Write(driveSerial ?? kibanId ?? NoData);
                                break;
                            case KeyItem.OpuSerial:
                                // The diag value loses its first five characters; a diag value
                                // shorter than five characters makes Substring throw, and that
                                // exception ends up wrapped in JigCustomException.
                                sw.Write(JigStoreCmdResponse.Drive.OpSerial.Data ?? JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5) ?? NoData); break;
                            case KeyItem.ErrorNo: sw.Write(JigStoreCmdResponse.Error.ErrorNo.Data ?? NoData); break;
                            case KeyItem.JobNo: sw.Write(JigStoreCmdResponse.Error.ErrorInspection.Data ?? NoData); break;
                            case KeyItem.NgDetail:
                                string ngDetail = NoData;
                                if (JigStoreCmdResponse.Error.DetailMessage.Data != null)
                                {
                                    // Removing CRLF pairs keeps a multi-line detail message within
                                    // one row.
                                    ngDetail = JigStoreCmdResponse.Error.DetailMessage.Data.Replace("\r\n", string.Empty);
                                }

                                sw.Write(ngDetail);
                                break;
                            case KeyItem.SoftVersion: sw.Write(JigCommon.ApplicationVersionStr); break;
                            // This and the CmdLog and SenseLog columns hold a saved file path only
                            // when that log reports IsSaved, otherwise "-".
                            case KeyItem.Name: sw.Write(JigLog.Instance.IsSaved ? JigLog.Instance.SavedFilePath : NoData); break;
                            case KeyItem.Item: sw.Write(JigStoreCmdResponse.Error.SequenceCount.Data ?? NoData); break;
                            case KeyItem.UpdateFirmInq: sw.Write(JigStoreCmdResponse.Drive.DriveVersion.Data ?? NoData); break;
                            case KeyItem.OpReadData: sw.Write(JigStoreCmdResponse.Drive.OpData.Data ?? NoData); break;
                            case KeyItem.CmdLog: sw.Write(DriveCmdLog.Instance.IsSaved ? DriveCmdLog.Instance.SavedFilePath : NoData); break;
                            case KeyItem.SenseLog: sw.Write(DriveSenseLog.Instance.IsSaved ? DriveSenseLog.Instance.SavedFilePath : NoData); break;
                        }

                        if (keyItem != KeyItem.SenseLog) sw.Write("\t");
                    }

                    sw.Write(Environment.NewLine); //改行追加
                }
            } catch (JigCustomException) {throw;}
            catch (Exception e)
            {
                // A JigCustomException raised inside passes through; anything else, such as an IO
                // error, is wrapped.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// マスタファイル用Appender作成
        /// </summary>
        protected override AppenderSkeleton CreateMasterAppender() => null;

        /// <summary>
        /// ログデータ
        /// </summary>
        public class LogBuffer : LogBase.ILogCustomTimeBuffer
        {
            /// <summary>
            /// LogBuffer is not used by SaveAppend, which writes its rows directly.
            /// </summary>
            public DateTime Time { get; set; }
            /// <inheritdoc />
            public string TimeFormat { get; set; }
            /// <inheritdoc />
            public string InsertEnd { get; set; }
            /// <inheritdoc />
            public string Message { get; set; }
        }
    }
}
