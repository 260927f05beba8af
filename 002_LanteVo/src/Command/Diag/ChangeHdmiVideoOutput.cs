/*
 * Sends one HDMI video output format change to the device over a diag connection and judges the
 * reply. The public method connects, sends the request built by
 * ChangeHdmiVideoOutputRequestDataSet with a length header, and reads the reply in two steps: a
 * fixed-size header that carries the body size, then the body. When the first reply reports the
 * running status, the final result is fetched through ResponseGetResult before
 * ResponseChangeHdmiVideoOutputDataSet parses and judges it. On any failure ErrorCodeOutput logs
 * the device error code. Every failure is rethrown as JigCustomException, and the connection is
 * closed in all cases.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using MessagePack;
using MessagePack.Resolvers;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    #region HdmiVideoOutputクラス
    /// <summary>
    /// HdmiVideoOutput
    /// </summary>
    class ChangeHdmiVideoOutput : DiagBase
    {
        #region "コンストラクタ"

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand">DiagCommand</param>
        public ChangeHdmiVideoOutput(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Reading either delegate property throws; this command builds and parses its messages
        /// through its own private methods.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();
        #endregion

        /// <summary>
        /// HdmiVideoOutputリクエスト及びレスポンス
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>なし</returns>
        public async Task ChangeHdmiVideoOutputRequestAndResponse(ChangeHdmiVideoOutputRequestData reqData, ResponseData resData)
        {
            // The runtime type name only tags the start and end log lines.
            var className = GetType().Name;
            var funcName = nameof(ChangeHdmiVideoOutputRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // A connection failure is wrapped and thrown before anything is sent, so the
                // finally block below, and its Disconnect, does not run for it.
                await LoopConnect();
            }
            catch (Exception coex)
            {
                throw new JigCustomException(coex);
            }

            try
            {
                //------------------
                // Request
                //------------------

                // リクエストデータを作成(Serialize)
                var reqDataByte = ChangeHdmiVideoOutputRequestDataSet(reqData);

                // 電文にデータ長のヘッダを付ける
                var sendByte = AddPacketLength(reqDataByte);

                // 電文送信(リクエスト送信)
                await DiagCommand.DataWriteAsync(sendByte);

                //------------------
                // Response
                //------------------

                // まずレスポンスを受信する前に、ヘッダの4byteを受信し、データのサイズを取得する。
                var resDataByte = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // ヘッダー情報が合っているか確認
                if (!PacketLength.SequenceEqual(resDataByte.Take(PacketLength.Length)))
                {
                    // Thrown inside the try, so it reaches the catch below and triggers
                    // ShutdownOnError like any other failure.
                    throw new ArgumentException("Response header data was wrong.");
                }

                // 受信データサイズ取得
                var size = BitConverter.ToInt32(resDataByte.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);

                // The length field is read with its bytes reversed: a field of 00 00 01 2C becomes
                // 2C 01 00 00, which BitConverter reads as 300 on a little-endian machine, so the
                // next read asks for 300 bytes.
                JigLogManager.Instance.SetDebugAsync($"Receive MessagePacket Size:{size}");

                // ここで、取得したサイズ分だけ、実データを受信する。
                resDataByte = await DiagCommand.DataReadBinaryAsync(size);

                ResponseMessagePackData<ResponseCommandBlock> resCmdBlock;
                // Only the common command block is decoded here, to see whether the command is
                // still running.
                resCmdBlock = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resDataByte, StandardResolverAllowPrivate.Instance);
                if (resCmdBlock.CommandBlock.Status.Equals(RunningStatus))
                {
                    // When the device answers with the running status, the bytes returned by
                    // ResponseGetResult replace the first reply and are what gets judged.
                    resDataByte = await ResponseGetResult(resCmdBlock.CommandBlock.Command);
                }

                // レスポンスデータセット(Deserialize)
                ResponseChangeHdmiVideoOutputDataSet(resDataByte, resData);
            }
            catch (Exception ex)
            {
                // Runs for header, parse and judge failures alike, and before the exception is
                // wrapped.
                await ShutdownOnError(resData);

                throw new JigCustomException(ex);
            }
            finally
            {
                // The end log is written whether the call succeeded or failed.
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");

                try
                {
                    await Disconnect();
                }
                catch (Exception dcx)
                {
                    // An exception thrown from this finally block replaces any exception already
                    // propagating from the try.
                    throw new JigCustomException(dcx);
                }
            }
        }

        /// <summary>
        /// リクエストデータセット
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <returns>リクエストデータ</returns>
        private byte[] ChangeHdmiVideoOutputRequestDataSet(ChangeHdmiVideoOutputRequestData requestData)
        {
            // The runtime type name is sent as the command name, so renaming the class changes the
            // command the device receives.
            var commandName = GetType().Name;

            var requestMsgPackCommandBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = new RequestParameter
                {
                    Format = requestData.Format
                }
            };

            // Serialized with the contractless resolver, so the Key attributes give string map
            // keys such as "format" inside "parameter".
            var resByte = MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPackCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);
            ParameterLogOutput(requestMsgPackCommandBlock.Parameter);

            return resByte;
        }

        /// <summary>
        /// レスポンスデータセット
        /// </summary>
        /// <param name="msgPack">MessagePack</param>
        /// <param name="resData">レスポンスデータ</param>
        private void ResponseChangeHdmiVideoOutputDataSet(byte[] msgPack, ResponseData resData)
        {
            // Starts as an empty instance so ErrorCodeOutput has an object to read even when
            // Deserialize throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);
            }
            catch (JigCustomException)
            {
                // A JigCustomException from the judge is rethrown unchanged after the error code
                // is logged.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                ErrorCodeOutput(resultMsgPack);
                // Any other exception, such as a decode failure, is logged and wrapped; the
                // caller's catch then wraps it again.
                JigLogManager.Instance.SetErrorAsync($"{e} / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// エラーコード出力
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // Only the main error code is filled in this class; the detail code stays empty.
            var errorCode = string.Empty;
            var detailErrorCode = string.Empty;

            // エラーコード取得
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                // The code is shown as eight lowercase hex digits: a code of 255 becomes
                // "0x000000ff".
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // Called even when no code was reported; both strings are then empty.
            JigExtensions.SetErrorPrintDetail(errorCode, detailErrorCode);
        }

        #region [MessagePackで用いるクラスに関する定義]
        //------------------
        // Request Message
        //------------------

        /// <summary>
        /// リクエストパラメータ
        /// </summary>
        [MessagePackObject]
        public sealed class RequestParameter
        {
            /// <summary>映像形式</summary>
            [Key("format")]
            public string Format { get; set; }
        }
        /// <summary>
        /// コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>パラメータ</summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        //------------------
        // Response Message
        //------------------

        /// <summary>
        /// コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }
        #endregion
    }
    #endregion
}
