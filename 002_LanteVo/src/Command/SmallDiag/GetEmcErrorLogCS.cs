/*
 * Reads the device's EMC error log and writes it to a timestamped text file under the configured
 * log path. The file starts with a hardware header and then has one formatted row for each 32-byte
 * record. It then opens the file, either with the viewer named in a fixed config file or with
 * JigCommon.OpenFile. Only after that does it check that exactly 32 × 63 = 2016 bytes arrived. On
 * a short or long log the file is still written and opened before a SpecNg JigCustomException is
 * raised. Every failure logs the device error code and ends as a JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;
using MessagePack;
using Resolvers = MessagePack.Resolvers;
using System.Windows.Forms;
using LanteVo.Properties;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// Get EmcErrorLog.
    /// </summary>
    internal class GetEmcErrorLogCS : SmallDiagBase
    {
        public GetEmcErrorLogCS(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return JudgeResponseData;
            }
        }

        /// <summary>
        /// Create request data.
        /// </summary>
        /// <param name="requestData">Request Data.</param>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The command name is fixed rather than taken from the class name, because the class
            // name carries an extra suffix that the device command does not.
            string commandName = "GetEmcErrorLog";

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            var requestMsgPack = CreateMessagePack(requestMsgPackCmdBlock);

            return MessagePackSerializer.Serialize(requestMsgPack, Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// Judge response data.
        /// </summary>
        /// <param name="msgPack">Msgpack.</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // Replies are read with the standard resolver, while requests are written with the
                // contractless one.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, Resolvers.StandardResolverAllowPrivate.Instance);

                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                /* change files that was given columns A-H */
                string ErrorLogheader = "# No Code     Rtc      PowState UpCause  SeqNo    DevPm    " + 
                                        "T(SoC)   T(Env)";
                // Argument 0 is the row number and arguments 1–32 are the record's bytes. Each
                // multi-byte column prints its bytes from highest index to lowest: Code uses bytes
                // 4,3,2,1, and SeqNo uses bytes 18,17. Only bytes 1–24 are referenced, so bytes
                // 25–32 of each record appear in no row.
                string ErrorLogToA1 = "# {0:X2} {4:X2}{3:X2}{2:X2}{1:X2} {8:X2}{7:X2}{6:X2}{5:X2} {12:X2}{11:X2}{10:X2}{9:X2} {16:X2}{15:X2}{14:X2}{13:X2} " + 
                    "{18:X2}{17:X2}     {20:X2}{19:X2}     {22:X2}{21:X2}     {24:X2}{23:X2}";
                // Number of bytes in each record and in each output row.
                int cs_errorLogMaxNum = 32;                     /*  Error Log Max Number */
         
                /* Get Data Size */
                int MAXSIZE = cs_errorLogMaxNum * 63;

                // Counts every byte received, including those in a trailing partial record, and is
                // compared with MAXSIZE at the end.
                int DATA = 0;             /* actual data */

                // Holds the boxed bytes of the record being built, so they can be passed as
                // string.Format arguments.
                List<object> outRow = new List<object>();

                JigLogManager.Instance.SetInfoAsync(ErrorLogheader);

                /* make file path for save EmcErrorLog */
                string cs_outFromPath = Settings.Default.LogPath + "/Common/EmcLog/";
                // Fixed config path; only its first line is read, as the path of the viewer
                // executable.
                string cs_viewCfg = "C:\\EmcLogTool\\viewer.cfg";

                if (!Directory.Exists(cs_outFromPath))
                {
                    Directory.CreateDirectory(cs_outFromPath);
                }

                JigLogManager.Instance.SetInfoAsync("ReferenceNumber for file name: " + JigStoreCmdResponse.Barcode.ReferenceNumber.Data);

                // create file name
                string outFname = string.Empty;
                // The reference number goes into the file name only when it is non-empty, giving
                // EmcErrorLog_[ref_]serial_board_yyyyMMdd_HHmmss.txt.
                if (String.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ReferenceNumber.Data))
                {
                    outFname = cs_outFromPath + "EmcErrorLog_" +
                               JigStoreCmdResponse.Diag.ProductSerial.Data + "_" +
                               JigStoreCmdResponse.Common.KibanId.Data + "_" +
                               DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                }
                else
                {
                    outFname = cs_outFromPath + "EmcErrorLog_" +
                               JigStoreCmdResponse.Barcode.ReferenceNumber.Data + "_" +
                               JigStoreCmdResponse.Diag.ProductSerial.Data + "_" +
                               JigStoreCmdResponse.Common.KibanId.Data + "_" +
                               DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                }

                // CSwriteLog appends, so two runs within the same second with the same identifiers
                // write into one file.
                this.CSwriteLog(outFname, "== Hardware Information ==");
                this.CSwriteLog(outFname, "Board Id               : " + JigStoreCmdResponse.Common.KibanId.Data);
                this.CSwriteLog(outFname, "Product Serial         : " + JigStoreCmdResponse.Diag.ProductSerial.Data);
                this.CSwriteLog(outFname, String.Empty);
                this.CSwriteLog(outFname, String.Empty);
                this.CSwriteLog(outFname, String.Empty);
                this.CSwriteLog(outFname, "== Emc Error Log ==");

                this.CSwriteLog(outFname, ErrorLogheader);

                /* Get Data and change & write files */
                foreach (byte b in resultMsgPack.CommandBlock.Parameter.EmcErrorLog)
                {
                    outRow.Add(b);
                    DATA++;

                    /*  Change files that was given columns A-H */
                    if (DATA % cs_errorLogMaxNum == 0)
                    {
                        // The row number is derived from the byte count. After the 32nd byte it is
                        // 32/32−1 = 0, and after the 64th it is 1. Inserting it at index 0 shifts
                        // the record bytes to argument positions 1–32.
                        outRow.Insert(0, (DATA / cs_errorLogMaxNum - 1));

                        JigLogManager.Instance.SetInfoAsync(string.Format(ErrorLogToA1, outRow.ToArray()));
                        this.CSwriteLog(outFname, string.Format(ErrorLogToA1, outRow.ToArray()));
                        // Bytes left over when the total is not a multiple of 32 never form a row
                        // and are not written, though DATA still counts them.
                        outRow.Clear();
                    }
                }

                /* Start Viewer */
                if (File.Exists(outFname))
                {
                    if (File.Exists(cs_viewCfg))
                    {
                        /* Start Viewer for processing EmcErrorLog */
                        using (StreamReader sr = new StreamReader(cs_viewCfg))
                        {
                            // The executable gets the file path wrapped in quotes so that spaces
                            // survive. It is started directly with no shell and no console window.
                            string cs_viewExe = sr.ReadLine();

                            JigLogManager.Instance.SetInfoAsync("viewer / " + cs_viewExe);
                            if (File.Exists(cs_viewExe))
                            {
                                // 新規プロセスを作る
                                System.Diagnostics.Process.Start(new ProcessStartInfo()
                                {
                                    FileName = cs_viewExe,
                                    Arguments = "\"" + outFname + "\"",
                                    CreateNoWindow = true,
                                    UseShellExecute = false,

                                });
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync("viewerExe is not found.");
                                // When the configured viewer is missing, the file is opened with
                                // JigCommon.OpenFile instead.
                                JigCommon.OpenFile(outFname);
                            }
                        }
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("viewerCfg is not found.");
                        JigCommon.OpenFile(outFname);
                    }
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("There is no logfile.");
                }

                // The size check runs after the file has been written and opened, so a wrong-sized
                // log can still be inspected.
                if (DATA != MAXSIZE)
                {

                    string msg = string.Format("Data size mismatch. maxSize:{0} / getSize:{1}", MAXSIZE, DATA);
                    JigLogManager.Instance.SetErrorAsync(msg);
                    try
                    {
                        // The exception is thrown and caught right away so it can be wrapped as a
                        // SpecNg JigCustomException that carries the command name and a judge
                        // message. That exception then passes through the outer JigCustomException
                        // catch, which records the error code and rethrows it.
                        throw new FormatException(msg);
                    }
                    catch (Exception exception)
                    {
                        var tempEx = new JigCustomException(exception, JigCustomException.CommandType.SmallDiag, JigCustomException.NgTypeIndex.SpecNg);
                        tempEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetEmcErrorLogCS)));
                        // The measured byte count and the expected count are passed as strings, in
                        // the form that SpecJudge takes.
                        var judgeItem = JigNgDialogMsgMaker.Common.SpecJudge("Data size", DATA.ToString(), MAXSIZE.ToString());
                        tempEx.AddNgDialogIndividualMessage(judgeItem.Item1, judgeItem.Item2, true);
                        throw tempEx;
                    }
                }
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Write line to file.
        /// </summary>
        /// <param name="fname">File Name.</param>
        /// <param name="wline">Line.</param>
        private void CSwriteLog(string fname, string wline)
        {
            // Each call opens the file in append mode, writes one line with the system default
            // encoding and closes it, so every line reaches the disk on its own.
            using (StreamWriter sw = new StreamWriter(fname, true, Encoding.Default))
            {
                sw.WriteLine(wline);
            }
        }

        /// <summary>
        /// Error Output.(Response ErrorCode)
        /// </summary>
        /// <param name="resultMsgPack">Result msgpack.</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string hexCode = string.Empty;
            string note = string.Empty;

            // A null CommandBlock, as after a failed parse, skips the error code. A code of 16
            // gives hexCode "0x00000010".
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                hexCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("SmallDiag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));

            }

            JigExtensions.SetErrorPrintDetail(hexCode, note);
        }

        #region msgpack class

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// EmcErrorLog.
            /// </summary>
            [Key("emcErrorLog")]
            public byte[] EmcErrorLog { get; set; }
        }

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }

        #endregion
    }
}
