/*
 * Prints or forwards an NG label built from a JSON print-data file. NgPrintTransfer gets a file
 * path from NgPrinterLog and then does one of two things, depending on the NgSftpPrint setting.
 * With the setting on, it uploads the file through the nested SFTP client. With it off, it prints
 * the label locally. NgPrinter reads the file through NgPrintJsonRead and writes the label text
 * into static fields, and PrintDocument then raises NgPrintPageEvent, which draws those fields in
 * millimetres. Because every print shares these fields, NgPrinter holds ngPrintLock for the whole
 * fill-print-restore sequence. After a successful print, BackupFile moves the file into an "old"
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.IO;

using Newtonsoft.Json;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

using LanteVo.Common.Log;

namespace LanteVo.Common
{
    /// <summary>
    /// NGプリンタ印刷管理クラス
    /// </summary>
    class JigNgPrinter
    {
        /// <summary> NG詳細改行判定文字数(英数字換算) </summary>
        private static int detailCarrigeReturnNum = 34;
        /// <summary> フォントサイズ </summary>
        private static float fontSize = 9.75F;
        /// <summary> フォントサイズ(合格メッセージ用） </summary>
        private static float passFontSize = 12.75F;

        /// <summary> 上段枠線X座標 </summary>
        private static int upperPanelX = 14;
        /// <summary> 上段枠線Y座標 </summary>
        private static int upperPanelY = 8;
        /// <summary> 上段枠線幅 </summary>
        private static int upperPanelWidth = 53;
        /// <summary> 上段枠線高さ </summary>
        private static int upperPanelHeight = 9;

        /// <summary> 中段枠線X座標 </summary>
        private static int middlePanelX = 5;
        /// <summary> 中段枠線Y座標 </summary>
        private static int middlePanelY = 20;
        /// <summary> 中段枠線幅 </summary>
        private static int middlePanelWidth = 62;
        /// <summary> 中段枠線高さ </summary>
        private static int middlePanelHeight = 14;

        /// <summary> 下段枠線X座標 </summary>
        private static int lowerPanelX = 5;
        /// <summary> 下段枠線Y座標 </summary>
        private static int lowerPanelY = 37;
        /// <summary> 下段枠線幅 </summary>
        private static int lowerPanelWidth = 62;
        /// <summary> 下段枠線高さ </summary>
        private static int lowerPanelHeight = 61;

        /// <summary> 日時座標X </summary>
        private static int datePosX = 14;
        /// <summary> 日時座標Y </summary>
        private static float datePosY = 9F;
        /// <summary> ライン座標X </summary>
        private static int linePosX = 14;
        /// <summary> ライン座標Y </summary>
        private static float linePosY = 12.5F;
        /// <summary> PWB座標X </summary>
        private static int pwdIdPosX = 6;
        /// <summary> PWB座標Y </summary>
        private static int pwdIdPosY = 21;
        /// <summary> OPUシリアル座標X </summary>
        private static int opuSerialPosX = 6;
        /// <summary> OPUシリアル座標Y </summary>
        private static float opuSerialPosY = 25F;
        /// <summary> TrayID座標X </summary>
        private static int trayIdPosX = 6;
        /// <summary> TrayID座標Y </summary>
        private static float trayIdPosY = 29.5F;
        /// <summary> 下段アイテム座標X </summary>
        private static int lowerItemPosX = 6;
        /// <summary> 下段アイテム座標Y </summary>
        private static float lowerItemPosY = 37.5F;
        /// <summary> 署名座標X </summary>
        private static int namePosX = 6;
        /// <summary> 署名座標Y </summary>
        private static int namePosY = 2;
        /// <summary> 処置座標X </summary>
        private static int actionPosX = 6;
        /// <summary> 処置座標Y </summary>
        private static int actionPosY = 7;
        /// <summary> PDM座標X </summary>
        private static int pdmDefectIdPosX = 6;
        /// <summary> PDM座標Y </summary>
        private static int pdmDefectIdPosY = 7;
        /// <summary> QR PDM座標X </summary>
        private static int pdmDefectIdQrPosX = 55;
        /// <summary> QR PWB高さ </summary>
        private static int qrPwbIdHeight = 42;
        /// <summary> QR PWB幅 </summary>
        private static int qrPwbIdWidth = 42;
        /// <summary> メンテナンス座標X </summary>
        private static int maintenanceMessagePosX = 6;
        /// <summary> メンテナンス座標Y </summary>
        private static int maintenanceMessagePosY = 7;
        /// <summary> M2UsedMessage座標X  </summary>
        private static int maintenanceM2UsedMessagePosX = 27;
        /// <summary> NG詳細行数 </summary>
        private static int maxDetailRow = 14;

        /// <summary> 行の高さ </summary>
        private static float rowHeight = 4.2F;

        /// <summary> 日時 </summary>
        private static string date = "DATE:";
        /// <summary> ライン </summary>
        private static string line = "LINE :";
        /// <summary> PWB </summary>
        private static string pwbId = "PWB ID    :";
        /// <summary> PWB QR</summary>
        private static string qrPwbId = string.Empty;
        /// <summary> OPUシリアル </summary>
        private static string opuSerial = "OPU Serial:";
        /// <summary> TrayID </summary>
        private static string trayId = "Tray ID    :";
        /// <summary> JigNo </summary>
        private static string jigNo = "Jig No.     :";
        /// <summary> StepNo </summary>
        private static string stepNo = "StepNo    :";
        /// <summary> 検査ID </summary>
        private static string mainSeq = "Main seq  :";
        /// <summary> 検査分割ID </summary>
        private static string subSeq = "Sub seq    :";
        /// <summary> エラーコード </summary>
        private static string errorCode = "Error Code";
        /// <summary> エラー詳細情報 </summary>
        private static string detail = "Detail :";
        /// <summary> NG種別 </summary>
        private static string ngType = "NG Type :";
        /// <summary> Control.Executeで使用したコマンド </summary>
        private static string commandName = "Command :";
        /// <summary> Picsyのエラー番号 </summary>
        private static string picsyErrorCode = "Picsy ErrCode :";
        /// <summary> Picsyのエラー内容 </summary>
        private static string picsyErrorMessage = "Picsy ErrMessage :";
        /// <summary> DiagErrorCode </summary>
        private static string diagErrorCode = "Diag Error Code :";
        /// <summary> Detail Error Code </summary>
        private static string detailErrorCode = "Detail Error Code :";
        /// <summary> SenseCode </summary>
        private static string senseCode = "Sense Code :";
        /// <summary> ServoAdjustErrorCode </summary>
        private static string servoAdjustErrorCode = "Servo Adjust Error Code :";
        /// <summary> SpecValue </summary>
        private static string specValue = "Spec Value :";
        /// <summary> Error Message </summary>
        private static string errorMessage = "Error Message :";
        /// <summary> Picsyのエラー内容 </summary>
        private static string errorDetail = string.Empty;
        /// <summary> 署名 </summary>
        private static string name = "NAME:";
        /// <summary> 処置 </summary>
        private static string action = "Action:";
        /// <summary> 下段アイテム </summary>
        private static string lowerItem = string.Empty;
        /// <summary> 下段追加余白 </summary>
        private static int lowerMargin = 0;
        /// <summary> PDM欠点 </summary>
        private static string pdmDefectId = "PDM_DEFECT_ID:\r\n";
        /// <summary> PDM欠点QR座標 </summary>
        private static string qrPdmDefectId = string.Empty;
        /// <summary> MAPPS側のIQCエラーメッセージ </summary>
        private static string maintenanceMessage = "Maintenance:";
        /// <summary> M2Customerのメンテナンスメッセージ </summary>
        private static string maintenanceM2UsedMessage = string.Empty;
        /// <summary> M2のメンテナンス合格メッセージ </summary>
        private static string maintenancePassMessage = string.Empty;

        /// <summary> SKZファクトリー名 </summary>
        private static string factorySkz = "SKZ";

        /// <summary> 印刷用静的フィールドの排他用オブジェクト </summary>
        private static readonly object ngPrintLock = new object();


        /// <summary> NGプリンタSFTPクラスのインスタンス </summary>
        private NgPrinterSftp Sftp { get; set; }

        /// <summary> NGプリンタデータクラスのインスタンス </summary>
        public static JigNgPrinter Instance { get; private set; } = new JigNgPrinter();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigNgPrinter()
        {
            // Each instance has its own SFTP client, and the client reads its host, port, account
            // and key path from JigFactoryIni every time it connects.
            this.Sftp = new NgPrinterSftp();
        }

        /// <summary>
        /// NGプリンタデータ転送
        /// </summary>
        public void NgPrintTransfer()
        {
            // Exceptions that are already JigCustomException are rethrown unchanged, and any other
            // exception is wrapped in one, so callers see a single exception type.
            try
            {
                // The path returned here is used either as the file to upload or as the explicit
                // JSON path for local printing.
                string ngPrintPath = NgPrinterLog.Instance.Apply();

                JigLogManager.Instance.SetInfoAsync($"NgPrint data transfer. Path : {ngPrintPath}");

                // With NgSftpPrint on, the file is uploaded to the printer side and nothing is
                // printed here. With it off, the label is printed on this machine.
                if (Properties.Settings.Default.NgSftpPrint)
                {
                    // The three calls run in order: connect, upload, disconnect. An exception from
                    // any of them leaves the try block and is wrapped below.
                    this.Sftp.Connect();
                    this.Sftp.SftpTransferFile(ngPrintPath);
                    this.Sftp.Disconnect();
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync($"NgPrint data transfer is skipped.");
                    // NgPrinter logs its own errors and does not throw them, so a failed local
                    // print does not reach the catch blocks of this method.
                    this.NgPrinter(ngPrintPath);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// NGプリンター印刷
        /// </summary>
        /// <param name="path"></param>
        public void NgPrinter(string path = "")
        {
            // Returns the message with a trailing newline, or an empty string for null or empty
            // input. This lets each missing field add nothing and each present field add exactly
            // one printed line.
            string AddEndLineFeed(string message) { return (!string.IsNullOrEmpty(message)) ? message + "\n" : string.Empty; }
            // Adds a titled block to lowerItem only when the accumulated text is non-empty. The
            // block starts with two spaces and the title; for example, "  NG Type :" followed by
            // "E1\n". The log line drops the newlines so the block appears on one line.
            void AddIndentedMessageToLowerItem(string title, string message)
            {
                if (!message.Equals(string.Empty))
                {
                    var msg = $"  {title}" + message;
                    lowerItem += msg;
                    JigLogManager.Instance.SetInfoAsync(msg.Replace("\n", string.Empty));
                }
            }

            JigLogManager.Instance.SetInfoAsync("NG Print Start.");

            // The label text lives in static fields that NgPrintPageEvent reads, so the lock spans
            // filling those fields, printing and restoring them. The Enter call sits before the
            // try block, and the finally block releases the lock.
            System.Threading.Monitor.Enter(ngPrintLock);
            // The label fields below are extended with += during each print, so their bare
            // captions are saved here and put back in the finally block. Without this, a second
            // print would show "DATE:" followed by the previous print's value as well as the new
            // one.
            string bk_date = date;
            string bk_line = line;
            string bk_pwbId = pwbId;
            string bk_opuSerial = opuSerial;
            string bk_trayId = trayId;
            string bk_pdmDefectId = pdmDefectId;
            string bk_maintenanceMessage = maintenanceMessage;

            try
            {
                // Throws (wrapped) when no path is given and NgSftpPrint is off. When SFTP mode
                // finds no matching file, it returns a placeholder record instead of throwing.
                Data printData = NgPrintJsonRead(path);
                date += printData.Time;
                JigLogManager.Instance.SetInfoAsync(date);
                line += printData.Line;
                JigLogManager.Instance.SetInfoAsync(line);
                pwbId += printData.KibanId;
                // The raw KibanId goes into the QR code, while pwbId holds the captioned text. An
                // empty ID means no QR code is drawn.
                qrPwbId = printData.KibanId;
                JigLogManager.Instance.SetInfoAsync(pwbId);
                opuSerial += printData.OpuSerial;
                JigLogManager.Instance.SetInfoAsync(opuSerial);
                trayId += printData.TrayId;
                JigLogManager.Instance.SetInfoAsync(trayId);

                // lowerItem and lowerMargin are assigned outright rather than appended, so they
                // need no backup. They are reset here for each print.
                lowerMargin = 0;
                lowerItem = string.Empty;
                lowerItem += jigNo + printData.ProcessJigNum + "\n";
                JigLogManager.Instance.SetInfoAsync(jigNo + printData.ProcessJigNum);
                lowerItem += stepNo + printData.StepNo + "\n";
                JigLogManager.Instance.SetInfoAsync(stepNo + printData.StepNo);
                lowerItem += mainSeq + printData.MainSequence + "\n";
                // Counts the extra printed rows caused by wrapping at 34 characters. For example,
                // the 11-character caption plus a 30-character sequence gives 41 / 34 = 1 extra
                // row, which later grows the lower panel by 5 mm.
                lowerMargin += (mainSeq.Length + printData.MainSequence.Length) / detailCarrigeReturnNum;
                JigLogManager.Instance.SetInfoAsync(mainSeq + printData.MainSequence);
                lowerItem += subSeq + printData.SubSequence + "\n";
                // Adds the wrap rows for the sub sequence in the same way. Only these two lines
                // feed lowerMargin; long error lines wrap but do not grow the panel.
                lowerMargin += (subSeq.Length + printData.SubSequence.Length) / detailCarrigeReturnNum;
                JigLogManager.Instance.SetInfoAsync(subSeq + printData.SubSequence);

                // Per-field accumulators collect one line per error. Each starts empty rather than
                // null, which the Equals checks in AddIndentedMessageToLowerItem rely on.
                string bk_errorCode = string.Empty;
                string bk_detail = string.Empty;
                string bk_ngType = string.Empty;
                string bk_commandName = string.Empty;
                string bk_picsyErrorCode = string.Empty;
                string bk_picsyErrorMessage = string.Empty;
                string bk_diagErrorCode = string.Empty;
                string bk_detailErrorCode = string.Empty;
                string bk_senseCode = string.Empty;
                string bk_servoAdjustErrorCode = string.Empty;
                string bk_specValue = string.Empty;
                string bk_errorMessage = string.Empty;
                
                // Errors are visited in list order, so the printed lines keep the order of the
                // JSON array.
                foreach (ErrorData error in printData.Error)
                {
                    // Pads the name to 9 characters, left-aligned. For example, name "Mapps" with
                    // code "E01" becomes " Mapps    :E01" and a newline.
                    bk_errorCode += string.Format(" {0,-9}:", error.Name) + error.Code + "\n";

                    // An error that has a DetailMessage contributes only that text to the Detail
                    // section. Its structured fields are not printed, even if present.
                    if (!string.IsNullOrEmpty(error.DetailMessage))
                    {
                        bk_detail += error.DetailMessage + "\n";
                    }
                    else
                    {
                        bk_ngType += AddEndLineFeed(error.NgType);
                        bk_commandName += AddEndLineFeed(error.CommandName);
                        bk_picsyErrorCode += AddEndLineFeed(error.PicsyErrorCode);
                        bk_picsyErrorMessage += AddEndLineFeed(error.PicsyErrorMessage);
                        bk_diagErrorCode += AddEndLineFeed(error.DiagErrorCode);
                        // A missing detailErrorCode is treated as an empty list and adds
                        // nothing.
                        bk_detailErrorCode += AddEndLineFeed(string.Join(", ", error.DetailErrorCode ?? new List<string>()));
                        // Each of these fields is added only when it is non-empty, so errors
                        // without a given field leave no blank line under that caption.
                        bk_senseCode += AddEndLineFeed(error.SenseCode);
                        bk_servoAdjustErrorCode += AddEndLineFeed(error.ServoAdjustErrorCode);
                        bk_specValue += AddEndLineFeed(error.SpecValue);
                        bk_errorMessage += AddEndLineFeed(error.ErrorMessage);
                    }
                }

                // The "Error Code" and "Detail :" captions are always printed, even when no errors
                // or detail messages exist. The optional captioned blocks follow below.
                lowerItem += errorCode + "\n" + bk_errorCode + detail + "\n" + bk_detail;
                JigLogManager.Instance.SetInfoAsync(errorCode);
                JigLogManager.Instance.SetInfoAsync(bk_errorCode.Replace("\n", string.Empty));
                JigLogManager.Instance.SetInfoAsync(detail);
                // The detail text is logged only when present, but its caption is logged
                // unconditionally above.
                if (!bk_detail.Equals(string.Empty)) { JigLogManager.Instance.SetInfoAsync(bk_detail); }

                AddIndentedMessageToLowerItem(ngType, bk_ngType);
                AddIndentedMessageToLowerItem(commandName, bk_commandName);
                AddIndentedMessageToLowerItem(picsyErrorCode, bk_picsyErrorCode);
                AddIndentedMessageToLowerItem(picsyErrorMessage, bk_picsyErrorMessage);
                AddIndentedMessageToLowerItem(diagErrorCode, bk_diagErrorCode);
                AddIndentedMessageToLowerItem(detailErrorCode, bk_detailErrorCode);
                AddIndentedMessageToLowerItem(senseCode, bk_senseCode);
                // The servo caption gets its own newline, so its values start on the line below
                // the caption instead of after it.
                AddIndentedMessageToLowerItem(servoAdjustErrorCode + "\n", bk_servoAdjustErrorCode);
                AddIndentedMessageToLowerItem(specValue, bk_specValue);
                AddIndentedMessageToLowerItem(errorMessage, bk_errorMessage);

                // The caption ends with "\r\n", so the ID prints on the line under it. If
                // PdmDefectId is null, only the caption remains, because C# string concatenation
                // treats null as empty.
                pdmDefectId += printData.PdmDefectId;
                // Kept separately for the QR code, which is drawn only when this value is
                // non-empty.
                qrPdmDefectId = printData.PdmDefectId;

                // Maintenanceエラーメッセージ
                maintenanceMessage += JigStoreCmdResponse.Plc.MaintenanceMessage.Data ?? string.Empty;
                // These two fields are assigned rather than appended, so no backup is needed. A
                // null from the PLC becomes an empty string.
                maintenanceM2UsedMessage = JigStoreCmdResponse.Plc.M2UsedMessage.Data ?? string.Empty;
                maintenancePassMessage = JigStoreCmdResponse.Plc.MaintenancePassMessage.Data ?? string.Empty;

                // A PrintDocument with default settings prints to the default printer. Print()
                // raises PrintPage, whose handler reads the static fields filled above.
                PrintDocument doc1 = new PrintDocument();
                doc1.PrintPage += new PrintPageEventHandler(NgPrintPageEvent);
                doc1.Print();

                // Runs only if printing did not throw. After a failure the catch block logs the
                // error, and the data file stays where it is.
                this.BackupFile(path);
            }
            catch (Exception ex)
            {
                // プリント処理はスレッドで乱立しており、1つがエラーになっても後続のプリントが止まることのないように
                // 例外処理はログ出力のみ行うように変更
                JigLogManager.Instance.SetErrorAsync("NG Printer Error. " + ex.ToString());
            }
            finally
            {
              // The captions are restored before the lock is released, so the next thread always
              // starts from bare captions.
              date = bk_date;
              line = bk_line;
              pwbId = bk_pwbId;
              opuSerial = bk_opuSerial;
              trayId = bk_trayId;
              pdmDefectId = bk_pdmDefectId;
              maintenanceMessage = bk_maintenanceMessage;
              System.Threading.Monitor.Exit(ngPrintLock);
            }

            JigLogManager.Instance.SetInfoAsync("NG Print End.");

        }

        /// <summary>
        /// NG印刷済みファイルバックアップ
        /// </summary>
        public void BackupFile(string path)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("File moved to backup folder.");
                // The backup folder sits under the same TargetPath setting that the SFTP client
                // uses as its remote directory. It is created even when the move step below is
                // skipped.
                string backupDirPath = JigFactoryIni.NetworkSettings.NgPrinter.TargetPath + "/old";
                if (!Directory.Exists(backupDirPath))
                {
                    JigLogManager.Instance.SetInfoAsync("Backup folder was created.");
                    Directory.CreateDirectory(backupDirPath);
                }
                // Files are moved only in NgSftpPrint mode. In the other mode this method only
                // ensures the folder exists and logs the skip.
                if (Properties.Settings.Default.NgSftpPrint)
                {
                    string[] printFiles;
                    string trayID = JigStoreCmdResponse.Common.TrayIdStr.Data;
                    // An empty path means the file was found by search rather than given
                    // explicitly. In that case, every TargetPath file whose name contains the
                    // current TrayID is moved.
                    if (string.IsNullOrEmpty(path))
                    {
                        // Without a TrayID the search pattern would be "**", so the backup is
                        // abandoned here instead.
                        if (string.IsNullOrEmpty(trayID))
                        {
                            JigLogManager.Instance.SetInfoAsync("File backup is skipped because TrayID is empty.");
                            return;
                        }
                        printFiles = this.NgPrintFile($"*{trayID}*");

                    }
                    else
                    {
                        printFiles = new string[] { path };
                    }
                    foreach (string file in printFiles)
                    {
                        // The destination keeps the original file name and uses "/" as the
                        // separator.
                        string moveFile = $"{backupDirPath}/" + Path.GetFileName(file);
                        DirectoryInfo dInfo = new DirectoryInfo(backupDirPath);
                        // Avoids overwriting by counting existing backups whose names contain the
                        // base name. For example, with "A.json" already backed up, the next move
                        // becomes "A.json_1". After that, "*A*" matches two files, so the next one
                        // becomes "A.json_2".
                        FileInfo[] FileList = dInfo.GetFiles($"*{Path.GetFileNameWithoutExtension(moveFile)}*");
                        if (FileList.Count() > 0)
                        {
                            moveFile = string.Format("{0}_{1}", moveFile, FileList.Count());
                        }
                        // File.Move throws if the destination already exists. The outer catch
                        // wraps that exception in a JigCustomException.
                        File.Move(file, moveFile);
                        JigLogManager.Instance.SetInfoAsync($"File Move : " + file);
                    }
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("Backup is skipped because NgSftpPrint is not setting.");
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// NGプリントファイル取得
        /// </summary>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public string[] NgPrintFile(string searchPattern)
        {
            try
            {
                // Searches only the top level of TargetPath and returns full paths. Any I/O error
                // is wrapped.
                var dInfo = new DirectoryInfo(JigFactoryIni.NetworkSettings.NgPrinter.TargetPath);
                var pfilenames = dInfo.GetFiles(searchPattern).Select(fi => fi.FullName).ToArray();

                return pfilenames;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// NG印刷イベント
        /// </summary>
        /// <param name="sender">呼び出し元クラス</param>
        /// <param name="e">イベント</param>
        private static void NgPrintPageEvent(object sender, PrintPageEventArgs e)
        {
            try
            {
                // All coordinates below are millimetres. Font sizes stay in points, because
                // Font(string, float) uses point units.
                e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                Font font = new Font("Segoe", fontSize);
                Font passFont = new Font("Segoe", passFontSize);
                Brush drawBrush = new SolidBrush(Color.Black);

                // One QR writer is shared by the PWB ID code and the PDM defect code. It uses
                // error-correction level M, ISO-8859-1 encoding and no quiet-zone margin.
                var qrWriter = new BarcodeWriter
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new QrCodeEncodingOptions
                    {
                        //誤り訂正レベル M レベルで復元可能な度合
                        //文字コード　ISO-8859-1
                        ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.M,
                        CharacterSet = "ISO-8859-1",
                        Height = qrPwbIdHeight,
                        Width = qrPwbIdWidth,
                        Margin = 0
                    }

                };
                if (!string.IsNullOrEmpty(qrPwbId))
                {
                    // The PWB QR code is drawn at the left edge, from 8 mm down. The upper panel
                    // starts at X 14 mm, beside it.
                    e.Graphics.DrawImage(qrWriter.Write(qrPwbId), new PointF(0, 8));
                }

                Pen p = new Pen(Color.Black);
                // A 0.2 mm pen draws the three panel frames.
                p.Width = 0.2F;
                e.Graphics.DrawRectangle(p, new Rectangle(upperPanelX, upperPanelY, upperPanelWidth, upperPanelHeight));
                e.Graphics.DrawRectangle(p, new Rectangle(middlePanelX, middlePanelY, middlePanelWidth, middlePanelHeight));
                // The lower panel grows by lowerMargin times ceil(4.2) = 5 mm. For example, two
                // extra rows make it 61 + 10 = 71 mm tall.
                e.Graphics.DrawRectangle(p, new Rectangle(lowerPanelX, lowerPanelY, lowerPanelWidth, lowerPanelHeight + (int)(lowerMargin * Math.Ceiling(rowHeight))));

                // NG 項目印刷
                e.Graphics.DrawString(date, font, drawBrush, new PointF(datePosX, datePosY));
                // The header values sit inside the frames. Date and line go in the upper panel;
                // PWB, OPU and tray IDs go in the middle panel at 21, 25 and 29.5 mm.
                e.Graphics.DrawString(line, font, drawBrush, new PointF(linePosX, linePosY));
                e.Graphics.DrawString(pwbId, font, drawBrush, new PointF(pwdIdPosX, pwdIdPosY));
                e.Graphics.DrawString(opuSerial, font, drawBrush, new PointF(opuSerialPosX, opuSerialPosY));
                e.Graphics.DrawString(trayId, font, drawBrush, new PointF(trayIdPosX, trayIdPosY));

                // The lower text is drawn one row at a time. Each row starts 4.2 mm below the
                // previous one, beginning at 37.5 mm. Rows wrap after 34 visible characters, and
                // printing stops after 14 rows plus lowerMargin.
                int row = 1;
                int carrigeReturnCount = 0;
                float tmpY = lowerItemPosY;
                string tmpItem = string.Empty;
                foreach (char detail in lowerItem)
                {
                    // The Y position is computed before row changes in this pass. A row that ends
                    // with a newline is therefore drawn at its own position, even though row has
                    // already advanced.
                    tmpY = lowerItemPosY + rowHeight * (row - 1);

                    // The row already has 34 characters. A newline simply closes the row. Any
                    // other character closes the row with an added newline and starts the next row
                    // with itself, so the count becomes 1.
                    if (carrigeReturnCount >= detailCarrigeReturnNum)
                    {
                        if (detail == '\n')
                        {
                            tmpItem += detail;
                            e.Graphics.DrawString(tmpItem, font, drawBrush, lowerItemPosX, tmpY);
                            tmpItem = string.Empty;
                            carrigeReturnCount = 0;
                        }
                        else
                        {
                            tmpItem += "\n";
                            e.Graphics.DrawString(tmpItem, font, drawBrush, lowerItemPosX, tmpY);
                            tmpItem = string.Empty;
                            tmpItem += detail;
                            carrigeReturnCount = 1;
                        }
                        row++;
                    }
                    else if (detail == '\n')
                    {
                        // A newline under the limit ends the current row. The row is drawn at the
                        // tmpY computed above, and the counter restarts.
                        row++;
                        tmpItem += detail;
                        e.Graphics.DrawString(tmpItem, font, drawBrush, lowerItemPosX, tmpY);
                        tmpItem = string.Empty;
                        carrigeReturnCount = 0;
                    }
                    else
                    {
                        carrigeReturnCount++;
                        tmpItem += detail;
                    }

                    // With lowerMargin 0, row 15 is never drawn. Once row passes 14 + lowerMargin,
                    // the pending text is dropped and the rest of lowerItem is skipped.
                    if (row > (maxDetailRow + lowerMargin)) { tmpItem = string.Empty; break; }
                }
                // Draws the trailing text when lowerItem does not end with a newline and the loop
                // did not stop early.
                if (!string.IsNullOrEmpty(tmpItem))
                {
                    tmpY = lowerItemPosY + rowHeight * (row - 1);
                    e.Graphics.DrawString(tmpItem, font, drawBrush, lowerItemPosX, tmpY);
                }

                // The name caption sits 2 mm below the lower panel's bottom edge. With no extra
                // rows, that is 2 + 37 + 61 = 100 mm; the action caption is at 105 mm.
                e.Graphics.DrawString(name, font, drawBrush, new PointF(namePosX, namePosY + lowerPanelY + lowerPanelHeight + (int)(lowerMargin * Math.Ceiling(rowHeight))));
                e.Graphics.DrawString(action, font, drawBrush, new PointF(actionPosX, actionPosY + lowerPanelY + lowerPanelHeight + (int)(lowerMargin * Math.Ceiling(rowHeight))));

                // NG 項目印刷
                int pdmSentenceTopMargin = (JigFactoryIni.LineSettings.FactoryName == factorySkz) ? 50 : 30;

                // printEndPos is the running Y offset for the messages that follow. It stays 0
                // outside the SKZ factory, so those messages are then placed starting from Y 7 mm.
                float printEndPos = 0;
                if (JigFactoryIni.LineSettings.FactoryName == factorySkz)
                {
                    // With no extra rows, the PDM block starts at 7 + 7 + 37 + 61 = 112 mm, and
                    // its QR code is placed at X 55 mm on the same line.
                    float pdmDefectDrawY = (pdmDefectIdPosY + actionPosY + lowerPanelY + lowerPanelHeight + (int)(lowerMargin * Math.Ceiling(rowHeight)));
                    e.Graphics.DrawString(pdmDefectId, font, drawBrush, new PointF(pdmDefectIdPosX, pdmDefectDrawY));
                    printEndPos = pdmDefectDrawY;
                    if (!string.IsNullOrEmpty(qrPdmDefectId))
                    {
                        e.Graphics.DrawImage(qrWriter.Write(qrPdmDefectId), new PointF(pdmDefectIdQrPosX, pdmDefectDrawY));
                        // An extra 7 mm is added only when the QR code is drawn.
                        printEndPos += pdmDefectIdPosY;
                    }
                }

                // This checks the raw PLC value, not maintenanceMessage, which always holds at
                // least its caption. A caption with no value is therefore never printed.
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Plc.MaintenanceMessage.Data))
                {
                    // The regex inserts a newline after every 30 characters, because \G anchors
                    // each match to the previous insertion point. The (?!$) stops a break at the
                    // very end. A 65-character message prints as lines of 30, 30 and 5.
                    e.Graphics.DrawString(
                        System.Text.RegularExpressions.Regex.Replace(maintenanceMessage, "(?<=\\G.{30})(?!$)", System.Environment.NewLine),
                        font, drawBrush,
                        new PointF(maintenanceMessagePosX, maintenanceMessagePosY + printEndPos));
                    // Each message moves the next one down by a fixed 7 mm, however many wrapped
                    // lines it took.
                    printEndPos += maintenanceMessagePosY;
                }

                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Plc.M2UsedMessage.Data))
                {
                    // The M2 message starts at X 27 mm, one 7 mm step below the previous message.
                    e.Graphics.DrawString(
                        System.Text.RegularExpressions.Regex.Replace(maintenanceM2UsedMessage, "(?<=\\G.{30})(?!$)", System.Environment.NewLine),
                        font, drawBrush,
                        new PointF(maintenanceM2UsedMessagePosX, maintenanceMessagePosY + printEndPos));
                    printEndPos += maintenanceMessagePosY;
                }

                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Plc.MaintenancePassMessage.Data))
                {
                    // The pass message uses the larger 12.75 pt font. Nothing is placed after it,
                    // so printEndPos is not advanced.
                    e.Graphics.DrawString(
                        System.Text.RegularExpressions.Regex.Replace(maintenancePassMessage, "(?<=\\G.{30})(?!$)", System.Environment.NewLine),
                        passFont, drawBrush,
                        new PointF(maintenanceMessagePosX, maintenanceMessagePosY + printEndPos));
                }

                Font lineFont = new Font("Meiryo", 1.5F);
                // A 1.5 pt dot is drawn at X 0. With no extra rows it sits at 50 + 98 = 148 mm for
                // SKZ and 30 + 98 = 128 mm otherwise.
                e.Graphics.DrawString(".", lineFont, drawBrush, new PointF(0, pdmSentenceTopMargin + lowerPanelY + lowerPanelHeight + (int)(lowerMargin * Math.Ceiling(rowHeight))));

                // The label is always a single page.
                e.HasMorePages = false;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e1)
            {
                throw new JigCustomException(e1);
            }
        }

        /// <summary>
        /// NGプリンター Json読み込み
        /// </summary>
        ///<returns>NGプリンタデータ</returns>
        private Data NgPrintJsonRead(string path)
        {
            try
            {
                string jsonFilePath = string.Empty;
                string jsonString;

                // The source is chosen in order. An explicit path always wins. Otherwise, in SFTP
                // mode the newest matching file in TargetPath is used; any other case is an error.
                if (!string.IsNullOrEmpty(path))
                {
                    jsonFilePath = path;
                }
                else if (Properties.Settings.Default.NgSftpPrint)
                {
                    string ngPrintPath = JigFactoryIni.NetworkSettings.NgPrinter.TargetPath;
                    string searchPattern = string.Empty;

                    ///スクリーニング時電子基板IDと合流時のパネルIDを検索条件に設定
                    if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.TrayIdStr.Data))
                    {
                        // Without a TrayID the pattern stays empty, and this case is only logged.
                        JigLogManager.Instance.SetInfoAsync($"TrayID is not set.");
                    }
                    else if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                    {
                        JigLogManager.Instance.SetInfoAsync($"KibanID was not set.");
                        // Without a KibanId, the search matches any file whose name contains the
                        // TrayID.
                        searchPattern = $"*{JigStoreCmdResponse.Common.TrayIdStr.Data}*";
                        JigLogManager.Instance.SetDebugAsync($"TrayID : {JigStoreCmdResponse.Common.TrayIdStr.Data} / BasePath : {ngPrintPath}");
                    }
                    else
                    {
                        // The pattern matches names containing the KibanId followed, somewhere
                        // later, by the TrayID.
                        searchPattern = $"*{JigStoreCmdResponse.Common.KibanId.Data}*{JigStoreCmdResponse.Common.TrayIdStr.Data}*";
                        JigLogManager.Instance.SetDebugAsync($"KibanID : {JigStoreCmdResponse.Common.KibanId.Data} / BasePath : {ngPrintPath}");
                    }

                    var dInfo = new DirectoryInfo(ngPrintPath);
                    // Sorting newest-first lets First() below pick the most recently created
                    // match.
                    var fileList = dInfo.GetFiles(searchPattern).OrderByDescending(file => file.CreationTime);
                    if (fileList.Count() < 1)
                    {
                        string msg = $"Print data file is not found.";
                        JigLogManager.Instance.SetInfoAsync(msg);

                        // When no file is found, a placeholder record still produces a label. It
                        // carries the current time, the TrayID and one "Mapps" error whose detail
                        // says the file is missing.
                        Data temp = new Data();
                        temp.Time = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss}";
                        temp.TrayId = JigStoreCmdResponse.Common.TrayIdStr.Data ?? string.Empty;
                        temp.Error.AddFirst(new ErrorData { Name = "Mapps", Code = string.Empty, DetailMessage = msg });
                        return temp;
                    }

                    jsonFilePath = fileList.First().FullName;
                }
                else
                {
                    // Neither a path nor SFTP mode leaves nothing to read. This exception is
                    // wrapped below, and NgPrinter then only logs it.
                    string msg = $"File path for NG Print is empty.";
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new ArgumentException(msg);
                }

                StreamReader ngPrintFile = File.OpenText(jsonFilePath);
                JigLogManager.Instance.SetInfoAsync($"FilePath: {jsonFilePath}");
                // Disposing the JsonTextReader also closes the StreamReader, because Newtonsoft's
                // CloseInput defaults to true.
                using (JsonReader reader = new JsonTextReader(ngPrintFile))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    JsonSerializerSettings s = new JsonSerializerSettings
                    {
                        MissingMemberHandling = MissingMemberHandling.Error,
                        CheckAdditionalContent = true,
                        DefaultValueHandling = DefaultValueHandling.Populate
                    };
                    // The file is first read into an untyped token tree and written back to a JSON
                    // string. The typed binding happens in the next step.
                    jsonString = JsonConvert.SerializeObject(serializer.Deserialize(reader), s);
                }

                // Uses default Newtonsoft settings. Unknown properties are ignored, and properties
                // absent from the JSON keep the constructor defaults set in Data.
                return JsonConvert.DeserializeObject<Data>(jsonString);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// NGプリンタから接続するFTPサーバの追加処理
        /// </summary>
        private class NgPrinterSftp : SftpClientBase
        {
            /// <summary> ホスト </summary>
            private string Host { get { return JigFactoryIni.NetworkSettings.NgPrinter.Ip; } }
            /// <summary> ポート </summary>
            private int Port { get { return JigFactoryIni.NetworkSettings.NgPrinter.Port; } }
            /// <summary> アカウント </summary>
            private string Account { get { return JigFactoryIni.NetworkSettings.NgPrinter.Account; } }
            /// <summary> PPKファイル </summary>
            private string CertificatePath { get { return JigFactoryIni.NetworkSettings.NgPrinter.CertificatePath; } }
            /// <summary> 転送先パス </summary>
            private string TargetPath { get { return JigFactoryIni.NetworkSettings.NgPrinter.TargetPath; } }

            /// <summary>
            /// NGプリンタ設定で接続する
            /// </summary>
            public void Connect()
            {
                try
                {
                    // Calls the base-class Connect overload with the NG printer values current at
                    // the moment of the call.
                    this.Connect(this.Host, this.Port, this.Account, this.CertificatePath);
                }
                catch (JigCustomException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new JigCustomException(e);
                }
            }

            /// <summary>
            /// ファイル転送-
            /// </summary>
            /// <param name="fileName">転送するファイル名</param>
            public void SftpTransferFile(string fileName)
            {
                try
                {
                    // The local file must exist; otherwise an ArgumentException is logged, thrown
                    // and then wrapped by the catch below.
                    if (!File.Exists(fileName))
                    {
                        string errorMessage = $"{fileName} is not found.";
                        JigLogManager.Instance.SetErrorAsync(errorMessage);
                        throw new ArgumentException(errorMessage);
                    }
                    // Creates the remote TargetPath directory on first use before uploading into
                    // it.
                    if (!this.IsExist(this.TargetPath))
                    {
                        this.CreateDirectory(this.TargetPath);
                    }
                    this.PutFile(this.TargetPath, fileName);
                }
                catch (Exception e)
                {
                    // Every exception, including an existing JigCustomException, is wrapped here.
                    throw new JigCustomException(e);
                }
            }
        }

        /// <summary>
        /// NGプリンタ印刷データ
        /// </summary>
        [JsonObject]
        public class Data
        {
            /// <summary> コンストラクタ </summary>
            public Data()
            {
                // Text fields start empty so the caption concatenation in NgPrinter works for
                // members missing from the JSON. PdmDefectId is not set here and stays null until
                // the JSON supplies it.
                Time = string.Empty;
                Line = string.Empty;
                KibanId = string.Empty;
                OpuSerial = string.Empty;
                TrayId = string.Empty;
                ProcessJigNum = string.Empty;
                StepNo = string.Empty;
                MainSequence = string.Empty;
                SubSequence = string.Empty;
                // Starting with an empty list lets NgPrinter loop over the errors, and the
                // placeholder record add to them, without a null check.
                Error = new LinkedList<ErrorData>();
            }

            /// <summary> NG時間 </summary>
            [JsonProperty("time")]
            public string Time { get; set; }
            /// <summary> NGが発生したライン </summary>
            [JsonProperty("line")]
            public string Line { get; set; }
            /// <summary> 検査対象（電子基板ID） </summary>
            [JsonProperty("target")]
            public string KibanId { get; set; }
            /// <summary> OPUシリアル </summary>
            [JsonProperty("opuSerial")]
            public string OpuSerial { get; set; }
            /// <summary> トレイID(H/U・OPUラベルのシリアル) </summary>
            [JsonProperty("trayId")]
            public string TrayId { get; set; }
            /// <summary> 治具工程番号（サイクルタイム識別用の番号） </summary>
            /// (00：JGからの通信機能異常指令忘れ）
            /// 11:COF実装後AOI
            ///	12:SMT実装後AOI
            ///	20:H/U・OPU合流機
            ///	30:FPD検査
            ///	40:SMT実装後AOI
            ///	50:シールドケース
            ///	60:仕切り板実装機
            ///	70:出荷前パッキング後
            [JsonProperty("processJigNum")]
            public string ProcessJigNum { get; set; }
            /// <summary> 実行中のステップ番号 </summary>
            [JsonProperty("stepNo")]
            public string StepNo { get; set; }
            /// <summary> 検査ID </summary>
            [JsonProperty("mainSeq")]
            public string MainSequence { get; set; }
            /// <summary> 検査分割ID </summary>
            [JsonProperty("subSeq")]
            public string SubSequence { get; set; }
            /// <summary> エラー情報(複数行) </summary>
            [JsonProperty("error")]
            public LinkedList<ErrorData> Error { get; set; }
            /// <summary> PDM欠点情報（スクリーニング判定結果で保存された値） </summary>
            [JsonProperty("pdmDefectId")]
            public string PdmDefectId { get; set; }
        }

        /// <summary>
        /// エラー情報
        /// </summary>
        [JsonObject]
        public class ErrorData
        {
            /// <summary>  
            /// コンストラクタ
            /// </summary>
            public ErrorData()
            {
                // Name and Code start empty because they are always printed on the error-code
                // line. The optional fields start null, which AddEndLineFeed and the DetailMessage
                // check treat as absent.
                Name = string.Empty;
                Code = string.Empty;
                DetailMessage = null;
                NgType = null;
                CommandName = null;
                PicsyErrorCode = null;
                PicsyErrorMessage = null;
                DiagErrorCode = null;
                // A null list is replaced by an empty one in NgPrinter, so a missing
                // detailErrorCode adds no line.
                DetailErrorCode = null;
                SenseCode = null;
                ServoAdjustErrorCode = null;
                SpecValue = null;
                ErrorMessage = null;
            }

            /// <summary> ライン名 </summary>
            [JsonProperty("name")]
            public string Name { get; set; }
            /// <summary> エラーコード </summary>
            [JsonProperty("code")]
            public string Code { get; set; }
            /// <summary> NG詳細 </summary>
            [JsonProperty("detailMessage")]
            public string DetailMessage { get; set; }
            /// <summary> NG種別 </summary>
            [JsonProperty("ngType")]
            public string NgType { get; set; }
            /// <summary> Control.Executeで使用したコマンド </summary>
            [JsonProperty("commandName")]
            public string CommandName { get; set; }
            /// <summary> Picsyのエラー番号 </summary>
            [JsonProperty("picsyErrorCode")]
            public string PicsyErrorCode { get; set; }
            /// <summary> Picsyのエラー内容 </summary>
            [JsonProperty("picsyErrorMessage")]
            public string PicsyErrorMessage { get; set; }
            /// <summary> DiagErrorCode </summary>
            [JsonProperty("diagErrorCode")]
            public string DiagErrorCode { get; set; }
            /// <summary> Detail Error Code </summary>
            [JsonProperty("detailErrorCode")]
            public List<string> DetailErrorCode { get; set; }
            /// <summary> SenseCode </summary>
            [JsonProperty("senseCode")]
            public string SenseCode { get; set; }
            /// <summary> ServoAdjustErrorCode </summary>
            [JsonProperty("servoAdjustErrorCode")]
            public string ServoAdjustErrorCode { get; set; }
            /// <summary> SpecValue </summary>
            [JsonProperty("specValue")]
            public string SpecValue { get; set; }
            /// <summary> Error Message </summary>
            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }
        }

    }
}
