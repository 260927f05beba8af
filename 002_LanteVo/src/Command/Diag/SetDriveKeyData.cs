/*
 * Writes one stored key or host revocation list to the device over the DIAG interface, chosen by
 * the request's KeyType. The public method connects, picks one of five builders that reads hex
 * text from JigStoreCmdResponse.Picsy, converts it to bytes and packs it as a MessagePack command,
 * then sends it with a length header and reads the length-prefixed reply, fetching the final
 * result while the device reports it is running. The reply is status-checked, and on failure the
 * device's error code and any per-field detail codes are logged, printed and attached to the
 * thrown JigCustomException as dialog messages. Any failure after connecting runs the error
 * shutdown, and the finally block disconnects.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MessagePack;
using MessagePack.Resolvers;
using LanteVo.Common;
using JigJson = LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// SetDriveKeyData のクラスです。
    /// </summary>
    internal class SetDriveKeyData : DiagBase
    {
        #region フィールド定数
        /// <summary>
        /// KeyType values recognized by SetDriveKeyDataRequestAndResponse; each selects exactly one
        /// request builder, and matching is exact and case-sensitive.
        /// </summary>
        private const string DriveKeyData = "DriveKey";
        private const string DrivePairingKeyData = "DrivePairingKey";
        private const string DriveAvKeyData = "DriveAvKey";
        private const string AacsHrlData = "AacsHrl";
        private const string Aacs2HrlData = "Aacs2Hrl";
        #endregion

        #region コンストラクタ
        /// <summary>
        /// SetDriveKeyData クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="diagCommand">DiagCommand インスタンス</param>
        public SetDriveKeyData(DiagCommand diagCommand) : base(diagCommand)
        {
        }
        #endregion

        #region プロパティ
        /// <summary>request Data set</summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // Reading this delegate property throws NotSupportedException; this command runs
                // only through SetDriveKeyDataRequestAndResponse.
                throw new NotSupportedException();
            }
        }

        /// <summary>response Data set</summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                // Same as the request delegate: reading it throws.
                throw new NotSupportedException();
            }
        }
        #endregion

        #region パブリックメソッド
        /// <summary>
        /// SetDriveKeyDataのリクエストとレスポンスメソッドをします。
        /// </summary>
        /// <param name="reqData">JSONリクエスト情報</param>
        /// <param name="resData">JSONレスポンス情報</param>
        public async Task SetDriveKeyDataRequestAndResponse(JigJson.SetDriveKeyData reqData, JigJson.ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = "SetDriveKeyDataRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // Connect failures are wrapped and rethrown before the main try, so no error shutdown
            // or disconnect follows them.
            try
            {
                // DIAG-I/F接続処理を実行
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            try
            {
                // Stays null only on the unknown-KeyType branch, which throws before it could be
                // used.
                byte[] reqMsgPack = null;
                // string.Equals compares ordinally and case-sensitively, so "drivekey" falls to
                // the error branch; a null KeyType throws here, inside the try, and also goes
                // through the error shutdown.
                if (reqData.KeyType.Equals(DriveKeyData))
                {
                    reqMsgPack = SetDriveKeyRequestDataRequestDataSet(reqData);
                }
                else if (reqData.KeyType.Equals(DrivePairingKeyData))
                {
                    reqMsgPack = SetDrivePairingKeyRequestDataRequestDataSet(reqData);
                }
                else if (reqData.KeyType.Equals(DriveAvKeyData))
                {
                    reqMsgPack = SetDriveAvKeyRequestDataRequestDataSet(reqData);
                }
                else if (reqData.KeyType.Equals(AacsHrlData))
                {
                    reqMsgPack = SetAacsHrlRequestDataRequestDataSet(reqData);
                }
                else if (reqData.KeyType.Equals(Aacs2HrlData))
                {
                    reqMsgPack = SetAacs2HrlRequestDataRequestDataSet(reqData);
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set in json file.");
                    // Thrown inside the try, so an unrecognized KeyType still triggers
                    // ShutdownOnError and the disconnect even though nothing was sent.
                    throw new ArgumentException("Data is not set in json file.");
                }
                

                // Same framing as the other DIAG requests: the length header is prefixed before
                // writing.
                byte[] reqMsgPackWithLength = AddPacketLength(reqMsgPack);

                // 送るデータ数を書き出し
                await DiagCommand.DataWriteAsync(reqMsgPackWithLength);

                //まずは送られてくるデータ数を確認する
                byte[] b = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                //先頭のヘッダーを確認して残りのデータ数を計算
                if (!PacketLength.SequenceEqual(b.Take(PacketLength.Length)))
                {
                    JigLogManager.Instance.SetErrorAsync("Response header data was wrong.");
                    // A header mismatch aborts before the body is read; the message is logged here
                    // because the outer catch only wraps the exception.
                    throw new ArgumentException("Response header data was wrong.");
                }

                // The length bytes after the header are reversed before BitConverter, so on a
                // little-endian host they read big-endian: 00 00 00 40 gives 64, the number of
                // body bytes read next.
                var resultLength = BitConverter.ToInt32(b.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + resultLength);

                //先ほど求めた残りのデータ数を送ってもらう
                byte[] resultMsgPack = await DiagCommand.DataReadBinaryAsync(resultLength);

                // Generic decode only to read Status and Command; the detail error codes are
                // decoded later from the final bytes.
                var resultMsgPackData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resultMsgPack, StandardResolverAllowPrivate.Instance);

                if (resultMsgPackData.CommandBlock.Status.Equals(RunningStatus))
                {
                    // A running status means the result isn't ready yet; ResponseGetResult returns
                    // the finished reply for the same command name, which replaces the first one.
                    resultMsgPack = await ResponseGetResult(resultMsgPackData.CommandBlock.Command);
                }
                
                // JSONをそれに合わせて置き換える処理を記載
                SetDriveKeyRequestDataResponseDataSet(reqData, resultMsgPack, resData);
            }
            catch (Exception ex)
            {
                // ShutdownOnError updates resData before the exception propagates;
                // JigCustomExceptions from the builders are wrapped once more here.
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                // Logged before the disconnect so the End line appears even when disconnecting
                // throws; an exception thrown from this finally replaces any exception already
                // propagating.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                try
                {
                    //Diag通信終了
                    await Disconnect();
                }
                catch (Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }
        }
        #endregion

        #region プライベートメソッド
        /// <summary>
        /// SetDriveKeyDataのリクエストメソッドを作成します。
        /// </summary>
        /// <param name="requestData">JSONのリクエスト</param>
        /// <returns>バイト配列（Diagのリクエスト）</returns>
        private byte[] SetDriveKeyRequestDataRequestDataSet(JigJson.SetDriveKeyData requestData)
        {
            // Used as the command name, "SetDriveKeyData" for every key type; the device tells the
            // types apart only by the parameter key inside the MessagePack map.
            var className = GetType().Name;

            byte[] driveKeyData = null;

            try
            {
                // The key comes from JigStoreCmdResponse, not from the JSON request; only
                // CommandVersion is taken from requestData.
                if (JigStoreCmdResponse.Picsy.AuthDriveKey.Data != null)
                {
                    driveKeyData = JigStoreCmdResponse.Picsy.AuthDriveKey.Data.HexChange2Byte();
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("AuthDriveKey is not set.");
                    // Wrapped into a JigCustomException by the catch at the end of this method.
                    throw new ArgumentException("AuthDriveKey is not set.");
                }

                var newReqData = new DriveKeyDataRequestParameter
                {
                    DriveKeyData = driveKeyData,
                };

                // The command block holds a reference to newReqData, so changes made to newReqData
                // after serialization don't reach the bytes sent.
                var newReqCommandBlock = new DriveKeyDataRequestMsgPackCmdBlock
                {
                    Command = className,
                    CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                    Parameter = newReqData
                };

                // Serialized before the log copy below is shortened; reversing the order would
                // send the shortened key to the device.
                var newReqMsgPack = MessagePackSerializer.Serialize(CreateMessagePack(newReqCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);

                // ログ出力を変更
                if (JigStoreCmdResponse.Picsy.AuthDriveKey.Data != null && JigStoreCmdResponse.Picsy.AuthDriveKey.Data.Length > ParameterLogMax * 2)
                {
                    // For logging only: each byte is two hex characters, so keeping
                    // ParameterLogMax * 2 characters logs the first ParameterLogMax bytes; with a
                    // ParameterLogMax of 16, a 64-character key is logged as 16 bytes instead of
                    // 32.
                    newReqData.DriveKeyData = JigStoreCmdResponse.Picsy.AuthDriveKey.Data.Substring(0, ParameterLogMax * 2).HexChange2Byte();
                }
                // Logs the possibly shortened parameter; the returned bytes still carry the full
                // key.
                ParameterLogOutput(newReqData);

                return newReqMsgPack;
            }
            catch (JigCustomException)
            {
                // JigCustomExceptions pass through unchanged; any other exception, including the
                // ArgumentException for missing data, is wrapped.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// SetDriveKeyDataのリクエストメソッドを作成します。
        /// </summary>
        /// <param name="requestData">JSONのリクエスト</param>
        /// <returns>バイト配列（Diagのリクエスト）</returns>
        private byte[] SetDrivePairingKeyRequestDataRequestDataSet(JigJson.SetDriveKeyData requestData)
        {
            var className = GetType().Name;

            byte[] drivePairingKeyData = null;

            try
            {
                // Same pattern as the drive key builder but reads AuthPairing; a missing value
                // throws and is wrapped by this method's catch.
                if (JigStoreCmdResponse.Picsy.AuthPairing.Data != null)
                {
                    drivePairingKeyData = JigStoreCmdResponse.Picsy.AuthPairing.Data.HexChange2Byte();
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("AuthDrivePairingKey is not set.");
                    throw new ArgumentException("AuthDrivePairingKey is not set.");
                }
                
                var newReqData = new DrivePairingKeyDataRequestParameter
                {
                    DrivePairingKeyData = drivePairingKeyData,
                };

                var newReqCommandBlock = new DrivePairingKeyDataRequestMsgPackCmdBlock
                {
                    Command = className,
                    CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                    Parameter = newReqData
                };

                // Serialized while newReqData still holds the full pairing key; the log copy is
                // cut down only afterwards.
                var newReqMsgPack = MessagePackSerializer.Serialize(CreateMessagePack(newReqCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);

                // ログ出力を変更
                if (JigStoreCmdResponse.Picsy.AuthPairing.Data != null && JigStoreCmdResponse.Picsy.AuthPairing.Data.Length > ParameterLogMax * 2)
                {
                    // Keeps the first ParameterLogMax * 2 hex characters, that is ParameterLogMax
                    // bytes, for the log entry only.
                    newReqData.DrivePairingKeyData = JigStoreCmdResponse.Picsy.AuthPairing.Data.Substring(0, ParameterLogMax * 2).HexChange2Byte();
                }
                ParameterLogOutput(newReqData);

                return newReqMsgPack;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// SetDriveKeyDataのリクエストメソッドを作成します。
        /// </summary>
        /// <param name="requestData">JSONのリクエスト</param>
        /// <returns>バイト配列（Diagのリクエスト）</returns>
        private byte[] SetDriveAvKeyRequestDataRequestDataSet(JigJson.SetDriveKeyData requestData)
        {
            var className = GetType().Name;

            byte[] driveAvKeyData = null;

            try
            {
                // Reads AuthAvKey; a null value leads to the ArgumentException below, which
                // becomes a JigCustomException in this method's catch.
                if (JigStoreCmdResponse.Picsy.AuthAvKey.Data != null)
                {
                    driveAvKeyData = JigStoreCmdResponse.Picsy.AuthAvKey.Data.HexChange2Byte();
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("AuthDriveAVKey is not set.");
                    throw new ArgumentException("AuthDriveAVKey is not set.");
                }
                
                var newReqData = new DriveAvKeyDataRequestParameter
                {
                    DriveAvKeyData = driveAvKeyData,
                };

                var newReqCommandBlock = new DriveAvKeyDataRequestMsgPackCmdBlock
                {
                    Command = className,
                    CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                    Parameter = newReqData
                };

                // Serialized first so the device receives the whole AV key.
                var newReqMsgPack = MessagePackSerializer.Serialize(CreateMessagePack(newReqCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);

                // ログ出力を変更
                if (JigStoreCmdResponse.Picsy.AuthAvKey.Data != null && JigStoreCmdResponse.Picsy.AuthAvKey.Data.Length > ParameterLogMax * 2)
                {
                    // Log copy only: shortened to ParameterLogMax bytes when the hex text is
                    // longer than ParameterLogMax * 2 characters; text of exactly that length is
                    // logged whole.
                    newReqData.DriveAvKeyData = JigStoreCmdResponse.Picsy.AuthAvKey.Data.Substring(0, ParameterLogMax * 2).HexChange2Byte();
                }
                ParameterLogOutput(newReqData);

                return newReqMsgPack;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// SetDriveKeyDataのリクエストメソッドを作成します。
        /// </summary>
        /// <param name="requestData">JSONのリクエスト</param>
        /// <returns>バイト配列（Diagのリクエスト）</returns>
        private byte[] SetAacsHrlRequestDataRequestDataSet(JigJson.SetDriveKeyData requestData)
        {
            var className = GetType().Name;

            byte[] aacsHrl = null;

            try
            {
                // The AACS host revocation list is read as hex text and sent whole under the
                // "aacsHrl" key.
                if (JigStoreCmdResponse.Picsy.HostRevocationListAacs.Data != null)
                {
                    aacsHrl = JigStoreCmdResponse.Picsy.HostRevocationListAacs.Data.HexChange2Byte();
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("HostRevocationList AACS is not set.");
                    throw new ArgumentException("HostRevocationList AACS is not set.");
                }

                var newReqData = new AacsHrlDataRequestParameter
                {
                    AacsHrl = aacsHrl,
                };

                var newReqCommandBlock = new AacsHrlDataRequestMsgPackCmdBlock
                {
                    Command = className,
                    CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                    Parameter = newReqData
                };

                // Serialized before the log copy is shortened, so the full list is sent.
                var newReqMsgPack = MessagePackSerializer.Serialize(CreateMessagePack(newReqCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);

                // ログ出力を変更
                if (JigStoreCmdResponse.Picsy.HostRevocationListAacs.Data != null && JigStoreCmdResponse.Picsy.HostRevocationListAacs.Data.Length > ParameterLogMax * 2)
                {
                    // Only the first ParameterLogMax bytes of a longer list go to the log.
                    newReqData.AacsHrl = JigStoreCmdResponse.Picsy.HostRevocationListAacs.Data.Substring(0, ParameterLogMax * 2).HexChange2Byte();
                }
                ParameterLogOutput(newReqData);

                return newReqMsgPack;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// SetDriveKeyDataのリクエストメソッドを作成します。
        /// </summary>
        /// <param name="requestData">JSONのリクエスト</param>
        /// <returns>バイト配列（Diagのリクエスト）</returns>
        private byte[] SetAacs2HrlRequestDataRequestDataSet(JigJson.SetDriveKeyData requestData)
        {
            var className = GetType().Name;

            byte[] aacs2Hrl = null;

            try
            {
                // Same as the AACS builder but reads HostRevocationListAacs2 and packs it under
                // the "aacs2Hrl" key.
                if (JigStoreCmdResponse.Picsy.HostRevocationListAacs2.Data != null)
                {
                    aacs2Hrl = JigStoreCmdResponse.Picsy.HostRevocationListAacs2.Data.HexChange2Byte();
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("HostRevocationList AACS2.0 is not set.");
                    throw new ArgumentException("HostRevocationList AACS2.0 is not set.");
                }

                var newReqData = new Aacs2HrlDataRequestParameter
                {
                    Aacs2Hrl = aacs2Hrl,
                };

                var newReqCommandBlock = new Aacs2HrlDataRequestMsgPackCmdBlock
                {
                    Command = className,
                    CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                    Parameter = newReqData
                };

                // Serialized with the full list before the log copy is shortened.
                var newReqMsgPack = MessagePackSerializer.Serialize(CreateMessagePack(newReqCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);

                // ログ出力を変更
                if (JigStoreCmdResponse.Picsy.HostRevocationListAacs2.Data != null && JigStoreCmdResponse.Picsy.HostRevocationListAacs2.Data.Length > ParameterLogMax * 2)
                {
                    // Log copy only, shortened to ParameterLogMax bytes.
                    newReqData.Aacs2Hrl = JigStoreCmdResponse.Picsy.HostRevocationListAacs2.Data.Substring(0, ParameterLogMax * 2).HexChange2Byte();
                }
                ParameterLogOutput(newReqData);

                return newReqMsgPack;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// JSONのレスポンスを作成します。
        /// </summary>
        /// <param name="requestData">JSONのリクエスト</param>
        /// <param name="msgPack">バイト配列（Diagのレスポンス）</param>
        /// <param name="responseData">JSONのレスポンス</param>
        private void SetDriveKeyRequestDataResponseDataSet(JigJson.SetDriveKeyData requestData, byte[] msgPack, JigJson.ResponseData responseData)
        {
            // An empty instance gives ErrorCodeOutput something to inspect if deserialization
            // throws; its null CommandBlock is handled by the null-conditional checks there.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // Decoded with the command-specific block so the detailErrorCode map is available
                // to ErrorCodeOutput.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);

                // Status 判定処理
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException jex)
            {
                // Error Code 判定処理
                ErrorCodeOutput(resultMsgPack, ref jex);
                // ErrorCodeOutput attaches dialog messages to jex, the same object this throw
                // rethrows, so the caller sees them with the original stack trace.
                throw;
            }
            catch (Exception ex)
            {
                // Wrapped before ErrorCodeOutput runs so the detail messages land on the exception
                // that is finally thrown.
                JigCustomException cex = new JigCustomException(ex);
                ErrorCodeOutput(resultMsgPack, ref cex);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw cex;
            }
        }

        /// <summary>
		/// エラーコードのアウトプットメソッドです。
		/// </summary>
		/// <param name="resultMsgPack">結果のmsgpack</param>
		/// <param name="cex">失敗した場合のカスタムexception</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex)
        {
            var num = string.Empty;
            string errorDetail = string.Empty;
            // num becomes "0x" plus eight lowercase hex digits when the device sent a code, for
            // example "0x00000005" for 5, and stays empty otherwise.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                num = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // Each of the four detail fields is reported only if present; a reply with no
            // detailErrorCode map leaves errorDetail empty.
            if (resultMsgPack.CommandBlock?.DetailError != null)
            {
                // This order fixes the order of lines in errorDetail and of dialog messages on the
                // exception.
                OutputDetailErrorCode("DriveKeyData", resultMsgPack.CommandBlock.DetailError.DriveKeyData, ref cex, ref errorDetail);
                OutputDetailErrorCode("DrivePairingKeyData", resultMsgPack.CommandBlock.DetailError.DrivePairingKeyData, ref cex, ref errorDetail);
                OutputDetailErrorCode("DriveAvKeyData", resultMsgPack.CommandBlock.DetailError.DriveAvKeyData, ref cex, ref errorDetail);
                OutputDetailErrorCode("HostRevocationList", resultMsgPack.CommandBlock.DetailError.HostRevocationList, ref cex, ref errorDetail);
            }

            // Called even when both strings are empty.
            JigExtensions.SetErrorPrintDetail(num, errorDetail);
        }

        /// <summary>個別のエラーコードの内部情報を出力</summary>
        /// <param name="detailErrorCodeKey">DetailErrorCodeのキー名</param>
        /// <param name="detailErrorCode">指定キーのDetailErrorCode値</param>
        /// <param name="ex">対象のカスタムエクセプション</param>
        /// <param name="errorDetail">エラー詳細情報文字列</param>
        private static void OutputDetailErrorCode(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errorDetail)
        {
            // An absent field adds nothing to the text, the log or the exception.
            if (detailErrorCode == null)
            {
                return;
            }

            var detailErrorCodeHex = "0x" + detailErrorCode.Value.ToString("x8");
            // Each entry ends in a newline, so two codes give "Detail
            // Error(DriveKeyData):0x00000005\nDetail Error(HostRevocationList):0x00000010\n".
            errorDetail += "Detail Error(" + detailErrorCodeKey + "):" + detailErrorCodeHex + "\n";
            JigLogManager.Instance.SetErrorAsync("Detail Error(" + detailErrorCodeKey + "):" + detailErrorCodeHex);
            // The maker returns a level and message pair for this key and hex code; both go onto
            // the exception as an individual dialog message.
            var ngDialogMsg = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, detailErrorCodeHex);
            var ngDialogMsgLevel = ngDialogMsg.Item1;
            var ngDialogMsgMessage = ngDialogMsg.Item2;
            // The exception is a reference type, so the caller's exception object receives this
            // message.
            ex.AddNgDialogIndividualMessage(ngDialogMsgLevel, ngDialogMsgMessage, true);
        }
        #endregion

        #region メッセージパック クラス
        /// <summary>詳細エラーコードのパック</summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            /// <summary>パック情報「driveKeyData」</summary>
            [Key("driveKeyData")]
            public int? DriveKeyData { get; set; }
            /// <summary>パック情報「drivePairingKeyData」</summary>
            [Key("drivePairingKeyData")]
            public int? DrivePairingKeyData { get; set; }
            /// <summary>パック情報「driveAvKeyData」</summary>
            [Key("driveAvKeyData")]
            public int? DriveAvKeyData { get; set; }
            /// <summary>パック情報「hostRevocationList」</summary>
            [Key("hostRevocationList")]
            public int? HostRevocationList { get; set; }
        }

        /// <summary>リクエストパラメーターのパック（DriveKeyData）</summary>
        [MessagePackObject]
        protected sealed class DriveKeyDataRequestParameter
        {
            /// <summary>パック情報「DriveKeyData」</summary>
            [Key("driveKeyData")]
            public byte[] DriveKeyData { get; set; }
        }

        /// <summary>リクエストパラメーターのパック（DrivePairingKeyData）</summary>
        [MessagePackObject]
        protected sealed class DrivePairingKeyDataRequestParameter
        {
            /// <summary>パック情報「DrivePairingKeyData」</summary>
            [Key("drivePairingKeyData")]
            public byte[] DrivePairingKeyData { get; set; }
        }

        /// <summary>リクエストパラメーターのパック（DriveAvKeyData）</summary>
        [MessagePackObject]
        protected sealed class DriveAvKeyDataRequestParameter
        {
            /// <summary>パック情報「DriveAvKeyData」</summary>
            [Key("driveAvKeyData")]
            public byte[] DriveAvKeyData { get; set; }
        }

        /// <summary>リクエストパラメーターのパック（AacsHrl）</summary>
        [MessagePackObject]
        protected sealed class AacsHrlDataRequestParameter
        {
            /// <summary>パック情報「AacsHrl」</summary>
            [Key("aacsHrl")]
            public byte[] AacsHrl { get; set; }
        }

        /// <summary>リクエストパラメーターのパック（Aacs2Hrl）</summary>
        [MessagePackObject]
        protected sealed class Aacs2HrlDataRequestParameter
        {
            /// <summary>パック情報「Aacs2Hrl」</summary>
            [Key("aacs2Hrl")]
            public byte[] Aacs2Hrl { get; set; }
        }

        /// <summary>リクエストコマンドブロック（DriveKeyData）のパック</summary>
        [MessagePackObject]
        protected sealed class DriveKeyDataRequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>パック情報「Parameter」</summary>
            [Key("parameter")]
            public DriveKeyDataRequestParameter Parameter { get; set; }
        }

        /// <summary>リクエストコマンドブロック（DrivePairingKeyData）のパック</summary>
        [MessagePackObject]
        protected sealed class DrivePairingKeyDataRequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>パック情報「Parameter」</summary>
            [Key("parameter")]
            public DrivePairingKeyDataRequestParameter Parameter { get; set; }
        }

        /// <summary>リクエストコマンドブロック（DriveAvKeyData）のパック</summary>
        [MessagePackObject]
        protected sealed class DriveAvKeyDataRequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>パック情報「Parameter」</summary>
            [Key("parameter")]
            public DriveAvKeyDataRequestParameter Parameter { get; set; }
        }

        /// <summary>リクエストコマンドブロック（AacsHrl）のパック</summary>
        [MessagePackObject]
        protected sealed class AacsHrlDataRequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>パック情報「Parameter」</summary>
            [Key("parameter")]
            public AacsHrlDataRequestParameter Parameter { get; set; }
        }

        /// <summary>リクエストコマンドブロック（Aacs2Hrl）のパック</summary>
        [MessagePackObject]
        protected sealed class Aacs2HrlDataRequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>パック情報「Parameter」</summary>
            [Key("parameter")]
            public Aacs2HrlDataRequestParameter Parameter { get; set; }
        }

        /// <summary>レスポンスコマンドブロックのパック</summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>パック情報「DetailError」</summary>
            [Key("detailErrorCode")]
            public DetailErrorCode DetailError { get; set; }
        }
        #endregion
    }
}
