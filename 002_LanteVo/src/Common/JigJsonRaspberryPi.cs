/*
 * Reads command definitions from JSON and binds each one by reflection to a method of a command
 * class: the "call" value "Class.Method" selects the class, built with a shared base instance, and
 * the method, whose two parameter types decide how "req" and "res" are deserialized and checked.
 * Setup must run after construction to fill ClsBaseInstance, ClsInstances and CmdList. Each entry
 * that passes its checks ends up in CmdList as its call string, request and response. Failures
 * leave Setup as JigCustomException.
 */
using System;
using System.Collections.Generic;
using NRQ = LanteVo.Common.JigJsonRaspberryPi.NonRequestData;
using NRS = LanteVo.Common.JigJsonRaspberryPi.NonResponseData;
using RQ = LanteVo.Common.JigJsonRaspberryPi.RequestData;
using RS = LanteVo.Common.JigJsonRaspberryPi.ResponseData;
using IRQ = LanteVo.JigJsonBase.BaseRequest;
using IRS = LanteVo.JigJsonBase.BaseResponse;
using JO = Newtonsoft.Json.Linq.JObject;
using JsonObjAttr = Newtonsoft.Json.JsonObjectAttribute;
using JsonPropAttr = Newtonsoft.Json.JsonPropertyAttribute;
using System.Reflection;
using CD = System.Tuple<string, object, object>;

namespace LanteVo.Common
{
    internal sealed class JigJsonRaspberryPi : JigJsonBase
    {
        #region コンストラクタ
        /// <summary>
        /// ClsBaseInstance starts as a plain object until Setup replaces it with the reflected base
        /// instance.
        /// </summary>
        public JigJsonRaspberryPi()
        {
            CmdList = new Dictionary<string,CD>();
            ClsBaseInstance = new object();
            ClsInstances = new Dictionary<string, object>();
        }
        #endregion

        #region JigJsonRaspberryPi JSON データクラス定義
        /// <summary>
        /// Request for methods whose first parameter is RequestData; Setup rejects it when command
        /// is missing or empty.
        /// </summary>
        [JsonObjAttr]
        public class RequestData : IRQ
        {
            [JsonPropAttr("command")]
            public string Command { get; set; }
        }

        [JsonObjAttr]
        public class NonRequestData : IRQ
        {
        }

        /// <summary>
        /// Response for methods whose second parameter is ResponseData; Setup requires the
        /// inherited Judge, while ngJudge and nonResTimeoutMs are optional and neither checked nor
        /// defaulted here.
        /// </summary>
        [JsonObjAttr]
        public class ResponseData : IRS
        {
            [JsonPropAttr("ngJudge")]
            public string NgJudge { get; set; }
            [JsonPropAttr("nonResTimeoutMs")]
            public int? NonResTimeoutMs { get; set; }
        }

        [JsonObjAttr]
        public class NonResponseData : IRS
        {
        }
        #endregion
        #region プロパティ
        public override object ClsBaseInstance { get; protected set; }
        /// <summary>
        /// Maps a class key, the text of "call" before the dot, to the command class instance built
        /// for it.
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }
        public override string JsonName
        {
            get
            {
                return "RaspberryPi";
            }
        }
        protected override string JsonDir
        {
            get { return "Command"; }
        }
        #endregion

