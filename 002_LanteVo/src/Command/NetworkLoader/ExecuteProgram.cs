/*
 * Asks the connected target to run a program by file name and records the judged result.
 * ExecuteRequestAndResponse builds the request with RequestExecuteDataSet, frames it with
 * AddPacketLength and writes it. It then reads a marker-plus-length header, checks the marker and
 * reads exactly that many body bytes. If the reply reports RunningStatus, ResponseGetResult
 * fetches the final reply, which ResponseExecuteDataSet deserializes and judges into
 * resData.Judge.
 */
namespace LanteVo.Command.NetworkLoader
{
    #region using
    using LanteVo.Common;
    using static LanteVo.Common.JigJsonNetworkLoader;
    using MessagePack;
    using MessagePack.Resolvers;
    using System;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using LanteVo.Command.NetworkLoader;
    using LanteVo.Command;
    #endregion using
    
    /// <summary>
    /// ExecuteProgramクラス
    /// </summary>
    class ExecuteProgram : NetworkLoaderBase
    {
        /// <summary>
        /// Both base delegates throw if read; requests and responses are built and parsed by the
        /// methods below.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();
        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();
        #region Constructor/Destructor
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="networkLoaderCommand">Cmdクラスのインスタンス</param>
        public ExecuteProgram( NetworkLoaderCommand networkLoaderCommand) : base(networkLoaderCommand)
        {
        }
        #endregion
        #region Method

        /// <summary>
        /// ExecuteProgram通信関数
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>ExecuteProgram実行結果</returns>
        public async Task ExecuteRequestAndResponse(ExecuteRequestData reqData , ResponseData resData)
        {
            string className;
            className = GetType().Name;
            string funcName;
            funcName = "ExecuteRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                byte[] requestData = RequestExecuteDataSet(reqData);
                // The whole framed request goes out in a single write.
                byte[] AddPacketLengthData = AddPacketLength(requestData);
                await NetworkLoaderCommand.DataWriteAsync(AddPacketLengthData);
                byte[] header = await NetworkLoaderCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                // The reply must start with the PacketLength marker; otherwise its length bytes
                // are not used.
                if (!PacketLength.SequenceEqual(header.Take(PacketLength.Length)))
                {
                    throw new ArgumentException("Response header data was wrong.");
                }
                // The length bytes are reversed before BitConverter.ToInt32, so on a little-endian
                // host they are read as big-endian, e.g. 00 00 01 00 gives 256.
                var resPacketData = header.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray();
                int packetLength = BitConverter.ToInt32(resPacketData, 0);
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + packetLength);
                byte[] ResponseMessagePack = await NetworkLoaderCommand.DataReadBinaryAsync(packetLength);
                ResponseMessagePackData<ResponseCommandBlock> resMessage = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(
                    ResponseMessagePack, StandardResolverAllowPrivate.Instance);

                // A RunningStatus reply is replaced by the result that ResponseGetResult fetches
                // under the same command name.
                if (resMessage.CommandBlock.Status.Equals(RunningStatus))
                {
                    ResponseMessagePack = await ResponseGetResult(resMessage.CommandBlock.Command);
                }
                ResponseExecuteDataSet(ResponseMessagePack, resData);
            }
            catch (Exception e)
            {
                // Any failure, including a bad header, leaves as JigCustomException wrapping the
                // original.
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// ExecuteProgram関数のリクエストメッセージパックイメージ作成関数
        /// </summary>
        /// <param name="requestData">リクエストコマンド情報</param>
        /// <returns>ExecuteProgramコマンドのメッセージパック</returns>
        protected byte[] RequestExecuteDataSet(ExecuteRequestData requestData)
        {
            string className;
            className = GetType().Name;
            RequestParameter parameter = new RequestParameter()
            {
                FileName = requestData.FileName
            };
            // Command is the runtime class name, so renaming the class changes the command the
            // target receives; CommandVersion is converted with Convert.ToUInt32.
            RequestMsgPackCmdBlock reqCmdBlock = new RequestMsgPackCmdBlock()
            {
                Command = className,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = parameter,
            };
            var reqData = CreateMessagePack(reqCmdBlock);
            var packData = MessagePackSerializer.Serialize(reqData, ContractlessStandardResolverAllowPrivate.Instance);
            // Only the parameter block, which holds just the file name, is logged.
            ParameterLogOutput(parameter);
            return packData;
        }

        /// <summary>
        /// ExecuteProgram関数のレスポンスメッセージパックイメージを元にして、
        /// レスポンスデータに各値を代入する処理
        /// </summary>
        /// <param name="msgPack">MessagePackのbyte値</param>
        /// <param name="responseData">レスポンスデータ</param>
        protected void ResponseExecuteDataSet(byte[] msgPack, ResponseData responseData)
        {
            // Starts empty so ErrorCodeOutput can still run if deserialization fails.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                // A JigCustomException from judging passes through unwrapped after the error code
                // is logged; any other exception is logged as a parse failure and wrapped.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// エラーコードの出力
        /// </summary>
        /// <param name="resultMsgPack">レスポンスメッセージパック</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // Logs only when a command block with an error code exists, formatted as eight
            // lowercase hex digits.
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
        }
        #endregion
        #region Inner class
        /// <summary>
        /// リクエストパラメータ
        /// </summary>
        [MessagePackObject()]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// ファイル名
            /// </summary>
            [Key("filename")]
            public string FileName { get; set; }
        }

        /// <summary>
        /// リクエストメッセージパックイメージ
        /// </summary>
        [MessagePackObject()]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// パラメータ
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// レスポンスメッセージパックイメージ
        /// </summary>
        [MessagePackObject()]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }
        #endregion
    }
}
