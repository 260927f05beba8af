/*
 * Builds a command table from JSON settings by reflection. Setup first creates the base object
 * named by ClsBaseName. For each command entry it splits the "call" value into a class part and a
 * method part, creates that class with the base object as its only constructor argument, and finds
 * the method. The types of the method's two parameters decide which nested class the entry's "req"
 * and "res" objects are deserialized into. Required fields are then checked, missing optional
 * values get defaults, and the result goes into CmdList under the command's key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanteVo.Common
{
    /// <summary>
    ///     jigConifg-emc.json参照用クラス
    /// </summary>
    internal sealed class JigJsonEmc : JigJsonBase
    {
        #region プロパティ

        /// <summary>
        /// Holds a plain placeholder object until Setup replaces it with the instance of the type
        /// named by ClsBaseName. That instance is then passed to every command class it creates.
        /// </summary>
        public override object ClsBaseInstance { get; protected set; }

        /// <summary>
        /// Maps each class part of a "call" value to the instance created for it. When several
        /// commands name the same class, only the first instance created is kept here.
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }

        public override string JsonName
        {
            get { return "Emc"; }
        }

        protected override string JsonDir
        {
            get { return "Command"; }
        }

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigJsonEmc()
        {
            // These collections are created here so they exist before Setup adds to them. Setup
            // only adds entries and never clears them.
            CmdList = new Dictionary<string, Tuple<string, object, object>>();
            ClsBaseInstance = new object();
            ClsInstances = new Dictionary<string, object>();
        }

        #endregion

        #region メソッド

	    /// <summary>
	    /// セットアップ
	    /// </summary>
	    public override void Setup()
	    {
	        // Each exception thrown inside this block, including the ArgumentExceptions below,
	        // reaches the caller as a JigCustomException. The catch clauses at the end do the
	        // wrapping.
	        try
	        {
	            // If ClsBaseName names no loadable type, tClsType is null and the next call fails;
	            // that failure is wrapped like any other.
	            Type tClsType = Type.GetType(ClsBaseName);
	            // CreateInstance with an empty argument array runs the type's public parameterless
	            // constructor.
	            ClsBaseInstance = tClsType.InvokeMember(null,
	                BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.Instance, null,
	                null, new Object[] {});

	            // Each entry is one command: its key becomes the CmdList key, and its value must
	            // be a JSON object, or the cast below fails.
	            foreach (var cmd in LoadJObject)
	            {
	                JObject jobj = (JObject) cmd.Value;

	                string call = (string) jobj["call"];
	                // For a "call" of "Foo.Run", callCls is "Foo" and callClsSub2 is "Run". Any
	                // further dot-separated parts are ignored. A value with no dot makes the index
	                // [1] throw, and a missing "call" makes Split throw on null.
	                string[] callClsSub = call.Split('.');

	                string callCls = callClsSub[0];
	                string callClsSub2 = callClsSub[1];
	                // The class name is formed by prefixing ClsName, so "Foo" is looked up as
	                // ClsName + "Foo".
	                Type callClsType = Type.GetType(ClsName + callCls);
	                if (callClsType == null)
	                {
	                    throw new ArgumentException(
	                        "Items that cannot be set are listed in " + JsonFileName + "\"call\"(value).\nThe details : \"call\"(value)\"" +
	                        ClsName + callCls + "\"is invalid value");
	                }

	                // A new instance is created for every command, even when the class part
	                // repeats. The constructor must accept the base object as its single argument.
	                object callClsInstance = callClsType.InvokeMember(null,
	                    BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.Instance, null,
	                    null, new Object[] {ClsBaseInstance});

	                if (!ClsInstances.ContainsKey(callCls))
	                {
	                    ClsInstances.Add(callCls, callClsInstance);
	                }

	                // GetMethod looks up public methods by name. An overloaded name makes it throw
	                // AmbiguousMatchException rather than return null.
	                MethodInfo callClsMethod = callClsType.GetMethod(callClsSub2);
	                if (callClsMethod == null)
	                {
	                    throw new ArgumentException(
	                        string.Format(
	                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                            JsonFileName, "call", cmd.Key, ClsName + callCls, callClsSub2, "can not be set."));
	                }

	                // 検査実施メソッドの引数の型チェック
	                ParameterInfo[] parameterInfos = callClsMethod.GetParameters();
	                // Only the count is checked here. The two parameter types are matched against
	                // the known request and response classes below, and any other type ends in an
	                // exception.
	                if (parameterInfos.Length != 2)
	                {
	                    throw new ArgumentException(
	                        string.Format(
	                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                            JsonFileName, "call", cmd.Key, ClsName + callCls, callClsSub2,
	                            "Argument does not match"));
	                }

	                // The first parameter selects the request class and the second selects the
	                // response class.
	                Type reqType = parameterInfos[0].ParameterType;
	                Type resType = parameterInfos[1].ParameterType;

	                // クラスにjsonの情報を格納
	                JToken jtReq = jobj["req"];
	                BaseRequest reqData = null;
	                if (reqType == typeof(RequestData))
	                {
	                    // A missing "req" gives an empty RequestData, which always fails the check
	                    // below. A "req" that is not a JSON object fails the cast.
	                    RequestData requestData = jtReq != null ? (RequestData) ((JObject) jtReq).ToObject(reqType) : new RequestData();

	                    // リクエスト情報がある条件を判定
	                    if (requestData.Command == null && string.IsNullOrEmpty(requestData.Behavior) &&
	                        string.IsNullOrEmpty(requestData.Address) && string.IsNullOrEmpty(requestData.Size) &&
	                        requestData.Data == null)
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "req", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in either command, behavior, address, size, data."));
	                    }

	                    // Defaulting to an empty list after the check means an entry with only
	                    // "data": null still fails above. After Setup, Data is never null.
	                    if (requestData.Data == null)
	                    {
	                        requestData.Data = new List<string>();
	                    }

	                    reqData = requestData;
	                }
	                else if (reqType == typeof(NonRequestData))
	                {
	                    // This branch has no required fields, so a missing "req" is accepted as an
	                    // empty request.
	                    reqData = jtReq != null
	                        ? (NonRequestData) ((JObject) jtReq).ToObject(reqType)
	                        : new NonRequestData();
	                }
	                else if (reqType == typeof(FileRequestData))
	                {
	                    // A missing "req" yields a FileRequestData with no file name, which the
	                    // next check rejects.
	                    FileRequestData fileReqData = jtReq != null ? (FileRequestData) ((JObject) jtReq).ToObject(reqType) : new FileRequestData();
	                    if (string.IsNullOrEmpty(fileReqData.FileName))
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "req", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in fileName."));
	                    }
	                    reqData = fileReqData;
	                }
	                else if (reqType == typeof(FirmWareRequestData))
	                {
	                    // Wait stays null when "req" or "wait" is absent; no default is applied
	                    // here.
	                    reqData = jtReq != null
	                        ? (FirmWareRequestData) ((JObject) jtReq).ToObject(reqType)
	                        : new FirmWareRequestData();
	                }
	                else if (reqType == typeof(WirelessModuleFileRequestData))
	                {
	                    WirelessModuleFileRequestData fileReqData = jtReq != null
	                        ? (WirelessModuleFileRequestData) ((JObject) jtReq).ToObject(reqType)
	                        : new WirelessModuleFileRequestData();

	                    // Both file names are required, and each is checked in turn, so the first
	                    // missing one decides the message.
	                    if (string.IsNullOrEmpty(fileReqData.OnModuleFileName))
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "req", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in onModuleFileName."));
	                    }

	                    if (string.IsNullOrEmpty(fileReqData.ModuleLessFileName))
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "req", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in moduleLessFileName."));
	                    }

	                    reqData = fileReqData;
	                }
	                else if (reqType == typeof(FileSizeRequestData))
	                {
	                    FileSizeRequestData fileReqData = jtReq != null
	                        ? (FileSizeRequestData) ((JObject) jtReq).ToObject(reqType)
	                        : new FileSizeRequestData();
	                    // All four strings must be non-empty. The checks run in this order, and
	                    // the first failure stops Setup.
	                    if (string.IsNullOrEmpty(fileReqData.KibanId825Gb))
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "req", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in kibanId825Gb."));
	                    }

	                    if (string.IsNullOrEmpty(fileReqData.FileName825Gb))
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "req", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in fileName825Gb."));
	                    }

	                    if (string.IsNullOrEmpty(fileReqData.KibanId3_3Tb))
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "req", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in kibanId3_3Tb."));
	                    }

	                    if (string.IsNullOrEmpty(fileReqData.FileName3_3T))
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "req", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in FileName3_3T."));
	                    }
						reqData = fileReqData;
	                }
	                else if (reqType == typeof(InitialImageRequestData))
	                {
	                    InitialImageRequestData imageReqData = jtReq != null
	                        ? (InitialImageRequestData) ((JObject) jtReq).ToObject(reqType)
	                        : new InitialImageRequestData();

	                    // Only the factory code is required. Wait, like in FirmWareRequestData,
	                    // may stay null.
	                    if (string.IsNullOrEmpty(imageReqData.FactoryCodeNumber))
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "req", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in factory code."));
	                    }

	                    reqData = imageReqData;
	                }
	                else if (reqType == typeof(BaudrateRequestData))
	                {
	                    BaudrateRequestData baudrateReqData = jtReq != null
	                        ? (BaudrateRequestData) ((JObject) jtReq).ToObject(reqType)
	                        : new BaudrateRequestData();
	                    // A missing "baudrate" is filled from the EMC serial setting in
	                    // JigFactoryIni. int.Parse throws FormatException if that setting is not
	                    // an integer string.
	                    baudrateReqData.Baudrate = baudrateReqData.Baudrate ?? int.Parse(JigFactoryIni.SerialSettings.Emc.BaudRate);

	                    reqData = baudrateReqData;
	                }
	                else
	                {
	                    throw new ArgumentException(
	                        string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                            JsonFileName, "res", cmd.Key, ClsName + callCls, callClsSub2,
	                            reqType.Name + " is a request type that does not exist."));
	                }

	                JToken jtRes = jobj["res"];
	                // Each branch below leaves resJudgeSet non-null or throws, so every CmdList
	                // entry has both a request and a response object.
	                BaseResponse resJudgeSet = null;
	                if (resType == typeof(ResponseData))
	                {
	                    ResponseData resData = jtRes != null ? (ResponseData) ((JObject) jtRes).ToObject(resType) : new ResponseData();
	                    // Only null is rejected, so an empty "judge" string passes here, unlike in
	                    // the loop branch.
	                    if (resData.Judge == null)
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "res", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in judge"));
	                    }

	                    // An empty "ngJudge" is turned into null, so an empty value and a missing
	                    // one end up the same.
	                    if (string.IsNullOrEmpty(resData.NgJudge))
	                    {
	                        resData.NgJudge = null;
	                    }
	                    // When "nonResTimeoutMs" is absent it becomes 45000. An explicit 0 is kept
	                    // as 0.
	                    resData.NonResTimeoutMs = resData.NonResTimeoutMs ?? 45000;

	                    resJudgeSet = resData;
	                }
	                else if (resType == typeof(LoopResponseData))
	                {
	                    LoopResponseData resData = jtRes != null
	                        ? (LoopResponseData) ((JObject) jtRes).ToObject(resType)
	                        : new LoopResponseData();
	                    // Here an empty "judge" string is rejected as well as a missing one.
	                    if (string.IsNullOrEmpty(resData.Judge))
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "res", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in judge."));
	                    }

	                    if (string.IsNullOrEmpty(resData.NgJudge))
	                    {
	                        resData.NgJudge = null;
	                    }
	                    // An empty or missing "loopJudge" becomes ".*".
	                    if (string.IsNullOrEmpty(resData.LoopJudge))
	                        resData.LoopJudge = ".*";
	                    // Absent limits default to 500 for MaxLoopMs and 100 for MaxLoopNum.
	                    // Values given in the JSON, including 0, are kept.
	                    resData.MaxLoopMs = resData.MaxLoopMs ?? 500;
						resData.MaxLoopNum = resData.MaxLoopNum ?? 100;

	                    resJudgeSet = resData;
	                }
	                else if (resType == typeof(NgJudgeResponseData))
	                {
	                    NgJudgeResponseData resData = jtRes != null
	                        ? (NgJudgeResponseData) ((JObject) jtRes).ToObject(resType)
	                        : new NgJudgeResponseData();
	                    // An empty "ngJudge" string passes this null check and is not normalized
	                    // to null, unlike in the ResponseData and LoopResponseData branches.
	                    if (resData.NgJudge == null)
	                    {
	                        throw new ArgumentException(
	                            string.Format(
	                                "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                                JsonFileName, "res", cmd.Key, ClsName + callCls, callClsSub2,
	                                "Data is not set in ngJudge"));
	                    }
	                    resData.NonResTimeoutMs = resData.NonResTimeoutMs ?? 45000;

	                    resJudgeSet = resData;
	                }
	                else if (resType == typeof(NonResponseData))
	                {
	                    // No fields are read or checked here, so any or no "res" object is
	                    // accepted.
	                    resJudgeSet = jtRes != null
	                        ? (NonResponseData) ((JObject) jtRes).ToObject(resType)
	                        : new NonResponseData();
	                }
	                else
	                {
	                    throw new ArgumentException(
	                        string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
	                            JsonFileName, "res", cmd.Key, ClsName + callCls, callClsSub2,
	                            resType.Name + " is a response type that does not exist."));
	                }

	                // Dictionary.Add throws ArgumentException when the key is already present, for
	                // example if Setup runs a second time on the same instance. That exception is
	                // wrapped like the others.
	                CmdList.Add(cmd.Key, new Tuple<string, object, object>(call, reqData, resJudgeSet));
	            }
	        }
	        catch (JigCustomException)
	        {
	            // A JigCustomException is rethrown unchanged so it is not wrapped a second time.
	            throw;
	        }
	        catch (Exception ex)
	        {
	            // Every other exception, such as a cast, parse or reflection error, is wrapped so
	            // callers only handle JigCustomException.
	            throw new JigCustomException(ex);
	        }
	    }	    

        #endregion

        #region 設定情報クラス(request)

        /// <summary>
        ///     データなしのリクエスト情報クラス
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest
        {
        }

        /// <summary>
        ///     ファイル指定ありのリクエスト情報クラス
        /// </summary>
        [JsonObject]
        public class FileRequestData : BaseRequest
        {
            /// <summary>
            /// Bound to the JSON key "fileName". Setup rejects a null or empty value.
            /// </summary>
            [JsonProperty("fileName")]
            public string FileName { get; set; }
        }

        /// <summary>
        /// ファームウェア取得のリクエスト情報クラス
        /// </summary>
        [JsonObject]
        public class FirmWareRequestData : BaseRequest
        {
            /// <summary>
            /// Optional. Setup leaves it null when "wait" is absent.
            /// </summary>
            [JsonProperty("wait")]
            public int? Wait { get; set; }
        }

        /// <summary>
        /// Request settings holding two file names, both of which Setup requires to be non-empty.
        /// </summary>
        [JsonObject]
        public class WirelessModuleFileRequestData : BaseRequest
        {
            [JsonProperty("onModuleFileName")]
            public string OnModuleFileName { get; set; }

            [JsonProperty("moduleLessFileName")]
            public string ModuleLessFileName { get; set; }
        }

        /// <summary>
        /// Request settings holding four strings, all of which Setup requires to be non-empty.
        /// </summary>
        [JsonObject]
        public class FileSizeRequestData : BaseRequest
        {
            [JsonProperty("kibanId825Gb")]
            public string KibanId825Gb { get; set; }

            [JsonProperty("fileName825Gb")]
            public string FileName825Gb { get; set; }

            [JsonProperty("kibanId3_3Tb")]
            public string KibanId3_3Tb { get; set; }

            /// <summary>
            /// Bound to the JSON key "fileName3_3Tb". Setup checks it last of the four.
            /// </summary>
            [JsonProperty("fileName3_3Tb")]
            public string FileName3_3T { get; set; }
        }

        /// <summary>
        /// 初期イメージのリクエスト情報クラス
        /// </summary>
        [JsonObject]
        public class InitialImageRequestData : BaseRequest
        {
            /// <summary>
            /// Optional. Setup does not check or default it.
            /// </summary>
            [JsonProperty("wait")]
            public int? Wait { get; set; }

            /// <summary>
            /// Required: Setup throws when "factoryCodeNumber" is null or empty.
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }
        }

        /// <summary>
        /// ボーレート指定のリクエスト情報クラス
        /// </summary>
        [JsonObject]
        public class BaudrateRequestData : BaseRequest
        {
            /// <summary>
            /// Nullable so that an absent "baudrate" can be told apart from a given one; Setup then
            /// fills it from the EMC serial settings.
            /// </summary>
            [JsonProperty("baudrate")]
            public int? Baudrate { get; set; }
        }

        /// <summary>
        ///     シリアル通信用リクエスト情報クラス
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
            /// <summary>
            /// A null command counts as absent, but an empty string counts as set in the check in
            /// Setup.
            /// </summary>
            [JsonProperty("command")]
            public string Command { get; set; }

            [JsonProperty("behavior")]
            public string Behavior { get; set; }

            [JsonProperty("address")]
            public string Address { get; set; }

            [JsonProperty("size")]
            public string Size { get; set; }

            /// <summary>
            /// Setup replaces null with an empty list, so code reading CmdList can enumerate it
            /// without a null check.
            /// </summary>
            [JsonProperty("data")]
            public IList<string> Data { get; set; }
        }

        #endregion

        #region 設定情報クラス(response)

        /// <summary>
        /// ノンレスポンス向けの制御情報クラス
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse
        {
        }

        /// <summary>
        ///     シリアル通信用の制御情報クラス
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse
        {
            /// <summary>
            /// Setup stores null here when the JSON value is empty or missing.
            /// </summary>
            [JsonProperty("ngJudge")]
            public string NgJudge { get; set; }

            /// <summary>
            /// Defaults to 45000 in Setup when absent.
            /// </summary>
            [JsonProperty("nonResTimeoutMs")]
            public int? NonResTimeoutMs { get; set; }
        }

        /// <summary>
        ///     ループ判定用の制御情報クラス
        /// </summary>
        [JsonObject]
        public class LoopResponseData : BaseResponse
        {
            /// <summary>
            /// As in ResponseData, an empty value becomes null in Setup.
            /// </summary>
            [JsonProperty("ngJudge")]
            public string NgJudge { get; set; }

            /// <summary>
            /// Setup substitutes ".*" when this is empty or missing.
            /// </summary>
            [JsonProperty("loopJudge")]
            public string LoopJudge { get; set; }

            /// <summary>
            /// Defaults to 100 in Setup when absent.
            /// </summary>
            [JsonProperty("maxLoopNum")]
            public int? MaxLoopNum { get; set; }

            /// <summary>
            /// Defaults to 500 in Setup when absent.
            /// </summary>
            [JsonProperty("maxLoopMs")]
            public int? MaxLoopMs { get; set; }
        }

        /// <summary>
        ///     NG判定用の制御情報クラス
        /// </summary>
        [JsonObject]
        public class NgJudgeResponseData : BaseResponse
        {
            /// <summary>
            /// Required to be non-null; an empty string is accepted and kept as is.
            /// </summary>
            [JsonProperty("ngJudge")]
            public string NgJudge { get; set; }

            /// <summary>
            /// Defaults to 45000 in Setup when absent, as in ResponseData.
            /// </summary>
            [JsonProperty("nonResTimeoutMs")]
            public int? NonResTimeoutMs { get; set; }
        }

        #endregion
    }
}