        #region JigJsonBase継承メソッド
        public override void Setup()
        {
            try
            {
                // Base class
                Type clsBase = Type.GetType(ClsBaseName);
                // Made with the parameterless constructor of the type named by ClsBaseName; every
                // command class constructor below receives this same object.
                ClsBaseInstance = clsBase.InvokeMember(
                    null,                       // constructor name はクラス名
                    BindingFlags.CreateInstance,
                    null,
                    null,
                    new object[] { }            // Parameters
                    );

                // Other class
                foreach (var cmd in LoadJObject)
                {
                    var jojCmd = (JO)cmd.Value;
                    // If "call" is missing this is null and the Split below throws, which the
                    // outer catch wraps.
                    var clsMethod = (string)jojCmd["call"];

                    // reflection exec
                    var clsMethodV = clsMethod.Split('.');
                    var clsKey = clsMethodV[0];
                    // "A.B" gives class key "A" and method "B"; with no dot this index throws, and
                    // parts after a second dot are ignored.
                    var methodName = clsMethodV[1];

                    // クラスの初期化
                    Type cls = Type.GetType(ClsName + clsKey);
                    if (cls == null)
                    {
                        throw new ArgumentException(
                            "Items that cannot be set are listed in "
                            + JsonFileName + "\""
                            + "call" + "\"(value).\n"
                            + "The details : \"call\"(value)\""
                            + ClsName + clsKey
                            + "\"is invalid value");
                    }
                    // The command class needs a constructor whose only parameter accepts the base
                    // instance.
                    object clsInstance = cls.InvokeMember(
                                                   null,
                                                   BindingFlags.CreateInstance,
                                                   null,
                                                   null,
                                                   new object[] { ClsBaseInstance }
                    );
                    // The first instance for a class key is kept; later commands naming the same
                    // class build an instance that is not stored.
                    if (!ClsInstances.ContainsKey(clsKey))
                    {
                        ClsInstances.Add(clsKey, clsInstance);
                    }

                    // Looks up a public method by name only; an overloaded name throws
                    // AmbiguousMatchException, which the outer catch wraps.
                    var clsInstanceMethod = cls.GetMethod(methodName);
                    if (clsInstanceMethod == null)
                    {
                        throw new ArgumentException(string.Format(
                        "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                        JsonFileName,
                        "call",
                        cmd.Key,
                        ClsName + clsKey,
                        methodName,
                        "can not be set."));
                    }
                    var methodParameters = clsInstanceMethod.GetParameters();
                    // Exactly two parameters are required, the request type first and the response
                    // type second.
                    if (methodParameters.Length != 2)
                    {
                        throw new ArgumentException(string.Format(
                        "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                        JsonFileName,
                        "call",
                        cmd.Key,
                        ClsName + clsKey,
                        methodName,
                        "Argument does not match"));
                    }
                    Type ParameterRequestType = methodParameters[0].ParameterType;
                    Type ParameterResponseType = methodParameters[1].ParameterType;

                    // args : req
                    var jtReqest = jojCmd["req"];
                    JigJsonBase.BaseRequest JojReq = null;
                    // Types are compared exactly, so only these nested classes are recognized; any
                    // other parameter type is rejected.
                    if (ParameterRequestType == typeof(RQ))
                    {
                        // When "req" is absent the new RequestData has no Command and fails the
                        // next check, so this kind of command needs "req" with a command; a
                        // non-object "req" fails the cast.
                        var rd = (jtReqest != null)
                            ? (RQ)((JO)jtReqest).ToObject(ParameterRequestType)
                            : new RQ();
                        if (string.IsNullOrEmpty(rd.Command))
                        {
                            throw new ArgumentException(string.Format(
                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "req",
                            cmd.Key,
                            ClsName + clsKey,
                            methodName,
                            "Data is not set in command."));
                        }


                        JojReq = rd;
                    }
                    else if (ParameterRequestType == typeof(NRQ))
                    {
                        // NonRequestData declares no fields, so "req" contents are dropped and its
                        // absence is allowed.
                        JojReq = (jtReqest != null)
                            ? (NRQ)((JO)jtReqest).ToObject(ParameterRequestType)
                            : new NRQ();

                    }
                    else
                    {
                        throw new ArgumentException(string.Format(
                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "res",
                            cmd.Key,
                            ClsName + clsKey,
                            methodName,
                            ParameterRequestType.Name + " is a request type that does not exist."));
                    }

                    // args : res
                    var tokenRes = jojCmd["res"];
                    JigJsonBase.BaseResponse JojRes = null;
                    if (ParameterResponseType == typeof(RS))
                    {
                        // A missing "res" gives an empty ResponseData that fails the Judge check,
                        // so "res" with a judge is required here.
                        var rd = (tokenRes != null)
                            ? (RS)((JO)tokenRes).ToObject(ParameterResponseType)
                            : new RS();
                        if (string.IsNullOrEmpty(rd.Judge))
                        {
                            throw new ArgumentException(string.Format(
                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "req",
                            cmd.Key,
                            ClsName + clsKey,
                            methodName,
                            "Data is not set in judge."));
                        }

                        JojRes = rd;
                    }
                    else if (ParameterResponseType == typeof(NRS))
                    {
                        // NonResponseData needs no "res" and keeps nothing from it.
                        JojRes = (tokenRes != null)
                            ? (NRS)((JO)tokenRes).ToObject(ParameterResponseType)
                            : new NRS();
                    }
                    else
                    {
                        throw new ArgumentException(string.Format(
                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "res",
                            cmd.Key,
                            ClsName + clsKey,
                            methodName,
                            ParameterResponseType.Name + " is a response type that does not exist."));
                    }

                    
                    // add command list
                    CmdList.Add(cmd.Key, new CD(clsMethod, JojReq, JojRes));

                }
            }
            catch (JigCustomException)
            {
                // Already-wrapped exceptions are rethrown as they are; all other exceptions,
                // including the ArgumentExceptions above, are wrapped below.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
