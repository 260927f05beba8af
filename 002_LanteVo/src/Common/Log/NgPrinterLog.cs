/*
 * Collects error details for a failed inspection into one in-memory record and writes it out as an
 * indented JSON file in the temporary log folder. Callers fill the record with StoreSequence and
 * the StoreErrorMapps and StoreErrorDetail calls, then call Apply. Apply adds line, serial and
 * tray data, writes the file and returns its path. Apply always resets the record, even when
 * writing fails, and Clear discards it without writing. The record is shared instance state with
 * no lock, so a fill-and-apply cycle has to come from one caller at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using log4net.Appender;

using LanteVo.Common.Log.Base;

namespace LanteVo.Common.Log
{
    sealed class NgPrinterLog : LogFile
    {
        static NgPrinterLog()
        {
            Instance = new NgPrinterLog();
        }

        private class LogFileName : LogFileNameBase
        {
            public override string Directory => JigStoreCmdResponse.Common.TmpLogFolder.Data;

            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data;

            public override string Extension => ".json";

            /// <summary>
            /// Every piece is either empty or ends with an underscore, so missing parts drop out
            /// without doubled separators; the timestamp ends the name.
            /// </summary>
            public override string Name => PrefixFileName + KibanIdFileName + TrayIdFileName + InspectionFileName + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            /// <summary>
            /// Only Apply sets this, to "NgPrinter"; outside the class it can be written but not
            /// read.
            /// </summary>
            public string Prefix { private get; set; }

            private string PrefixFileName
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.Prefix))
                    {
                        return Prefix + "_";
                    }
                    return string.Empty;
                }
            }

            private string TrayIdFileName
            {
                get
                {
                    // Yields the tray id plus "_", or an empty string when no tray id is stored.
                    string name = string.Empty;

                    if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.TrayIdStr.Data))
                    {
                        name = JigStoreCmdResponse.Common.TrayIdStr.Data;
                    }

                    return !string.IsNullOrEmpty(name) ? name + "_" : string.Empty;
                }
            }
        }

        protected override LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// The record being built; a fresh one replaces it after every Apply and on Clear.
        /// </summary>
        private JigNgPrinter.Data NgPrint { get; set; } = new JigNgPrinter.Data();

        public NgPrinterLog() : base(0)
        {

        }

        public static NgPrinterLog Instance { get; private set; }

        public void StoreSequence(string main, string sub)
        {
            this.NgPrint.MainSequence = main;
            this.NgPrint.SubSequence = sub;

            // The sequences are stored either way; the step number lookup runs only when the PDM
            // step check is enabled.
            if (!JigFactoryIni.FeatureSettings.Pdm.CheckStepNo) return;

            // The key joins both parts with " : ", so main "Load" and sub "Open" give "Load :
            // Open". When no entry matches, StepNo keeps whatever value it already had.
            var ms = this.NgPrint.MainSequence + " : " + this.NgPrint.SubSequence;

            if (JigStoreCmdResponse.ProductionSystem.StepNo.Data.ContainsKey(ms))
            {
                this.NgPrint.StepNo = JigStoreCmdResponse.ProductionSystem.StepNo.Data[ms].Item1;
            }

            return;
        }

        public void StoreErrorMapps(string code, string message)
        {
            // AddFirst puts this entry ahead of any details already added, so it is listed first
            // in the JSON.
            this.NgPrint.Error.AddFirst(new JigNgPrinter.ErrorData()
            {
                Name = "Mapps",
                Code = code,
                DetailMessage = message,
            });
        }

        /// <summary>
        /// Individual messages supply the sense code, servo-adjust info and spec value, and common
        /// messages supply the NG type, command and error text. Each is joined with ", " by _join,
        /// or null when its title is absent.
        /// </summary>
        public void StoreErrorMapps(string code, JigCustomException cex)
        {
            // AP ErrorメッセージとPicsy、目検の判定結果を表示する内容
            string JoinIndividualMessage(string title)
            {
                return _join(title, cex.NgDialogIndividualMessageDic);
            }

            // AP Errorメッセージを表示する内容
            string JoinCommonMessage(string title)
            {
                return _join(title, cex.NgDialogCommonMessageDic);
            }

            // picsy エラーコード
            string outPicsyErrorCode = null;

            // picsy エラーメッセージ
            string outPicsyErrorMessage = null;

            // ダイアグエラーコード
            string outDiagErrorCode = null;

            // ダイアグ詳細エラーコード
            var diagDetailErrorCode = new List<string>();

            var _senseCode = JoinIndividualMessage(JigNgDialogMsgMaker.Drive.TitleSenseCode);
            var _servoAdustErrorCode = JoinIndividualMessage(JigNgDialogMsgMaker.Drive.TitleServoAdjustErrorInfo);
            var _specValue = JoinIndividualMessage(JigNgDialogMsgMaker.Common.TitleSpecValue);


            // The diag branch takes priority: if both diag and Picsy titles exist, only diag lines
            // are read. Each line is recognised by a title substring, which is removed to leave
            // the value. Detail codes accumulate, and a later error code overwrites an earlier
            // one.
            if (cex.NgDialogIndividualMessageDic.ContainsKey(JigNgDialogMsgMaker.Diag.TitleDiagCommandResponse))
            {
                foreach (var individual in cex.NgDialogIndividualMessageDic[JigNgDialogMsgMaker.Diag.TitleDiagCommandResponse])
                {
                    // ダイアグ検査
                    string individualMsg = individual.Item1;
                    if (individualMsg.Contains(JigNgDialogMsgMaker.Diag.TitleDetailErrorCode))
                    {
                        diagDetailErrorCode.Add(individualMsg.Replace(JigNgDialogMsgMaker.Diag.TitleDetailErrorCode, string.Empty));
                    }
                    else if (individualMsg.Contains(JigNgDialogMsgMaker.Diag.MessageTitleDiagErrorCode))
                    {
                        outDiagErrorCode = individualMsg.Replace(JigNgDialogMsgMaker.Diag.MessageTitleDiagErrorCode, string.Empty);
                    }
                }
            }
            else if (cex.NgDialogIndividualMessageDic.ContainsKey(JigNgDialogMsgMaker.Picsy.TitlePicsyCommandResponse))
            {
                foreach (var individual in cex.NgDialogIndividualMessageDic[JigNgDialogMsgMaker.Picsy.TitlePicsyCommandResponse])
                {
                    // picsy検査
                    string individualMsg = individual.Item1;
                    // If several lines carry a code or message, only the last one is kept.
                    if (individualMsg.Contains(JigNgDialogMsgMaker.Picsy.TitleErrorCode))
                    {
                        outPicsyErrorCode = individualMsg.Replace(JigNgDialogMsgMaker.Picsy.TitleErrorCode, string.Empty);
                    }
                    else if (individualMsg.Contains(JigNgDialogMsgMaker.Picsy.TitleErrorMessage))
                    {
                        outPicsyErrorMessage = individualMsg.Replace(JigNgDialogMsgMaker.Picsy.TitleErrorMessage, string.Empty);
                    }
                }
            }

            // NGタイプ
            var _judment = JoinCommonMessage(cex.NgType);
            // 検査工程
            var _command = JoinCommonMessage(cex.Command);

            // エラー内容
            var _message = JoinCommonMessage(cex.ErrorMessage);
            
            // The NG type, command and error text are looked up with the exception's NgType,
            // Command and ErrorMessage values as keys into the common dictionary. Each stays null
            // unless its key is present, and null fields are dropped when serialized.
            this.NgPrint.Error.AddFirst(new JigNgPrinter.ErrorData()
            {
                Name = "Mapps",
                Code = code,
                NgType = _judment,
                CommandName = _command,
                PicsyErrorCode = outPicsyErrorCode,
                PicsyErrorMessage = outPicsyErrorMessage,
                DiagErrorCode = outDiagErrorCode,
                DetailErrorCode = diagDetailErrorCode,
                SenseCode = _senseCode,
                ServoAdjustErrorCode = _servoAdustErrorCode,
                SpecValue = _specValue,
                ErrorMessage = _message
            });
        }

        public void StoreErrorDetail(JigNgPrinter.ErrorData error)
        {
            // Details are added only while fewer than three errors are held, counting Mapps
            // entries too; once three or more are present, further details are dropped without
            // notice.
            if (this.NgPrint.Error.Count < 3)
            {
                this.NgPrint.Error.AddLast(error);
            }
        }

        public void Clear()
        {
            this.NgPrint = new JigNgPrinter.Data();
        }

        public string Apply()
        {
            try
            {
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                ((LogFileName)this.LogName).Prefix = "NgPrinter";
                // Prefix is set just before, so the name starts with "NgPrinter_". The path is
                // read once so that the file written and the path returned match.
                var path = LogName.Path;

                this.NgPrint.Time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                this.NgPrint.Line = JigFactoryIni.LineSettings.LineCode;
                this.NgPrint.KibanId = JigStoreCmdResponse.Common.KibanId.Data ?? string.Empty;
                // The serial prefers the diag response, then the drive response. These fields
                // become empty strings rather than null so they still appear in the JSON.
                this.NgPrint.OpuSerial = JigStoreCmdResponse.Diag.DriveOpSerial.Data ?? JigStoreCmdResponse.Drive.OpSerial.Data ?? string.Empty;
                this.NgPrint.TrayId = JigStoreCmdResponse.Common.TrayIdStr.Data ?? string.Empty;
                this.NgPrint.ProcessJigNum = JigFactoryIni.LineSettings.Inspection + "_" + JigFactoryIni.LineSettings.JigNumber;
                this.NgPrint.PdmDefectId = JigStoreCmdResponse.ProductionSystem.PdmDefectId.Data ?? string.Empty;

                // NullValueHandling.Ignore omits every null property, including error fields that
                // were never found.
                var jsonString = JsonConvert.SerializeObject(this.NgPrint, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                File.WriteAllText(path, jsonString);

                LogName.SavedName = Path.GetFileNameWithoutExtension(path);

                return path;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                // Reset in finally, so a failed write also discards the collected errors and the
                // next cycle starts empty.
                this.NgPrint = new JigNgPrinter.Data();
            }
        }

        protected override AppenderSkeleton CreateMasterAppender()
        {
            return null;
        }

        /// <summary>
        /// Joins the first item of every tuple under title, in list order, with ", ": entries "E1"
        /// and "E2" give "E1, E2". The result is null when the title is missing and an empty string
        /// when its list is empty. The bool in each tuple is not used.
        /// </summary>
        internal static string _join(string title, IReadOnlyDictionary<string, List<(string, bool)>> messageDic)
        {
            // dict に発生したエラーが存在するかを調べる
            if (messageDic.ContainsKey(title))
            {
                var messageList = new List<string>();
                foreach (var message in messageDic[title])
                {
                    string msg = message.Item1;
                    messageList.Add(msg);
                }
                return string.Join(", ", messageList);
            }
            return null;
        }
    }
}
