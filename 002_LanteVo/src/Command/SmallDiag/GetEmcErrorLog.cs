/*
 * Fetches the EMC error log from the diagnostics target as a flat byte array and logs it as one
 * formatted line per 32-byte record. It fails with a spec-NG JigCustomException when the byte
 * count differs from 63 full records. The request carries only the command name and version.
 * JudgeResponseData decodes and judges the reply, prints the header and the records, and then
 * checks the size. Every exception on the way out passes through ErrorCodeOutput first.
 */
using System;
using MessagePack;
using MessagePack.Resolvers;
using LanteVo.Common;
using LanteVo.Common.Log;
using System.Collections.Generic;
using static LanteVo.Common.JigJsonSmallDiag;

namespace LanteVo.Command.SmallDiag
{
    // GetEmcErrorLogコマンド
    internal class GetEmcErrorLog : SmallDiagBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="smallDiagCommand">スモールダイアグコマンドのインスタンス</param>
        public GetEmcErrorLog(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand) { }

        /// <summary>
        /// デリゲート
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { return CreateRequestData; } }

        /// <summary>
        /// デリゲート
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet { get { return JudgeResponseData; } }

        /// <summary>
        /// ResponseParameter
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// EmcErrorLog <para/>
            /// ログ情報はbyte列で受信する(32バイトで一件、付加情報32バイト)
            /// </summary>
            [Key("emcErrorLog")]
            public byte[] EmcErrorLog { get; set; }
        }

        /// <summary>
        /// RequestCmdBlock
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        /// <summary>
        /// ResponseMsgPackCmdBlock
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// ResponseParameter
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }

        // GetEmcErrorLog要求電文作成処理
        private byte[] CreateRequestData(RequestData requestData)
        {
            string srverCmdName = GetType().Name;

            var requestCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = srverCmdName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            return
                MessagePackSerializer.Serialize(
                    CreateMessagePack(requestCmdBlock), ContractlessStandardResolverAllowPrivate.Instance);
        }
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // MessagePack解析
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // EMC-ERROR-LOG情報 出力[Byte列]
                var consoleFormat = "# No Code     Rtc      PowState UpCause  SeqNo    DevPm    T(SoC)   T(Exhaust)";
                // Argument 0 is the record number and argument k is the record's byte k-1. Each
                // field lists its bytes from the highest index down, so little-endian values print
                // as plain hex. Code shows bytes 3..0, Rtc 7..4, PowState 11..8 and UpCause
                // 15..12. SeqNo, DevPm, T(SoC) and T(Exhaust) are two-byte fields from bytes
                // 16..23. Bytes 24..31 are passed but not printed.
                var cosoleMsgFormat = "# {0:X2} {4:X2}{3:X2}{2:X2}{1:X2} {8:X2}{7:X2}{6:X2}{5:X2} {12:X2}{11:X2}{10:X2}{9:X2} {16:X2}{15:X2}{14:X2}{13:X2} {18:X2}{17:X2}     {20:X2}{19:X2}     {22:X2}{21:X2}     {24:X2}{23:X2}";
                int maxSize = 31 + 1;            // 1-データサイズ
                // 32 bytes times 63 records, so exactly 2016 bytes are expected.
                int dataSize = maxSize * 63;     // 全件取得
                int getSize = 0;                 // 取得した行数
                var byteStringList = new List<object>();
                JigLogManager.Instance.SetInfoAsync(consoleFormat);

                // A null log array makes the foreach throw, and the general catch wraps that
                // exception.
                foreach (byte emcByte in resultMsgPack.CommandBlock.Parameter.EmcErrorLog)
                {
                    byteStringList.Add(emcByte);
                    getSize++;
                    // Bytes accumulate until a record is full, and a trailing partial record is
                    // never printed. For 2000 bytes, 62 records print, the last 16 bytes are
                    // dropped and the size check below fails.
                    if (getSize % maxSize == 0)
                    {
                        // 1件分を行番号付きで出力
                        byteStringList.Insert(0, getSize / maxSize - 1);
                        // {0:X2} also formats the int record number in hex, so record 10 prints as
                        // 0A.
                        JigLogManager.Instance.SetInfoAsync(string.Format(cosoleMsgFormat, byteStringList.ToArray()));
                        byteStringList.Clear();
                    }
                }
                // The check runs after logging, so records already printed stay in the log even
                // when the reply is rejected.
                if (getSize != dataSize)
                {
                    var errorMsg = $"Data size mismatch. maxSize:{dataSize} / getSize:{getSize}";
                    JigLogManager.Instance.SetErrorAsync(errorMsg);
                    try
                    {
                        // Throwing and catching here gives the FormatException a stack trace
                        // before it becomes the inner exception of the spec-NG JigCustomException.
                        throw new FormatException(errorMsg);
                    }
                    catch (Exception ex)
                    {
                        var cex = new JigCustomException(ex, JigCustomException.CommandType.SmallDiag, JigCustomException.NgTypeIndex.SpecNg);
                        cex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetEmcErrorLog)));

                        // エラーダイアログに出力するフォーマット
                        var errorMessage = JigNgDialogMsgMaker.Common.SpecJudge("Data size", getSize.ToString(), dataSize.ToString());

                        // エラーメッセージを格納
                        cex.AddNgDialogIndividualMessage(errorMessage.key, errorMessage.value);
                        // The outer JigCustomException catch below catches this exception, runs
                        // ErrorCodeOutput and rethrows it unchanged.
                        throw cex;
                    }
                }
            }
            catch (JigCustomException)
            {
                // エラーコードのログ・表示出力処理
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                // エラーコードのログ・表示出力処理
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        // エラーコード出力
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string featureCode = string.Empty;
            // This command has no detail codes, so errorDetail stays empty.
            string errorDetail = string.Empty;

            // エラーコードの出力
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                featureCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("SmallDiag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // 結果表示
            JigExtensions.SetErrorPrintDetail(featureCode, errorDetail);
        }
    }
}
