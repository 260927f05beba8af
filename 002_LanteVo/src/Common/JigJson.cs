/*
 * Reads command definitions from json and turns each entry into a lookup record, for three device
 * groups: RFID, an HDMI tester and kernel diagnostics. Each class's Setup first creates one shared
 * base object from the type named by ClsBaseName. Then, for every json entry, it splits the "call"
 * value into a class name and a method name, creates that class with the shared base object, and
 * checks by reflection that the method exists and takes exactly two parameters. The first
 * parameter's type chooses which nested request class the "req" section is read into and which
 * fields must be set; the second parameter's type chooses the response class for "res". The call
 * string, request and response are stored in CmdList under the entry's key, and any failure
 * surfaces as JigCustomException.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Reflection;

namespace LanteVo.Common
{
    #region RFID

    /// <summary>
    /// RFIDコマンドjsonを解析してリクエストキーによるコマンド情報（パラメータ情報含む）を返すクラス。
    /// </summary>
    internal sealed class JigJsonRfid : JigJsonBase
    {
        /// <summary>
        /// Starts with empty command and instance tables; only Setup fills them, so CmdList holds
        /// no commands until Setup has run.
        /// </summary>
        public JigJsonRfid()
        {
            CmdList = new Dictionary<string, Tuple<string, object, object>>();
            ClsBaseInstance = new object();
            ClsInstances = new Dictionary<string, object>();
        }

        /// <summary>
        /// Holds a plain object until Setup replaces it with an instance of the type named by
        /// ClsBaseName; that same object is then passed to every command class constructor.
        /// </summary>
        public override object ClsBaseInstance { get; protected set; }

        /// <summary>
        /// コマンド処理クラスのインスタンス
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }

        /// <summary>ロードしたjsonファイル名を返します</summary>
        public override string JsonName => "Rfid";

        /// <summary> Setupで設定する、jsonファイルのディレクトリ名を返します /// </summary>
        protected override string JsonDir => "Command";

        /// <summary>クラスの初期化時に、jsonを解析し、コマンドリストに設定する</summary>
        public override void Setup()
        {
            try
            {
                // If ClsBaseName names no loadable type, t is null and the next line throws
                // NullReferenceException, which the catch below wraps in JigCustomException.
                Type t = Type.GetType(ClsBaseName);
                // CreateInstance with an empty argument array calls the public parameterless
                // constructor; this single object is shared by every command class built below.
                this.ClsBaseInstance = t.InvokeMember(null, BindingFlags.CreateInstance, null, null, new Object[] { });
                // 「オブジェクト名.メソッド名(引数の種類、レスポンスの種類)
                foreach (KeyValuePair<string, JToken> c in this.LoadJObject)
                {
                    // Each top-level property of the loaded json is one command: its name becomes
                    // the CmdList key, and its value must be a JSON object or this cast throws
                    // InvalidCastException.
                    JObject cmd = (JObject)c.Value;
                    // 処理を呼ぶために着目する文字列を、ドットで区切る。
                    string strCall = (string)cmd["call"];
                    // Only the first two dot-separated parts are used: "Foo.Bar" gives class "Foo"
                    // and method "Bar", and "Foo.Bar.Baz" ignores "Baz". A value without a dot
                    // makes call[1] throw IndexOutOfRangeException, and a missing "call" key
                    // leaves strCall null so Split throws; both are wrapped below.
                    string[] call = strCall.Split('.');
                    string clsStr = call[0];
                    string mthStr = call[1];
                    // クラス名を文字列から取得
                    Type cls = Type.GetType(ClsName + clsStr);
                    // Type.GetType with a name that is not assembly-qualified searches only the
                    // calling assembly and the core library, so ClsName plus the class part must
                    // form a full type name found there.
                    if (cls == null)
                    {
                        // The message names the json file and the full type name that failed, so
                        // the bad "call" value can be found.
                        throw new ArgumentException($"Items that cannot be set are listed in {JsonFileName}" + "\"call\"(value).\n" + $"The details : " + "\"call\"(value)" + $"\"{ClsName + clsStr}\"" + "is invalid value");
                    }
                    // A new instance is built for every command entry, with the shared base object
                    // as the only constructor argument; a class without such a public constructor
                    // throws MissingMethodException here.
                    object clsInstance = cls.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    // Only the first instance per class name is kept, so several commands naming
                    // the same class share one instance and the instances built for later entries
                    // are dropped.
                    if (!this.ClsInstances.ContainsKey(clsStr))
                    {
                        this.ClsInstances.Add(clsStr, clsInstance);
                    }
                    // クラスからメソッド名（実際に処理する部分）を取得
                    MethodInfo mthInfo = cls.GetMethod(mthStr);
                    // GetMethod finds public methods only; if the class has overloads with this
                    // name it throws AmbiguousMatchException instead of returning null.
                    if (mthInfo == null)
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : call\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + "can not be set.");
                    }
                    // The method must take exactly two parameters: the first one's type selects
                    // the request class and the second one's the response class, so each json
                    // entry is bound to the method's signature, not to any type written in the
                    // json.
                    ParameterInfo[] pamInfo = mthInfo.GetParameters();
                    // リクエストとレスポンスの型の取得
                    if (pamInfo.Length != 2)
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : call\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + "Argument does not match");
                    }
                    Type reqTyep = pamInfo[0].ParameterType;
                    Type resType = pamInfo[1].ParameterType;
                    // リクエストキーを使い、リクエスト情報が記述されている部分を取得
                    JToken reqObj = cmd["req"];
                    // Jsonのデータを強制的にBaseRequestにする。
                    BaseRequest req = null;

                    // リクエストの型を判定し、必要なパラメータをチェックする。
                    if (reqTyep == typeof(RequestData))
                    {
                        // Types are compared by exact equality with this class's own nested types,
                        // so a derived class or a same-named nested class of another JigJson class
                        // does not match. A missing "req" gives an empty RequestData, which then
                        // fails the sector check.
                        var tmp = (reqObj != null) ? (RequestData)((JObject)reqObj).ToObject(reqTyep) : new RequestData();
                        // Sector and block are both required; null and empty strings are rejected
                        // alike, and their content is not otherwise checked.
                        if (string.IsNullOrEmpty(tmp.Sector)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Data is not set in sector.");
                        if (string.IsNullOrEmpty(tmp.Block)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Data is not set in block.");
                        req = tmp;
                    }
                    else if (reqTyep == typeof(WriteRequestData))
                    {
                        // Writing needs "data" as well as sector and block; all three checks must
                        // pass before the request is stored.
                        var tmp = (reqObj != null) ? (WriteRequestData)((JObject)reqObj).ToObject(reqTyep) : new WriteRequestData();
                        if (string.IsNullOrEmpty(tmp.Sector)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Data is not set in sector.");
                        if (string.IsNullOrEmpty(tmp.Block)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Data is not set in block.");
                        if (string.IsNullOrEmpty(tmp.Data)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Data is not set in data.");
                        req = tmp;
                    }
                    else if (reqTyep == typeof(NonRequestData))
                    {
                        // No fields to check; a "req" section, if present, is still deserialized
                        // and must be a JSON object.
                        req = (reqObj != null) ? (NonRequestData)((JObject)reqObj).ToObject(reqTyep) : new NonRequestData();
                    }
                    else
                    {
                        // Any other first-parameter type rejects the whole Setup, so a method's
                        // request type must be one of the three nested request classes of this
                        // class.
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"res"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"{reqTyep.Name} is a request type that does not exist.");
                    }
                    // レスポンスキーを使い、レスポンス情報が記述されている部分を取得
                    JToken resObj = cmd["res"];
                    // Jsonのデータを強制的にBaseResponseにする。
                    BaseResponse res = null;
                    if (resType == typeof(ResponseData))
                    {
                        // ResponseData is the only response type accepted here; "res" fields with
                        // no matching property are ignored by the deserializer under its default
                        // settings.
                        res = (resObj != null) ? (ResponseData)((JObject)resObj).ToObject(resType) : new ResponseData();
                    }
                    else
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"res"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"{resType.Name} is a response type that does not exist.");
                    }
                    // The stored tuple holds the full call text and the prepared request and
                    // response objects; the MethodInfo found above is not kept.
                    Tuple<string, object, object> tpl = new Tuple<string, object, object>(strCall, req, res);
                    // Dictionary.Add throws on a key already present, so a second Setup on the
                    // same instance fails at its first command and is reported as
                    // JigCustomException. Entries added before any failure stay in CmdList.
                    CmdList.Add(c.Key, tpl);
                }
            }
            catch (JigCustomException)
            {
                // Exceptions that are already JigCustomException pass through unchanged, so they
                // are not wrapped twice.
                throw;
            }
            catch (Exception ex)
            {
                // Every other exception, including the ArgumentExceptions thrown above, is
                // wrapped, so Setup fails with a single exception type.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Request for a sector and block pair; both are kept as strings exactly as written in the
        /// json.
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
            [JsonProperty("sector")]
            public string Sector { get; set; }
            [JsonProperty("block")]
            public string Block { get; set; }
        }

        /// <summary>
        /// Same fields as RequestData, plus the value read from "data".
        /// </summary>
        [JsonObject]
        public class WriteRequestData : BaseRequest
        {
            [JsonProperty("sector")]
            public string Sector { get; set; }
            [JsonProperty("block")]
            public string Block { get; set; }
            [JsonProperty("data")]
            public string Data { get; set; }
        }

        /// <summary>
        /// Request type for methods whose request carries no fields; it passes Setup with no
        /// checks.
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest
        {
        }

        /// <summary>
        /// Response with no fields; it is used when a method's second parameter has this type.
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse
        {
        }
    }
    #endregion
    #region H/W TESTER

    /// <summary>
    /// HDMITESTERコマンドjsonを解析してリクエストキーによるコマンド情報（パラメータ情報含む）を返すクラス。
    /// </summary>
    internal sealed class JigJsonHdmiTester : JigJsonBase
    {
        /// <summary>
        /// Same initial state as the RFID class; only the request types and their checks differ in
        /// Setup.
        /// </summary>
        public JigJsonHdmiTester()
        {
            CmdList = new Dictionary<string, Tuple<string, object, object>>();
            ClsBaseInstance = new object();
            ClsInstances = new Dictionary<string, object>();
        }

        public override object ClsBaseInstance { get; protected set; }

        /// <summary>
        /// コマンド処理クラスのインスタンス
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }

        /// <summary>ロードしたjsonファイル名を返します</summary>
        public override string JsonName => "HdmiTester";

        /// <summary> Setupで設定する、jsonファイルのディレクトリ名を返します /// </summary>
        protected override string JsonDir => "Command";

        /// <summary>クラスの初期化時に、jsonを解析し、コマンドリストに設定する</summary>
        public override void Setup()
        {
            // Follows the same reflection steps as the RFID Setup: a shared base object, class and
            // method taken from "call", and exactly two parameters.
            try
            {
                Type t = Type.GetType(ClsBaseName);
                this.ClsBaseInstance = t.InvokeMember(null, BindingFlags.CreateInstance, null, null, new Object[] { });
                // 「オブジェクト名.メソッド名(引数の種類、レスポンスの種類)
                foreach (KeyValuePair<string, JToken> c in this.LoadJObject)
                {
                    JObject cmd = (JObject)c.Value;
                    // 処理を呼ぶために着目する文字列を、ドットで区切る。
                    string strCall = (string)cmd["call"];
                    string[] call = strCall.Split('.');
                    string clsStr = call[0];
                    string mthStr = call[1];
                    // クラス名を文字列から取得
                    Type cls = Type.GetType(ClsName + clsStr);
                    if (cls == null)
                    {
                        throw new ArgumentException($"Items that cannot be set are listed in {JsonFileName}" + "\"call\"(value).\n" + $"The details : " + "\"call\"(value)" + $"\"{ClsName + clsStr}\"" + "is invalid value");
                    }
                    object clsInstance = cls.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    if (!this.ClsInstances.ContainsKey(clsStr))
                    {
                        this.ClsInstances.Add(clsStr, clsInstance);
                    }
                    // クラスからメソッド名（実際に処理する部分）を取得
                    MethodInfo mthInfo = cls.GetMethod(mthStr);
                    if (mthInfo == null)
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : call\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + "can not be set.");
                    }
                    ParameterInfo[] pamInfo = mthInfo.GetParameters();
                    // リクエストとレスポンスの型の取得
                    if (pamInfo.Length != 2)
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : call\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + "Argument does not match");
                    }
                    Type reqTyep = pamInfo[0].ParameterType;
                    Type resType = pamInfo[1].ParameterType;
                    // リクエストキーを使い、リクエスト情報が記述されている部分を取得
                    JToken reqObj = cmd["req"];
                    // Jsonのデータを強制的にBaseRequestにする。
                    BaseRequest req = null;

                    // リクエストの型を判定し、必要なパラメータをチェックする。
                    if (reqTyep == typeof(RequestData))
                    {
                        // These request classes are nested in this class, so they are distinct
                        // from the RFID classes of the same names.
                        var tmp = (reqObj != null) ? (RequestData)((JObject)reqObj).ToObject(reqTyep) : new RequestData();
                        // At least one of command1 and command2 must be set; either one alone is
                        // enough.
                        if (string.IsNullOrEmpty(tmp.Command1) && string.IsNullOrEmpty(tmp.Command2)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Data is not set in command.");
                        // A parameter is optional, but when given its length must be even: "0A1B"
                        // (4 characters) passes and "0A1" (3) is rejected. recieveSize is read but
                        // not checked.
                        if (!string.IsNullOrEmpty(tmp.Parameter) && (tmp.Parameter.Length % 2) != 0) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Parameter is invalid data.");
                        req = tmp;
                    }
                    else if (reqTyep == typeof(Type6RequestData))
                    {
                        var tmp = (reqObj != null) ? (Type6RequestData)((JObject)reqObj).ToObject(reqTyep) : new Type6RequestData();
                        if (string.IsNullOrEmpty(tmp.Command1) && string.IsNullOrEmpty(tmp.Command2)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Data is not set in command.");
                        // Either sendData or sendSize must be given: with no sendData, a null
                        // sendSize is rejected, while a sendSize of 0 passes because only null is
                        // tested.
                        if (string.IsNullOrEmpty(tmp.SendData))
                        {
                            if (tmp.SendSize == null) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Data is not set in sendData and sendSize.");
                        }
                        // A given sendData must have an even length, checked whatever sendSize is;
                        // parameter is not checked for this type.
                        if (!string.IsNullOrEmpty(tmp.SendData) && ((tmp.SendData.Length % 2) != 0)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Send data is invalid data.");
                        req = tmp;
                    }
                    else if (reqTyep == typeof(ParameterRequestData))
                    {
                        // Same send rules as Type6RequestData, but no command field is required.
                        var tmp = (reqObj != null) ? (ParameterRequestData)((JObject)reqObj).ToObject(reqTyep) : new ParameterRequestData();
                        if (string.IsNullOrEmpty(tmp.SendData))
                        {
                            if (tmp.SendSize == null) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Data is not set in sendData and sendSize.");
                        }
                        // Parameter and sendData are each optional, but each must have an even
                        // length when given.
                        if (!string.IsNullOrEmpty(tmp.Parameter) && ((tmp.Parameter.Length % 2) != 0)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Parameter is invalid data.");
                        if (!string.IsNullOrEmpty(tmp.SendData) && ((tmp.SendData.Length % 2) != 0)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Send data is invalid data.");
                        req = tmp;
                    }
                    else if (reqTyep == typeof(TimeoutRequestData))
                    {
                        var tmp = (reqObj != null) ? (TimeoutRequestData)((JObject)reqObj).ToObject(reqTyep) : new TimeoutRequestData();
                        // A missing timeout becomes 90000, so the stored request always has a
                        // value; an explicit 0 or negative value is kept as written.
                        if (tmp.Timeout == null)
                        {
                            tmp.Timeout = 90000;
                        }
                        req = tmp;
                    }
                    else if (reqTyep == typeof(RopEvaRequestData))
                    {
                        var tmp = (reqObj != null) ? (RopEvaRequestData)((JObject)reqObj).ToObject(reqTyep) : new RopEvaRequestData();
                        // Parameter is optional but must have an even length when present; no
                        // other field is checked.
                        if (!string.IsNullOrEmpty(tmp.Parameter) && ((tmp.Parameter.Length % 2) != 0)) throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"req"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"Parameter is invalid data.");
                        req = tmp;
                    }
                    else if (reqTyep == typeof(NonRequestData))
                    {
                        req = (reqObj != null) ? (NonRequestData)((JObject)reqObj).ToObject(reqTyep) : new NonRequestData();
                    }
                    else
                    {
                        // A request type outside these six nested classes stops the whole Setup.
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"res"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"{reqTyep.Name} is a request type that does not exist.");
                    }
                    // レスポンスキーを使い、レスポンス情報が記述されている部分を取得
                    JToken resObj = cmd["res"];
                    // Jsonのデータを強制的にBaseResponseにする。
                    BaseResponse res = null;
                    if (resType == typeof(ResponseData))
                    {
                        // Only ResponseData is accepted as the response type for this device
                        // group.
                        res = (resObj != null) ? (ResponseData)((JObject)resObj).ToObject(resType) : new ResponseData();
                    }
                    else
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"res"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"{resType.Name} is a response type that does not exist.");
                    }
                    Tuple<string, object, object> tpl = new Tuple<string, object, object>(strCall, req, res);
                    // Keyed by the json property name, so each command name maps to one call
                    // string with its checked request and response.
                    CmdList.Add(c.Key, tpl);
                }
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

        [JsonObject]
        public class RequestData : BaseRequest
        {
            [JsonProperty("command1")]
            public string Command1 { get; set; }
            [JsonProperty("command2")]
            public string Command2 { get; set; }
            [JsonProperty("parameter")]
            public string Parameter { get; set; }
            [JsonProperty("recieveSize")]
            public int? RecieveSize { get; set; }
        }

        [JsonObject]
        public class Type6RequestData : BaseRequest
        {
            [JsonProperty("command1")]
            public string Command1 { get; set; }
            [JsonProperty("command2")]
            public string Command2 { get; set; }
            [JsonProperty("parameter")]
            public string Parameter { get; set; }
            [JsonProperty("sendData")]
            public string SendData { get; set; }
            [JsonProperty("sendSize")]
            public int? SendSize { get; set; }
        }

        [JsonObject]
        public class ParameterRequestData : BaseRequest
        {
            [JsonProperty("parameter")]
            public string Parameter { get; set; }
            [JsonProperty("sendData")]
            public string SendData { get; set; }
            [JsonProperty("sendSize")]
            public int? SendSize { get; set; }
        }

        [JsonObject]
        public class RopEvaRequestData : BaseRequest
        {
            [JsonProperty("parameter")]
            public string Parameter { get; set; }
        }

        [JsonObject]
        public class TimeoutRequestData : BaseRequest
        {
            [JsonProperty("timeout")]
            public int? Timeout { get; set; }
        }

        [JsonObject]
        public class NonRequestData : BaseRequest
        {
        }

        [JsonObject]
        public class ResponseData : BaseResponse
        {
        }
    }
    #endregion
    #region KERNEL DIAG

    /// <summary>
    /// KERNEL DIAGコマンドjsonを解析してリクエストキーによるコマンド情報（パラメータ情報含む）を返すクラス。
    /// </summary>
    internal class JigJsonKernelDiag : JigJsonBase
    {
        /// <summary>
        /// Not sealed, unlike the other two classes; its Setup has the same reflection steps but
        /// lighter request handling and a second allowed response type.
        /// </summary>
        public JigJsonKernelDiag()
        {
            CmdList = new Dictionary<string, Tuple<string, object, object>>();
            ClsBaseInstance = new object();
            ClsInstances = new Dictionary<string, object>();
        }

        public override object ClsBaseInstance { get; protected set; }

        /// <summary>
        /// コマンド処理クラスのインスタンス
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }

        /// <summary>ロードしたjsonファイル名を返します</summary>
        public override string JsonName => "KernelDiag";

        /// <summary> Setupで設定する、jsonファイルのディレクトリ名を返します /// </summary>
        protected override string JsonDir => "Command";

        /// <summary>クラスの初期化時に、jsonを解析し、コマンドリストに設定する</summary>
        public override void Setup()
        {
            try
            {
                // If any later step throws, the commands and class instances recorded before it
                // stay in CmdList and ClsInstances.
                Type t = Type.GetType(ClsBaseName);
                this.ClsBaseInstance = t.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });
                // 「オブジェクト名.メソッド名(引数の種類、レスポンスの種類)
                foreach (KeyValuePair<string, JToken> c in this.LoadJObject)
                {
                    JObject cmd = (JObject)c.Value;
                    // 処理を呼ぶために着目する文字列を、ドットで区切る。
                    string strCall = (string)cmd["call"];
                    string[] call = strCall.Split('.');
                    string clsStr = call[0];
                    string mthStr = call[1];
                    // クラス名を文字列から取得
                    Type cls = Type.GetType(ClsName + clsStr);
                    if (cls == null)
                    {
                        throw new ArgumentException($"Items that cannot be set are listed in {JsonFileName}" + "\"call\"(value).\n" + $"The details : " + "\"call\"(value)" + $"\"{ClsName + clsStr}\"" + "is invalid value");
                    }
                    object clsInstance = cls.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    if (!this.ClsInstances.ContainsKey(clsStr))
                    {
                        this.ClsInstances.Add(clsStr, clsInstance);
                    }
                    // クラスからメソッド名（実際に処理する部分）を取得
                    MethodInfo mthInfo = cls.GetMethod(mthStr);
                    if (mthInfo == null)
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : call\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + "can not be set.");
                    }
                    ParameterInfo[] pamInfo = mthInfo.GetParameters();
                    if (pamInfo.Length != 2)
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : call\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + "Argument does not match");
                    }
                    Type reqTyep = pamInfo[0].ParameterType;
                    Type resType = pamInfo[1].ParameterType;
                    JToken reqObj = cmd["req"];
                    BaseRequest req = null;
                    // No field of RequestData is checked, so commandVersion and pollingTime stay
                    // null when "req" leaves them out.
                    if (reqTyep == typeof(RequestData))
                    {
                        req = (reqObj != null) ? (RequestData)((JObject)reqObj).ToObject(reqTyep) : new RequestData();
                    }
                    else if (reqTyep == typeof(NonRequestData))
                    {
                        req = (reqObj != null) ? (NonRequestData)((JObject)reqObj).ToObject(reqTyep) : new NonRequestData();
                    }
                    else
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"res"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"{reqTyep.Name} is a request type that does not exist.");
                    }
                    JToken resObj = cmd["res"];
                    BaseResponse res = null;
                    // Two response types are allowed here; which one is used depends only on the
                    // method's second parameter type, not on the json.
                    if (resType == typeof(ResponseData))
                    {
                        res = (resObj != null) ? (ResponseData)((JObject)resObj).ToObject(resType) : new ResponseData();
                    }
                    else if (resType == typeof(NonResponseData))
                    {
                        // NonResponseData has no fields, so the content of "res" is ignored, apart
                        // from "res" having to be a JSON object.
                        res = (resObj != null) ? (NonResponseData)((JObject)resObj).ToObject(resType) : new NonResponseData();
                    }
                    else
                    {
                        throw new ArgumentException($"File : {JsonFileName}\n" + $"Key : {"res"}\n" + $"CmdName : {c.Key}\n" + $"Class : {ClsName + clsStr}\n" + $"Method : {mthStr}\n" + $"Message : " + $"{resType.Name} is a response type that does not exist.");
                    }
                    Tuple<string, object, object> tpl = new Tuple<string, object, object>(strCall, req, res);
                    // A duplicate key or a second Setup call fails here, as it does in the other
                    // two classes.
                    CmdList.Add(c.Key, tpl);
                }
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
        /// Request type for methods that take no request fields.
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest
        {
        }

        /// <summary>
        /// commandVersion is unsigned, so a negative number in the json fails deserialization and
        /// is wrapped as JigCustomException.
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            [JsonProperty("pollingTime")]
            public int? PollingTime { get; set; }
        }

        /// <summary>
        /// Response type with no fields, for methods that return nothing to be read from json.
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse
        {
        }

        /// <summary>
        /// etherLinkStatus is read from "res" when present and otherwise stays null.
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse
        {
            [JsonProperty("etherLinkStatus")]
            public string EtherLinkStatus { get; set; }
        }
    }
    #endregion
}
