/*
 * Sends the ShutdownSystem diag command and checks its reply through the shared RequestAndResponse
 * flow. CreateRequestData packs the caller's Depth, Mode and CommandVersion into a command block
 * named after the runtime class, wraps it with CreateMessagePack and serializes it.
 * JudgeResponseData deserializes the final reply, matches its status against the caller's Judge
 * pattern, and logs the device error code when judging or parsing fails.
 */
using LanteVo.Common;
using MessagePack;
using MessagePack.Resolvers;
using System;
using static LanteVo.Common.JigCustomException;
using static LanteVo.Common.JigJsonNetworkLoader;

namespace LanteVo.Command.NetworkLoader
{
    internal class ShutdownSystem : NetworkLoaderBase
    {
        /// <summary>
        /// 要求用データセットを付番するプロパティー
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            // Returns a new delegate on each access; RequestAndResponse reads it once per
            // exchange.
            get { return new RequestDataSetDelegate(CreateRequestData); }
        }

        /// <summary>
        /// 応答用データ判定を付番するプロパティー
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return new ResponseDataSetDelegate(JudgeResponseData); }
        }

        /// <summary>
        /// ShutdownSystemハンドラー
        /// </summary>
        /// <param name="networkLoaderCommand">コマンドクラス</param>
        public ShutdownSystem(NetworkLoaderCommand networkLoaderCommand) : base(networkLoaderCommand)
        {
        }

        #region 要求データ作成処理
        /// <summary>
        /// 要求用データセットを作成する
        /// </summary>
        /// <param name="requestData">要求用データ</param>
        /// <returns>MessagePack化された要求用データ</returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The command string on the wire is the runtime type name, so renaming or subclassing
            // this class changes the command the device receives.
            string className = GetType().Name;

            // パラメーター作成
            var requestParameter = new RequestParameter
            {
                Depth = requestData.Depth,
                Mode = requestData.Mode
            };
            // リクエストコマンドブロック作成
            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command        = className,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter      = requestParameter
            };

            // 要求用MessagePack作成
            var requestMsgPackData = CreateMessagePack(requestMsgPackCmdBlock);
            // Requests are serialized with the contractless resolver, while replies are read with
            // StandardResolverAllowPrivate.
            byte[] requestMsgPack  = MessagePackSerializer.Serialize(requestMsgPackData, ContractlessStandardResolverAllowPrivate.Instance);
            // Logged only after serialization succeeds, and only the parameter part, not the
            // header or command block.
            ParameterLogOutput(requestParameter);

            return requestMsgPack;
        }

        /// <summary>
        /// ShutdownSystem用request
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// A null Depth or Mode is still written to the MessagePack map as nil but is left out
            /// of the JSON log line.
            /// </summary>
            [Key("depth")]
            public uint? Depth { get; set; }
            [Key("mode")]
            public uint? Mode { get; set; }
        }

        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// Adds the parameter key beside the command and commandVersion keys inherited from
            /// RequestCommandBlock.
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }
        #endregion

        #region 応答データ判定処理
        /// <summary>
        /// 応答用データセットを判定する
        /// </summary>
        /// <param name="msgPack">応答用MessagePackデータ</param>
        /// <param name="responseData">応答用データ</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Starts with an empty instance so ErrorCodeOutput always receives a non-null object,
            // even if Deserialize throws.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                // The status check runs only after a successful parse, so a mismatch arrives at
                // the first catch with CommandBlock filled and its ErrorCode available for
                // logging.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                // When a parse fails, resultMsgPack keeps its initial instance, whose CommandBlock
                // is null. ErrorCodeOutput then logs no error code, and the original error is
                // rethrown.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                // Parse failures land here with CommandBlock still null, so no code is logged; a
                // null Status also ends up here, with the block parsed.
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Adds no members, so it reads exactly the fields of ResponseCommandBlock.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }

        void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // The null-conditional check covers both a missing CommandBlock and a missing
            // ErrorCode. "x8" gives eight lowercase hex digits; for example, 255 logs "000000ff"
            // and -1 logs "ffffffff".
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
        }
        #endregion
    }
}
