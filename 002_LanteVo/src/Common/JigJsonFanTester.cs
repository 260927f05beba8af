/*
 * Turns the parsed command JSON for the fan tester into CmdList entries that pair each
 * "Class.Method" call string with a typed request and response. Setup creates one base instance.
 * For each command it then creates the named class with that base as constructor argument,
 * requires the method to take two parameters, and matches their types against the request and
 * response classes nested here. Three request kinds and three response kinds are accepted, and the
 * ADC read kinds add their own required fields and defaults. Any failure leaves Setup as a
 * JigCustomException.
 */
namespace LanteVo.Common
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// ジグ設定ファイルを管理するクラスです。
    /// </summary>
    internal sealed class JigJsonFanTester : JigJsonBase
    {
        public JigJsonFanTester()
        {
            // These stay empty until Setup runs, and ClsBaseInstance holds a placeholder object
            // until Setup stores the created base instance.
            this.CmdList = new Dictionary<string, Tuple<string, object, object>>();
            this.ClsBaseInstance = new object();
            this.ClsInstances = new Dictionary<string, object>();
        }

        /// <summary>
        /// 基底クラスのインスタンスを返します。
        /// </summary>
        public override object ClsBaseInstance
        {
            get;
            protected set;
        }

        /// <summary>
        /// クラスインスタンスの一覧を返します。
        /// </summary>
        public override Dictionary<string, object> ClsInstances
        {
            get;
            protected set;
        }

        /// <summary>
        /// Jsonファイル名を返します。
        /// </summary>
        public override string JsonName
        {
            get
            {
                return "FanTester";
            }
        }

        /// <summary>
        /// Jsonファイルディレクトリを返します。
        /// </summary>
        protected override string JsonDir
        {
            get
            {
                return "Command";
            }
        }

        /// <summary>
        /// 初期設定を行います。
        /// </summary>
        public override void Setup()
        {
            try
            {
                // If ClsBaseName does not resolve, baseType is null and the InvokeMember call
                // throws, which the catch wraps; the base type is constructed with no arguments.
                Type baseType = Type.GetType(this.ClsBaseName);
                this.ClsBaseInstance = baseType.InvokeMember(
                    null
                    , BindingFlags.CreateInstance
                    , null, null, new object[0]
                    );

                foreach (KeyValuePair<string, JToken> iter in this.LoadJObject)
                {
                    JObject iterValue = (JObject)iter.Value;

                    // "call":"Class.Method"
                    string call = (string)iterValue["call"];
                    // "X.Y" yields class X and method Y, and segments after the second are
                    // ignored. A call with no dot throws on callSplit[1], and a missing "call"
                    // throws on Split.
                    string[] callSplit = call.Split('.');
                    string clsName = callSplit[0];
                    string methodName = callSplit[1];

                    // Get ClassType
                    Type clsType = Type.GetType(this.ClsName + clsName);
                    // The class name is appended straight to ClsName, with no separator inserted.
                    if (clsType == null) { throw new ArgumentException("Items that cannot be set are listed in " + this.JsonFileName + "\"call\"(value).\nThe details : \"call\"(value)\"" + this.ClsName + clsName + "\"is invalid value"); }

                    // Create class instance
                    object clsInstance = clsType.InvokeMember(null
                        , BindingFlags.CreateInstance
                        , null, null
                        , new object[] { this.ClsBaseInstance }
                        );
                    // Each command builds a new instance sharing the same base object, but
                    // ClsInstances stores only the first one created for each class name.
                    if (!this.ClsInstances.ContainsKey(clsName)) { this.ClsInstances.Add(clsName, clsInstance); }

                    // Get MethodInfo
                    MethodInfo method = clsType.GetMethod(methodName);
                    // Lookup is by name among public methods; an overloaded name raises
                    // AmbiguousMatchException, which the catch wraps.
                    if (method == null) { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "call", iter.Key, this.ClsName + clsName, methodName, "can not be set.")); }

                    // Check type of arguments
                    ParameterInfo[] paramInfos = method.GetParameters();
                    if (paramInfos.Length != 2) { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "call", iter.Key, this.ClsName + clsName, methodName, "Argument does not match")); }
                    // The first parameter type picks the request class and the second picks the
                    // response class. Matching is by exact type equality with the nested classes
                    // below, so base types or other testers' nested classes reach the "does not
                    // exist" errors.
                    Type clsReqType = paramInfos[0].ParameterType;
                    Type clsResType = paramInfos[1].ParameterType;

                    // Get request parameters
                    JToken reqJsonData = iterValue["req"];
                    BaseRequest req = null;
                    if (clsReqType == typeof(RequestData))
                    {
                        // A missing "req" produces an empty RequestData that fails the command
                        // check, so a RequestData method needs "req" with non-empty "command" and
                        // then "parameters", checked in that order.
                        RequestData jsonData = (reqJsonData != null) ? (RequestData)((JObject)reqJsonData).ToObject(clsReqType) : new RequestData();
                        if (string.IsNullOrEmpty(jsonData.Command)) { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "req", iter.Key, this.ClsName + clsName, methodName, "Data is not set in command.")); }
                        if (string.IsNullOrEmpty(jsonData.Parameters)) { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "req", iter.Key, this.ClsName + clsName, methodName, "Data is not set in parameters.")); }
                        req = jsonData;
                    }
                    else if (clsReqType == typeof(AdcReadRequestData))
                    {
                        // channel is checked before executeNum, and both must be present; an
                        // explicit 0 passes because only absence is rejected.
                        AdcReadRequestData jsonData = (reqJsonData != null) ? (AdcReadRequestData)((JObject)reqJsonData).ToObject(clsReqType) : new AdcReadRequestData();
                        if (!jsonData.Channel.HasValue) { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "req", iter.Key, this.ClsName + clsName, methodName, "Data is not set in channel.")); }
                        if (!jsonData.ExecuteNum.HasValue) { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "req", iter.Key, this.ClsName + clsName, methodName, "Data is not set in execute num.")); }
                        // Only absent values get defaults: {"channel":0,"executeNum":5} ends with
                        // RetryNum 1 and RetryWaitMs 1000, while an explicit "retryNum":0 stays 0
                        // because HasValue is true.
                        if (!jsonData.RetryNum.HasValue) { jsonData.RetryNum = 1; }
                        if (!jsonData.RetryWaitMs.HasValue) { jsonData.RetryWaitMs = 1000; }
                        req = jsonData;
                    }
                    else if (clsReqType == typeof(NonRequestData))
                    {
                        // "req" may be absent here, but if present it must be a JSON object or the
                        // cast throws.
                        req = (reqJsonData != null) ? (NonRequestData)((JObject)reqJsonData).ToObject(clsReqType) : new NonRequestData();
                    }
                    else { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "req", iter.Key, this.ClsName + clsName, methodName, clsReqType.Name + " is a request type that does not exist.")); }

                    // Get response parameters
                    JToken resJsonData = iterValue["res"];
                    BaseResponse res = null;
                    if (clsResType == typeof(ResponseData))
                    {
                        // Judge is not declared in ResponseData, so it comes from BaseResponse. It
                        // must be non-empty, which means "res" cannot be omitted for a method
                        // taking ResponseData.
                        ResponseData jsonData = (resJsonData != null) ? (ResponseData)((JObject)resJsonData).ToObject(clsResType) : new ResponseData();
                        if (string.IsNullOrEmpty(jsonData.Judge)) { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "res", iter.Key, this.ClsName + clsName, methodName, "Data is not set in judge.")); }
                        res = jsonData;
                    }
                    else if (clsResType == typeof(AdcReadResponseData))
                    {
                        AdcReadResponseData jsonData = (resJsonData != null) ? (AdcReadResponseData)((JObject)resJsonData).ToObject(clsResType) : new AdcReadResponseData();
                        // At least one bound is required: {"min":100} or {"max":900} passes, while
                        // {} or a missing "res" fails. PrevMinDiff and PrevMaxDiff are not
                        // checked.
                        if (!jsonData.Max.HasValue && !jsonData.Min.HasValue) { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "res", iter.Key, this.ClsName + clsName, methodName, "Data is not set in Max or Min.")); }
                        res = jsonData;
                    }
                    else if (clsResType == typeof(NonResponseData))
                    {
                        // NonResponseData is the one response kind with no required field, so
                        // "res" may be left out.
                        res = (resJsonData != null) ? (NonResponseData)((JObject)resJsonData).ToObject(clsResType) : new NonResponseData();
                    }
                    else { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "res", iter.Key, this.ClsName + clsName, methodName, clsResType.Name + " is a response type that does not exist.")); }

                    // The entry is keyed by the command's property name and stores the untouched
                    // call string with the request and response held as object. Commands processed
                    // before a failure remain in CmdList.
                    this.CmdList.Add(iter.Key, Tuple.Create(call, (object)req, (object)res));
                }
            }
            catch (JigCustomException)
            {
                // Errors that are already JigCustomException pass through as they are; anything
                // else, including the ArgumentExceptions above, is wrapped once.
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// リクエストパラメータを返します。
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
            /// <summary>
            /// 推測コマンドを返します。
            /// </summary>
            [JsonProperty("command")]
            public string Command
            {
                // Required together with Parameters whenever the target takes RequestData; an
                // empty string fails the same way as null.
                get;
                set;
            }

            /// <summary>
            /// 推測コマンドのパラメータを返します。
            /// </summary>
            [JsonProperty("parameters")]
            public string Parameters
            {
                get;
                set;
            }
        }

        /// <summary>
        /// リクエストパラメータを返します。
        /// </summary>
        [JsonObject]
        public class AdcReadRequestData : BaseRequest
        {
            /// <summary>
            /// 実行回数を返します。
            /// </summary>
            [JsonProperty("executeNum")]
            public int? ExecuteNum
            {
                // Nullable so Setup can tell an absent "executeNum", which it rejects, from an
                // explicit value.
                get;
                set;
            }

            /// <summary>
            /// ADCチャンネルを返します。
            /// </summary>
            [JsonProperty("channel")]
            public int? Channel
            {
                // Required for AdcReadRequestData; Setup checks it before ExecuteNum.
                get;
                set;
            }

            /// <summary>
            /// リトライ回数を返します。
            /// </summary>
            [JsonProperty("retryNum")]
            public int? RetryNum
            {
                // Setup sets this to 1 when "retryNum" is absent.
                get;
                set;
            }

            /// <summary>
            /// リトライ待ち時間を返します。
            /// </summary>
            [JsonProperty("retryWaitMs")]
            public int? RetryWaitMs
            {
                // Setup sets this to 1000 when "retryWaitMs" is absent.
                get;
                set;
            }
        }

        /// <summary>
        /// リクエストパラメータを返します。
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest
        {
        }

        /// <summary>
        /// レスポンスパラメータを返します。
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse
        {
        }

        /// <summary>
        /// レスポンスパラメータを返します。
        /// </summary>
        [JsonObject]
        public class AdcReadResponseData : BaseResponse
        {
            /// <summary>
            /// 判定最小値を返します。
            /// </summary>
            [JsonProperty("min")]
            public int? Min
            {
                // Min or Max, or both, must be present; the other may remain null.
                get;
                set;
            }

            /// <summary>
            /// 判定最大値を返します。
            /// </summary>
            [JsonProperty("max")]
            public int? Max
            {
                get;
                set;
            }

            /// <summary>
            /// ADCをExecuteNum回測定し、**REに結果を格納する（設定回数分保持される）。
            /// この値を**RE配列の添字（0～）または**REと指定することで、未設定時は0が返る。
            /// 最小値から前回の値との差分を取った場合の格納値を取得する。
            /// 詳細はFAN Tester Commandを参照。
            /// </summary>
            [JsonProperty("prevMinDiff")]
            public int? PrevMinDiff
            {
                // Setup applies no default, so this stays null when "prevMinDiff" is absent;
                // PrevMaxDiff below is handled the same way.
                get;
                set;
            }

            /// <summary>
            /// ADCをExecuteNum回測定し、**RAに結果を格納する（設定回数分保持される）。
            /// この値を**RA配列の添字（0～）または**RAと指定することで、未設定時は0が返る。
            /// 最大値から前回の値との差分を取った場合の格納値を取得する。
            /// 詳細はFAN Tester Commandを参照。
            /// </summary>
            [JsonProperty("prevMaxDiff")]
            public int? PrevMaxDiff
            {
                get;
                set;
            }
        }

        /// <summary>
        /// レスポンスパラメータを返します。
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse
        {
        }
    }
}
