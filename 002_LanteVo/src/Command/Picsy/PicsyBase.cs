/*
 * Provides the shared exchange, envelope and parsing logic for command classes that send XML
 * requests over a PicsyCommand. Each subclass supplies two delegates: one turns a
 * JigJsonPicsy.RequestData into the request XML string, and one reads the parsed reply.
 * RequestAndResponse writes that string, reads the reply, parses it into XmlData with XmlDataParse
 * and passes it to the subclass. It then tests the header err-code against the caller's judge
 * regex. CreateXmlData builds the request envelope from line settings and stored session values by
 * serializing an object graph through Newtonsoft.Json into an XML document, and XmlDataParse runs
 * the same conversion in reverse. GetImageFilePath reuses a stored image file when one matches,
 * and otherwise fetches it through a nested RequestImageData on the same command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xml = System.Xml;
using LanteVo.Common;
using LanteVo.Command;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYベースクラス
    /// </summary>
    internal abstract class PicsyBase
    {
        /// <summary>本検区分</summary>
        protected const string Production = "Production";

        /// <summary>出荷区分</summary>
        protected const string Verification = "Verification";

        /// <summary>
        /// リクエストxmlデータ設定デリゲートプロパティ
        /// </summary>
        protected abstract RequestDataSetDelegate RequestDataSet { get; }

        /// <summary>
        /// レスポンスxmlデータ設定デリゲートプロパティ
        /// </summary>
        protected abstract ResponseDataSetDelegate ResponseDataSet { get; } 

        /// <summary>
        /// リクエストxmlデータ設定デリゲート
        /// </summary>
        /// <param name="request">リクエスト</param>
        /// <returns>リクエストxmlデータ設定</returns>
        protected delegate string RequestDataSetDelegate(JigJsonPicsy.RequestData request);

        /// <summary>
        /// レスポンスxmlデータ設定デリゲート
        /// </summary>
        /// <param name="xmlData">レスポンスxmlデータ</param>
        protected delegate void ResponseDataSetDelegate(XmlData xmlData);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="picsy">ピスィーコマンドクラス</param>
        public PicsyBase(PicsyCommand picsy)
        {
            // Subclasses and the RequestImageData created in GetImageFilePath all use this
            // instance, so they share whatever connection state it holds.
            PicsyCommand = picsy;
        }
 
        /// <summary>
        /// リクエストアンドレスポンス
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <param name="responseData">レスポンスデータ</param>
        public async Task RequestAndResponse(
            JigJsonPicsy.RequestData requestData,
            JigJsonPicsy.ResponseData responseData)
        {
            // メソッド名＆ログ開始
            var className = GetType().Name;
            // The Start and End log lines carry the runtime subclass name, so each log entry names
            // the concrete command and not this base class.
            var funcName = "RequestAndResponse";

            // ブロック開始
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            // Every failure inside, whether from a delegate, the transport, parsing or the judge,
            // leaves as a JigCustomException, and the End log in finally is written in every case.
            try
            {
                //関数内で発生したエラーを文字列型のリストに格納する
                List<string> errorCol = new List<string>();

                //【全リクエスト、レスポンス共通】


                //コマンドに対してのリクエストdataをstring型xmlだけで取得。
                var tmpRequestData = RequestDataSet(requestData);
                // The full request XML is logged before sending, including the user-id and ticket
                // elements when CreateXmlData kept them.
                JigLogManager.Instance.SetInfoAsync("Request xml data : " + tmpRequestData);

                // ピスィとのコネクト、リクエスト、レスポンス取得
                await PicsyCommand.DataWriteAsync(tmpRequestData);
                // The write and the read happen in sequence on the same command, so the text read
                // here is taken as the reply to the request just written.
                var res = await PicsyCommand.DataReadAsync();

                // レスポンスデータ取得後で、xml形式データを解析して、XmlDataに格納する。
                XmlData resXmlData = null;
                // A reply that is not well-formed XML makes XmlDataParse throw a
                // JigCustomException, which the outer catch passes on unchanged.
                resXmlData = XmlDataParse(res);

                // getしたレスポンスデータ用に、ResponseDataクラスを作成し、それを引数として渡す。
                ResponseDataSet(resXmlData);
                errorCol.Add(resXmlData.Id.Header.ErrMessage);

            //resXmlDataに格納したstringデータを出力する。
            JigLogManager.Instance.SetInfoAsync(
                    "<RequestCommand>:" + resXmlData.Id.Header.Command
                    + "<ErrCode>:" + resXmlData.Id.Header.ErrCode
                    + "<ErrMessage>:" + resXmlData.Id.Header.ErrMessage
                    );


                //ResponseData responseDataに関して、Judgeがnullもしくは、""だったらこの変数が空のためjudge判定は行わずに次の処理へ。
                //取得したリスポンスdataに対して、ResponseData responseDataで期待値判定する。
                //期待値判定、もし、判定がNGだったら、期待値NG時のダイアログを表示するようにする。
                if (!string.IsNullOrEmpty(responseData.Judge)
                    && !Regex.IsMatch(resXmlData.Id.Header.ErrCode, responseData.Judge))
                {
                    // The judge step is skipped when Judge is null or empty. Otherwise
                    // Regex.IsMatch is unanchored, so the pattern only has to match part of
                    // ErrCode. For example, "^0$" accepts "0" and rejects "10", "0" accepts both,
                    // and ".*" accepts any code.
                    try
                    {
                        //期待値判定
                        var msg = "Result and judge is not match."
                                 + "Result Data:" + resXmlData.Id.Header.ErrCode
                                 + " / JudgeData : " + responseData.Judge;
                        JigLogManager.Instance.SetErrorAsync(msg);
                        // Caught at once by the handler below, which makes it the inner exception
                        // of a spec-NG JigCustomException.
                        throw new ArgumentException(msg);
                    }
                    catch (Exception e)
                    {
                        // Tagged as a Picsy spec NG. It gets the subclass's command name and a
                        // dialog and log message pair built from the field name "ErrCode", the
                        // received value and the judge pattern.
                        var customException = new JigCustomException(e
                            , JigCustomException.CommandType.Picsy
                            , JigCustomException.NgTypeIndex.SpecNg);
                        customException.AddCommandName(
                            JigNgDialogMsgMaker.Picsy.GetCommandName(GetType()));
                        var result = JigNgDialogMsgMaker.Common.SpecJudge("ErrCode"
                            ,resXmlData.Id.Header.ErrCode,responseData.Judge);
                        var ngDialogMsg = result.Item1;
                        var logMsg = result.Item2;
                        customException.AddNgDialogIndividualMessage(ngDialogMsg, logMsg);
                        throw customException;
                    }
                }
            }
            catch (JigCustomException)
            {
                // Exceptions already shaped as JigCustomException, including the spec NG above and
                // any thrown by the delegates, are not wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged with its full text and then wrapped without a
                // command type or NG index.
                JigLogManager.Instance.SetErrorAsync(e + " / Reading and writing failed.");
                throw new JigCustomException(e);
            }
            finally
            {
                // メソッド終了ログ
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// レスポンスデータエラーチェック
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <param name="errorMessage">エラーメッセージ</param>
        /// <param name="isErrorException">エラー例外にするかどうか</param>
        /// <returns>エラー判定(エラー時True/正常時False)</returns> 
        protected bool ReponseDataErrorCheck(
            string errorCode, string errorMessage, bool isErrorException = true)
        {
            // Returns false when errorMessage contains "Success" and true otherwise. With
            // isErrorException left at true, an error throws instead of returning true, so only
            // callers that pass false ever see the true result.
            try
            {
                // A null message always counts as a command-response NG, whatever isErrorException
                // says, because the Contains check below could not run on it.
                if (errorMessage == null)
                {
                    var message = "Response data from PICSY was error. / err-message is null.";
                    try
                    {
                        // The throw is caught immediately below, so the logged message ends up
                        // both as the inner exception text and in the added error message.
                        JigLogManager.Instance.SetErrorAsync(message);
                        throw new ArgumentException(message);
                    }
                    catch (Exception e)
                    {
                        var customException = new JigCustomException(e
                            , JigCustomException.CommandType.Picsy , JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        customException.AddCommandName(
                            JigNgDialogMsgMaker.Picsy.GetCommandName(GetType()));
                        customException.AddErrorMessage(message);
                        throw customException;
                    }
                }

                // Ordinal, case-sensitive substring check: "Success" anywhere counts. For example,
                // "Success: done" gives false, while "success" or "Failed" gives true.
                var isError = !errorMessage.Contains("Success");
                if (isError)
                {
                    if (isErrorException)
                    {
                        // The code and message are handed to JigExtensions.SetErrorPrintDetail
                        // before the exception is built.
                        JigExtensions.SetErrorPrintDetail(errorCode, errorMessage);
                        try
                        {
                            JigLogManager.Instance.SetErrorAsync(
                                "Response data from PICSY was error. / " +
                                $"<ErrCode>:{errorCode} <ErrMessage>:{errorMessage}");
                            throw new ArgumentException(
                                "Response data from PICSY was error.");
                        }
                        catch (Exception e)
                        {
                            // The exception gets two dialog and log message pairs in order, the
                            // first from the error code and the second from the error message.
                            var customException = new JigCustomException(e
                                , JigCustomException.CommandType.Picsy, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                            customException.AddCommandName(
                                JigNgDialogMsgMaker.Picsy.GetCommandName(GetType()));
                            var err = JigNgDialogMsgMaker.Picsy.ErrorCode(errorCode);
                            var errCodeNgDialogMsg = err.Item1;
                            var errCodeLogMsg = err.Item2;
                            customException.AddNgDialogIndividualMessage(errCodeNgDialogMsg, errCodeLogMsg);
                            var err2 = JigNgDialogMsgMaker.Picsy.ErrorMessage(errorMessage);
                            var errMsgNgDialogMsg = err2.Item1;
                            var errMsgLogMsg = err2.Item2;
                            customException.AddNgDialogIndividualMessage(errMsgNgDialogMsg, errMsgLogMsg);
                            throw customException;
                        }
                    }

                    // エラー発生時ログ出力
                    JigLogManager.Instance.SetErrorAsync("<ErrCode>:" + errorCode
                                                                + " <ErrMessage>:" + errorMessage);
                }
                // Only reached without a throw, so the result is false on success or true on an
                // error with isErrorException set to false.
                return isError;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Anything other than a JigCustomException, such as a failure inside the message
                // makers, is wrapped here.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 画像ファイルパス取得
        /// </summary>
        /// <param name="factoryCodeNumber">工場コード</param>
        /// <param name="dataIndexName">データインデックス名</param>
        /// <returns>画像ファイルパス</returns>
        protected async Task<string> GetImageFilePath(string factoryCodeNumber, string dataIndexName)
        {
            // メソッド名＆開始ログ
            var className = GetType().Name;
            var funcName = "GetImageFilePath";

            // ブロック開始
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // The image package ID stored from an earlier command names a folder under FirmPath.
            // The two are joined by plain string concatenation, so FirmPath must already end with
            // a separator for the folder to resolve.
            try
            {
                // 空かどうか
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.ImagePackageId.Data))
                {
                    // Without a stored image package ID there is no folder to search, so the
                    // method fails before touching the file system.
                    JigLogManager.Instance.SetErrorAsync("Data is not set ImagePackageID.");
                    throw new ArgumentException(
                        "Data is not set ImagePackageID.");
                }

                // 対象となる画像パッケージファイルディレクトリ
                var imageDir = Properties.Settings.Default.FirmPath +
                                    JigStoreCmdResponse.Common.ImagePackageId.Data;

                // 画像パッケージIDのディレクトリが存在するかどうか
                if(!System.IO.Directory.Exists(imageDir))
                {
                    // The package folder must already exist. This method never creates it, and a
                    // missing folder throws before any request is sent.
                    JigLogManager.Instance.SetErrorAsync("ImagePackage has not downloaded yet.");
                    throw new ArgumentException(
                        "ImagePackage has not downloaded yet.");
                }

                // 対象の画像を取得
                var imgFileExistsCount = System.IO.Directory.GetFiles(imageDir
                    , "*" + dataIndexName + "*");

                // ファイルが複数存在するかどうか
                if (imgFileExistsCount.Length > 1)
                {
                    // The "*name*" wildcard matches every file whose name contains dataIndexName.
                    // For example, with name "logo", both "A_logo.bin" and "B_logo.bin" match, and
                    // two or more matches are rejected as ambiguous.
                    JigLogManager.Instance.SetErrorAsync(
                        "There are one or more image file to set. Data Index Name:" + dataIndexName);
                    throw new ArgumentException(
                        "There are one or more image file to set. Data Index Name:" + dataIndexName);
                }
                //ファイル名が存在し、かつ対象dataIndexName名の場合は、ファイルパスを返し、リクエスト処理が不要
                else if ((imgFileExistsCount.Length == 1) 
                    && (imgFileExistsCount.First().Contains(dataIndexName)))
                {
                    // With exactly one match, the stored file's full path is returned and no
                    // request is sent.
                    JigLogManager.Instance.SetInfoAsync("Image File Path:" + imgFileExistsCount.First());
                    return imgFileExistsCount.First();
                }

                // 画像データリクエストデータＩｎｓｔａｎｃｅ作成
                var imageRequest =  new JigJsonPicsy.ImageDataRequestData()
                {
                    FactoryCodeNumber = factoryCodeNumber,
                    DataIndex = dataIndexName
                };
                // レスポンスデータＩｎｓｔａｎｃｅ作成
                var responseData = new JigJsonPicsy.ResponseData()
                {
                    Judge = ".*"
                };

                // 画像リクエストクラスＩｎｓｔａｎｃｅ作成
                var requestImageData = new RequestImageData(PicsyCommand);
                // 画像データリクエストとレスポンス
                await requestImageData.ImageDataRequestAndResponse(imageRequest, responseData);

                // Only the zero-match case reaches here, after RequestImageData's exchange has
                // finished. Its ".*" judge accepts any err-code.
                JigLogManager.Instance.SetInfoAsync("Image File Path:" + imageDir + @"\\" + dataIndexName);

                // The path returned is the directory plus the data index name, with no extension.
                return imageDir +  "/" + dataIndexName;
            }
            catch (JigCustomException)
            {
                // JigCustomException from the nested exchange, including its spec or response NG
                // details, passes through to the caller.
                throw;
            }
            catch (Exception e)
            {
                // The ArgumentExceptions thrown above for a missing ID, a missing folder or an
                // ambiguous match are logged again here and wrapped.
                JigLogManager.Instance.SetErrorAsync(e + " / Reading and writing failed.");
                throw new JigCustomException(e);
            }
            finally
            {
                // メソッド終了ログ
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        #region CreateXmlData

        /// <summary>
        /// CreateXmlData
        /// </summary>
        /// <param name="factoryCodeNumber">工場コード</param>
        /// <param name="data">データ</param>
        /// <returns>xml</returns>
        protected string CreateXmlData(string factoryCodeNumber, object data)
        {
            // メソッド名＆開始ログ
            var className = GetType().Name;
            // Returns the request envelope as an XML string: a declaration, then id-info with a
            // head built from settings and stored values, and data holding the given object.
            var funcName = "CreateXmlData";
            // The header command is the class name with "CS" appended, unless the name already
            // ends in "CS". For example, RequestTime gives "RequestTimeCS".
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");

            // tmpレスポンスコマンド初期化
            var tmpCommand = default(string);
            // レスポンスコマンド名を判定
            if (Regex.IsMatch(className, @".*CS$"))
            {
                // レスポンスコマンド名設定
                tmpCommand = GetType().Name;
            }
            else
            {
                // レスポンスコマンド名設定
                tmpCommand = GetType().Name + "CS";
            }
            //Kibanから4TIDのモデルの場合は、コマンド名を変更
            if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
            {
                // With no stored KibanID, the command name derived from the class name is used as
                // is.
                JigLogManager.Instance.SetInfoAsync("KibanID has not been read.");
            }
            else
            {
                //KibanIDの15文字目から、モデルを確定し、「T」だったらTV,「D」ならDVDを示す
                var modelCode = JigStoreCmdResponse.Common.KibanId.Data.Substring(14, 1);
                // For T or D models, only the four listed image and certificate classes switch to
                // a "Kit" name; for example, RequestImageData becomes "RequestImageDataKit". The
                // Substring above needs a KibanID of at least 15 characters, and it runs before
                // the try, so an exception there leaves unwrapped.
                if ((modelCode == "T") || (modelCode == "D"))
                {
                    //レスポンスコマンド名が、対象コマンドだった場合は、強制的に、Kitの判断を行う。
                    switch (GetType().Name)
                    {
                        case "RequestImageData":
                        case "RequestIndividualImage":
                        case "RequestInitialIDpsCert":
                        case "RequestIDpsCert":
                            tmpCommand = GetType().Name + "Kit";
                            break;
                        default:
                            break;
                    }
                }
                // The KibanID and model code are logged even when the model selects no Kit name.
                JigLogManager.Instance.SetInfoAsync(
                    "kibanID : " + JigStoreCmdResponse.Common.KibanId.Data + " / Model : " + modelCode);

            }
            JigLogManager.Instance.SetInfoAsync("tmpCommand : " + tmpCommand);
            try
            {
                // A null data only produces a warning at this point, and the envelope is still
                // assembled with it.
                if (data == null)
                {
                    JigLogManager.Instance.SetWarnAsync("data is null, Because you don't set. you should process file check.");
                }

                // 時間フォーマット用タイムスタンプ
                var now = DateTime.Now;

                // xml作成用オブジェクト
                var xmlData = new XmlData()
                {
                    Xml = new XmlInfo()
                    {
                        Version = "1.0",
                        Encoding = "EUC-JP"
                    },
                    Id = new IdInfo()
                    {
                        Header = new Header()
                        {
                            Command = tmpCommand,
                            FactoryCode = JigFactoryIni.LineSettings.FactoryCode + factoryCodeNumber,
                            LineCode = JigFactoryIni.LineSettings.LineCode,
                            JigpcInfo = JigStoreCmdResponse.Picsy.UserId.Data,
                            Division = JigFactoryIni.LineSettings.DivisionCode,
                            UserId = JigStoreCmdResponse.Picsy.UserId.Data,
                            Ticket = JigStoreCmdResponse.Picsy.Ticket.Data,
                            TimeStamp = now.ToString("yyyy/MM/dd HH:mm:ss"),
                            Direction = "request",
                            ErrCode = string.Empty,
                            ErrMessage = string.Empty
                        },
                        Data = data
                    }
                };

                // オブジェクトからxml変換
                var tmpXml = Newtonsoft.Json.JsonConvert
                    .DeserializeXmlNode(Newtonsoft.Json.JsonConvert.SerializeObject(xmlData
                                            , Newtonsoft.Json.Formatting.Indented));

                // データ部にdataプロパティが無い場合空のdataタグを作成する
                if (data.GetType().GetProperties().Length < 1)
                {
                    // A data object with no public properties serializes to an empty JSON object,
                    // so the data child of id-info is forced to empty text content.
                    tmpXml.DocumentElement.SelectSingleNode("data").InnerText = string.Empty;
                }

                // user-id が null or 空だったら削除する
                if (string.IsNullOrEmpty(
                        tmpXml.DocumentElement.SelectSingleNode("//user-id").InnerText))
                {
                    // The user-id element is removed entirely when it is empty. jigpc-info, which
                    // is filled from the same stored user id, stays in the envelope either way.
                    var userIdNode = tmpXml.DocumentElement.GetElementsByTagName("user-id")[0];
                    userIdNode.ParentNode.RemoveChild(userIdNode);
                }

                // ticket が null or 空だったら削除する
                if (string.IsNullOrEmpty(
                        tmpXml.DocumentElement.SelectSingleNode("//ticket").InnerText))
                {
                    // The ticket element is likewise dropped when empty, so a request built before
                    // a ticket is stored carries no ticket tag.
                    var ticketNode = tmpXml.DocumentElement.GetElementsByTagName("ticket")[0];
                    ticketNode.ParentNode.RemoveChild(ticketNode);
                }

                // ブロック終了
                JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");

                // InnerXml includes the declaration with version 1.0 and encoding EUC-JP set
                // above. The returned string is not re-encoded in this method.
                return tmpXml.InnerXml;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Failures while building or editing the document leave as a JigCustomException
                // wrapping the original error.
                throw new JigCustomException(e);
            }
        }

        #endregion

        #region XmlDataParse

        /// <summary>
        /// XmlDataParse
        /// </summary>
        /// <param name="xml">xml形式のレスポンスデータ</param>
        /// <returns>XmlDataクラス</returns>
        protected XmlData XmlDataParse(string xml)
        {
            // メソッド名＆開始ログ
            var className = GetType().Name;
            var funcName = "XmlDataParse";
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");

            try
            {
                // The reply is loaded into a DOM, converted to JSON by Newtonsoft's XML converter,
                // and bound to XmlData through the JsonProperty names. Reply elements with other
                // names stay unbound, and the Data member receives whatever JSON object the data
                // element produced.
                var tmpXml = new Xml.XmlDocument();
                tmpXml.LoadXml(xml);

                // xml文from、to変換
                var array = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<XmlData>(Newtonsoft.Json.JsonConvert
                                                    .SerializeXmlNode(tmpXml));


                // Logs the reply only up to and including "/head>", taking IndexOf plus six
                // characters. For "...</head><data>..." the logged text ends at "</head>", so the
                // data part stays out of the log.
                JigLogManager.Instance.SetInfoAsync("XmlParse Success : " + xml.Substring(0, xml.IndexOf("/head") + 6) + "...");

                // ブロック終了
                JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");

                return array;
            }
            catch (JigCustomException)
            {
                // The raw reply is logged on failure, so a malformed response can be inspected.
                JigLogManager.Instance.SetErrorAsync("XmlParse Error Data : " + xml);

                throw;
            }
            catch (Exception e)
            {
                // Errors from LoadXml, the JSON conversion or the log substring are logged with
                // the raw reply and then wrapped.
                JigLogManager.Instance.SetErrorAsync(e + " / XmlParse Error.");
                JigLogManager.Instance.SetErrorAsync("XmlParse Error Data : " + xml);

                throw new JigCustomException(e);
            }
        }

        #endregion

        #region Json Classes

        /// <summary>
        /// Data要素
        /// </summary>
        [Newtonsoft.Json.JsonObject]
        protected internal class Data
        {
            /// <summary>
            /// コンストラクタ
            /// </summary>
            public Data()
            {              
                
            }
        }

        /// <summary>
        /// Xmlオブジェクトクラス
        /// </summary>
        [Newtonsoft.Json.JsonObject]
        protected sealed class XmlData
        {
            /// <summary>Xmlのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("?xml")]
            public XmlInfo Xml { get; set; }
            /// <summary>IdInfoのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("id-info")]
            public IdInfo Id { get; set; }
        }

        /// <summary>
        /// XmlInfoオブジェクトクラス
        /// </summary>
        [Newtonsoft.Json.JsonObject]
        protected sealed class XmlInfo
        {
            /// <summary>Versionのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("@version")]
            public string Version { get; set; }
            /// <summary>Encodingのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("@encoding")]
            public string Encoding { get; set; }
        }

        /// <summary>
        /// IdInfoオブジェクトクラス
        /// </summary>
        [Newtonsoft.Json.JsonObject]
        protected sealed class IdInfo
        {
            /// <summary>Headerのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("head")]
            public Header Header { get; set; }
            /// <summary>Dataのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("data")]
            public object Data { get; set; }
        }

        /// <summary>
        /// Headerオブジェクトクラス
        /// </summary>
        [Newtonsoft.Json.JsonObject]
        protected sealed class Header
        {
            /// <summary>Commandのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("command")]
            public string Command { get; set; }
            /// <summary>FactoryCodeのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("f-code")]
            public string FactoryCode { get; set; }
            /// <summary>LineCodeのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("line-code")]
            public string LineCode { get; set; }
            /// <summary>JigpcInfoのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("jigpc-info")]
            public string JigpcInfo { get; set; }
            /// <summary>Divisionのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("division")]
            public string Division { get; set; }
            /// <summary>UserIdのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("user-id")]
            public string UserId { get; set; }
            /// <summary>Ticketのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("ticket")]
            public string Ticket { get; set; }
            /// <summary>TimeStampのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("time-stamp")]
            public string TimeStamp { get; set; }
            /// <summary>Directionのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("direction")]
            public string Direction { get; set; }
            /// <summary>ErrCodeのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("err-code")]
            public string ErrCode { get; set; }
            /// <summary>ErrMessageのプロパティ</summary>
            [Newtonsoft.Json.JsonProperty("err-message")]
            public string ErrMessage { get; set; }
        }

        #endregion

        #region 共通メソッド

        /// <summary>
        /// ピスィーコマンドクラスプロパティ
        /// </summary>
        protected PicsyCommand PicsyCommand { get; set; }
        #endregion

    }
}
