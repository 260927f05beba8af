/*
 * Sends the diag command that reads the AV host key management ID and judges the reply.
 * GetAvHostKeyManagementIdRequestAndResponse hands off to RequestAndResponse, which connects,
 * serializes the request with CreateRequestData and writes it with a length prefix. It then reads
 * a fixed header followed by the body and, while the body reports the running status, takes the
 * final result from ResponseGetResult before JudgeResponseData judges it. A Kati173 error code
 * means the key is absent, a reply without an error code means the key exists and sets the
 * sequence-skip flag, and any other code throws. Disconnect runs in a finally block on every path
 * once connected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using LanteVo.Common.Log;
using MessagePack;
using MessagePack.Resolvers;
using static LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    /*********
     * 
     * AV Host Key Management ID 取得コマンドクラス
     * JSON要求に従って AV Host Key Management ID 取得コマンドをDiag IFを介して送信/応答確認する
     * 
     */
    class GetAvHostKeyManagementId : DiagBase
    {
        #region 各処理メソッド定義

        // リクエスト送信データ構築処理定義
        protected override RequestDataSetDelegate RequestDataSet { get { return new RequestDataSetDelegate(CreateRequestData); } }

        // レスポンス受信データ解析処理定義
        protected override ResponseDataSetDelegate ResponseDataSet { get { return new ResponseDataSetDelegate(JudgeResponseData); } }

        #endregion

        #region メソッド

        /*********
         * 
         * 【メソッド】コンストラクタ
         * 
         */
        public GetAvHostKeyManagementId(DiagCommand diagCommand) : base(diagCommand) { }


        /*********
         * 
         * 【メソッド】リクエスト送受信メソッド
         *      DiagIF経由でリクエスト送受信を行うメソッドを実行する直接の呼出し元メソッド
         * 
         */
        public async Task GetAvHostKeyManagementIdRequestAndResponse(RequestData reqData, ResponseData resData)
        {

            // Public entry point; all of the connection, exchange and judgment work is done by the
            // private RequestAndResponse.
            await RequestAndResponse(reqData, resData);
      
        }

        /*********
         * 
         * 【メソッド】リクエスト送受信を行うメソッド
         *      AV Host Key Management ID 取得コマンドのリクエスト送信とレスポンス受信を行う
         * 
         */
        private async Task RequestAndResponse(RequestData reqData, ResponseData resData)
        {
            // CommandName 取得
            string className = GetType().Name;

            // Diag クラス親メソッド名 取得 
            string funcName = nameof(RequestAndResponse);

            // The matching End log sits in the finally block, so a call that fails after
            // connecting still logs both Start and End.
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // ソケット通信を確立する
            try
            {
                // A connection failure is wrapped and thrown here, before the second try is
                // entered, so neither ShutdownOnError nor Disconnect runs in that case.
                await LoopConnect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            // ソケットが確立した場合
            try
            {
                // リクエスト 構築処理
                byte[] reqMsgPack = CreateRequestData(reqData);
                // リクエスト 送信処理
                byte[] packSize = AddPacketLength(reqMsgPack);
                // The bytes written are the serialized request as returned by AddPacketLength; the
                // response must then arrive in the same framed form.
                await DiagCommand.DataWriteAsync(packSize);
                // レスポンス 受信処理
                byte[] hpMsgPack = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                // The header must start with exactly the PacketLength bytes; a mismatch throws,
                // which the catch below turns into ShutdownOnError plus a wrapped exception.
                if (!PacketLength.SequenceEqual(hpMsgPack.Take(PacketLength.Length)))
                {
                    throw new ArgumentException("Response header data was wrong.");
                }
                // The length field is reversed before BitConverter.ToInt32, so on a little-endian
                // host it is read as big-endian; for example, four length bytes 00 00 01 2C become
                // 2C 01 00 00 and give 300.
                int hpLength = BitConverter.ToInt32(hpMsgPack.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + hpLength);
                // Exactly hpLength bytes are read as the MessagePack body, so a wrong length field
                // desynchronizes the rest of the read.
                byte[] resMsgPack = await DiagCommand.DataReadBinaryAsync(hpLength);

                // Running Status Check
                ResponseMessagePackData<ResponseCommandBlock> judgeabelMessagePack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);
                // The body is first decoded with only the common command block so that its status
                // can be checked; if it still reports the running status, the command has not
                // finished yet.
                if (judgeabelMessagePack.CommandBlock.Status.Equals(RunningStatus))
                {
                    // The result fetched by command name replaces resMsgPack, so JudgeResponseData
                    // only ever sees the finished reply.
                    resMsgPack = await ResponseGetResult(judgeabelMessagePack.CommandBlock.Command); 
                }

                // レスポンス 解析処理
                JudgeResponseData(resMsgPack, resData);

            } // 「レスポンス データ」受信に関する例外処理
            catch (Exception exception)
            {
                // Every failure after connecting, including a throw from JudgeResponseData, runs
                // ShutdownOnError with resData before it is wrapped and rethrown.
                await ShutdownOnError(resData);
                throw new JigCustomException(exception);
            }
            // ソケット通信を確立した場合
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                try
                {
                    // A Disconnect failure is thrown from inside finally, so it replaces any
                    // exception that was already propagating from the try block.
                    await Disconnect();
                }
                catch (Exception e)
                {
                    throw new JigCustomException(e);
                }
               
            }
        }
        #endregion

        #region Request / Response

        /*********
         * 
         * 【メソッド】リクエストデータ構築処理
         *    コマンド要求メッセージからなるリクエストデータを構築する。
         * 
         */
        private byte[] CreateRequestData(RequestData requestData)
        {
            // CommandName 取得
            string commandName = GetType().Name;
            // 各々の JSON要求情報 から 送信用メッセージパック情報 構築
            RequestMsgPackCmdBlock commmandBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            // リクエストデータ 構築
            return MessagePackSerializer.Serialize(CreateMessagePack(commmandBlock), ContractlessStandardResolverAllowPrivate.Instance);
        }


        /*********
         *
         * 【メソッド】レスポンスデータ解析処理
         *      レスポンス用データを解析し、想定レスポンスであるかを判定する。
         *
         */
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // MessagePack デシリアライズ
            ResponseMessagePackData<ResponseMsgPackCmdBlock> result = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            // ErrorCode が 0x9EA00139 だったら、AVHostKeyが存在しない状態なので、SeqSkipにはしない。
            // ErrorCode が無い場合、AVHostKeyが存在する状態なので、SeqSkipとする。
            try
            {
                // Exception filtering is based on the error code: only Kati173, a missing key, is
                // logged as informational. Any other error code is judged and thrown.
                result = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                // ErrorCode がある時、Diag Response Data result の Parameter は空となるため、
                // レスポンスステータスの判定は行わない。
                if (result.CommandBlock.ErrorCode.HasValue)
                {
                    // The unchecked cast reinterprets a negative stored code as its unsigned bit
                    // pattern, so a code with the top bit set still equals the enum value widened
                    // to long.
                    if (unchecked((uint)result.CommandBlock.ErrorCode.Value) == (long)JigEnums.DiagHresult.Kati173)
                    {
                        // A missing key is not a failure: no status judgment is made and IsSeqSkip
                        // is left as it was.
                        JigLogManager.Instance.SetInfoAsync("AV Host Key is not exist");
                    }
                    else
                    {
                        // For any other error code the status is still judged against
                        // responseData.Judge first; if that does not throw, the
                        // InvalidOperationException below reaches the general catch, which logs
                        // the code and wraps it.
                        JudgeDiagCommandResponseStatus(result.CommandBlock, responseData.Judge);
                        throw new InvalidOperationException("Diag command returned an error code.");
                    }
                }
                else
                {
                    // Without an error code the status is judged before anything is stored, so a
                    // failing status throws before IsSeqSkip is set.
                    JudgeDiagCommandResponseStatus(result.CommandBlock, responseData.Judge);
                    JigLogManager.Instance.SetInfoAsync("AV Host Key is already exist");
                    JigStoreCmdResponse.Common.IsSeqSkip.Data = true;

                    // The management ID is stored only when both Parameter and ManagementID are
                    // present; otherwise any previously stored value is kept unchanged.
                    if(result.CommandBlock.Parameter != null && result.CommandBlock.Parameter.ManagementID != null)
                    {
                        JigStoreCmdResponse.Diag.AVHostKeyManagementIDCS.Data = result.CommandBlock.Parameter.ManagementID?.ToByteString();
                    }
                }

            }
            // レスポンスの解析が失敗した場合のみに対して
            catch (JigCustomException)
            {
                // A JigCustomException is logged with the error code and rethrown as is, so it is
                // not wrapped a second time.
                ErrorCodeOutput(result);
                throw;
            }
            catch (Exception exception)
            {
                // If deserialization itself failed, result is still the empty instance created
                // above, which is why ErrorCodeOutput must tolerate a null CommandBlock.
                ErrorCodeOutput(result);
                JigLogManager.Instance.SetErrorAsync(exception + " / Can not parse.");
                throw new JigCustomException(exception);
            }
        }

        /// <summary>
        /// Formats the error code as 0x plus eight lowercase hex digits, so 255 becomes 0x000000ff.
        /// With no code, SetErrorPrintDetail is still called with empty strings; errorNm is never
        /// filled.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCd = string.Empty;
            string errorNm = string.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errorCd = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(errorCd, errorNm);
        }

        #endregion

        /// <summary>
        /// The request block adds no members; it serializes only what RequestCommandBlock carries.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// Maps the reply's parameter key; when an error code is present this is empty, as
            /// noted in JudgeResponseData.
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
        [MessagePackObject]
        public sealed class ResponseParameter
        {
        /// <summary>
        /// Raw ID bytes; JudgeResponseData converts them with ToByteString before storing.
        /// </summary>
        [Key("managementId")]
        public byte[] ManagementID{ get; set; }
        }

    }
}
