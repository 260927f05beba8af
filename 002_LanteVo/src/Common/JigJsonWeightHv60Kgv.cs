/*
 * Loads the WeightHv60Kgv command definitions and validates each entry against the method it
 * names. Setup creates a shared base object from the inherited ClsBaseName. For each command it
 * resolves "call" (Class.Method) under the inherited ClsName prefix, constructs that class around
 * the shared object, and requires a method with exactly two parameters. The first parameter's type
 * picks how "req" is read, and the second picks a judge, weight or empty response form. Required
 * fields are checked and defaults are filled in before the (call, request, response) tuple is
 * stored in CmdList. Every error reaches the caller as JigCustomException.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace LanteVo.Common
{
    /// <summary>
    /// Load HV60Kgv Json
    /// </summary>
    internal sealed class JigJsonWeightHv60Kgv : JigJsonBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigJsonWeightHv60Kgv() : base()
        {
            // Each entry maps a command key to (call string, request object, response object).
            // Only Setup adds to it.
            this.CmdList = new Dictionary<string, Tuple<string, object, object>>();
            // A placeholder that Setup overwrites with the instance created from ClsBaseName.
            this.ClsBaseInstance = new object();
            // Keyed by the class part of "call". When several commands name the same class, the
            // first instance created is the one kept.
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
        public override string JsonName { get { return "WeightHv60Kgv"; } }

        /// <summary>
        /// Json格納ディレクトリ
        /// </summary>
        protected override string JsonDir { get { return "Command"; } }

        /// <summary>
        /// 初期セットアップ
        /// </summary>
        public override void Setup()
        {
            // A single try block, so that the catches below can convert any failure into
            // JigCustomException.
            try
            {
                // Type.GetType yields null for an unknown name. The following InvokeMember then
                // throws, and that exception is wrapped.
                Type type = Type.GetType(this.ClsBaseName);
                // Runs the parameterless constructor, because no arguments are passed.
                this.ClsBaseInstance = type.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });

                // Each property of the loaded JSON is one command, and its name becomes the key.
                foreach (var cmd in this.LoadJObject)
                {
                    // Throws when a command's value is not a JSON object, and the outer catch
                    // wraps the error.
                    JObject value = (JObject)cmd.Value;
                    string call = (string)value["call"];
                    // For "Foo.Bar", the class is "Foo" and the method is "Bar". If there is no
                    // dot, split[1] throws, and anything after a second dot is ignored.
                    string[] split = call.Split('.');
                    string clsName = split[0];
                    string methodName = split[1];
                    // The class name is appended with no separator, so ClsName must already end in
                    // one.
                    var callFromType = Type.GetType(this.ClsName + clsName);
                    if (callFromType == null)
                    {
                        throw new ArgumentException("Items that cannot be set are listed in " +  this.JsonFileName + 
                            "\"call\"(value).\nThe details : \"call\"(value)" + "\"" + this.ClsName + clsName + "\"" + "is invalid value");
                    }

                    // The one-argument constructor receives the shared base object, so all command
                    // classes here share it.
                    var clsInstance = callFromType.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    // Repeat class names still cause a construction on the line above, but only
                    // the first instance is stored.
                    if (!this.ClsInstances.ContainsKey(clsName))
                    {
                        this.ClsInstances.Add(clsName, clsInstance);
                    }

                    // Finds public methods only. Overloads make GetMethod throw
                    // AmbiguousMatchException, which the outer catch wraps.
                    var method = callFromType.GetMethod(methodName);
                    if (method == null)
                    {
                        throw new ArgumentException($"File : {this.JsonFileName}" + "\n" + $"Key : call" + "\n" + 
                            $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" + 
                            $"Method : {methodName}" + "\n" + $"Message : can not be set.");
                    }

                    var parameter = method.GetParameters();
                    // The request and response types are read from parameter[0] and parameter[1],
                    // so exactly two parameters are required.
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
                    // Exact type equality decides the branch, so a derived request type falls
                    // through to the error.
                    if (reqType == typeof(RequestData))
                    {
                        // A missing "req" gives an empty RequestData, and its null Command fails
                        // the next check.
                        RequestData data = (reqToken != null) ? reqToken.ToObject(reqType) as RequestData : new RequestData();
                        // Command must be non-empty, while Setting is left unchecked and may be
                        // null.
                        if (string.IsNullOrEmpty(data.Command))
                        {
                            throw new ArgumentException($"File : {this.JsonFileName}" + "\n" +
                                $"Key : req" + "\n" +
                                $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" +
                                $"Method : {methodName}" + "\n" + $"Message : Data is not set in command.");
                        }
                        reqData = data;
                    }
                    else if (reqType == typeof(NonRequestData))
                    {
                        // No fields to fill, so a missing "req" is accepted.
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
                    // The accepted response forms are judge, weight and empty. Any other type
                    // reaches the final else.
                    if (resType == typeof(ResponseData))
                    {
                        // If "res" is absent, the empty ResponseData has no Judge and is rejected
                        // below.
                        ResponseData data = (resToken != null) ? resToken.ToObject(resType) as ResponseData : new ResponseData();
                        // Judge comes from BaseResponse and has to be non-empty.
                        if (string.IsNullOrEmpty(data.Judge))
                        {
                            throw new ArgumentException($"File : {this.JsonFileName}" + "\n" +
                                $"Key : req" + "\n" +
                                $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" +
                                $"Method : {methodName}" + "\n" + $"Message : Data is not set in judge.");
                        }
                        // An empty NgJudge becomes null, so downstream code only needs a null
                        // test.
                        if (string.IsNullOrEmpty(data.NgJudge))
                        {
                            data.NgJudge = null;
                        }
                        resData = data;
                    }
                    else if (resType == typeof(WeightResponseData))
                    {
                        WeightResponseData data = (resToken != null) ? resToken.ToObject(resType) as WeightResponseData : new WeightResponseData();
                        // Needs at least one bound. For example, {"min": 1.5} passes with Max
                        // null, while a missing "res" fails.
                        if (data.Max == null && data.Min == null)
                        {
                            throw new ArgumentException($"File : {this.JsonFileName}" + "\n" +
                                $"Key : res" + "\n" +
                                $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" +
                                $"Method : {methodName}" + "\n" + $"Message : Data is not set in Max or Min.");
                        }
                        // A missing errorRetryDialog defaults to false.
                        if(data.ErrorRetryDialog == null)
                        {
                            data.ErrorRetryDialog = false;
                        }
                        // Only null triggers the default, so an explicit 0 is preserved.
                        if(data.MaxLoopMs == null)
                        {
                            // Wait defaults to 500 ms.
                            data.MaxLoopMs = 500;
                        }
                        // An explicit 0 or negative attempt count is left as written.
                        if(data.MaxLoopNum == null)
                        {
                            // Attempt count defaults to 100.
                            data.MaxLoopNum = 100;
                        }
                        resData = data;
                    }
                    else if (resType == typeof(NonResponseData))
                    {
                        // The empty response form tolerates a missing "res".
                        resData = (resToken != null) ? resToken.ToObject(resType) as NonResponseData : new NonResponseData();
                    }
                    else
                    {
                        // Any unlisted response type is rejected here.
                        throw new ArgumentException($"File : {this.JsonFileName}" + "\n" + $"Key : res" + "\n" + 
                            $"CmdName : {cmd.Key}" + "\n" + $"Class : {this.ClsName + clsName}" + "\n" +
                            $"Method : {methodName}" + "\n" +
                            $"Message : {resType.Name} is a response type that does not exist."); 
                    }
                    // Adding an existing key throws, and the catch below wraps that error.
                    this.CmdList.Add(cmd.Key, new Tuple<string, object, object>(call, reqData, resData));
                }
            }
            catch (JigCustomException)
            {
                // Avoids wrapping a JigCustomException a second time.
                throw;
            }
            catch (Exception ex)
            {
                // Converts all remaining exceptions, including the validation errors above, into
                // JigCustomException.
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
            /// コマンドデータ
            /// </summary>
            [JsonProperty("command")]
            public string Command { get; set; }

            /// <summary>
            /// セッティングデータ
            /// </summary>
            [JsonProperty("setting")]
            public string Setting { get; set; }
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
            /// <summary>
            /// NGジャッジ用の文字
            /// </summary>
            [JsonProperty("ngJudge")]
            public string NgJudge { get; set; }
        }

        /// <summary>
        /// Json(Weightレスポンスデータ)
        /// </summary>
        [JsonObject]
        public class WeightResponseData : BaseResponse
        {
            /// <summary>
            /// Left null when "min" is missing. Setup fails only if Max is also null.
            /// </summary>
            [JsonProperty("min")]
            public decimal? Min { get; set; }

            /// <summary>
            /// May be null by itself provided Min has a value.
            /// </summary>
            [JsonProperty("max")]
            public decimal? Max { get; set; }

            /// <summary>
            /// 測定失敗時にレトライダイアログの生成の可否
            /// </summary>
            [JsonProperty("errorRetryDialog")]
            public bool? ErrorRetryDialog { get; set; }

            /// <summary>
            /// 重量測定の試行回数
            /// </summary>
            [JsonProperty("maxLoopNum")]
            public int? MaxLoopNum { get; set; }

            /// <summary>
            /// 重量測定の試行待機時間(ミリセク)
            /// </summary>
            [JsonProperty("maxLoopMs")]
            public int? MaxLoopMs { get; set; }
        }

        /// <summary>
        /// Json(Responseレスポンスデータ)
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse
        {
        }
    }
}
