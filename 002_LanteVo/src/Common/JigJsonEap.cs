/*
 * Builds the Eap command table. Setup creates the shared base object from ClsBaseName and resolves
 * each key's "call" to a handler class and method. It builds that method's request and response
 * objects from "req" and "res", then stores (call, request, response) in CmdList under the key.
 * Two request shapes are accepted: the empty RequestData, or a WrMemRequestData. The
 * WrMemRequestData address is required and must match AddressPattern, and its optional file name
 * must hold no invalid path characters. Only the empty ResponseData is accepted as a response, and
 * every failure is wrapped as a JigCustomException.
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
    /// Handler methods must name this class's nested RequestData, WrMemRequestData and ResponseData
    /// exactly, not same-named classes of other tables.
    /// </summary>
    sealed class JigJsonEap : JigJsonBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigJsonEap()
        {
            // Only Setup fills these; ClsBaseInstance is a placeholder object until then.
            this.CmdList = new Dictionary<string, Tuple<string, Object, Object>>();
            this.ClsBaseInstance = new Object();
            this.ClsInstances = new Dictionary<string, Object>();
        }

        #region プロパティ設定
        public override Object ClsBaseInstance { get; protected set; }
        public override Dictionary<string, object> ClsInstances { get; protected set; }
        public override string JsonName { get { return "Eap"; } }
        protected override string JsonDir { get { return "Command"; } }
        #endregion

        #region Json設定
        /// <summary>
        /// Json解析処理
        /// </summary>
        public override void Setup()
        {
            // CmdList is never cleared here, so keys added before a failure remain and a repeated
            // Setup collides on Add.
            try
            {
                Type clsBase = Type.GetType(this.ClsBaseName);
                // This one base object is passed to each handler constructor below, so handlers of
                // this table share it.
                this.ClsBaseInstance = clsBase.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });

                // キーに設定されている処理クラスにて必要な命令を抽出
                foreach (KeyValuePair<string, JToken> cmd in this.LoadJObject)
                {
                    //-- キー毎のJsonデータ解析
                    JObject obj = (JObject)cmd.Value;
                    // "Foo.Run.Extra" yields cls "Foo" and method "Run". A value without a dot
                    // fails on tmp[1], and a missing "call" fails on Split; both are wrapped.
                    string call = (string)obj["call"];
                    string[] tmp = call.Split('.');
                    string cls = tmp[0];
                    string method = tmp[1];
                    // 処理クラスを取得
                    Type clsNameType = Type.GetType(this.ClsName + cls);
                    if (clsNameType == null) { throw new ArgumentException("Items that cannot be set are listed in " + this.JsonFileName + "\"call\"(value).\nThe details : \"call\"(value)\"" + this.ClsName + cls + "\"is invalid value"); }
                    Object clsObj = clsNameType.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    // A handler is built for each command, but ClsInstances keeps only the first
                    // per class name.
                    if (this.ClsInstances.ContainsKey(cls) == false) { this.ClsInstances.Add(cls, clsObj); }
                    // 処理クラスからメソッドを取得(agument : request , responce)
                    MethodInfo inf = clsNameType.GetMethod(method);
                    if (inf == null) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "call", cmd.Key, this.ClsName + cls, method, "can not be set.")); }
                    ParameterInfo[] args = inf.GetParameters();
                    // Exactly two parameters are required, because the first type chooses the
                    // request class and the second chooses the response class.
                    if (args.Length != 2) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "call", cmd.Key, this.ClsName + cls, method, "Argument does not match")); }
                    Type reqType = args[0].ParameterType;
                    Type resType = args[1].ParameterType;
                    // 要求パラメータ作成
                    JToken reqJson = obj["req"];
                    BaseRequest req = null;
                    // The empty RequestData has nothing to validate, so it is only deserialized,
                    // or defaulted when "req" is absent.
                    if (reqType == typeof(RequestData)) { req = (reqJson == null) ? new RequestData() : (RequestData)((JObject)reqJson).ToObject(reqType); }
                    else if (reqType == typeof(WrMemRequestData))
                    {
                        WrMemRequestData data = (reqJson == null) ? new WrMemRequestData() : (WrMemRequestData)((JObject)reqJson).ToObject(reqType);
                        // The address is required even with no "req", so a WrMemRequestData method
                        // without "req" always fails here.
                        if (string.IsNullOrEmpty(data.Address)) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not set in address.")); }
                        if (Regex.IsMatch(data.Address, this.AddressPattern) == false) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not 4 byte address.")); }
                        // FileName is optional, and only a non-empty value is checked.
                        if (string.IsNullOrEmpty(data.FileName) == false)
                        {
                            // GetInvalidPathChars does not include directory separators, so a
                            // value containing folders still passes this test.
                            char[] invalidChars = Path.GetInvalidPathChars();
                            if (data.FileName.IndexOfAny(invalidChars) >= 0) { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "req", cmd.Key, this.ClsName + cls, method, "Data is not filepath name.")); }
                        }
                        req = data;
                    }
                    else { throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}", this.JsonFileName, "res", cmd.Key, this.ClsName + cls, method, reqType.Name + " is a request type that does not exist.")); }
                    // 応答パラメータ作成
                    JToken resJson = obj["res"];
                    BaseResponse res = null;
                    // Any second-parameter type other than this table's ResponseData is rejected.
                    if (resType == typeof(ResponseData)) { res = (resJson == null) ? new ResponseData() : (ResponseData)((JObject)resJson).ToObject(resType); }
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
        public class WrMemRequestData : BaseRequest
        {
            /// <summary>
            /// address maps to Address and fileName maps to FileName.
            /// </summary>
            [JsonProperty("address")]
            public string Address { get; set; }
            [JsonProperty("fileName")]
            public string FileName { get; set; }
        }
        /// <summary>
        /// 要求データ
        /// </summary>
        [JsonObject()]
        public class RequestData : BaseRequest
        { }
        /// <summary>
        /// 応答データ
        /// </summary>
        [JsonObject()]
        public class ResponseData : BaseResponse
        { }
        #endregion
    }
}
