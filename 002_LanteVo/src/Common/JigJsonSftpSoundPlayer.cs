/*
 * Loads the SftpSoundPlayer command definitions and builds one command record per JSON entry.
 * Setup creates a shared base object from the inherited ClsBaseName. For each command it resolves
 * "call" (Class.Method) under the inherited ClsName prefix, constructs that class around the
 * shared object, and requires the method to take a request and a response parameter. A request of
 * type RequestData must name a file, while the response can only be ResponseData. Results go into
 * CmdList keyed by command name, and any error surfaces as JigCustomException.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace LanteVo.Common
{
    /// <summary>
    /// Load SftpSoundPlayer Json
    /// </summary>
    internal sealed class JigJsonSftpSoundPlayer : JigJsonBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigJsonSftpSoundPlayer() : base()
        {
            // Command key maps to (call string, request object, response object). Setup is the
            // only code here that adds to it.
            this.CmdList = new Dictionary<string, Tuple<string, object, object>>();
            this.ClsBaseInstance = new object();
            // One entry per distinct class name taken from "call" values, holding the first
            // instance built for that class.
            this.ClsInstances = new Dictionary<string, object>();
        }

        /// <summary>
        /// 基底クラスのインスタンス(戻り値にnullを返す場合はnull)
        /// </summary>
        public override object ClsBaseInstance { get; protected set; }

        /// <summary>
        /// 呼び出しクラスのインスタンス
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }

        /// <summary>
        /// Json名
        /// </summary>
        public override string JsonName { get { return "SftpSoundPlayer"; } }

        /// <summary>
        /// Json格納ディレクトリ
        /// </summary>
        protected override string JsonDir { get { return "Command"; } }

        /// <summary>
        /// 初期セットアップ
        /// </summary>
        public override void Setup()
        {
            // The single try block funnels every failure into JigCustomException for the caller.
            try
            {
                // If the name does not resolve, type is null. InvokeMember then throws, and the
                // catch below converts that exception.
                Type type = Type.GetType(this.ClsBaseName);
                // Builds the shared object through its parameterless constructor.
                this.ClsBaseInstance = type.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });

                // Iterates the properties of the loaded JSON. Each property name is the command
                // key.
                foreach (var cmd in this.LoadJObject)
                {
                    // A non-object command value makes this cast throw, and the outer catch wraps
                    // it.
                    JObject value = (JObject)cmd.Value;
                    string call = (string)value["call"];
                    // "Foo.Bar" yields class "Foo" and method "Bar". Without a dot, split[1] is
                    // out of range, and text after a second dot is dropped.
                    string[] split = call.Split('.');
                    string clsName = split[0];
                    string methodName = split[1];
                    // The class name is concatenated directly onto ClsName, so the prefix must
                    // already include its trailing separator.
                    var callFromType = Type.GetType(this.ClsName + clsName);
                    if (callFromType == null)
                    {
                        throw new ArgumentException("Items that cannot be set are listed in " +  this.JsonFileName + 
                            "\"call\"(value).\nThe details : \"call\"(value)" + "\"" + this.ClsName + clsName + "\"" + "is invalid value");
                    }

                    // Passes the shared base object as the constructor's single argument.
                    var clsInstance = callFromType.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    // Later commands that name an already-registered class do not replace its
                    // stored instance.
                    if (!this.ClsInstances.ContainsKey(clsName))
                    {
                        this.ClsInstances.Add(clsName, clsInstance);
                    }

                    // Only public methods are found. An overloaded name throws
                    // AmbiguousMatchException, which the outer catch wraps.
                    var method = callFromType.GetMethod(methodName);
                    if (method == null)
                    {
                        throw new ArgumentException($"File : {this.JsonFileName}" + "\n" + $"Key : call" + "\n" + 
                            $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" + 
                            $"Method : {methodName}" + "\n" + $"Message : can not be set.");
                    }

                    var parameter = method.GetParameters();
                    // Both the request and response types are read from these two parameters, so
                    // any other count is rejected.
                    if (parameter.Length != 2)
                    {
                        throw new ArgumentException($"File : {this.JsonFileName}" + "\n" + $"Key : call" + "\n" + 
                            $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" +
                            $"Method : {methodName}" + "\n" + $"Message : Argument does not match");
                    }

                    var reqType = parameter[0].ParameterType;
                    var resType = parameter[1].ParameterType;
                    var reqToken = value["req"];
                    BaseRequest reqData = null;
                    // The request type must match exactly; derived types are not accepted.
                    if (reqType == typeof(RequestData))
                    {
                        // Without a "req" key, an empty RequestData is created, and its null
                        // FileName then fails the check below.
                        RequestData data = (reqToken != null) ? reqToken.ToObject(reqType) as RequestData : new RequestData();
                        // Both null and "" are rejected, so a command whose method takes
                        // RequestData can never run without a file name.
                        if (string.IsNullOrEmpty(data.FileName))
                        {
                            throw new ArgumentException($"File : {this.JsonFileName}" + "\n" +
                                $"Key : req" + "\n" +
                                $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" +
                                $"Method : {methodName}" + "\n" + $"Message : Data is not set in fileName.");
                        }
                        reqData = data;
                    }
                    else if (reqType == typeof(NonRequestData))
                    {
                        // A missing "req" is allowed here, because this type carries no fields.
                        reqData = (reqToken != null) ? reqToken.ToObject(reqType) as NonRequestData : new NonRequestData();
                    }
                    else
                    {
                        throw new ArgumentException($"File : {this.JsonFileName}" + "\n" + $"Key : res" + "\n" + 
                            $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" +
                            $"Method : {methodName}" + "\n" + 
                            $"Message : {reqType.Name} is a request type that does not exist.");
                    }

                    var resToken = value["res"];
                    BaseResponse resData = null;
                    // ResponseData is the only response type accepted for this JSON.
                    if (resType == typeof(ResponseData))
                    {
                        // If "res" is missing, an empty ResponseData is used.
                        resData = (resToken != null) ? resToken.ToObject(resType) as ResponseData : new ResponseData();
                    }
                    else
                    {
                        throw new ArgumentException($"File : {this.JsonFileName}" + "\n" + $"Key : res" + "\n" + 
                            $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" +
                            $"Method : {methodName}" + "\n" +
                            $"Message : {resType.Name} is a response type that does not exist."); 
                    }
                    // A duplicate command key makes Add throw, and the error is wrapped below.
                    this.CmdList.Add(cmd.Key, new Tuple<string, object, object>(call, reqData, resData));
                }
            }
            catch (JigCustomException)
            {
                // Rethrows as-is, so an existing JigCustomException is not nested inside another.
                throw;
            }
            catch (Exception ex)
            {
                // All other exceptions, including the validation errors above, are wrapped.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Json(Requestリクエストデータ)
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
            /// <summary>
            /// ファイル名文字列
            /// </summary>
            [JsonProperty("fileName")]
            public string FileName { get; set; }
        }

        /// <summary>
        /// Json(Requestリクエスト無しデータ)
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest
        {
        }

        /// <summary>
        /// Json(Responseレスポンスデータ)
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse
        {
        }
    }
}
