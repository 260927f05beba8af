/*
 * Builds the command table for the ground bond tester from a parsed JSON object whose properties
 * map command names to a "Class.Method" call with optional "req" and "res". Setup creates the
 * shared base instance first and then, per command, creates the named class around it. It
 * validates the two-parameter method and parses the request and response into this file's nested
 * classes. Results go into CmdList, and every error leaves Setup as a JigCustomException.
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
    internal sealed class JigJsonGroundBondTester : JigJsonBase
    {
        public JigJsonGroundBondTester()
        {
            // These are empty until Setup fills them, and the placeholder in ClsBaseInstance is
            // overwritten there.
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
                return "GroundBondTester";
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
                // An unresolvable ClsBaseName leaves baseType null, so the next call throws and is
                // wrapped below.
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
                    // Only the first two dot-separated parts are used, and a call string with no
                    // dot throws when callSplit[1] is read.
                    string[] callSplit = call.Split('.');
                    string clsName = callSplit[0];
                    string methodName = callSplit[1];

                    // Get ClassType
                    Type clsType = Type.GetType(this.ClsName + clsName);
                    if (clsType == null) { throw new ArgumentException("Items that cannot be set are listed in " + this.JsonFileName + "\"call\"(value).\nThe details : \"call\"(value)\"" + this.ClsName + clsName + "\"is invalid value"); }

                    // Create class instance
                    object clsInstance = clsType.InvokeMember(null
                        , BindingFlags.CreateInstance
                        , null, null
                        , new object[] { this.ClsBaseInstance }
                        );
                    // The shared base object goes to each new instance, and only the first
                    // instance per class name is kept in ClsInstances.
                    if (!this.ClsInstances.ContainsKey(clsName)) { this.ClsInstances.Add(clsName, clsInstance); }

                    // Get MethodInfo
                    MethodInfo method = clsType.GetMethod(methodName);
                    // Overloaded method names raise AmbiguousMatchException here, which is wrapped
                    // as well.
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
                    // Exact type equality decides the branch, so only this file's RequestData,
                    // NonRequestData and ResponseData are accepted.
                    Type clsReqType = paramInfos[0].ParameterType;
                    Type clsResType = paramInfos[1].ParameterType;

                    // Get request parameters
                    JToken reqJsonData = iterValue["req"];
                    BaseRequest req = null;
                    // Without "req" an empty RequestData is created and fails the node1 check, so
                    // "req" with a non-empty "node1" is required for RequestData methods.
                    if (clsReqType == typeof(RequestData))
                    {
                        RequestData jsonData = (reqJsonData != null) ? (RequestData)((JObject)reqJsonData).ToObject(clsReqType) : new RequestData();
                        if (string.IsNullOrEmpty(jsonData.Node1)) { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "req", iter.Key, this.ClsName + clsName, methodName, "Data is not set in node1.")); }
                        req = jsonData;
                    }
                    else if (clsReqType == typeof(NonRequestData))
                    {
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
                    // ResponseData is the only accepted response type; "res" may be omitted and
                    // NgJudge is not validated.
                    if (clsResType == typeof(ResponseData))
                    {
                        res = (resJsonData != null) ? (ResponseData)((JObject)resJsonData).ToObject(clsResType) : new ResponseData();
                    }
                    else { throw new ArgumentException(string.Format(@"File : {0}
Key : {1}
CmdName : {2}
Class : {3}
Method : {4}
Message : {5}", this.JsonFileName, "res", iter.Key, this.ClsName + clsName, methodName, clsResType.Name + " is a response type that does not exist.")); }

                    // Commands read before a failure stay in CmdList.
                    this.CmdList.Add(iter.Key, Tuple.Create(call, (object)req, (object)res));
                }
            }
            catch (JigCustomException)
            {
                // An existing JigCustomException is rethrown unchanged, while any other error is
                // wrapped once.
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
            /// ネジ番号を返します。
            /// </summary>
            [JsonProperty("node1")]
            public string Node1
            {
                // This is the one field Setup requires; null or empty fails the command.
                get;
                set;
            }

            /// <summary>
            /// Super Meggerコマンドパラメーターを返します。
            /// </summary>
            [JsonProperty("parameter")]
            public string Parameter
            {
                // Setup does not check this, so it is null when "parameter" is absent.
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
            /// <summary>
            /// NG判定種別を返します。
            /// </summary>
            [JsonProperty("ngJudge")]
            public string NgJudge
            {
                // This is null when "ngJudge" or the whole "res" object is missing.
                get;
                set;
            }
        }
    }
}
