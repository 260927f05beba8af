/*
 * Asks the device for an 80-byte block of repair information starting at offset 0, then decodes
 * the reply into shared response stores and log lines. CreateRequestData builds and serializes the
 * request. JudgeResponseData parses the reply. DiagBase receives both through the two delegate
 * properties. The reply's data bytes are read at fixed offsets: a 20-byte reference number, a
 * 4-byte elapsed-seconds value, a symptom byte, a commit flag and a commit count, then an MCB
 * reference number and MCB elapsed time. Afterwards the file-name reference number is chosen once
 * from the repair style, the decoded reference numbers and, on the CS path, the KouteiFlag store,
 * which must already be filled.
 */
using LanteVo.Common;
using log4net;
using MessagePack;
using System;
using System.Linq;
using System.Text;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// GetCsRepairInformationコマンド実行クラス
    /// </summary>
    class GetCsRepairInformation : DiagBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand">DiagCommandオブジェクト</param>
        public GetCsRepairInformation(DiagCommand diagCommand) : base(diagCommand)
        {
        }
        /// <summary>
        /// Supplies CreateRequestData as the request builder declared by DiagBase.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }
        /// <summary>
        /// Supplies JudgeResponseData as the response handler declared by DiagBase.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return JudgeResponseData;
            }
        }
        #region 独自定義
        #region Requestのmessag pack
        /// <summary>
        /// UIなどに送付するときに付加する情報を作成
        /// </summary>
        /// <param name="requestData">JSONのRequestData</param>
        /// <returns>MessagePack化したリクエストデータ</returns>
        private byte[] CreateRequestData(LanteVo.Common.JigJsonDiag.RequestData requestData)
        {
            // The class name becomes the command string, so renaming the class changes what is
            // sent to the device.
            string func = GetType().Name;
            // Requests 0x50 (80) bytes from offset 0. The parser reads up to offset 0x37, so the
            // reply's data must hold at least 0x38 bytes or the copies in JudgeResponseData throw.
            var param = new RequestParameter
            {
                Offset = 0,
                Size = 0x50
            };
            var msgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = func,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = param
            };
            var sendData = CreateMessagePack(msgPackCmdBlock);
            // Uses the contractless resolver, which also allows private members, so types without
            // MessagePack key attributes can be serialized.
            var sendMsgPack = MessagePackSerializer.Serialize(sendData, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            // Logs the offset and size actually requested before the bytes are returned.
            ParameterLogOutput(param);
            return sendMsgPack;
        }
        #endregion
        #region Responseのmessag pack
        /// <summary>
        /// 修理情報を解析してグローバルへ設定
        /// </summary>
        /// <param name="msgPack">受領データ</param>
        /// <param name="responseData">JSONのResponseData</param>
        private void JudgeResponseData(byte[] msgPack, LanteVo.Common.JigJsonDiag.ResponseData responseData)
        {
            // Starts as an empty instance rather than null, so ErrorCodeOutput can still be called
            // from the catch blocks when deserialization fails; there its CommandBlock is reached
            // only through ?.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> parsedResult = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                //パック化したバイナリデータの脱シリアライズ処理
                parsedResult = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack,
                    MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // The status is judged before any data is read. A JigCustomException raised here
                // passes through the first catch unchanged.
                JudgeDiagCommandResponseStatus(parsedResult.CommandBlock, responseData.Judge);
                //--------------------------------------------------

                #region Reference Number
                byte[] bufRefNo = new byte[0x14];
                // Bytes 0x00–0x13 hold the reference number. A null Parameter or Data, or fewer
                // than 20 bytes, throws here and ends in the second catch.
                Array.Copy(parsedResult.CommandBlock.Parameter.Data, bufRefNo, bufRefNo.Length);
                // A field of all 0xFF is treated as unwritten: it is only logged, and
                // ReferenceNumber keeps whatever value it already held.
                if (bufRefNo.All(value => value == 0xFF))
                {
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Reference Number is invalid (ALL FF).");
                }
                else
                {
                    // Trailing NUL padding is trimmed, so "AB12" followed by 16 zero bytes is
                    // stored as "AB12". An all-zero field becomes an empty string, which later
                    // yields "NA" for the file name. ASCII decoding turns bytes above 0x7F into
                    // '?'.
                    string refNo = Encoding.ASCII.GetString(bufRefNo);
                    LanteVo.Common.JigStoreCmdResponse.Diag.ReferenceNumber.Data = refNo.TrimEnd('\0');
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("ReferenceNumber(NVS):" + LanteVo.Common.JigStoreCmdResponse.Diag.ReferenceNumber.Data);
                }
                #endregion
                #region 基準時間
                byte[] bufRefTime = new byte[0x04];
                // Bytes 0x14–0x17 hold the seconds elapsed since the 2012 base date.
                Array.Copy(parsedResult.CommandBlock.Parameter.Data, 0x14, bufRefTime, 0, bufRefTime.Length);
                if (bufRefTime.All(value => value == 0xFF))
                {
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Elapsed time is invalid (0xffffffff).");
                }
                else
                {
                    // Converted for logging only; nothing is stored.
                    int refTimeOffset = bufRefTime.ToInt32();
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Elapsed time from 2012/UTC(NVS):" + refTimeOffset);
                    // For example, an offset of 86400 gives 2012-01-02 00:00:00. The DateTime has
                    // no Kind set, and only the log text calls it UTC.
                    DateTime refTime = new DateTime(2012, 1, 1).AddSeconds(refTimeOffset);
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Reference time/UTC(NVS):" + refTime);
                }
                #endregion
                #region 症状値
                byte[] bufSymptom = new byte[0x01];
                // Byte 0x18 is the symptom value.
                Array.Copy(parsedResult.CommandBlock.Parameter.Data, 0x18, bufSymptom, 0, bufSymptom.Length);
                // Stored before the validity check, so 0xFF is also written to SymptomCode.
                LanteVo.Common.JigStoreCmdResponse.Diag.SymptomCode.Data = bufSymptom[0x00];

                if (bufSymptom[0x00] == 0xff)
                {
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("SymptomCode(Value) is invalid (0xff).");
                }
                else
                {
                    // Reverse lookup: the first dictionary entry whose value equals the byte
                    // supplies the key. If several entries share that value, only the first is
                    // used.
                    var dic = LanteVo.Common.JigStoreCmdResponse.Common.SymptomCodeDic.Data.FirstOrDefault(c => c.Value == bufSymptom[0x00]);
                    string symptomCode = dic.Key;

                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("SymptomCode(Key):" + symptomCode);
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("SymptomCode(Value):" + LanteVo.Common.JigStoreCmdResponse.Diag.SymptomCode.Data);

                    // Filled only while still empty, so an earlier value in the info-item store is
                    // never overwritten here.
                    if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data))
                    {
                        LanteVo.Common.JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data = symptomCode;
                    }
                }
                #endregion
                #region Commit Flag
                byte[] bufCommitFlag = new byte[0x01];
                // Byte 0x19 is the commit flag. It is logged as a byte string and not stored.
                Array.Copy(parsedResult.CommandBlock.Parameter.Data, 0x19, bufCommitFlag, 0, bufCommitFlag.Length);
                string commitFlag = bufCommitFlag.ToByteString();
                LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Commit Flag:" + commitFlag);
                //--------------------------------------------------
                #endregion
                #region Commit Count
                byte[] bufCommitCount = new byte[0x01];
                // Byte 0x1a is the commit count. Bytes 0x1b–0x1f are not read.
                Array.Copy(parsedResult.CommandBlock.Parameter.Data, 0x1a, bufCommitCount, 0, bufCommitCount.Length);
                byte commitCount = bufCommitCount[0x00];
                // The raw count is stored. Only the log line below shows it plus one.
                LanteVo.Common.JigStoreCmdResponse.Diag.CmtCount.Data = commitCount;
                LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"JigStoreCmdResponse.Diag.CmtCount.Data(NVS): {commitCount}");
                // The byte cast wraps the sum, so a stored 255 is logged as 0.
                LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"Commit Count: {(byte)(commitCount + 1)}");
                #endregion
                #region 保証書No（実表示）
                byte[] bufRefNoMCB = new byte[0x14];
                // Bytes 0x20–0x33 hold the MCB reference number. It is validated, decoded and
                // trimmed the same way as the first one.
                Array.Copy(parsedResult.CommandBlock.Parameter.Data, 0x20, bufRefNoMCB, 0, bufRefNoMCB.Length);
                if (bufRefNoMCB.All(value => value == 0xFF))
                {
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Reference Number(MCB/NVS) is invalid (ALL FF).");
                }
                else
                {
                    string refNoMCB = Encoding.ASCII.GetString(bufRefNoMCB);
                    LanteVo.Common.JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data = refNoMCB.TrimEnd('\0');
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("ReferenceNumber(MCB/NVS):" + LanteVo.Common.JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data);
                }
                #endregion
                #region 基準時間(MCB/NVS)
                byte[] bufRefTimeMCB = new byte[0x04];
                // Bytes 0x34–0x37 hold the MCB elapsed seconds. Like the first time value, they
                // are logged only.
                Array.Copy(parsedResult.CommandBlock.Parameter.Data, 0x34, bufRefTimeMCB, 0, bufRefTimeMCB.Length);
                if (bufRefTimeMCB.All(value => value == 0xFF))
                {
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Elapsed time(MCB) is invalid (0xffffffff).");
                }
                else
                {
                    int refTimeOffsetMCB = bufRefTimeMCB.ToInt32();
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Elapsed time(MCB) from 2012/UTC(NVS):" + refTimeOffsetMCB);
                    DateTime refTimeMCB = new DateTime(2012, 1, 1).AddSeconds(refTimeOffsetMCB);
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Reference time(MCB)/UTC(NVS):" + refTimeMCB);
                }
                #endregion

                #region ファイル名判定
                // The file-name reference number is decided only once. If an earlier step already
                // set it, none of the branches below runs.
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data))
                {
                    // RepairStyleがMCBRepairならファイル名にはMCBの保証書Noをつける
                    if (LanteVo.Common.JigStoreCmdResponse.Common.RepairStyle.Data == "MCBRepair")
                    {
                        // With the MCB repair style, an empty MCB reference number (unwritten, or
                        // all zero bytes) gives "NA".
                        if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data))
                        {
                            LanteVo.Common.JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = "NA";
                        }
                        else
                        {
                            LanteVo.Common.JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = LanteVo.Common.JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data;
                        }
                    }
                    //CS修理
                    else if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Diag.ReferenceNumber.Data))
                    {
                        // On the CS path, an empty reference number gives "NA" without consulting
                        // KouteiFlag.
                        LanteVo.Common.JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = "NA";
                    }
                    else
                    {
                        // KouteiFlag is required only when a CS reference number exists. The
                        // ArgumentException is caught below, logged as a parse failure and
                        // rethrown as JigCustomException.
                        if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Common.KouteiFlag.Data))
                        {
                            var logMessage = "KouteiFlag is not set.";
                            LanteVo.Common.JigLogManager.Instance.SetErrorAsync(logMessage);
                            throw new ArgumentException(logMessage);
                        }

                        // 保証書No
                        int kouteiFlagStart = 0x180;
                        // Indexes KouteiFlag as two characters per position, counted from 0x180:
                        // (397 − 384) × 2 = 26, so characters 26 and 27 are read. A string shorter
                        // than 28 characters makes Substring throw.
                        int kouteiFlagIndex = (397 - kouteiFlagStart) * 2;
                        int kouteiFlagLength = 0x02;
                        string zissekiFlag = LanteVo.Common.JigStoreCmdResponse.Common.KouteiFlag.Data.Substring(kouteiFlagIndex, kouteiFlagLength);
                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync("ZissekiFlag :" + zissekiFlag);

                        if (zissekiFlag == "02") // 02以外はファイル名にNoCmtDataとしておく
                        {
                            LanteVo.Common.JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = LanteVo.Common.JigStoreCmdResponse.Diag.ReferenceNumber.Data;
                        }
                        else
                        {
                            LanteVo.Common.JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = "NoCmtData";
                        }
                    }
                }
                #endregion
                // Logged on every run, including runs where the file-name value was set earlier
                // and left untouched.
                LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Repair Style:" + LanteVo.Common.JigStoreCmdResponse.Common.RepairStyle.Data);
                LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Reference Number For File Name:" + LanteVo.Common.JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data);
            }
            catch (Common.JigCustomException)
            {
                // The error code is logged first, then the original JigCustomException is rethrown
                // unchanged.
                ErrorCodeOutput(parsedResult);
                throw;
            }
            catch (Exception ex)
            {
                // Covers deserialization errors, short or missing data, a missing KouteiFlag or a
                // failed Substring. Each is logged and wrapped, so callers see one exception type.
                ErrorCodeOutput(parsedResult);

                LanteVo.Common.JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }
        /// <summary>
        /// ResponseMessagePackからのエラーアウトを設定する
        /// </summary>
        /// <param name="resultMsgPack">受領データ</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // The message part always stays empty; only the error code is passed on.
            var errCode = string.Empty;
            var message = string.Empty;
            // Without a parsed command block or an error code, SetErrorPrintDetail still runs,
            // with empty strings.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // "x8" gives eight lowercase hex digits, so a code of 0x1F becomes "0x0000001f".
                // The log line below uses the same digits without the prefix.
                errCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(errCode, message);
        }
        #region MessagePackClass
        /// <summary>
        /// 送付データのパラメータ部
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// String keys make the request parameter serialize as a map with the names "offset"
            /// and "size".
            /// </summary>
            [Key("offset")]
            public int? Offset { get; set; }
            [Key("size")]
            public int? Size { get; set; }
        }
        /// <summary>
        /// 受領データのパラメータ部
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// Raw block whose fixed offsets JudgeResponseData reads.
            /// </summary>
            [Key("data")]
            public byte[] Data { set; get; }
        }


        /// <summary>
        /// コマンドブロック部(送付データ用)
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// Sent under "parameter", next to the fields inherited from RequestCommandBlock.
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }
        /// <summary>
        /// コマンドブロック部(受領データ用)
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
        #endregion
        #endregion
        #endregion
    }
}
