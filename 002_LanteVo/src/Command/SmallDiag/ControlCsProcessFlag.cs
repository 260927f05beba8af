/*
 * Reads and writes the CS process flag through the small diagnostic channel. The request side
 * packs an offset and an optional flag into a MessagePack command block named after this class.
 * The response side stores the returned flag bytes as an uppercase hex string in
 * JigStoreCmdResponse.Common.KouteiFlag. That string, two characters per byte, is what the
 * process-flag checks in ArbitraryBase and the file-name logic in GetCsRepairInformation later
 * slice by address, so this command has to complete before them. The two methods are handed to
 * SmallDiagBase through the overridden RequestDataSet and ResponseDataSet delegates.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;
using static LanteVo.Common.JigStoreCmdResponse;
using MessagePack;
using System;
using System.Linq;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// CS：工程フラグクラス
    /// </summary>
    class ControlCsProcessFlag : SmallDiagBase
    {
        #region プロパティ
        /// <summary>
        /// リクエストデータ作成処理
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { return new RequestDataSetDelegate(this.CreateRequestData); } }

        /// <summary>
        /// レスポンスデータ作成処理：CS
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet { get { return new ResponseDataSetDelegate(this.JudgeResponseData); } }
        #endregion

        #region メソッド
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="smallDiagCommand">小規模カスタマイズ診断機能のDIAG通信クラス</param>
        public ControlCsProcessFlag(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand)
        {
        }

        /// <summary>
        /// リクエストデータ作成
        /// </summary>
        /// <param name="requestData">小規模カスタマイズ診断機能の電文作成要求クラス</param>
        /// <returns>MessagePackでシリアライズした送信データ</returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The class name is sent as the command name, so renaming the class changes the
            // command on the wire.
            string commandName = this.GetType().Name;
            // A null Flag stays null and is sent that way; otherwise the hex text is converted to
            // bytes.
            RequestParameter requestParameter = new RequestParameter()
            {
                Offset = requestData.Offset,
                Flag = requestData.Flag == null ? null : requestData.Flag.HexChange2Byte(),
            };

            // チェック
            JigLogManager.Instance.SetInfoAsync("Offset:" + requestParameter.Offset);
            // The packed bytes are turned back into text for the log, or an empty string when no
            // flag is sent.
            string setFlag = requestParameter.Flag == null ? string.Empty : requestParameter.Flag.ToByteString();
            JigLogManager.Instance.SetInfoAsync("Koutei Flag:" + setFlag);

            // CommandVersion comes from the request and must convert to an unsigned 32-bit value,
            // or Convert.ToUInt32 throws.
            RequestMsgPackCmdBlock requestCmd = new RequestMsgPackCmdBlock()
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = requestParameter,
            };
            // Serialized with the contractless resolver, while responses are read with the
            // standard resolver and the Key attributes.
            byte[] rtnData = MessagePackSerializer.Serialize(this.CreateMessagePack(requestCmd), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            this.ParameterLogOutput(requestParameter);
            return rtnData;
        }

        /// <summary>
        /// レスポンスデータの受信
        /// </summary>
        /// <param name="msgPack">MessagePackでシリアライズされている受信データ</param>
        /// <param name="responseData">小規模カスタマイズ診断機能のDIAG通信結果抽出クラス</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Starts as an instance rather than null so the catch blocks can pass it to
            // ErrorCodeOutput even when deserialization throws.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            // The status check runs before the flag is stored, so if it throws, KouteiFlag keeps
            // its previous value. BitConverter.ToString gives text such as "0A-1B", which is
            // stored as "0A1B" once the dashes are removed.
            try
            {
                // 受信したMessagePackをデシリアライズする
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // 処理終了判定
                this.JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // 受信したデータを保存する
                JigStoreCmdResponse.Common.KouteiFlag.Data = BitConverter.ToString(resultMsgPack.CommandBlock.Parameter.Flag).Replace("-", string.Empty);

                // 取得結果情報編集
                JigLogManager.Instance.SetInfoAsync("Get Koutei Flag:" + JigStoreCmdResponse.Common.KouteiFlag.Data);

                // Characters 24-25 are byte 12 of the flag. A flag shorter than 13 bytes makes
                // Substring throw, so the call fails as a parse error even though the flag has
                // already been stored.
                string generationStr = JigStoreCmdResponse.Common.KouteiFlag.Data.Substring(24, 2);
                JigLogManager.Instance.SetInfoAsync("Generation(chassis from CS NVS/ASCII):" + generationStr);
                
            }
            catch (JigCustomException JigEx)
            {
                // Writes the device error code first, then rethrows unchanged.
                this.ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                // Other failures, such as a null Parameter or Flag making BitConverter or the
                // member access throw, also write the error code before being logged.
                this.ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                // Wrapped so the caller only sees JigCustomException.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// SmallDiagエラーコード出力処理
        /// </summary>
        /// <param name="resultMsgPack">SmallDiag側のレスポンスデータ</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string smallDiagErrorCode = string.Empty;
            // This second code stays empty in this class; it is still passed on so the error print
            // detail is set on both catch paths.
            string IVICErrorCode = string.Empty;

            // The null-conditional skips the code when there is no CommandBlock, for example after
            // a failed deserialization, leaving it empty.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // The code is written as eight lowercase hex digits after 0x, so 255 becomes
                // "0x000000ff"; the log line below omits the prefix.
                smallDiagErrorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("SmallDiag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(smallDiagErrorCode, IVICErrorCode);
        }
        #endregion

        /// <summary>
        /// リクエストパラメータクラス
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class RequestParameter
        {
            /// <summary>更新したデータのオフセット</summary>
            [Key("offset")]
            public int? Offset { get; set; }
            /// <summary>フラグ</summary>
            [Key("flag")]
            public byte[] Flag { get; set; }
        }

        /// <summary>
        /// レスポンスパラメータクラス
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class ResponseParameter
        {
            /// <summary>フラグ</summary>
            [Key("flag")]
            public byte[] Flag { get; set; }
        }

        /// <summary>
        /// リクエストコマンドブロッククラス
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>リクエストパラメータクラス</summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// レスポンスコマンドブロッククラス
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>レスポンスパラメータクラス</summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
