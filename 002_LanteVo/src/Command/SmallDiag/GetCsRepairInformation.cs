/*
 * Reads an 80-byte repair-information block through the small diagnostic channel and unpacks fixed
 * positions in it. These are an NVS reference number (bytes 0-19), reference time (20-23), symptom
 * code (24), commit flags (25) and commit counter (26), then an MCB reference number (32-51) and
 * reference time (52-55). Reference numbers are ASCII with trailing NULs trimmed, and times are
 * seconds added to 2012-01-01 00:00:00. A reference number or time whose bytes are all 0xFF is
 * only logged as invalid. Decoded values go into JigStoreCmdResponse.Diag, and the symptom key and
 * the file-name reference number are filled into JigStoreCmdResponse.Common only while still
 * empty. Choosing the file-name reference number can read the stored process flag, so
 * ControlCsProcessFlag must have stored it first on that path.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;
using static LanteVo.Common.JigStoreCmdResponse;
using MessagePack;
using System;
using System.Data;
using System.Linq;
using System.Text;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// CS：修理情報取得クラス
    /// </summary>
    class GetCsRepairInformation : SmallDiagBase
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
        public GetCsRepairInformation(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand)
        {
        }

        /// <summary>
        /// リクエストデータ作成
        /// </summary>
        /// <param name="requestData">小規模カスタマイズ診断機能の電文作成要求クラス</param>
        /// <returns>MessagePackでシリアライズした送信データ</returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The class name is sent as the command name.
            string commandName = this.GetType().Name;
            // The request is fixed at 80 bytes from offset 0; requestData supplies only the
            // command version.
            RequestParameter requestParameter = new RequestParameter()
            {
                Offset = 0,
                Size = 80,
            };
            RequestMsgPackCmdBlock requestCmd = new RequestMsgPackCmdBlock()
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = requestParameter,
            };
            // Contractless resolver for the request, matching the other small diagnostic commands
            // here.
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
            // Starts as an instance so the catch blocks can pass it to ErrorCodeOutput even if
            // deserialization throws.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // 受信したMessagePackをデシリアライズする
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // 処理終了判定
                this.JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                //NVSの「Reference Number」(offset:0x0DA4) [30Byte : ASCII]から20Byte[ASCII]取得
                var bufReferenceNumber = new byte[20];
                // Copies bytes 0-19. Array.Copy throws when Data is null or too short, and that
                // ends up as a wrapped parse error. Reads here go up to byte 55, so at least 56
                // bytes are needed.
                Array.Copy(resultMsgPack.CommandBlock.Parameter.Data, bufReferenceNumber, bufReferenceNumber.Length);

                // All 0xFF marks an unset field; ReferenceNumber.Data is then not overwritten and
                // keeps any earlier value.
                if (bufReferenceNumber.All(value => value == 0xff))
                {
                    JigLogManager.Instance.SetInfoAsync("Reference Number is invalid (ALL FF).");
                }
                else
                {
                    //20Byte[ASCII]化
                    string strReferenceNumber = Encoding.ASCII.GetString(bufReferenceNumber);
                    // ASCII decoding and trimming of trailing NUL padding: "AB12" followed by 16
                    // zero bytes is stored as "AB12". Bytes above 0x7F decode as '?'.
                    JigStoreCmdResponse.Diag.ReferenceNumber.Data = strReferenceNumber.TrimEnd('\0');
                    JigLogManager.Instance.SetInfoAsync("ReferenceNumber(NVS):" + JigStoreCmdResponse.Diag.ReferenceNumber.Data);
                }

                //NVSの「Reference Time」(offset:0x0DC4) [4Byte : Numeric]から4Byte[Numeric]取得
                var bufReferenceTime = new byte[4];
                // Bytes 20-23 go into a separate buffer; the source index 20 follows directly
                // after the reference number.
                Array.Copy(resultMsgPack.CommandBlock.Parameter.Data, 20, bufReferenceTime, 0, bufReferenceTime.Length);

                if (bufReferenceTime.All(value => value == 0xff))
                {
                    JigLogManager.Instance.SetInfoAsync("Elapsed time is invalid (0xffffffff).");
                }
                else
                {
                    //4Byte[Numeric]化
                    int iElapsedTime = bufReferenceTime.ToInt32();
                    JigLogManager.Instance.SetInfoAsync("Elapsed time from 2012/UTC(NVS):" + iElapsedTime);

                    // Seconds are counted from 2012-01-01 00:00:00, so 86400 gives 2012-01-02
                    // 00:00:00. The time is only logged, not stored.
                    DateTime ReferenceTime = new DateTime(2012, 1, 1, 0, 0, 0).AddSeconds(iElapsedTime);
                    JigLogManager.Instance.SetInfoAsync("Reference time/UTC(NVS):" + ReferenceTime);
                }

                //NVSの「Symptom Code」(offset:0x0DD8) [1Byte : Numeric]から1Byte[Numeric]取得
                var bufSymptom = new byte[1];
                // Byte 24 holds the symptom code.
                Array.Copy(resultMsgPack.CommandBlock.Parameter.Data, 24, bufSymptom, 0, bufSymptom.Length);

                // Stored before the validity check, so the value 0xFF is kept in SymptomCode as
                // well.
                JigStoreCmdResponse.Diag.SymptomCode.Data = bufSymptom[0];
                if (bufSymptom[0] == 0xff)
                {
                    JigLogManager.Instance.SetInfoAsync("SymptomCode(Value) is invalid (0xff).");
                }
                else
                {
                    // Reverse lookup by value, where the first dictionary entry with this value
                    // wins. With no match, FirstOrDefault returns a default pair whose Key is
                    // null, which logs as empty.
                    var symptom = JigStoreCmdResponse.Common.SymptomCodeDic.Data.FirstOrDefault(c => c.Value == bufSymptom[0]);
                    string symptomStr = symptom.Key;

                    JigLogManager.Instance.SetInfoAsync("SymptomCode(Key):" + symptomStr);
                    JigLogManager.Instance.SetInfoAsync("SymptomCode(Value):" + JigStoreCmdResponse.Diag.SymptomCode.Data.ToString());

                    // Filled only while empty, so the first non-empty symptom key stays; a null
                    // key from a failed lookup leaves it empty.
                    if(string.IsNullOrEmpty(JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data))
                    {
                        JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data = symptomStr;
                    }
                }

                //NVSの「Commit Flags」(offset:0x0DD9) [1Byte : Numeric]から1Byte[Numeric]取得
                var bufCmtFlag = new byte[1];
                // Byte 25 holds the commit flags, which are only logged.
                Array.Copy(resultMsgPack.CommandBlock.Parameter.Data, 25, bufCmtFlag, 0, bufCmtFlag.Length);

                //1Byte[Numeric]化
                string strCmtFlag = bufCmtFlag.ToByteString();
                JigLogManager.Instance.SetInfoAsync("Commit Flag:" + strCmtFlag);

                //NVSの「Commit Counter」(offset:0x0DDA) [1Byte : Numeric]から1Byte[Numeric]取得
                var bufCmtCount = new byte[1];
                Array.Copy(resultMsgPack.CommandBlock.Parameter.Data, 26, bufCmtCount, 0, bufCmtCount.Length);

                // Byte 26 is stored raw.
                byte bufInteCmtCounter = bufCmtCount[0];
                JigStoreCmdResponse.Diag.CmtCount.Data = bufInteCmtCounter;
                JigLogManager.Instance.SetInfoAsync($"JigStoreCmdResponse.Diag.CmtCount.Data(NVS): {bufInteCmtCounter}");
                // The displayed count is the counter plus one cast to byte, so a raw 255 is shown
                // as 0.
                JigLogManager.Instance.SetInfoAsync($"Commit Count: {(byte)(bufInteCmtCounter + 1)}");

                //MCBの「Reference Number」(offset:0x0DE0) [30Byte : ASCII]から20Byte[ASCII]取得
                var bufReferenceNumberMCB_NVS = new byte[20];
                // Bytes 32-51; bytes 27-31 are not read.
                Array.Copy(resultMsgPack.CommandBlock.Parameter.Data, 32, bufReferenceNumberMCB_NVS, 0, bufReferenceNumberMCB_NVS.Length);

                // Same all-0xFF rule as the NVS reference number; ReferenceNumberMcb.Data then
                // keeps any earlier value.
                if (bufReferenceNumberMCB_NVS.All(value => value == 0xff))
                {
                    JigLogManager.Instance.SetInfoAsync("Reference Number(MCB/NVS) is invalid (ALL FF).");
                }
                else
                {
                    //20Byte[ASCII]化
                    string strReferenceNumberMCB_NVS = Encoding.ASCII.GetString(bufReferenceNumberMCB_NVS);
                    JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data = strReferenceNumberMCB_NVS.TrimEnd('\0');
                    JigLogManager.Instance.SetInfoAsync("ReferenceNumber(MCB/NVS):" + JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data);
                }

                //MCBの「Reference Time」(offset:0x0DF4) [4Byte : Numeric]から4Byte[Numeric]取得
                var bufReferenceTimeMCB_NVS = new byte[4];
                // Bytes 52-55 are the last bytes read; the rest of the 80-byte block is not used
                // here.
                Array.Copy(resultMsgPack.CommandBlock.Parameter.Data, 52, bufReferenceTimeMCB_NVS, 0, bufReferenceTimeMCB_NVS.Length);

                if (bufReferenceTimeMCB_NVS.All(value => value == 0xff))
                {
                    JigLogManager.Instance.SetInfoAsync("Elapsed time(MCB) is invalid (0xffffffff).");
                }
                else
                {
                    //4Byte[Numeric]化
                    int iElapsedTime_MCB_NVS = bufReferenceTimeMCB_NVS.ToInt32();
                    JigLogManager.Instance.SetInfoAsync("Elapsed time(MCB) from 2012/UTC(NVS):" + iElapsedTime_MCB_NVS);

                    // Same 2012 epoch as the NVS time, and likewise only logged.
                    var ReferenceTime = new DateTime(2012, 1, 1, 0, 0, 0).AddSeconds(iElapsedTime_MCB_NVS);
                    JigLogManager.Instance.SetInfoAsync("Reference time(MCB)/UTC(NVS):" + ReferenceTime);
                }

                // ファイル名用の参照項目
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data))
                {
                    // 保存されているかチェック
                    if (JigStoreCmdResponse.Common.RepairStyle.Data == "MCBRepair")
                    {
                        // MCB repairs use the MCB reference number, or "NA" when none is stored.
                        if (string.IsNullOrEmpty(JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data))
                        {
                            JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = "NA";
                        }
                        else
                        {
                            JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data;
                        }
                    }
                    else
                    {
                        // Other repair styles use the NVS reference number, or "NA" when none is
                        // stored, including when this block's bytes were all 0xFF and no earlier
                        // value exists.
                        if (string.IsNullOrEmpty(JigStoreCmdResponse.Diag.ReferenceNumber.Data))
                        {
                            JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = "NA";
                        }
                        else
                        {

                            // 保存されているかチェック
                            if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KouteiFlag.Data))
                            {
                                JigLogManager.Instance.SetErrorAsync("KouteiFlag is not set.");
                                // Thrown inside the try, so the generic catch outputs the error
                                // code, logs it and rethrows it wrapped in JigCustomException.
                                throw new ArgumentException("KouteiFlag is not set.");
                            }

                            // Same address arithmetic as ArbitraryBase.JudgeKouteiFlagCS: 0x018D -
                            // 0x0180 = 13, times two gives character index 26. Characters 26-27 of
                            // the stored flag string are read, and a shorter string makes
                            // Substring throw.
                            decimal srt = int.Parse("0180", System.Globalization.NumberStyles.AllowHexSpecifier);           // アドレス開始
                            decimal ofst = int.Parse("018D", System.Globalization.NumberStyles.AllowHexSpecifier) - srt; // オフセットアドレスに変換
                            int ofstHex = Convert.ToInt32(ofst * 2);
                            int flagLength = 2;
                            string zissekiFlag = JigStoreCmdResponse.Common.KouteiFlag.Data.Substring(ofstHex, flagLength);

                            JigLogManager.Instance.SetInfoAsync("ZissekiFlag :" + zissekiFlag);

                            // 判定
                            if (zissekiFlag == "02")
                            {
                                // Only an exact, case-sensitive "02" uses the reference number;
                                // any other value, "2" or "12" included, stores "NoCmtData".
                                JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = JigStoreCmdResponse.Diag.ReferenceNumber.Data;
                            }
                            else
                            {
                                JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = "NoCmtData";
                            }
                        }
                    }
                }

                // Logged on every successful call, even when the file-name value was set by an
                // earlier call and left untouched here.
                JigLogManager.Instance.SetInfoAsync("Repair Style:" + JigStoreCmdResponse.Common.RepairStyle.Data);
                JigLogManager.Instance.SetInfoAsync("Reference Number For File Name:" + JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data);
            }
            catch (JigCustomException JigEx)
            {
                // Writes the device error code first, then rethrows unchanged.
                this.ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch(Exception e)
            {
                // Other failures, such as a short or missing Data array or a missing process flag,
                // also write the error code before being wrapped.
                this.ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// SmallDiagエラーコード出力処理
        /// </summary>
        /// <param name="resultMsgPack">SmallDiag側のレスポンスデータ</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            var smallDiagErrorCode = string.Empty;
            // This second code stays empty in this class but is passed on with the first.
            var IVICErrorCode = string.Empty;

            // A missing CommandBlock skips the code and leaves it empty.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // Eight lowercase hex digits after 0x, for example "0x000000ff" for 255.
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
            /// <summary>取得するデータのオフセット</summary>
            [Key("offset")]
            public int? Offset { get; set; }
            /// <summary>取得するデータのサイズ</summary>
            [Key("size")]
            public int? Size { get; set; }
        }

        /// <summary>
        /// レスポンスパラメータクラス
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class ResponseParameter
        {
            /// <summary>取得したデータ</summary>
            [Key("data")]
            public byte[] Data { get; set; }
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
