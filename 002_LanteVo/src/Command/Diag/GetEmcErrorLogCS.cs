/*
 * Fetches the EMC error log from the device, writes it with the unit's identification data to a
 * timestamped text file, and opens that file in a viewer. JudgeResponseData does all of this after
 * decoding the reply and letting DiagBase judge its status. It builds the file name from barcode,
 * NVS and server values held in JigStoreCmdResponse and appends a hardware section. It then prints
 * the raw log 32 bytes per line to both the log manager and the file. The byte count is checked
 * against the expected size only after the file has been written and opened, so a short log is
 * still shown before the command fails.
 */
namespace LanteVo.Command.Diag
{
    using LanteVo.Common;
    using static LanteVo.Common.JigJsonDiag;
    using static LanteVo.Common.JigStoreCmdResponse;
    using LanteVo.Properties;
    using MessagePack;
    using MessagePack.Resolvers;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;

    internal class GetEmcErrorLogCS : DiagBase
    {
        public GetEmcErrorLogCS(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return new RequestDataSetDelegate(this.CreateRequestData);
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return new ResponseDataSetDelegate(this.JudgeResponseData);
            }
        }

        private byte[] CreateRequestData(RequestData requestData)
        {
            // The wire command is a fixed literal rather than the class name, so the CS suffix of
            // this class is not sent to the device.
            string name = "GetEmcErrorLog";
            RequestMsgPackCmdBlock request = new RequestMsgPackCmdBlock
            {
                Command = name,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            return MessagePackSerializer.Serialize<RequestMessagePackData<RequestMsgPackCmdBlock>>(base.CreateMessagePack<RequestMsgPackCmdBlock>(request), ContractlessStandardResolverAllowPrivate.Instance);
        }

        private void CSwriteLog(string fname, string wline)
        {
            // Each call opens the file in append mode, writes one line and closes it, creating the
            // file on the first call.
            using (StreamWriter writer = new StreamWriter(fname, true, Encoding.Default))
            {
                writer.WriteLine(wline);
            }
        }

        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCode = string.Empty;
            string errorDetail = string.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            ResponseMessagePackData<ResponseMsgPackCmdBlock> result = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                result = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                base.JudgeDiagCommandResponseStatus(result.CommandBlock, responseData.Judge);
                string header = string.Format("# {0}","No Code     Rtc      PowState UpCause  SeqNo    DevPm    T(SoC)   T(Env)");
                // Argument 0 is the line index, and arguments 1 to 24 are the first 24 bytes of
                // the chunk. The bytes form four 4-byte fields and four 2-byte fields matching the
                // header columns, each printed highest byte first. For example, bytes 01 02 03 04
                // in arguments 1 to 4 print as 04030201. Bytes 25 to 32 of each chunk are passed
                // but never referenced, which string.Format allows.
                string lineFormat = "# {0:X2} {4:X2}{3:X2}{2:X2}{1:X2} {8:X2}{7:X2}{6:X2}{5:X2} {12:X2}{11:X2}{10:X2}{9:X2} {16:X2}{15:X2}{14:X2}{13:X2} {18:X2}{17:X2}     {20:X2}{19:X2}     {22:X2}{21:X2}     {24:X2}{23:X2}";
                int bytesPerLine = 0x20;
                // The expected total is 32 × 63 = 2016 bytes, that is, 63 full lines numbered 00
                // to 3E.
                int maxSize = bytesPerLine * 0x3f;
                int count = 0;
                List<object> values = new List<object>();
                JigLogManager.Instance.SetInfoAsync(header);
                // The EmcLog subfolder under the configured log path is created on demand,
                // including any missing parent folders.
                string logDirectory = Settings.Default.LogPath + @"\Common\EmcLog\";
                string viewerCfgPath = "C:\\EmcLogTool\\viewer.cfg";
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }
                JigLogManager.Instance.SetInfoAsync("ReferenceNumber for file name: " + JigStoreCmdResponse.Barcode.ReferenceNumber.Data);
                JigLogManager.Instance.SetInfoAsync("ProductSerial:" + JigStoreCmdResponse.Barcode.ProductSerial.Data);
                string logFile = string.Empty;
                // When no reference number is set, the name drops that segment:
                // EmcErrorLog_<serial>_<board id>_<yyyyMMdd_HHmmss>.txt; otherwise the reference
                // number comes first. The timestamp has one-second resolution, so two runs in the
                // same second with the same ids append to one file.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ReferenceNumber.Data))
                {
                    logFile = logDirectory + "EmcErrorLog_" + JigStoreCmdResponse.Barcode.ProductSerial.Data + "_" + JigStoreCmdResponse.Common.KibanId.Data + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                }
                else
                {
                    logFile = logDirectory + "EmcErrorLog_" + JigStoreCmdResponse.Barcode.ReferenceNumber.Data + "_" + JigStoreCmdResponse.Barcode.ProductSerial.Data + "_" + JigStoreCmdResponse.Common.KibanId.Data + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                }
                this.CSwriteLog(logFile, "== Hardware Information ==");
                JigLogManager.Instance.SetInfoAsync("NVS Board Id:" + JigStoreCmdResponse.Nvs.KibanId.Data);
                JigLogManager.Instance.SetInfoAsync("Input ProductSerial:" + JigStoreCmdResponse.Barcode.ProductSerial.Data);
                JigLogManager.Instance.SetInfoAsync("NVS ProductSerial:" + JigStoreCmdResponse.Diag.ProductSerial.Data);
                JigLogManager.Instance.SetInfoAsync("Product Serial read from Server:" + JigStoreCmdResponse.Common.ProductSerial.Data);
                // Null or empty serials from the MCB or the server are written to the file as No
                // data.
                string mcbSerial = (!string.IsNullOrEmpty(JigStoreCmdResponse.Diag.ProductSerial.Data)) ? JigStoreCmdResponse.Diag.ProductSerial.Data : "No data";
                string serverSerial = (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.ProductSerial.Data)) ? JigStoreCmdResponse.Common.ProductSerial.Data : "No data";
                // This is a reverse lookup from the symptom code value to its key. When nothing
                // matches, FirstOrDefault returns a default pair whose Key is null, and that
                // becomes No data below.
                string symptomKey = (from c in JigStoreCmdResponse.Common.SymptomCodeDic.Data
                    where c.Value == JigStoreCmdResponse.Barcode.SymptomCode.Data
                    select c).FirstOrDefault().Key;
                JigLogManager.Instance.SetInfoAsync("SymptomCode(Key):" + symptomKey);
                JigLogManager.Instance.SetInfoAsync("SymptomCode(Value):" + JigStoreCmdResponse.Barcode.SymptomCode.Data.ToString());
                string symptomCode = (!string.IsNullOrEmpty(symptomKey)) ? symptomKey : "No data";
                this.CSwriteLog(logFile, "Board Id                        : " + JigStoreCmdResponse.Nvs.KibanId.Data);
                this.CSwriteLog(logFile, "Input Product Serial            : " + JigStoreCmdResponse.Barcode.ProductSerial.Data);
                this.CSwriteLog(logFile, "Product Serial read from MCB    : " + mcbSerial);
                this.CSwriteLog(logFile, "Product Serial read from Server : " + serverSerial);
                this.CSwriteLog(logFile, "Current Reference Number        : " + JigStoreCmdResponse.Barcode.ReferenceNumber.Data);
                this.CSwriteLog(logFile, "Previous Reference Number       : " + JigStoreCmdResponse.Diag.ReferenceNumber.Data);
                this.CSwriteLog(logFile, "Symptom Code                    : " + symptomCode);
                this.CSwriteLog(logFile, string.Empty);
                this.CSwriteLog(logFile, "== Emc Error Log ==");
                this.CSwriteLog(logFile, header);
                // A null Parameter or EmcErrorLog throws here and is reported through the general
                // catch as a parse failure.
                foreach (byte value in result.CommandBlock.Parameter.EmcErrorLog)
                {
                    values.Add(value);
                    count++;
                    // Only full 32-byte chunks are printed; a trailing partial chunk stays in
                    // values and is never written, though its bytes still count toward count.
                    if ((count % bytesPerLine) == 0)
                    {
                        // The line index is inserted ahead of the bytes, shifting them to
                        // arguments 1 to 32; after the first 32 bytes count is 32, giving index
                        // 32/32-1 = 0.
                        values.Insert(0, (count / bytesPerLine) - 1);
                        JigLogManager.Instance.SetInfoAsync(string.Format(lineFormat, values.ToArray()));
                        this.CSwriteLog(logFile, string.Format(lineFormat, values.ToArray()));
                        values.Clear();
                    }
                }
                if (File.Exists(logFile))
                {
                    // The viewer executable path is taken from the first line of the config file.
                    // When the config file or the executable is missing, the log file itself is
                    // handed to Process.Start instead.
                    if (File.Exists(viewerCfgPath))
                    {
                        using (StreamReader reader = new StreamReader(viewerCfgPath))
                        {
                            string viewerPath = reader.ReadLine();
                            JigLogManager.Instance.SetInfoAsync("viewer / " + viewerPath);
                            if (File.Exists(viewerPath))
                            {
                                // The log path is quoted so that spaces in the directory stay one
                                // argument, and the viewer is started without a window.
                                Process.Start(new ProcessStartInfo { FileName = viewerPath, Arguments = "\"" + logFile + "\"", CreateNoWindow = true, UseShellExecute = false });
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync("viewerExe is not found.");
                                Process.Start(logFile);
                            }
                        }
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("viewerCfg is not found.");
                        Process.Start(logFile);
                    }
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("There is no logfile.");
                }
                // Example: a 2000-byte log prints 62 full lines (1984 bytes) and is saved and
                // opened, then fails here with getSize:2000.
                if (count != maxSize)
                {
                    string message = string.Format("Data size mismatch. maxSize:{0} / getSize:{1}", maxSize, count);
                    JigLogManager.Instance.SetErrorAsync(message);
                    try
                    {
                        // Throwing and catching locally gives the FormatException a stack trace
                        // before it is wrapped with the Diag command type, the response-data NG
                        // index and the command name.
                        throw new FormatException(message);
                    }
                    catch (Exception exception)
                    {
                        JigCustomException customException = new JigCustomException(exception, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetEmcErrorLogCS)));
                        customException.AddErrorMessage(message);
                        throw customException;
                    }
                }
            }
            catch (JigCustomException)
            {
                // The size-mismatch exception built above also arrives here and is rethrown
                // unchanged after the error code is logged.
                this.ErrorCodeOutput(result);
                throw;
            }
            catch (Exception ex)
            {
                this.ErrorCodeOutput(result);
                JigLogManager.Instance.SetErrorAsync(ex.ToString() + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        [MessagePackObject(false)]
        protected sealed class ResponseParameter
        {
            [Key("emcErrorLog")]
            public byte[] EmcErrorLog { get; set; }
        }

        [MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : DiagBase.RequestCommandBlock
        {
        }

        [MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : DiagBase.ResponseCommandBlock
        {
            [Key("parameter")]
            public GetEmcErrorLogCS.ResponseParameter Parameter { get; set; }
        }
    }
}
