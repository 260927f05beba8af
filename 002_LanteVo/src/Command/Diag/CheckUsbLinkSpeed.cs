/*
 * Runs the CheckUsbLinkSpeed diagnostic command and judges its result into the caller's
 * ResponseData. CheckUsbLinkSpeedRequestAndResponse connects and serializes the caller's topology,
 * matching and timeout values. It frames them with the packet marker and size, sends them, and
 * reads back a header and a MessagePack body. A RunningStatus reply is replaced by the result from
 * ResponseGetResult before ResponseCheckUsbLinkSpeedDataSet parses it and checks the status. On
 * failure, ErrorCodeOutput logs the error code and the two external hub speeds from the reply and
 * passes them to JigExtensions.SetErrorPrintDetail. Once connecting has succeeded, the connection
 * is closed in a finally block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using log4net;
using MessagePack;
using static LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    /// <summary>
    ///  USBリンク速度確認ログ取得クラス
    /// </summary>
    class CheckUsbLinkSpeed : DiagBase
    {
        public CheckUsbLinkSpeed(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// Null, because CheckUsbLinkSpeedRequestAndResponse performs the whole exchange itself
        /// rather than supplying builder delegates.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get { return null; }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return null; }
        }

        /// <summary>
        /// CheckUsbLinkSpeedコマンドリクエスト・レスポンス処理
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        public async Task CheckUsbLinkSpeedRequestAndResponse(CheckUsbLinkSpeedRequestData reqData, ResponseData resData)
        {
            string className = this.GetType().Name;
            string funcName = "CheckUsbLinkSpeedRequestAndResponse";

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            
            // ループ接続
            try
            {
                // Connecting sits in its own try, so a failure here is wrapped and thrown before
                // the exchange's try begins. ShutdownOnError and Disconnect are therefore not
                // called for it.
                await this.LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            try
            {
                // リクエストデータセット
                var responseData = RequestCheckUsbLinkSpeedDataSet(reqData);

                // データの先頭にメッセージパケットサイズを付加する
                var sendData = AddPacketLength(responseData);

                // リクエスト送信
                await this.DiagCommand.DataWriteAsync(sendData);

                // レスポンス待受
                byte[] streamDataHeader = await this.DiagCommand.DataReadBinaryAsync((PacketLength.Length + PacketDataLength));
                // The reply must begin with the PacketLength marker bytes. Otherwise the mismatch
                // is logged and an ArgumentException goes to the catch below, which shuts down and
                // wraps it.
                if (!PacketLength.SequenceEqual(streamDataHeader.Take(PacketLength.Length)))
                {
                    JigLogManager.Instance.SetErrorAsync("Response header data was wrong.");
                    throw new ArgumentException("Response header data was wrong.");
                }

                // レスポンスデータサイズ取得・レスポンスデータ待受
                int streamdDataSize = BitConverter.ToInt32(streamDataHeader.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                JigLogManager.Instance.SetInfoAsync("Receive MessagePacket Size:" + streamdDataSize);

                // レスポンスデータ待受
                var resBytes = await this.DiagCommand.DataReadBinaryAsync(streamdDataSize);
                // Only Status and Command are needed at this point, so the base block type is
                // enough. The command-specific fields are read later from whichever bytes end up
                // in resBytes.
                var msgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resBytes, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                
                // コマンドステータス確認
                if (msgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    // ステータス確認
                    resBytes = await ResponseGetResult(msgPack.CommandBlock.Command);
                }

                // レスポンスデータデシリアライズ
                ResponseCheckUsbLinkSpeedDataSet(resBytes, resData);

            }
            catch (Exception ex)
            {
                // Any failure in the exchange triggers ShutdownOnError with resData and is then
                // wrapped again, including one already wrapped by
                // ResponseCheckUsbLinkSpeedDataSet.
                await this.ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                // 接続オブジェクトをクローズする。
                try
                {
                    // Disconnect is attempted after both success and failure. If it throws, that
                    // exception replaces one already propagating from the catch.
                    await this.Disconnect();
                }
                catch (Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }


        }

        /// <summary>
        ///リクエストデータセット
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <returns></returns>
        private byte[] RequestCheckUsbLinkSpeedDataSet(CheckUsbLinkSpeedRequestData requestData)
        {
            // The command name on the wire is the runtime type name, CheckUsbLinkSpeed.
            string className = this.GetType().Name;

            // パラメータ作成
            var param = new RequestParameter
                {
                    TopologyType = requestData.TopologyType,
                    MatchingType = requestData.MatchingType,
                    Timeout = requestData.Timeout
                };

            // コマンドブロック作成
            var cmd = new RequestMsgPackCmdBlock
                {
                    Command = className,
                    CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                    Parameter = param
                };

            // メッセージパック作成
            var req = CreateMessagePack(cmd);
            // Any of the three nullable parameters the caller left unset is written as nil under
            // its key.
            var msgPack = MessagePackSerializer.Serialize(req, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);

            // パラメータログ出力
            ParameterLogOutput(param);

            return msgPack;
        }

        /// <summary>
        /// レスポンスデータデシリアライズ
        /// </summary>
        /// <param name="msgPack">シリアライズしたレスポンスデータ</param>
        /// <param name="resData">データ設定用レスポンスデータ</param>
        private void ResponseCheckUsbLinkSpeedDataSet(byte[] msgPack, ResponseData resData)
        {
            // Pre-made empty instance: if Deserialize throws, ErrorCodeOutput sees a null
            // CommandBlock and logs no code or speeds, but still passes two empty strings to
            // SetErrorPrintDetail.
            var deseriarizeData = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            // レスポンスデータDeserialize
            try
            {
                deseriarizeData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                
                // コマンド結果ステータス確認
                JudgeDiagCommandResponseStatus(deseriarizeData.CommandBlock, resData.Judge);
            }
            catch (JigCustomException)
            {
                // Rethrown unchanged after logging. Other exceptions are logged with the Can not
                // parse suffix and wrapped.
                ErrorCodeOutput(deseriarizeData);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(deseriarizeData);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// エラーコード出力
        /// </summary>
        /// <param name="resultMsgPack">デシリアライズ結果</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // Both strings stay empty unless the reply carries the matching fields, and
            // SetErrorPrintDetail is called either way.
            string errorCode = string.Empty;
            string printDetail = string.Empty;

            // エラーコード出力
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // errorCode keeps the 0x prefix and eight hex digits, so an ErrorCode of 4096
                // becomes 0x00001000.
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // In this class the hub speeds are read only on this error path; the success path does
            // not pass them on.
            if (resultMsgPack.CommandBlock?.Parameter != null)
            {
                if (resultMsgPack.CommandBlock.Parameter.ExternalHub1Speed != null)
                {
                    // Each present speed adds one name:value line ending in a newline. With values
                    // A and B, printDetail becomes externalHub1Speed:A, newline,
                    // externalHub1UsbMassSpeed:B, newline.
                    printDetail = printDetail + "externalHub1Speed:" + resultMsgPack.CommandBlock.Parameter.ExternalHub1Speed + "\n";
                    JigLogManager.Instance.SetErrorAsync("externalHub1Speed:" + resultMsgPack.CommandBlock.Parameter.ExternalHub1Speed);
                }

                if (resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassSpeed != null)
                {
                    printDetail = printDetail + "externalHub1UsbMassSpeed:" + resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassSpeed + "\n";
                    JigLogManager.Instance.SetErrorAsync("externalHub1UsbMassSpeed:" + resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassSpeed);
                }
            }

            JigExtensions.SetErrorPrintDetail(errorCode, printDetail);

            return;
        }

        /// <summary>
        /// CheckUsbLinkSpeedのリクエスト電文パラメータ
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// All three values are nullable and copied unchanged from
            /// CheckUsbLinkSpeedRequestData; the Key names are the entry names in the parameter
            /// map.
            /// </summary>
            [Key("topologyType")]
            public uint? TopologyType { get; set; }

            [Key("matchingType")]
            public uint? MatchingType { get; set; }

            [Key("timeout")]
            public uint? Timeout { get; set; }
        }

        /// <summary>
        /// CheckUsbLinkSpeedのリクエスト電文コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// CommandBlockパラメータ
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// CheckUsbLinkSpeedのレスポンス電文パラメータ
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// The speeds arrive as strings and are logged and printed exactly as received.
            /// </summary>
            [Key("externalHub1Speed")]
            public string ExternalHub1Speed { get; set; }

            [Key("externalHub1UsbMassSpeed")]
            public string ExternalHub1UsbMassSpeed { get; set; }
        }

        /// <summary>
        /// CheckUsbLinkSpeedのレスポンス電文コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// CommandBlockパラメータ
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
