/*
 * Builds a drive authentication drive-key request for PICSY, sends it over the PicsyCommand link,
 * reads the reply and stores the returned key in JigStoreCmdResponse.Picsy.AuthDriveKey.
 * DriveAuthDriveKeyRequestAndResponse picks the verification or production builder by checking
 * whether the PicsyServer setting contains Verification or Production. Both builders read the
 * drive serial and the challenge from JigStoreCmdResponse, so those values must be set before the
 * call. The reply text is parsed by the base class XmlDataParse and handed to
 * ResponseAuthDriveKeyCertDataSet, which checks the header and the key length before storing the
 * key. Failures are logged and rethrown as JigCustomException.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYと通信コマンドを行うクラスです。
    /// </summary>
    internal class RequestDriveAuthDriveKey : PicsyBase
    {
        /// <summary>
        /// クラスインスタンスを初期化します。
        /// </summary>
        /// <param name="picsy">PICSY通信のクラスインスタンス</param>
        public RequestDriveAuthDriveKey(PicsyCommand picsy) : base(picsy)
        { }

        #region デリゲートの実装

        /// <summary>
        /// デリゲート RequestDataSet のインスタンスです。
        /// このクラスでは使用しません。
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // No request builder delegate is supplied, because the request is built inside
                // DriveAuthDriveKeyRequestAndResponse by one of the two private DataSet methods.
                return null;
            }
        }

        /// <summary>
        /// デリゲート ResponseDataSet のインスタンスです。
        /// このクラスでは使用しません。
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                // No response delegate is supplied either, because ResponseAuthDriveKeyCertDataSet
                // is called directly once the reply is parsed.
                return null;
            }
        }
        #endregion

        #region パブリックメソッド

        /// <summary>
        /// ドライブ認証ドライブ鍵要求の送受信を行います。
        /// </summary>
        /// <param name="requestData">要求判定データ</param>
        /// <param name="responseData">応答返却データ</param>
        public async System.Threading.Tasks.Task DriveAuthDriveKeyRequestAndResponse(AuthDriveKeyRequestData requestData, LanteVo.Common.JigJsonPicsy.ResponseData responseData)
        {
            // Start and End log lines are tagged with the runtime type name and this method name,
            // so the finally block logs End under the same tag.
            string className = this.GetType().Name;
            string funcName = "DriveAuthDriveKeyRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            // Stays empty until a builder returns, because the branch below either assigns it or
            // throws.
            string requestAuthDriveKeyString = string.Empty;

            try
            {
                List<string> res = new List<string>();

                //PICSYに送信する判定データの作成を行います。
                if(Properties.Settings.Default.PicsyServer.Contains(Verification))
                {
                    // Verification is tested first, so a PicsyServer value that contains both
                    // markers gets the verification request format.
                    requestAuthDriveKeyString = RequestAuthDriveKeyVerificateDataSet(requestData);
                }
                else if (Properties.Settings.Default.PicsyServer.Contains(Production))
                {
                    requestAuthDriveKeyString = RequestAuthDriveKeyProductionDataSet(requestData);
                }
                else
                {
                    // A PicsyServer value that contains neither marker stops here before anything
                    // is sent, and the catch below wraps this ArgumentException in
                    // JigCustomException.
                    throw new ArgumentException($"Data is not set PicsyServer in config.");
                }
                
                // The whole request XML is logged before sending, so a failed exchange still
                // leaves the exact request in the log.
                JigLogManager.Instance.SetInfoAsync($"Request xml data : {requestAuthDriveKeyString}");
                // The write is awaited before the read begins, which pairs the reply read next
                // with this request on the PicsyCommand link.
                await PicsyCommand.DataWriteAsync(requestAuthDriveKeyString);

                //PICSYからの応答を受信します。
                //受信したデータをxmlのデータにパースします。
                string responseDataText = await PicsyCommand.DataReadAsync();
                // XmlDataParse turns the reply text into the header and data structure that the
                // response handler and the log line below both read.
                XmlData parsedXmlData = XmlDataParse(responseDataText);

                //PICSYからの応答データ処理を行います。
                ResponseAuthDriveKeyCertDataSet(parsedXmlData);
                res.Add(parsedXmlData.Id.Header.ErrMessage);

                // Reached only when the response handler returned normally, so this logs the
                // header of a reply whose key has already been stored.
                JigLogManager.Instance.SetInfoAsync($"<RequestCommand>:{parsedXmlData.Id.Header.Command}" +
                    $"<ErrCode>:{parsedXmlData.Id.Header.ErrCode}" +
                    $"<ErrMessage>:{parsedXmlData.Id.Header.ErrMessage}");
            }
            catch (Exception ex)
            {
                // Any exception is logged here and wrapped in a new JigCustomException, including
                // a JigCustomException already raised by a builder or the response handler, so
                // callers only ever see that type.
                JigLogManager.Instance.SetErrorAsync($"{ex} / Reading and writing failed.");
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and on failure, so every Start line gets a matching End line.
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }
        #endregion

        #region プライベートメソッド

        /// <summary>
        /// ドライブ認証に使用するリクエスト要求のデータを作成します。
        /// </summary>
        /// <param name="request">認証データ</param>
        /// <returns>ドライブ認証リクエスト文字列</returns>
        private string RequestAuthDriveKeyVerificateDataSet(AuthDriveKeyRequestData request)
        {
            // Only JigCustomException is caught and rethrown, so the ArgumentException thrown
            // below passes straight to the caller, which wraps it.
            try
            {
                // REQ-DATAの設定を行います。
                string driveId = string.Empty;
                // The drive serial in JigStoreCmdResponse.Drive is preferred, and PadRight fills
                // it with '0' up to 20 characters. For example, "AB12" becomes "AB12" followed by
                // sixteen '0'. A value that already has 20 or more characters is kept whole.
                if (!String.IsNullOrEmpty(JigStoreCmdResponse.Drive.OpSerial.Data))
                {
                    // ドライブIDを記録する
                    driveId = JigStoreCmdResponse.Drive.OpSerial.Data.PadRight(20, '0');
                }
                else if (!String.IsNullOrEmpty(JigStoreCmdResponse.Diag.DriveOpSerial.Data))
                {
                    // The diagnostic serial is the fallback. Its first five characters are dropped
                    // before padding, so "12345XYZ" becomes "XYZ" followed by seventeen '0'. A
                    // value shorter than five characters makes Substring throw
                    // ArgumentOutOfRangeException.
                    driveId = JigStoreCmdResponse.Diag.DriveOpSerial.Data.Substring(5).PadRight(20, '0');
                }
                else
                {
                    // Neither serial is available, so no request can be built; the error is logged
                    // here and again by the caller's catch.
                    JigLogManager.Instance.SetErrorAsync($"Data is not set drive id.");
                    throw new ArgumentException($"Data is not set in drive id.");
                }
                // Only a null challenge is rejected, and a non-null one is turned into text by
                // ToByteString when the request object is filled.
                if (JigStoreCmdResponse.Diag.DriveAuthDriveKeyChallengeData.Data == null)
                {
                    JigLogManager.Instance.SetErrorAsync($"Data is not set request data.");
                    throw new ArgumentException($"Data is not set in request data.");
                }

                // The verification format carries Version and Type from the caller's request data,
                // along with the drive ID and the challenge, under the JsonProperty names of
                // VerificateRequestData.
                VerificateRequestData data = new VerificateRequestData
                {
                    DriveId = driveId,
                    Version = request.Version,
                    Type = request.Type,
                    ChallengeData = JigStoreCmdResponse.Diag.DriveAuthDriveKeyChallengeData.Data.ToByteString(),
                };

                // CreateXmlData from the base class combines the factory code number with the data
                // object into the request string that is written to PICSY.
                return CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (JigCustomException)
            {
                // Rethrown unchanged, so a JigCustomException keeps its original stack trace.
                throw;
            }     
        }

        /// <summary>
        /// ドライブ認証に使用する量産版リクエストのデータを作成します。
        /// </summary>
        /// <param name="request">認証データ</param>
        /// <returns>ドライブ認証リクエスト文字列</returns>
        private string RequestAuthDriveKeyProductionDataSet(AuthDriveKeyRequestData request)
        {
            // Uses the same try shape as the verification builder, where only JigCustomException
            // is caught and rethrown.
            try
            {
                // REQ-DATAの設定を行います。
                string driveId = string.Empty;
                if (!String.IsNullOrEmpty(JigStoreCmdResponse.Drive.OpSerial.Data))
                {
                    // Uses the same drive ID rule as the verification builder, so both formats
                    // send the same 20-character ID for the same stored serials.
                    driveId = JigStoreCmdResponse.Drive.OpSerial.Data.PadRight(20, '0');
                }
                else if (!String.IsNullOrEmpty(JigStoreCmdResponse.Diag.DriveOpSerial.Data))
                {
                    // Applies the same five-character trim and '0' padding as the verification
                    // builder.
                    driveId = JigStoreCmdResponse.Diag.DriveOpSerial.Data.Substring(5).PadRight(20, '0');
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync($"Data is not set drive id.");
                    throw new ArgumentException($"Data is not set in drive id.");
                }
                if (JigStoreCmdResponse.Diag.DriveAuthDriveKeyChallengeData.Data == null)
                {
                    JigLogManager.Instance.SetErrorAsync($"Data is not set request data.");
                    throw new ArgumentException($"Data is not set in request data.");
                }
                // Only the production format needs the Image-Package-ID. RequestImagePackageID
                // stores it in JigStoreCmdResponse.Common.ImagePackageId, so that exchange has to
                // run before this one.
                if (String.IsNullOrEmpty(JigStoreCmdResponse.Common.ImagePackageId.Data))
                {
                    JigLogManager.Instance.SetErrorAsync($"Data is not set ImagePackageID.");
                    throw new ArgumentException($"Data is not set ImagePackageID.");
                }

                // The production payload has no version or type and sends the image package ID in
                // their place.
                ProductionRequestData data = new ProductionRequestData
                {
                    DriveId = driveId,
                    ChallengeData = JigStoreCmdResponse.Diag.DriveAuthDriveKeyChallengeData.Data.ToByteString(),
                    ImagePackageId = JigStoreCmdResponse.Common.ImagePackageId.Data,
                };

                return CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (JigCustomException)
            {
                throw;
            }
        }

        /// <summary>
        /// ドライブ認証の応答データ証明書を行います。
        /// </summary>
        /// <param name="xmlData">XMLデータ</param>
        private void ResponseAuthDriveKeyCertDataSet(XmlData xmlData)
        {
            try
            {
                // The reply data is serialized back to JSON so it can be read into this class's
                // own ResponseData type with the drive-key field names.
                string dataJson = JsonConvert.SerializeObject(xmlData.Id.Data);

                // Add-info is logged before the header error check, so it is recorded even for a
                // reply that the check rejects.
                if (!String.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(dataJson).Addinfo))
                {
                    JigLogManager.Instance.SetInfoAsync($"Add-info:" + JsonConvert.DeserializeObject<ResponseData>(dataJson).Addinfo);
                }


                // The header error code and message are checked before any key field is read, and
                // every caller in this document passes true as the third argument.
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // DriveKeySize is a decimal count, and the key text must have two characters for
                // each unit. For example, a size of "16" requires a 32-character DriveKey. A
                // non-numeric size or a missing key throws, and the general catch wraps it.
                if (Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(dataJson).DriveKeySize) * 2 !=
                    JsonConvert.DeserializeObject<ResponseData>(dataJson).DriveKey.Length)
                {
                    throw new ArgumentException($"Response DriveAuthDrivekey data from PICSY was error.");
                }

                // The key is stored only after the length check passes, so a rejected reply leaves
                // any earlier stored value in place.
                JigStoreCmdResponse.Picsy.AuthDriveKey.Data = JsonConvert.DeserializeObject<ResponseData>(dataJson).DriveKey;
            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through without a second log line.
                throw;
            }

            catch (Exception ex)
            {
                // All other failures are logged as parse failures and wrapped, including the
                // length mismatch and any JSON conversion error.
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw new JigCustomException(ex);
            }
        }
        #endregion

        #region データセット

        /// <summary>
        /// ドライブ認証に使用するリクエスト要求のデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class VerificateRequestData : Data
        {
            /// <summary>
            /// ドライブIDを取得および設定します。
            /// </summary>
            [JsonProperty("drive-id")]
            public string DriveId { get; set; }

            /// <summary>
            /// バージョンを取得および設定します。
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }

            /// <summary>
            /// タイプを取得および設定します。
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; set; }

            /// <summary>
            /// チャレンジデータを取得および設定します。
            /// </summary>
            [JsonProperty("request-data")]
            public string ChallengeData { get; set; }
        }

        /// <summary>
        /// ドライブ認証に使用するリクエスト要求のデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class ProductionRequestData : Data
        {
            /// <summary>
            /// ドライブIDを取得および設定します。
            /// </summary>
            [JsonProperty("drive-id")]
            public string DriveId { get; set; }

            /// <summary>
            /// チャレンジデータを取得および設定します。
            /// </summary>
            [JsonProperty("request-data")]
            public string ChallengeData { get; set; }

            /// <summary>
            /// Image-Package-IDを取得および設定します。
            /// </summary>
            [JsonProperty("image-package-id")]
            public string ImagePackageId { get; set; }
        }

        /// <summary>
        /// ドライブ認証に使用するデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            /// <summary>
            /// ドライブ鍵サイズを取得および設定します。
            /// </summary>
            [JsonProperty("drive-key-size")]
            public string DriveKeySize { get; set; }

            /// <summary>
            /// ドライブ鍵を取得および設定します。
            /// </summary>
            [JsonProperty("drive-key")]
            public string DriveKey { get; set; }

            /// <summary>
            /// Add-Infoを取得および設定します。
            /// </summary>
            [JsonProperty("add-info")]
            public string Addinfo { get; set; }

        }
        #endregion
    }
}
