/*
 * Builds the DiagAuth command table from the loaded JSON. Setup first creates one shared base
 * object from ClsBaseName. For each JSON key it resolves the "Cls.Method" text in "call" to a
 * handler class and public method by reflection. It then turns the optional "req" and "res"
 * objects into the data classes that the method's two parameters declare, and stores (call,
 * request, response) in CmdList under that key. One handler instance per class name goes into
 * ClsInstances, each built with the shared base object. Every failure inside Setup reaches the
 * caller as a JigCustomException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LanteVo.Common
{
    /// <summary>
    /// 車載診断認証要求処理
    /// </summary>
    sealed class JigJsonDiagAuth : JigJsonBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigJsonDiagAuth()
        {
            // The collections start empty and ClsBaseInstance holds a placeholder until Setup
            // replaces it, so none of the three is null before Setup runs.
            this.CmdList = new Dictionary<string, Tuple<string, Object, Object>>();
            this.ClsBaseInstance = new Object();
            this.ClsInstances = new Dictionary<string, Object>();
        }

        #region プロパティ設定
        public override Object ClsBaseInstance { get; protected set; }
        public override Dictionary<string, object> ClsInstances { get; protected set; }
        public override string JsonName { get { return "DiagAuth"; } }
        protected override string JsonDir { get { return "Command"; } }
        #endregion

        #region Json設定
        /// <summary>
        /// Json解析処理
        /// </summary>
        public override void Setup()
        {
            // Entries go into CmdList one key at a time and the dictionary is not cleared first.
            // After a failure the earlier keys stay registered, and a second Setup over the same
            // keys fails on a duplicate key in Add.
            try
            {
                // If ClsBaseName does not resolve, Type.GetType returns null and the next line
                // throws; the catch below wraps that as a JigCustomException.
                Type clsBase = Type.GetType(this.ClsBaseName);
                // Built once per Setup through a parameterless constructor, then passed to every
                // handler constructor below, so all handlers of this table share the one object.
                this.ClsBaseInstance = clsBase.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });

                // キーに設定されている処理クラスにて必要な命令を抽出
                foreach (KeyValuePair<string, JToken> cmd in this.LoadJObject)
                {
                    //-- キー毎のJsonデータ解析
                    JObject obj = (JObject)cmd.Value;
                    // With "Foo.Run", cls is "Foo" and method is "Run". A missing "call" or text
                    // with no dot throws and is wrapped, and anything after a second dot is
                    // dropped.
                    string call = (string)obj["call"];
                    string[] tmp = call.Split('.');
                    string cls = tmp[0];
                    string method = tmp[1];
                    // 処理クラスを取得
                    Type clsNameType = Type.GetType(this.ClsName + cls);
                    // The class part is appended to ClsName with no separator, so the type looked
                    // up is exactly ClsName + cls.
                    if (clsNameType == null) { throw new ArgumentException("Items that cannot be set are listed in " + this.JsonFileName + "\"call\"(value).\nThe details : \"call\"(value)\"" + this.ClsName + cls + "\"is invalid value"); }
                    // A handler is constructed for every command, but only the first one per class
                    // name is kept. A later command naming the same class builds an instance that
                    // is then discarded.
                    Object clsObj = clsNameType.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    if (this.ClsInstances.ContainsKey(cls) == false) { this.ClsInstances.Add(cls, clsObj); }
                    // 処理クラスからメソッドを取得(agument : request , responce)
                    MethodInfo inf = clsNameType.GetMethod(method);
                    // GetMethod searches public methods by name only. An overloaded name makes it
                    // throw an ambiguity exception, which is wrapped like the rest.
                    if (inf == null) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "call", cmd.Key, this.ClsName + cls, method, "can not be set.")); }
                    ParameterInfo[] args = inf.GetParameters();
                    // The handler must take exactly (request, response), and the declared types of
                    // those two parameters choose which nested data classes are built.
                    if (args.Length != 2) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "call", cmd.Key, this.ClsName + cls, method, "Argument does not match")); }
                    Type reqType = args[0].ParameterType;
                    Type resType = args[1].ParameterType;
                    // 要求パラメータ作成
                    JToken reqJson = obj["req"];
                    BaseRequest req = null;
                    // The type comparison is exact, so the handler must declare this class's own
                    // nested RequestData and not a base type.
                    if (reqType == typeof(RequestData))
                    {
                        // An absent "req" gives default values. A "req" that is present but is not
                        // a JSON object fails the cast.
                        RequestData data = (reqJson == null) ? new RequestData() : (RequestData)((JObject)reqJson).ToObject(reqType);
                        // A missing "data" array becomes an empty list, so users of Data need no
                        // null test.
                        if (data.Data == null) { data.Data = new List<string>(); }
                        // The empty check runs before the pattern check because Regex.IsMatch
                        // throws on a null input.
                        if (string.IsNullOrEmpty(data.CommandVersion)) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in commandVersion.")); }
                        if (Regex.IsMatch(data.CommandVersion, this.AddressPattern) == false) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not 4 byte code in commandVersion.")); }
                        req = data;
                    }
                    else if (reqType == typeof(NonRequestData)) { req = (reqJson == null) ? new NonRequestData() : (NonRequestData)((JObject)reqJson).ToObject(reqType); }
                    else { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "res", cmd.Key, this.ClsName + cls, method, reqType.Name + " is a request type that does not exist.")); }
                    // 応答パラメータ作成
                    JToken resJson = obj["res"];
                    BaseResponse res = null;
                    if (resType == typeof(ResponseData)) { res = (resJson == null) ? new ResponseData() : (ResponseData)((JObject)resJson).ToObject(resType); }
                    else if (resType == typeof(NonResponseData)) { res = (resJson == null) ? new NonResponseData() : (NonResponseData)((JObject)resJson).ToObject(resType); }
                    else { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "res", cmd.Key, this.ClsName + cls, method, resType.Name + " is a response type that does not exist.")); }
                    // コマンドリスト追加
                    this.CmdList.Add(cmd.Key, new Tuple<string, object, object>(call, req, res));
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }
        /// <summary>
        /// 要求データ
        /// </summary>
        [JsonObject()]
        public class NonRequestData : BaseRequest
        { }
        /// <summary>
        /// 要求データ
        /// </summary>
        [JsonObject()]
        public class RequestData : BaseRequest
        {
            /// <summary>
            /// opeCode maps to OperationCode and version maps to CommandVersion. Setup checks only
            /// CommandVersion and Data.
            /// </summary>
            [JsonProperty("opeCode")]
            public string OperationCode { get; set; }
            [JsonProperty("version")]
            public string CommandVersion { get; set; }
            [JsonProperty("data")]
            public IList<string> Data { get; set; }
        }
        /// <summary>
        /// 応答データ
        /// </summary>
        [JsonObject()]
        public class NonResponseData : BaseResponse
        { }
        /// <summary>
        /// 応答データ
        /// </summary>
        [JsonObject()]
        public class ResponseData : BaseResponse
        {
            /// <summary>
            /// ngJudge and loopJudge are copied as given, without checks.
            /// </summary>
            [JsonProperty("ngJudge")]
            public string NgMatch { get; set; }
            [JsonProperty("loopJudge")]
            public string LoopMatch { get; set; }
            /// <summary>
            /// Both counts are plain int, so an absent maxLoopNum or maxLoopMs leaves the value at
            /// 0.
            /// </summary>
            [JsonProperty("maxLoopNum")]
            public int MaxLoopNum { get; set; }
            [JsonProperty("maxLoopMs")]
            public int MaxLoopMs { get; set; }
        }
        #endregion
    }
}
