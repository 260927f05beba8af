/*
 * Sends one ATAPI command to a drive over the diag connection and collects the drive's reply,
 * including sense key, ASC, ASCQ, allocation length and transfer data. Both public entry points
 * run RequestAndResponse. That method connects, writes a length-framed MessagePack request, reads
 * a header and a body length, then reads the body. If the command is still running, it fetches the
 * result, and it parses the reply into the driveAtapiResponseData field. One entry point then
 * copies that field into JigStoreCmdResponse, and the other returns it directly. Disconnect runs
 * in a finally block after every attempt that got past connecting.
 */
using MessagePack;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using LanteVo.Common.Log;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// ドライブへのATAPIコマンドの投入を行う
    /// </summary>
    internal class TransportDriveAtapiCommand : DiagBase
    {
        /// <summary>
        /// The hex command string is padded with '0' up to twice this value, 24 characters, before
        /// HexChange2Byte converts it. A short command such as "12" is sent as "12" followed by 22
        /// zeros.
        /// </summary>
        private static int atapiCommandSize = 12;
        /// <summary>
        /// Set by ResponseTransportDriveAtapiCommandDataSet on each successful deserialization and
        /// read afterwards by StoreResponseData or returned to the caller; it is replaced per call,
        /// not merged.
        /// </summary>
        private ResponseParameter driveAtapiResponseData;

        /// <summary>コンストラクタ</summary>
        /// <param name="diagCommand">DiagRequest interface.</param>
        public TransportDriveAtapiCommand(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// This command builds and parses its packets in its own methods, so the base delegate
        /// hooks are not provided, and reading either one throws NotSupportedException.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

        /// <summary>
        /// Same as RequestDataSet: response parsing is done by
        /// ResponseTransportDriveAtapiCommandDataSet instead.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();

        /// <inheritdoc />
        public async Task TransportDriveAtapiCommandRequestAndResponse(TransportDriveAtapiCommandRequestData reqData, ResponseData resData)
        {
            await RequestAndResponse(reqData, resData);
            // Runs only when RequestAndResponse completed without throwing, so a failed exchange
            // stores nothing new.
            StoreResponseData();
        }
        /// <inheritdoc />
        public async Task<ResponseParameter> TransportDriveAtapiCommandInternal(TransportDriveAtapiCommandRequestData reqData, ResponseData resData)
        {
            await RequestAndResponse(reqData, resData);
            // Returns the parsed reply without writing anything into JigStoreCmdResponse.
            return driveAtapiResponseData;
        }

        /// <summary>
        /// TransportDriveAtapiCommandRequest要求・応答処理を実行します。
        /// </summary>
        private async Task RequestAndResponse(TransportDriveAtapiCommandRequestData reqData, ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = nameof(RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // Connecting happens outside the main try/finally, so a connect failure skips both
                // ShutdownOnError and Disconnect and is only wrapped in JigCustomException.
                await LoopConnect();
            }
            catch (Exception connectEx)
            {
                throw new JigCustomException(connectEx);
            }

            try
            {
                // DiagCommandRequest出力
                byte[] data = RequestTransportDriveAtapiCommandDataSet(reqData);
                // The serialized body is passed through AddPacketLength before writing; the reply
                // is read back in the same shape, a fixed header followed by a length field and
                // then the body.
                byte[] buff = AddPacketLength(data);
                await DiagCommand.DataWriteAsync(buff);

                // DiagCommandResponse入力
                // 応答データの受信 レスポンスヘッダ8桁 + データ長8桁 + データ
                byte[] msgPack = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                // パケットデータ長をチェック
                if (!PacketLength.SequenceEqual(msgPack.Take(PacketLength.Length)))
                {
                    // エラー
                    throw new ArgumentException("Response header data was wrong.");
                }
                // メッセージパックデータ長を65536以上にした場合、バイナリ配列を逆順にする必要あり
                int messagePackLength = BitConverter.ToInt32(msgPack.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                // The length bytes are reversed before BitConverter.ToInt32. On a little-endian
                // host this reads them as big-endian: bytes 00 01 00 00 become 00 00 01 00 and
                // yield 65536.
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + messagePackLength);
                // メッセージパック内容取得
                msgPack = await DiagCommand.DataReadBinaryAsync(messagePackLength);
                // Only the common command block is deserialized here to check the status; the
                // ATAPI-specific parameter is parsed later from whichever buffer ends up in
                // msgPack.
                var responseMsg = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // responseMsgPackがRunningの場合は、ResultMessagePackを取得する
                if (responseMsg.CommandBlock.Status.Equals(RunningStatus))
                {
                    // A Running status means the reply so far has no final result, so msgPack is
                    // replaced with the result fetched for the same command name, and that result
                    // is what gets parsed.
                    msgPack = await ResponseGetResult(responseMsg.CommandBlock.Command);
                }
                
                // メッセージパックからTransportDriveAtapi応答データに格納
                ResponseTransportDriveAtapiCommandDataSet(msgPack, resData);
            }
            catch (Exception ex)
            {
                // Any failure while sending, receiving or parsing triggers ShutdownOnError first;
                // an exception that is already a JigCustomException is still wrapped in a new one
                // here.
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and on failure alike; if Disconnect throws, that exception
                // leaves the finally block and replaces any exception already propagating.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                try
                {
                    await Disconnect();
                }
                catch (Exception e)
                {
                    throw new JigCustomException(e);
                }
            }
        }
      
        /// <summary>TransportDriveAtapi要求データをメッセージパックに格納</summary>
        /// <param name="requestData">TransportDriveAtapiCommandRequestData</param>
        /// <returns>byte[] translate messagePack</returns>
        private byte[] RequestTransportDriveAtapiCommandDataSet(TransportDriveAtapiCommandRequestData requestData)
        {
            // The runtime class name is sent as the command name in the request block.
            string className = GetType().Name;

            // リクエストメッセージパック生成
            var reqMsg = new RequestMsgPackCmdBlock
            {
                Command = className,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = new RequestParameter
                {
                    AtapiProtocol = requestData.AtapiProtocol,
                    AtapiCommand = requestData.AtapiCommand.PadRight(atapiCommandSize * 2, '0').HexChange2Byte(),
                }
            };

            // When transfer data is given, AllocationLength is set to its converted byte length
            // and any AllocationLength in the request is ignored; for example, "0A0B0C" gives 3 if
            // HexChange2Byte takes two characters per byte. Without transfer data, the requested
            // AllocationLength is used, and if neither is present it stays null.
            if (!string.IsNullOrEmpty(requestData.TransferData))
            {
                reqMsg.Parameter.TransferData = requestData.TransferData.HexChange2Byte();
                reqMsg.Parameter.AllocationLength = (uint)reqMsg.Parameter.TransferData.Length;
            }
            else if (requestData.AllocationLength != null)
            {
                reqMsg.Parameter.AllocationLength = requestData.AllocationLength;
            }

            // Serialization happens before the log trimming below, so the shortened TransferData
            // only affects what is logged and never what is sent.
            var msgPack = MessagePackSerializer.Serialize(CreateMessagePack(reqMsg), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);

            // パラメータを制限してログに出力する(TransferDataのみ制限対象、65536以上のバイナリはログ圧迫のため)
            if (reqMsg.Parameter != null)
            {
                // Only transfer data longer than ParameterLogMax is cut; the first
                // ParameterLogMax*2 hex characters are reconverted so that about ParameterLogMax
                // bytes are logged.
                if (reqMsg.Parameter.TransferData != null &&
                     reqMsg.Parameter.AllocationLength > ParameterLogMax)
                {
                    reqMsg.Parameter.TransferData = requestData.TransferData.Substring(0, ParameterLogMax * 2).HexChange2Byte();
                }
                ParameterLogOutput(reqMsg.Parameter);
            }

            return msgPack;
        }
        
        /// <summary>
        /// TransportDriveAtapi応答メッセージパックを応答データに格納
        /// </summary>
        /// <param name="msgPack">messagePack</param>
        /// <param name="resData">ResponseData</param>
        private void ResponseTransportDriveAtapiCommandDataSet(byte[] msgPack, ResponseData resData)
        {
            // Pre-initialized so that the catch blocks always have an object to pass to
            // ErrorCodeOutput, even when deserialization throws.
            var resultMsgPack=new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // A fresh object each call, so any value missing from the reply stays null rather
                // than keeping an earlier reply's value.
                driveAtapiResponseData = new ResponseParameter();
                if (resultMsgPack.CommandBlock.Parameter != null)
                {
                    driveAtapiResponseData.AllocationLength = resultMsgPack.CommandBlock.Parameter.AllocationLength;
                    driveAtapiResponseData.TransferData = resultMsgPack.CommandBlock.Parameter.TransferData;
                    driveAtapiResponseData.SenseKey = resultMsgPack.CommandBlock.Parameter.SenseKey;
                    driveAtapiResponseData.Asc = resultMsgPack.CommandBlock.Parameter.Asc;
                    driveAtapiResponseData.Ascq = resultMsgPack.CommandBlock.Parameter.Ascq;
                    // Sense data and transfer data go to the drive command log only when the reply
                    // carries a parameter block.
                    DriveCmdLog.Instance.WriteResponseCdbCommand(driveAtapiResponseData.SenseKey, driveAtapiResponseData.Asc, driveAtapiResponseData.Ascq, driveAtapiResponseData.TransferData);

                }
                // Status is copied even when the parameter block is absent.
                driveAtapiResponseData.Status = resultMsgPack.CommandBlock.Status;

                var target = resultMsgPack.CommandBlock;
                try
                {
                    // If the judgement throws JigCustomException, the catch adds the CDB command
                    // name and a sense-code message built from the three sense values (any of
                    // which may be null) to the NG dialog, then rethrows.
                    JudgeDiagCommandResponseStatus(target, resData.Judge);
                }
                catch (JigCustomException ngEx)
                {
                    // NGダイアログ表示内容の設定
                    ngEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, lineFeed: true);
                    var message = JigNgDialogMsgMaker.Drive.SenseCode((driveAtapiResponseData.SenseKey, driveAtapiResponseData.Asc, driveAtapiResponseData.Ascq));
                    ngEx.AddNgDialogIndividualMessage(message.Item1, message.Item2, lineFeed: true);
                    throw ngEx;
                }
                
            }
            catch (JigCustomException)
            {
                // JigCustomException from the judgement passes through unchanged after the error
                // code is logged.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                // Other failures, such as a deserialization error, are logged and wrapped, with
                // the diag error code text attached as an extra message.
                var errMessage = ErrorCodeOutput(resultMsgPack);

                JigLogManager.Instance.SetErrorAsync(e.Message);

                // エラー情報をJigCustomExceptionに設定して再スロー
                var jigEx = new JigCustomException(e);
                jigEx.AddMessage(new [] { errMessage });

                throw jigEx;
            }
        }

        /// <summary>
        /// TransportDriveAtapi応答結果ストア
        /// </summary>
        private void StoreResponseData()
        {
            // Null only if no reply was ever parsed. Each value is stored only when present, so a
            // value absent from this reply leaves whatever JigStoreCmdResponse already held.
            if (driveAtapiResponseData != null)
            {
                if (driveAtapiResponseData.AllocationLength != null)
                {
                    // The nullable value is unwrapped after the null check; the other sense fields
                    // below follow the same pattern.
                    JigStoreCmdResponse.Diag.DriveAtapiAllocationLength.Data = (uint)driveAtapiResponseData.AllocationLength;
                    JigLogManager.Instance.SetInfoAsync("AllocationLength:" + JigStoreCmdResponse.Diag.DriveAtapiAllocationLength.Data);
                }
                if (driveAtapiResponseData.TransferData != null)
                {
                    JigStoreCmdResponse.Diag.DriveAtapiTransferData.Data = driveAtapiResponseData.TransferData;
                    // TransferData is logged through ToByteString, and the full array is stored.
                    JigLogManager.Instance.SetInfoAsync("TransferData:" + JigStoreCmdResponse.Diag.DriveAtapiTransferData.Data.ToByteString());
                }
                if (driveAtapiResponseData.SenseKey != null)
                {
                    JigStoreCmdResponse.Diag.DriveAtapiSenseKey.Data = (uint)driveAtapiResponseData.SenseKey;
                    JigLogManager.Instance.SetInfoAsync("SenseKey:" + JigStoreCmdResponse.Diag.DriveAtapiSenseKey.Data);
                }
                if (driveAtapiResponseData.Asc != null)
                {
                    JigStoreCmdResponse.Diag.DriveAtapiAsc.Data = (uint)driveAtapiResponseData.Asc;
                    JigLogManager.Instance.SetInfoAsync("Asc:" + JigStoreCmdResponse.Diag.DriveAtapiAsc.Data);
                }
                if (driveAtapiResponseData.Ascq != null)
                {
                    JigStoreCmdResponse.Diag.DriveAtapiAscq.Data = (uint)driveAtapiResponseData.Ascq;
                    JigLogManager.Instance.SetInfoAsync("Ascq:" + JigStoreCmdResponse.Diag.DriveAtapiAscq.Data);
                }
            }
        }

        /// <summary>
        /// エラーコード書き出し処理
        /// </summary>
        /// <param name="resultMsgPack"></param>
        /// <returns>エラー情報</returns>
        private string ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            //エラー情報
            string errMessage = string.Empty;
            //エラー番号(JSON)
            string errData = string.Empty;
            //エラー番号(詳細)
            string errDetail = string.Empty;

            // Without an error code, errMessage stays empty and nothing is logged. With one, it is
            // shown as eight lowercase hex digits, for example 31 becomes "0x0000001f".
            if (resultMsgPack.CommandBlock.ErrorCode != null)
            {
                errData = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                errMessage = "Diag Error Code:" + errData;
                JigLogManager.Instance.SetErrorAsync(errMessage);
            }
            // errDetail is never filled in this method, so only errData, which may be empty,
            // carries information here.
            JigExtensions.SetErrorPrintDetail(errData, errDetail);

            return errMessage;
        }
               
        /// <summary>
        /// DriveAtapi要求テレグラムコマンド用パラメータを格納するクラス
        /// </summary>
        [MessagePackObject]
        public sealed class RequestParameter
        {
            /// <summary>AtapiProtocol</summary>
            [Key("atapiProtocol")]
            public int? AtapiProtocol { get; set; }

            /// <summary>AtapiCommand</summary>
            [Key("atapiCommand")]
            public byte[] AtapiCommand { get; set; }

            /// <summary>AllocationLength</summary>
            [Key("allocationLength")]
            public uint? AllocationLength { get; set; }

            /// <summary>TransferData</summary>
            [Key("transferData")]
            public byte[] TransferData { get; set; }
        }

        /// <summary>
        /// DriveAtapi要求応答コマンド用パラメータを格納するクラス
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>AllocationLength</summary>
            [Key("allocationLength")]
            public uint? AllocationLength { get; set; }

            /// <summary>TransferData</summary>
            [Key("transferData")]
            public byte[] TransferData { get; set; }

            /// <summary>SenseKey</summary>
            [Key("senseKey")]
            public uint? SenseKey { get; set; }

            /// <summary>Additional Sense Code</summary>
            [Key("asc")]
            public uint? Asc { get; set; }

            /// <summary>Additional Sense Code Qualifier</summary>
            [Key("ascq")]
            public uint? Ascq { get; set; }

            /// <summary>Status</summary>
            [Key("status")]
            public string Status { get; set; }
        }

        /// <summary>
        /// DriveAtapi要求コマンドを格納するクラス
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>Parameter</summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// DriveAtapi応答コマンドを格納するクラス
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>Parameter</summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
