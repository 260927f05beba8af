/*
 * Sends the GetEmcErrorLog diagnostic command and, besides logging each 32-byte row through
 * JigLogManager, writes the rows to a text file headed by board and serial values read from
 * Common.JigStoreCmdResponse. JudgeResponseData deserializes the reply, runs the base status
 * check, builds the file name, appends each line through CSwriteLog, then opens the file in the
 * viewer named by viewer.cfg or through JigCommon.OpenFile. The 2016-byte size check comes last,
 * so a short or long log is still written and shown before the JigCustomException is raised. All
 * failures pass through ErrorCodeOutput first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MessagePack;
using MessagePack.Resolvers;

namespace LanteVo.Command.NetworkLoader
{
    /// <summary>
    /// EMCエラーログを取得し、ファイルに出力するNetworkローダーコマンドクラスです。
    /// </summary>
    class GetEmcErrorLogCS : NetworkLoaderBase
    {
        /// <summary>GetEmcErrorLogCSのコンストラクタ。</summary>
        public GetEmcErrorLogCS(NetworkLoaderCommand networkLoaderCommand) : base(networkLoaderCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get { return CreateRequestData;}
        }
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return JudgeResponseData;}
        }
        /// <summary>
        /// リクエスト用のデータを作成
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <returns>リクエスト用のデータ(byte配列)</returns>
        byte[] CreateRequestData(Common.JigJsonNetworkLoader.RequestData requestData)
        {
            // A fixed name, not the class name, so this class sends the device the GetEmcErrorLog
            // command.
            string command = "GetEmcErrorLog";
            var requestStruct = new RequestMsgPackCmdBlock
            {
                Command = command,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };


        // Sent with the contractless resolver; the reply is read with the standard resolver, which
        // maps members by their [Key] names.
        return MessagePackSerializer.Serialize(
            base.CreateMessagePack(requestStruct),
            ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// レスポンスデータの判定
        /// </summary>
        /// <param name="msgPack">レスポンス用のバイナリデータ</param>
        /// <param name="responseData">レスポンスデータ</param>
        void JudgeResponseData(byte[] msgPack, Common.JigJsonNetworkLoader.ResponseData responseData)
        {
            /// 返信用データ構造
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // If this throws, resultMsgPack keeps the empty instance above, so ErrorCodeOutput
                // still gets a non-null object.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                    msgPack,
                    StandardResolverAllowPrivate.Instance);

                // If this status check throws, no folder or file is touched, since that work comes
                // after it.
                base.JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock,
                    responseData.Judge);

                string logHeader = "# No Code     Rtc      PowState UpCause  SeqNo    DevPm    T(SoC)   T(Env)";
                // Argument 0 is the row number and arguments 1 to 24 are the row's first 24 bytes.
                // Each field prints highest index first, so row bytes 78 56 34 12 show as Code
                // 12345678. Bytes 25 to 32 of each row are passed but not referenced, so
                // string.Format leaves them out.
                string logFormat = "# {0:X2} {4:X2}{3:X2}{2:X2}{1:X2} {8:X2}{7:X2}{6:X2}{5:X2} "
                                 + "{12:X2}{11:X2}{10:X2}{9:X2} {16:X2}{15:X2}{14:X2}{13:X2} "
                                 + "{18:X2}{17:X2}     {20:X2}{19:X2}     {22:X2}{21:X2}     {24:X2}{23:X2}";

                int logColumn = 32;
                int logMaxRow = 63;
                // 32 bytes per row × 63 rows = 2016 bytes expected.
                int logSize = logColumn * logMaxRow;
                int logGetSize = 0;

                List<object> logLine = new List<object>();

                // ファイル出力の準備
                Common.JigLogManager.Instance.SetInfoAsync(logHeader);

                var LogFolder = Properties.Settings.Default.LogPath + "/Common/EmcLog/";

                // A fixed config file whose first line names the viewer program launched on the
                // finished log.
                var statFolder = @"C:\EmcLogTool\viewer.cfg";


                // CreateDirectory also creates any missing parent folders under LogPath.
                if (!Directory.Exists(LogFolder))
                {
                    Directory.CreateDirectory(LogFolder);
                }

                // These shared values are logged before they go into the file name.
                Common.JigLogManager.Instance.SetInfoAsync(@"ReferenceNumber for file name: " + Common.JigStoreCmdResponse.Barcode.ReferenceNumber.Data);
                Common.JigLogManager.Instance.SetInfoAsync(@"ProductSerial:" + Common.JigStoreCmdResponse.Barcode.ProductSerial.Data);

                string LogPath = string.Empty;

                // IsNullOrEmpty treats a null reference number like an empty one. Without it the
                // name is EmcErrorLog_<ProductSerial>_<KibanId>_<yyyyMMdd_HHmmss>.txt; with it the
                // reference number comes first.
                if (string.IsNullOrEmpty(Common.JigStoreCmdResponse.Barcode.ReferenceNumber.Data))
                {
                    // The timestamp has one-second resolution, so two runs in the same second
                    // share one name and, because CSwriteLog appends, one file.
                    LogPath = LogFolder + @"EmcErrorLog_" + Common.JigStoreCmdResponse.Barcode.ProductSerial.Data +
                              "_" + Common.JigStoreCmdResponse.Common.KibanId.Data + "_" +
                              DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"; //Log格納場所
                }
                else
                {
                    LogPath = LogFolder + @"EmcErrorLog_" + Common.JigStoreCmdResponse.Barcode.ReferenceNumber.Data +
                              "_" + Common.JigStoreCmdResponse.Barcode.ProductSerial.Data + "_" +
                              Common.JigStoreCmdResponse.Common.KibanId.Data + "_" +
                              DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"; //Log格納場所
                }
                //log　ファイル作成

                CSwriteLog(LogPath, "== Hardware Information ==");
                // The heading above was the first write and created the file.
                Common.JigLogManager.Instance.SetInfoAsync(@"NVS Board Id:" + Common.JigStoreCmdResponse.Nvs.KibanId.Data);
                Common.JigLogManager.Instance.SetInfoAsync(@"Input ProductSerial:" + Common.JigStoreCmdResponse.Barcode.ProductSerial.Data);
                Common.JigLogManager.Instance.SetInfoAsync(@"NVS ProductSerial:" + Common.JigStoreCmdResponse.Diag.ProductSerial.Data);
                Common.JigLogManager.Instance.SetInfoAsync(@"Product Serial read from Server:" + Common.JigStoreCmdResponse.Common.ProductSerial.Data);

                string MCBserial = string.Empty;

                // An empty serial is written as "No data"; the board id and input serial get no
                // such fallback.
                if (string.IsNullOrEmpty(Common.JigStoreCmdResponse.Diag.ProductSerial.Data))
                {
                    MCBserial = @"No data";
                }
                else
                {
                    MCBserial = Common.JigStoreCmdResponse.Diag.ProductSerial.Data;
                }

                string SVRserial = string.Empty;

                if (string.IsNullOrEmpty(Common.JigStoreCmdResponse.Common.ProductSerial.Data))
                {
                    SVRserial = @"No data";
                }
                else
                {
                    SVRserial = Common.JigStoreCmdResponse.Common.ProductSerial.Data;
                }

                // Four labelled lines, then three blank lines before the log section.
                CSwriteLog(LogPath, "Board Id                        : " + Common.JigStoreCmdResponse.Nvs.KibanId.Data);
                CSwriteLog(LogPath, "Input Product Serial            : " + Common.JigStoreCmdResponse.Barcode.ProductSerial.Data);
                CSwriteLog(LogPath, "Product Serial read from MCB    : " + MCBserial);
                CSwriteLog(LogPath, "Product Serial read from Server : " + SVRserial);
                CSwriteLog(LogPath, string.Empty);
                CSwriteLog(LogPath, string.Empty);
                CSwriteLog(LogPath, string.Empty);

                CSwriteLog(LogPath, "== Emc Error Log ==");
                CSwriteLog(LogPath, logHeader);


                // A null CommandBlock, Parameter or EmcErrorLog throws NullReferenceException
                // after the hardware section is already in the file; the general catch reports it
                // as a parse failure.
                foreach (var cElement in resultMsgPack.CommandBlock.Parameter.EmcErrorLog)
                {
                    logLine.Add(cElement);
                    logGetSize++;
                    // Only full rows are emitted, so a trailing remainder under 32 bytes reaches
                    // neither the log nor the file; the size check below reports it.
                    if (logGetSize % logColumn == 0)
                    {
                        // Zero-based row number by integer division: 32 bytes give 0, 2016 bytes
                        // give 62, printed by X2 as 3E.
                        logLine.Insert(0, logGetSize / logColumn - 1);
                        Common.JigLogManager.Instance.SetInfoAsync(string.Format(logFormat, logLine.ToArray()));
                        // The same line goes to JigLogManager and the file, formatted once for
                        // each.
                        CSwriteLog(LogPath, string.Format(logFormat, logLine.ToArray()));
                        logLine.Clear();
                    }
                }
                
                // Reached even when the byte count is wrong, so the file is saved and shown before
                // the check below throws.
                if (File.Exists(LogPath))
                {
                    if (File.Exists(statFolder))
                    {
                        using (StreamReader sr = new StreamReader(statFolder))
                        {
                            // Only the first line is read; for an empty file ReadLine returns
                            // null, File.Exists(null) is false, and OpenFile runs instead.
                            string logViewerExe = sr.ReadLine();
                            Common.JigLogManager.Instance.SetInfoAsync(@"viewer / " + logViewerExe);
                            if (File.Exists(logViewerExe))
                            {
                                //EmcLogのツールを起動する
                                ProcessStartInfo pinfo = new ProcessStartInfo();
                                pinfo.FileName = logViewerExe;
                                // Quoted so a log path with spaces reaches the viewer as one
                                // argument.
                                pinfo.Arguments = "\"" + LogPath + "\"";
                                pinfo.CreateNoWindow = true;
                                pinfo.UseShellExecute = false;
                                // The viewer is not waited for, so the command goes on to the size
                                // check while it runs.
                                Process p = Process.Start(pinfo);
                            }
                            else
                            {
                                Common.JigLogManager.Instance.SetInfoAsync(@"viewerExe is not found.");
                                Common.JigCommon.OpenFile(LogPath);
                            }
                        }
                    }
                    else
                    {
                        Common.JigLogManager.Instance.SetInfoAsync(@"viewerCfg is not found.");
                        Common.JigCommon.OpenFile(LogPath);
                    }
                }
                else
                {
                    Common.JigLogManager.Instance.SetInfoAsync(@"There is no logfile.");
                }

                // Checked only after the file is written and opened; too many bytes fail here as
                // well as too few.
                if (logGetSize != logSize)
                {
                    string errorMessage = string.Format("Data size mismatch. maxSize:{0} / getSize:{1}", logSize, logGetSize);
                    Common.JigLogManager.Instance.SetErrorAsync(errorMessage);

                    try
                    {
                        // Thrown and caught at once so the JigCustomException wraps a thrown
                        // FormatException carrying the size message.
                        throw new FormatException(errorMessage);
                    }
                    catch (Exception e)
                    {
                        // Spec-NG type, this class's command name and a "Data size" entry with
                        // received and expected counts go into the NG dialog message.
                        Common.JigCustomException customException = new Common.JigCustomException(e, Common.JigCustomException.CommandType.NetworkLoaderDiag, Common.JigCustomException.NgTypeIndex.SpecNg);
                        customException.AddCommandName(Common.JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetEmcErrorLogCS)));
                        var judge = Common.JigNgDialogMsgMaker.Common.SpecJudge("Data size", logGetSize.ToString(), logSize.ToString());
                        customException.AddNgDialogIndividualMessage(judge.key, judge.value, true);
                        throw customException;
                    }
                }
            }
            catch (Common.JigCustomException)
            {
                // Must stay ahead of the general catch; it rethrows unchanged, keeping the NG
                // dialog details.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                // Undecodable MessagePack, a missing field, or a file or process-start error ends
                // here and is wrapped in a plain JigCustomException.
                ErrorCodeOutput(resultMsgPack);

                Common.JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new Common.JigCustomException(e);
            }
        }

        /// <summary>
        /// CS用のログを吐く
        /// </summary>
        /// <param name="fname">　ログファイル</param>
        /// <param name="wline">　ログに書きたい値</param>
        private void CSwriteLog(string fname, string wline)
        {
            // Each call opens the file in append mode, creating it if missing, writes one line in
            // Encoding.Default and closes it, so nothing stays open between lines.
            using (StreamWriter sw = new StreamWriter(fname, true, System.Text.Encoding.Default)) //true = 追記
            {
                sw.WriteLine(wline);
            }
        }

        /// <summary>
        /// Error時にError Codeを出力する。
        /// </summary>
        /// <param name="resultMsgPack">通信成功したときのデータ</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCode = string.Empty;
            string detail = string.Empty;
            // After failed deserialization CommandBlock is null, so the null-conditional yields
            // null, which is not == true.
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                // Eight lowercase hex digits: 26 gives 0x0000001a; the logged copy omits 0x.
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                Common.JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            // Called on every error path, with an empty code when none was received; detail is
            // always empty.
            Common.JigExtensions.SetErrorPrintDetail(errorCode, detail);
        }
        /// <summary>
        /// レスポンス受信用のパラメータクラス
        /// </summary>
        [MessagePackObject()]
        protected sealed class ResponseParameter
        {
            // EmcErrorLog
            /// <summary>
            /// EMCエラーログ。
            /// </summary>
            [Key("emcErrorLog")]public byte[] EmcErrorLog { get; set; }
        }
        [MessagePackObject()]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock { }
        [MessagePackObject()]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            // Parameter
            /// <summary>
            /// コマンドパラメータ
            /// </summary>
            [Key("parameter")]public ResponseParameter Parameter { get; set; }
        }
    }
}
