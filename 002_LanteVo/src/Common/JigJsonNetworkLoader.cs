/*
 * Builds the NetworkLoader command table from the loaded JSON. Setup creates one shared base
 * object and walks each key. It resolves "call" to a handler class and a public two-parameter
 * method, and uses the parameter types to pick which nested request and response classes "req" and
 * "res" become. Plain RequestData and NonRequestData pass unchecked. DeployRequestData and
 * ExecuteRequestData need their file fields. IoESetDeployRequestData needs both sections with
 * names and types, and no board ID may appear in both. Each result goes into CmdList as (call,
 * request, response), one handler per class name into ClsInstances, and any failure surfaces as a
 * JigCustomException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanteVo.Common
{
    /// <summary>
    /// ネットワークローダー接続処理
    /// </summary>
    class JigJsonNetworkLoader : JigJsonBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigJsonNetworkLoader()
        {
            // The three members are created empty or as placeholders so they are non-null before
            // Setup runs.
            this.CmdList = new Dictionary<string, Tuple<string, Object, Object>>();
            this.ClsBaseInstance = new Object();
            this.ClsInstances = new Dictionary<string, object>();
        }

        #region "プロパティ設定"
        /// <summary>
        /// コマンドリスト
        /// </summary>
        public override Dictionary<string, Tuple<string, Object, Object>> CmdList { get; protected set; }
        /// <summary>
        /// CmdList is overridden above with a protected setter, which the constructor uses; this
        /// instance and ClsInstances are filled by Setup.
        /// </summary>
        public override Object ClsBaseInstance { get; protected set; }
        public override Dictionary<string, object> ClsInstances { get; protected set; }
        public override string JsonName { get { return "NetworkLoader"; } }
        protected override string JsonDir { get { return "Command"; } }
        #endregion

        #region Json設定
        /// <summary>
        /// Json解析処理
        /// </summary>
        public override void Setup()
        {
            // Keys are added to CmdList as each succeeds, without clearing. A failure leaves the
            // earlier entries in place, and a second Setup over the same keys fails on Add.
            try
            {
                Type clsBase = Type.GetType(this.ClsBaseName);
                // Created through a parameterless constructor. An unresolved ClsBaseName gives a
                // null Type here, and the resulting exception is wrapped below.
                this.ClsBaseInstance = clsBase.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });

                // キーに設定されている処理クラスにて必要な命令を抽出
                foreach (KeyValuePair<string, JToken> cmd in this.LoadJObject)
                {
                    //-- キー毎のJsonデータ解析
                    JObject obj = (JObject)cmd.Value;
                    // "Loader.Deploy" gives cls "Loader" and method "Deploy". A missing dot fails
                    // on tmp[1], and extra dotted parts are ignored.
                    string call = (string)obj["call"];
                    string[] tmp = call.Split('.');
                    string cls = tmp[0];
                    string method = tmp[1];
                    // 処理クラスを取得
                    Type clsNameType = Type.GetType(this.ClsName + cls);
                    // The type name is ClsName followed directly by cls, with no separator added.
                    if (clsNameType == null) { throw new ArgumentException("Items that cannot be set are listed in " + this.JsonFileName + "\"call\"(value).\nThe details : \"call\"(value)\"" + this.ClsName + cls + "\"is invalid value"); }
                    // Every command constructs its own handler with the shared base object, but
                    // only the first per class name is stored; later ones are discarded.
                    Object clsObj = clsNameType.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    if (this.ClsInstances.ContainsKey(cls) == false) { this.ClsInstances.Add(cls, clsObj); }
                    // 処理クラスからメソッドを取得(agument : request , responce)
                    MethodInfo inf = clsNameType.GetMethod(method);
                    // GetMethod finds public methods by name. An overloaded name throws an
                    // ambiguity exception that the catch below wraps.
                    if (inf == null) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "call", cmd.Key, this.ClsName + cls, method, "can not be set.")); }
                    ParameterInfo[] args = inf.GetParameters();
                    // The method must take exactly (request, response); their declared types drive
                    // the branches that follow.
                    if (args.Length != 2) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "call", cmd.Key, this.ClsName + cls, method, "Argument does not match")); }
                    Type reqType = args[0].ParameterType;
                    Type resType = args[1].ParameterType;
                    // 要求パラメータ作成
                    JToken reqJson = obj["req"];
                    BaseRequest req = null;
                    // RequestData and NonRequestData are not validated. An absent "req" gives
                    // defaults, so the uint? fields stay null.
                    if (reqType == typeof(RequestData)) { req = (reqJson == null) ? new RequestData() : (RequestData)((JObject)reqJson).ToObject(reqType); }
                    else if (reqType == typeof(NonRequestData)) { req = (reqJson == null) ? new NonRequestData() : (NonRequestData)((JObject)reqJson).ToObject(reqType); }
                    else if (reqType == typeof(DeployRequestData))
                    {
                        // Both filename and filetype are required; filePath and splitSize are
                        // optional and copied as given. An absent "req" fails here because both
                        // required fields are null.
                        DeployRequestData data = (reqJson == null) ? new DeployRequestData() : (DeployRequestData)((JObject)reqJson).ToObject(reqType);
                        if (string.IsNullOrEmpty(data.FileName)) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in dataName.")); }
                        if (string.IsNullOrEmpty(data.FileType)) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in dataName.")); }
                        req = data;
                    }
                    else if (reqType == typeof(IoESetDeployRequestData))
                    {
                        IoESetDeployRequestData data = (reqJson == null) ? new IoESetDeployRequestData() : (IoESetDeployRequestData)((JObject)reqJson).ToObject(reqType);
                        // Both sections must be present before their IDs and names are read below.
                        if (data.DeployE == null || data.DeployI == null) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in deployI or deployE.")); }
                        // KibanId holds a '|' separated list. A null KibanId in either section
                        // throws here.
                        string[] splitKibanIdE = data.DeployE.KibanId.Split('|');
                        string[] splitKibanIdI = data.DeployI.KibanId.Split('|');
                        // With deployE "A|B" and deployI "B|C", "B" is found in both and Setup
                        // throws. The comparison is ordinal with no trimming, so "b" and " B" do
                        // not match "B".
                        for (int i = 0; i < splitKibanIdE.Length; i++)
                        {
                            // Whole IDs are compared, so "12" in deployE does not match "123" in
                            // deployI. An empty element, as in "A||B", is skipped.
                            if (splitKibanIdE[i].Length != 0 && splitKibanIdI.Contains(splitKibanIdE[i])) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Same KibanID set between deployI and deployE.")); }
                        }
                        // Each section's name and type are checked only after the ID overlap test
                        // passes, deployE first and then deployI.
                        if (string.IsNullOrEmpty(data.DeployE.FileName)) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in dataName of deployE.")); }
                        if (string.IsNullOrEmpty(data.DeployE.FileType)) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in dataName of deployE.")); }
                        if (string.IsNullOrEmpty(data.DeployI.FileName)) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in dataName of deployI.")); }
                        if (string.IsNullOrEmpty(data.DeployI.FileType)) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in dataName of deployI.")); }
                        req = data;
                    }
                    else if (reqType == typeof(ExecuteRequestData))
                    {
                        ExecuteRequestData data = (reqJson == null) ? new ExecuteRequestData() : (ExecuteRequestData)((JObject)reqJson).ToObject(reqType);
                        // Execute needs only filename, so an absent "req" always fails this check.
                        if (string.IsNullOrEmpty(data.FileName)) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in dataName.")); }
                        req = data;
                    }
                    else { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "res", cmd.Key, this.ClsName + cls, method, reqType.Name + " is a request type that does not exist.")); }
                    // 応答パラメータ作成
                    JToken resJson = obj["res"];
                    BaseResponse res = null;
                    // Response JSON is optional; an absent "res" gives a default instance of the
                    // declared type.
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
            /// These are nullable, so a missing key is null, which differs from an explicit 0.
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            [JsonProperty("depth")]
            public uint? Depth { get; set; }
            [JsonProperty("mode")]
            public uint? Mode { get; set; }
        }
        /// <summary>
        /// 要求データ
        /// </summary>
        public class DeployRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// filePath and splitSize are not checked in Setup, and splitSize is kept as text
            /// rather than a number.
            /// </summary>
            [JsonProperty("filePath")]
            public string FilePath { get; set; }
            /// <summary>
            /// The JSON keys here are "filename" and "filetype" in lower case.
            /// </summary>
            [JsonProperty("filename")]
            public string FileName { get; set; }
            [JsonProperty("filetype")]
            public string FileType { get; set; }
            [JsonProperty("splitSize")]
            public string SplitSize { get; set; }
        }
        /// <summary>
        /// 要求データ
        /// </summary>
        public class IoESetDeployRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// Setup rejects the request unless both deployI and deployE are present.
            /// </summary>
            [JsonProperty("deployI")]
            public IoESetRequestData DeployI { get; set; }
            [JsonProperty("deployE")]
            public IoESetRequestData DeployE { get; set; }
        }
        /// <summary>
        /// 要求データ
        /// </summary>
        public class IoESetRequestData
        {
            /// <summary>
            /// kibanId holds one or more IDs joined by '|', and Setup requires the two sections'
            /// sets not to overlap.
            /// </summary>
            [JsonProperty("kibanId")]
            public string KibanId { get; set; }
            [JsonProperty("filePath")]
            public string FilePath { get; set; }
            [JsonProperty("filename")]
            public string FileName { get; set; }
            [JsonProperty("filetype")]
            public string FileType { get; set; }
            [JsonProperty("splitSize")]
            public string SplitSize { get; set; }
        }
        /// <summary>
        /// 要求データ
        /// </summary>
        public class ExecuteRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// The only field Setup requires for an execute request.
            /// </summary>
            [JsonProperty("filename")]
            public string FileName { get; set; }
        }
        /// <summary>
        /// 応答データ
        /// </summary>
        [JsonObject()]
        public class NonResponseData : BaseResponse
        {
        }
        /// <summary>
        /// 応答データ
        /// </summary>
        [JsonObject()]
        public class ResponseData : BaseResponse
        {
            /// <summary>
            /// etherLinkStatus is copied as text, without checks.
            /// </summary>
            [JsonProperty("etherLinkStatus")]
            public string EtherLinkStatus { get; set; }
        }
        #endregion
    }
}
