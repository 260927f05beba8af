/*
 * Requests the device's error log and writes it to the info log as a header line followed by one
 * formatted line per 32-byte record. Replies whose log is not exactly 2016 bytes are rejected. The
 * request is the same parameterless command block used by the other diagnostic commands, while the
 * response is decoded with ResponseParameter holding the raw byte array. A size mismatch or a
 * failed status check leaves JudgeResponseData as a JigCustomException, after ErrorCodeOutput has
 * recorded the device's error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using MessagePack.Resolvers;

namespace LanteVo.Command.Diag
{
    internal class GetEmcErrorLog : DiagBase
    {
        public GetEmcErrorLog(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;
        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;

        /// <summary>
        /// データセット
        /// </summary>
        /// <param name="requestData">要求指定データ</param>
        private byte[] CreateRequestData(RequestData requestData)
        {
            var commandName = GetType().Name;

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            var messagePackData = CreateMessagePack(requestMsgPackCmdBlock);

            return MessagePackSerializer.Serialize(messagePackData, ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// 応答指定データの判定処理
        /// </summary>
        /// <param name="msgPack">受信したデータ</param>
        /// <param name="responseData">判定指定データ</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                var outString1 = "# No Code     Rtc      PowState UpCause  SeqNo    DevPm    T(SoC)   T(Exhaust)";
                // Argument 0 is the record index. Each record's bytes 1–4, 5–8 and so on are
                // printed highest index first, so a four-byte field stored as 78 56 34 12 shows as
                // 12345678. Only arguments 0 to 24 are referenced, so string.Format leaves bytes
                // 25 to 32 of each record out of the line.
                var outString2 = "# {0:X2} {4:X2}{3:X2}{2:X2}{1:X2} {8:X2}{7:X2}{6:X2}{5:X2} {12:X2}{11:X2}{10:X2}{9:X2} {16:X2}{15:X2}{14:X2}{13:X2} {18:X2}{17:X2}     {20:X2}{19:X2}     {22:X2}{21:X2}     {24:X2}{23:X2}";
                var lengthEmcErrorLogMax = 32;
                // 32 bytes times 0x3F (63) records gives 2016, the only byte count accepted below.
                var sizeMax = lengthEmcErrorLogMax * 0x3F; // 64件目はOutputしない
                var i = 0;

                var output = new List<Object>();

                JigLogManager.Instance.SetInfoAsync(outString1);
                // A null Parameter or EmcErrorLog throws NullReferenceException here, and the
                // general catch wraps it as a parse failure.
                foreach (byte val in resultMsgPack.CommandBlock.Parameter.EmcErrorLog)
                {
                    output.Add(val);
                    i++;

                    // Every 32nd byte completes a record. At i = 64 the index inserted in front is
                    // 64 / 32 - 1 = 1, and the buffer is then cleared for the next record. Bytes
                    // after the last full record are never printed.
                    if ((i % lengthEmcErrorLogMax) == 0)
                    {
                        output.Insert(0, (i / lengthEmcErrorLogMax) - 1);
                        JigLogManager.Instance.SetInfoAsync(string.Format(outString2, output.ToArray()));
                        output.Clear();
                    }
                }

                // 取得したサイズが最大値と一致しない場合はEXCEPTION
                if (i != sizeMax)
                {
                    // The log has already been printed before this check, so a short or long reply
                    // still appears in the info log before it is rejected.
                    var errorMsg = string.Format("Data size mismatch. maxSize:{0} / getSize:{1}", sizeMax, i);
                    JigLogManager.Instance.SetErrorAsync(errorMsg);
                    try
                    {
                        // Throwing gives the FormatException a stack trace before it is wrapped.
                        // The JigCustomException built in the catch carries the command type, the
                        // NG type and this command's dialog name.
                        throw (new FormatException(errorMsg)); // Exception作成目的
                    }
                    catch (Exception ex)
                    {
                        var cex = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        cex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetEmcErrorLog)));
                        cex.AddErrorMessage(errorMsg);
                        // This exception is caught by the outer JigCustomException handler, which
                        // records the error code and rethrows it unchanged.
                        throw cex;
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
        /// エラーコード情報の出力指示
        /// </summary>
        /// <param name="resultMsgPack">エラーコード情報</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            var errorCode = string.Empty;
            var errorDetail = string.Empty; // エラーの詳細(現報無し)

            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // The stored code has the 0x prefix, so 4096 becomes "0x00001000", while the
                // logged line carries only the eight hex digits.
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        /// <summary>
        /// 応答データパラメータ
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// 故障ログ情報
            /// </summary>
            [Key("emcErrorLog")]
            public byte[] EmcErrorLog { get; set; }
        }

        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// 応答データパラメータ
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
