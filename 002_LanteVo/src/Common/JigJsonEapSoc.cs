/*
 * Builds a table of commands from a JSON configuration by resolving each entry's "call" value to a
 * class and method through reflection, then deserializing and checking its "req" and "res"
 * objects. Setup first creates one instance of the type named by ClsBaseName, which is passed to
 * the constructor of every command class it creates. For each entry, the two parameter types of
 * the named method decide which nested data class "req" and "res" become and which fields they
 * must have. Each entry that passes is stored in CmdList under its key, and the first instance
 * made for each class name is kept in ClsInstances. Failures of any kind leave Setup as
 * JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanteVo.Common
{
    /// <summary>
    /// JigJsonEapSocJsonファイルのクラス
    /// </summary>
    internal sealed class JigJsonEapSoc : JigJsonBase
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public JigJsonEapSoc()
        {
            // Each value holds the raw "call" string, then the request object, then the response
            // object, as built in Setup; the entry's key from the JSON is the dictionary key.
            this.CmdList = new Dictionary<string, Tuple<string, object, object>>();
            // This placeholder only keeps the property non-null until Setup replaces it with an
            // instance of the ClsBaseName type.
            this.ClsBaseInstance = new object();
            // Keyed by the class part of "call", for example "Foo" for "Foo.Bar", not by the full
            // type name.
            this.ClsInstances = new Dictionary<string, object>();
        }

        /// <summary>
        /// クラスベースのインスタンス
        /// </summary>
        public override object ClsBaseInstance
        {
            // The setter is protected and the class is sealed, so only this class can replace the
            // shared base instance, which Setup does.
            get;
            protected set;
        }

        /// <summary>
        /// インスタンス一覧
        /// </summary>
        public override Dictionary<string, object> ClsInstances
        {
            // Only this class can replace the dictionary; Setup adds to the one created in the
            // constructor.
            get;
            protected set;
        }

        /// <summary>
        /// Jsonファイル名
        /// </summary>
        public override string JsonName
        {
            // This fixed name and the JsonDir value are the values this class supplies to the base
            // class for its file settings.
            get
            {
                return "EapSoc";
            }
        }

        /// <summary>
        /// 設定ファイルディレクトリ（サブ）
        /// </summary>
        protected override string JsonDir
        {
            get
            {
                return "Command";
            }
        }

        /// <summary>
        /// Json拡張情報を読み込む
        /// </summary>
        public override void Setup()
        {
            // Setup must run after the constructor and only once per object, because CmdList.Add
            // would throw on the first key already added by an earlier run.
            try
            {
                // The base instance is made with a parameterless constructor and is shared by
                // every command instance made in the loop below.
                Type clsBase = Type.GetType(ClsBaseName);
                this.ClsBaseInstance = clsBase.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });

                // Entries are handled in the order they appear; an error stops the loop, and
                // entries already added stay in CmdList.
                foreach (KeyValuePair<string, JToken> cl in LoadJObject)
                {
                    // Each entry value must be a JSON object; any other token type makes this cast
                    // throw, and the catch below wraps that exception.
                    JObject c = (JObject)cl.Value;
                    string call = (string)c["call"];
                    // A value such as "Foo.Bar" gives class "Foo" and method "Bar"; parts after a
                    // second dot are ignored, and a value with no dot makes calls[1] throw
                    // IndexOutOfRangeException, which is wrapped below.
                    string[] calls = call.Split(new char[] { '.' });
                    string callClass = calls[0];
                    string callMethod = calls[1];
                    // The class part is joined directly to ClsName with no separator, so ClsName
                    // must already end the way the full type name needs.
                    Type clsCommand = Type.GetType(ClsName + callClass);
                    if (clsCommand == null)
                    {
                        // This is raised when no type is found for the joined name.
                        throw new ArgumentException("Items that cannot be set are listed in " + JsonFileName + "\"call\"(value)." + "\n" +
                                                    "The details : " + "\"call\"(value)" + "\"" + ClsName + callClass + "\"" + "is invalid value");
                    }
                    // A new instance is made for every entry, with the shared base instance as its
                    // single constructor argument, so each command class needs a public
                    // constructor taking that one argument.
                    object instance = clsCommand.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    // Only the first instance per class name is kept; instances made for later
                    // entries naming the same class are not stored.
                    if (!this.ClsInstances.ContainsKey(callClass))
                    {
                        this.ClsInstances.Add(callClass, instance);
                    }
                    // GetMethod finds only public methods by name; if the class has overloads with
                    // that name it throws AmbiguousMatchException, which the catch wraps.
                    MethodInfo methodInfo = clsCommand.GetMethod(callMethod);
                    if (methodInfo == null)
                    {
                        throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                  + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                  + "Method : {4}" + "\n" + "Message : {5}",
                                                                  JsonFileName, "call", cl.Key, ClsName + callClass, callMethod, "can not be set."));
                    }
                    ParameterInfo[] pi = methodInfo.GetParameters();
                    // A command method must take exactly two parameters: the first is the request
                    // type, the second the response type.
                    if (pi.Length != 2)
                    {
                        throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                + "Method : {4}" + "\n" + "Message : {5}",
                                                                JsonFileName, "call", cl.Key, ClsName + callClass, callMethod, "Argument does not match"));
                    }
                    // Type checks below use exact equality, so a method declared with a base type
                    // such as BaseRequest matches no branch and is rejected.
                    Type paramType = pi[0].ParameterType;
                    Type retType = pi[1].ParameterType;

                    // When "req" is absent, each branch uses a new default object instead, so the
                    // required-field checks still run against default values.
                    JToken req = c["req"];
                    BaseRequest reqData = null;
                    // Because RequestData has no default command, an entry with this request type
                    // and no "req" object fails the Command check.
                    if (paramType == typeof(RetryRequestData))
                    {
                        RetryRequestData hreq = req != null ? ((JObject)req).ToObject(paramType) as RetryRequestData : new RetryRequestData();
                        if (hreq.Command == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                    + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                    + "Method : {4}" + "\n" + "Message : {5}",
                                                                    JsonFileName, "req", cl.Key, ClsName + callClass, callMethod, "Data is not set in command"));
                        }
                        // A missing "args" becomes an empty list so later code can enumerate Args
                        // without a null check.
                        if (hreq.Args == null)
                        {
                            hreq.Args = new List<string>();
                        }
                        reqData = hreq;
                    }
                    else if (paramType == typeof(RequestData))
                    {
                        // A "req" that is present but not a JSON object makes this cast throw, and
                        // the exception is wrapped by the catch.
                        RequestData hreq = req != null ? ((JObject)req).ToObject(paramType) as RequestData : new RequestData();
                        if (hreq.Command == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                    + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                    + "Method : {4}" + "\n" + "Message : {5}",
                                                                    JsonFileName, "req", cl.Key, ClsName + callClass, callMethod, "Data is not set in command"));
                        }
                        // Same default as the retry branch: absent "args" becomes an empty list.
                        if (hreq.Args == null)
                        {
                            hreq.Args = new List<string>();
                        }
                        reqData = hreq;
                    }
                    else if (paramType == typeof(SsdDiagRequestData))
                    {
                        // SsdDiagRequestData also has Command and Args through RequestData, so it
                        // gets the same checks as the plain request plus the timeout rule.
                        SsdDiagRequestData hreq = req != null ? ((JObject)req).ToObject(paramType) as SsdDiagRequestData : new SsdDiagRequestData();
                        if (hreq.Command == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                    + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                    + "Method : {4}" + "\n" + "Message : {5}",
                                                                    JsonFileName, "req", cl.Key, ClsName + callClass, callMethod, "Data is not set in command"));
                        }
                        if (hreq.Args == null)
                        {
                            hreq.Args = new List<string>();
                        }
                        // The two timeouts must be given together or not at all: noResponseTimeOut
                        // 30 with no systemTimeOut is rejected, while both absent is accepted and
                        // both stay null.
                        if ((hreq.NoResponseTimeOut.HasValue && !hreq.SystemTimeOut.HasValue) || (!hreq.NoResponseTimeOut.HasValue && hreq.SystemTimeOut.HasValue))
                        {
                            throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                    + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                    + "Method : {4}" + "\n" + "Message : {5}",
                                                                    JsonFileName, "req", cl.Key, ClsName + callClass, callMethod, "Data is not set in noResponseTimeOut or systemTimeOut"));
                        }
                        reqData = hreq;
                    }
                    else if (paramType == typeof(NonRequestData))
                    {
                        // This type has no fields to check, so any object, or a missing "req", is
                        // accepted.
                        NonRequestData hreq = req != null ? ((JObject)req).ToObject(paramType) as NonRequestData : new NonRequestData();
                        reqData = hreq;
                    }
                    else if (paramType == typeof(FileRequestData))
                    {
                        FileRequestData hreq = req != null ? ((JObject)req).ToObject(paramType) as FileRequestData : new FileRequestData();
                        // An empty string counts as missing, so "fileName": "" is rejected the
                        // same as an absent key.
                        if (string.IsNullOrEmpty(hreq.FileName))
                        {
                            throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                    + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                    + "Method : {4}" + "\n" + "Message : {5}",
                                                                    JsonFileName, "req", cl.Key, ClsName + callClass, callMethod, "Data is not set in fileName"));
                        }
                        reqData = hreq;
                    }
                    else if (paramType == typeof(BaudrateRequestData))
                    {
                        // "req" is optional for this type because a missing baudrate is filled in
                        // below.
                        BaudrateRequestData hreq = req != null ? ((JObject)req).ToObject(paramType) as BaudrateRequestData : new BaudrateRequestData();
                        // If the JSON gives no baudrate, the serial setting is parsed instead; for
                        // example, no "baudrate" and a setting of "115200" gives 115200. A setting
                        // that is not an integer makes Int32.Parse throw FormatException, which is
                        // wrapped.
                        hreq.Baudrate = hreq.Baudrate ?? Int32.Parse(JigFactoryIni.SerialSettings.EapSoc.BaudRate);
                        reqData = hreq;
                    }
                    else
                    {
                        // Any first parameter type not handled above is rejected, so a new request
                        // class needs its own branch here.
                        throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                + "Method : {4}" + "\n" + "Message : {5}",
                                                                JsonFileName, "res", cl.Key, ClsName + callClass, callMethod, paramType.Name + " is a request type that does not exist."));
                    }

                    // Response handling mirrors the request side: the second parameter type picks
                    // the class and its required fields.
                    JToken res = c["res"];
                    BaseResponse resData = null;
                    if (retType == typeof(ResponseData))
                    {
                        // An absent "res" yields a new ResponseData; if that leaves Judge null,
                        // the check below rejects the entry, so "res" is required in practice.
                        ResponseData hres = res != null ? ((JObject)res).ToObject(retType) as ResponseData : new ResponseData();
                        if (hres.Judge == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                    + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                    + "Method : {4}" + "\n" + "Message : {5}",
                                                                    JsonFileName, "res", cl.Key, ClsName + callClass, callMethod, "Data is not set in judge"));
                        }
                        // An empty ngJudge is turned into null, so later code sees one value for
                        // "not given": "" becomes null.
                        if (string.IsNullOrEmpty(hres.NgJudge))
                        {
                            hres.NgJudge = null;    // 無い時はnull指定
                        }
                        resData = hres;
                    }
                    else if (retType == typeof(SocTempResponseData))
                    {
                        // Both judge and max are required for this type, so an absent "res" always
                        // fails the checks below.
                        SocTempResponseData hres = res != null ? ((JObject)res).ToObject(retType) as SocTempResponseData : new SocTempResponseData();
                        if (hres.Judge == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                    + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                    + "Method : {4}" + "\n" + "Message : {5}",
                                                                    JsonFileName, "res", cl.Key, ClsName + callClass, callMethod, "Data is not set in judge"));
                        }
                        // Max is nullable so that a missing "max" can be told apart from 0.
                        if (!hres.Max.HasValue)
                        {
                            throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                    + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                    + "Method : {4}" + "\n" + "Message : {5}",
                                                                    JsonFileName, "req", cl.Key, ClsName + callClass, callMethod, "Data is not set in Max"));
                        }
                        resData = hres;
                    }
                    else if (retType == typeof(NonResponseData))
                    {
                        // This type has no fields to check, so "res" may be absent.
                        NonResponseData hres = res != null ? ((JObject)res).ToObject(retType) as NonResponseData : new NonResponseData();
                        resData = hres;
                    }
                    else
                    {
                        // Any second parameter type not handled above is rejected, so a new
                        // response class also needs a branch here.
                        throw new ArgumentException(string.Format("File : {0}" + "\n" + "Key : {1}" + "\n"
                                                                + "CmdName : {2}" + "\n" + "Class : {3}" + "\n"
                                                                + "Method : {4}" + "\n" + "Message : {5}",
                                                                JsonFileName, "res", cl.Key, ClsName + callClass, callMethod, retType.Name + " is a response type that does not exist."));
                    }

                    // Dictionary.Add throws if the key is already present; request and response
                    // are stored as object and must be cast back to the types chosen above.
                    this.CmdList.Add(cl.Key, new Tuple<string, object, object>(call, reqData, resData));
                }
            }
            catch (JigCustomException)
            {
                // A JigCustomException from deeper code is rethrown unchanged with its stack trace
                // instead of being wrapped again.
                throw;
            }
            catch (Exception ex)
            {
                // Every other exception, including the ArgumentExceptions thrown above, reaches
                // callers wrapped in JigCustomException.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Json ファイルのデータ構造体 Request NonData
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest
        {
            /// <summary>
            /// Ctor
            /// </summary>
            public NonRequestData()
                : base()
            {

            }
        }

        /// <summary>
        /// Json ファイルのデータ構造体 Request FileData
        /// </summary>
        [JsonObject]
        public class FileRequestData : BaseRequest
        {
            /// <summary>
            /// コマンド
            /// </summary>
            [JsonProperty("command")]
            public string Command { get; set; }

            /// <summary>
            /// ファイルパス
            /// </summary>
            [JsonProperty("fileName")]
            public string FileName { get; set; }

            /// <summary>
            /// 引数
            /// </summary>
            [JsonProperty("args")]
            public IList<string> Args { get; set; }

            /// <summary>
            /// Ctor
            /// </summary>
            public FileRequestData()
                : base()
            {

            }
        }

        /// <summary>
        /// Json ファイルのデータ構造体 Request Baudrateaata
        /// </summary>
        [JsonObject]
        public class BaudrateRequestData : BaseRequest
        {
            /// <summary>
            /// ボーレート
            /// </summary>
            [JsonProperty("baudrate")]
            public Nullable<int> Baudrate { get; set; }

            /// <summary>
            /// Ctor
            /// </summary>
            public BaudrateRequestData()
                : base()
            {

            }
        }

        /// <summary>
        /// Json ファイルのデータ構造体 Request CommandData
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
            /// <summary>
            /// コマンド
            /// </summary>
            [JsonProperty("command")]
            public string Command { get; set; }

            /// <summary>
            /// 引数
            /// </summary>
            [JsonProperty("args")]
            public IList<string> Args { get; set; }

            /// <summary>
            /// Ctor
            /// </summary>
            public RequestData()
                : base()
            {

            }
        }

        /// <summary>
        /// Json ファイルのデータ構造体 Retry Request CommandData
        /// </summary>
        [JsonObject]
        public class RetryRequestData : RequestData
        {
            /// <summary>
            /// Retry コマンド
            /// </summary>
            [JsonProperty("retryCommand")]
            public string RetryCommand { get; set; }

            /// <summary>
            /// Ctor
            /// </summary>
            public RetryRequestData()
                : base()
            {

            }
        }

        /// <summary>
        /// Json ファイルのデータ構造体 Request SsdDiag CommandData
        /// </summary>
        [JsonObject]
        public class SsdDiagRequestData : RequestData
        {
            /// <summary>
            /// 応答無しタイムアウト（秒）
            /// </summary>
            [JsonProperty("noResponseTimeOut")]
            public Nullable<int> NoResponseTimeOut { get; set; }

            /// <summary>
            /// 全体タイムアウト（秒）
            /// </summary>
            [JsonProperty("systemTimeOut")]
            public Nullable<int> SystemTimeOut { get; set; }

            /// <summary>
            /// Ctor
            /// </summary>
            public SsdDiagRequestData()
                : base()
            {

            }
        }

        /// <summary>
        /// Json ファイルのデータ構造体 Response CommandData
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse
        {
            /// <summary>
            /// NG判定
            /// </summary>
            [JsonProperty("ngJudge")]
            public string NgJudge { get; set; }

            /// <summary>
            /// Ctor
            /// </summary>
            public ResponseData()
                : base()
            {

            }
        }

        /// <summary>
        /// Json ファイルのデータ構造体 Response SocTempData
        /// </summary>
        [JsonObject]
        public class SocTempResponseData : BaseResponse
        {
            /// <summary>
            /// 最大時(℃)
            /// </summary>
            [JsonProperty("max")]
            public Nullable<float> Max { get; set; }

            /// <summary>
            /// Ctor
            /// </summary>
            public SocTempResponseData()
                : base()
            {

            }
        }

        /// <summary>
        /// Json ファイルのデータ構造体 Response NonResponseData
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse
        {
            /// <summary>
            /// Ctor
            /// </summary>
            public NonResponseData()
                : base()
            {

            }
        }
    }
}
