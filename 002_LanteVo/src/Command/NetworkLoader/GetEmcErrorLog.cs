/*
 * Builds the GetEmcErrorLog diagnostic request and turns the reply into hex log lines. The two
 * overridden properties give NetworkLoaderBase CreateRequestData and JudgeResponseData as its
 * request and response delegates. JudgeResponseData deserializes the reply, runs the base status
 * check, and logs the emcErrorLog bytes 32 per row through JigLogManager. A count other than 2016
 * bytes raises a spec-NG JigCustomException, and every failure first reports any device error code
 * through ErrorCodeOutput.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using MessagePack.Resolvers;

namespace LanteVo.Command.NetworkLoader
{
    /// <summary>
    /// EMCエラーログを取得するNetworkローダーコマンドクラスです。
    /// </summary>
    class GetEmcErrorLog : NetworkLoaderBase
    {
        /// <summary>GetEmcErrorLogのコンストラクタ。</summary>
        public GetEmcErrorLog(NetworkLoaderCommand networkLoaderCommand) : base(networkLoaderCommand)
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
            // The wire command is the runtime class name, so renaming this class or deriving from
            // it changes the command sent.
            string command = this.GetType().Name;
            var requestStruct = new RequestMsgPackCmdBlock
            {
                Command = command,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            // Sent with the contractless resolver; the reply is read with the standard resolver,
            // which maps members by their [Key] names.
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

                base.JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock,
                    responseData.Judge);

                string logHeader = "# No Code     Rtc      PowState UpCause  SeqNo    DevPm    T(SoC)   T(Exhaust)";
                // Argument 0 is the row number and arguments 1 to 24 are the row's first 24 bytes.
                // Each field prints highest index first, so row bytes 78 56 34 12 show as Code
                // 12345678. Bytes 25 to 32 are passed but not referenced, so string.Format leaves
                // them out.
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
                // A null CommandBlock, Parameter or EmcErrorLog throws NullReferenceException,
                // which the general catch reports as a parse failure.
                foreach (var cElement in resultMsgPack.CommandBlock.Parameter.EmcErrorLog)
                {
                    logLine.Add(cElement);
                    logGetSize++;
                    // Only full rows print, so a trailing remainder under 32 bytes is never
                    // logged; the size check below still catches it.
                    if (logGetSize % logColumn == 0)
                    {
                        // Zero-based row number by integer division: 32 bytes give 0, 2016 bytes
                        // give 62, printed by X2 as 3E.
                        logLine.Insert(0, logGetSize / logColumn - 1);
                        Common.JigLogManager.Instance.SetInfoAsync(string.Format(logFormat, logLine.ToArray()));
                        logLine.Clear();
                    }
                }

                // Checked after printing, so received rows are logged even on a mismatch; too many
                // bytes fail here as well as too few.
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
                        Common.JigCustomException ex = new Common.JigCustomException(e, Common.JigCustomException.CommandType.NetworkLoaderDiag, Common.JigCustomException.NgTypeIndex.SpecNg);
                        ex.AddCommandName(Common.JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetEmcErrorLog)));
                        var judge = Common.JigNgDialogMsgMaker.Common.SpecJudge("Data size", logGetSize.ToString(), logSize.ToString());
                        ex.AddNgDialogIndividualMessage(judge.key, judge.value, true);
                        throw ex;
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
                // Undecodable MessagePack or a missing field ends here and is wrapped in a plain
                // JigCustomException.
                ErrorCodeOutput(resultMsgPack);

                Common.JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new Common.JigCustomException(e);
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
