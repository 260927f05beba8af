/*
 * Builds a command table from loaded JSON by reflection: each entry's "call" value names a class
 * and method as "Class.Method", and Setup checks that both exist, then turns the entry's "req" and
 * "res" objects into typed request and response objects chosen by that method's two parameter
 * types. Setup first creates one base instance, passes it to every command class constructor, and
 * keeps one instance per class key in ClsInstances. Each accepted command is stored in CmdList
 * under its JSON key as its call string with its request and response. Any error during Setup
 * leaves as a JigCustomException.
 */
using System;
using System.Collections.Generic;
using NRQ = LanteVo.Common.JigJsonPic.NonRequestData;
using NRS = LanteVo.Common.JigJsonPic.NonResponseData;
using RQ = LanteVo.Common.JigJsonPic.RequestData;
using RS = LanteVo.Common.JigJsonPic.ResponseData;
using TRQ = LanteVo.Common.JigJsonPic.TempRequestData;
using IRQ = LanteVo.JigJsonBase.BaseRequest;
using IRS = LanteVo.JigJsonBase.BaseResponse;
using JO = Newtonsoft.Json.Linq.JObject;
using System.Text.RegularExpressions;
using JsonObjAttr = Newtonsoft.Json.JsonObjectAttribute;
using JsonPropAttr = Newtonsoft.Json.JsonPropertyAttribute;
using System.Reflection;
using CD = System.Tuple<string, object, object>;

namespace LanteVo.Common
{
    internal sealed class JigJsonPic : JigJsonBase
    {
        #region コンストラクタ
        /// <summary>
        /// ClsBaseInstance starts as an empty object; Setup replaces it with the reflected base
        /// instance before any command class is built.
        /// </summary>
        public JigJsonPic()
        {
            CmdList = new Dictionary<string, CD>();
            ClsBaseInstance = new object();
            ClsInstances = new Dictionary<string, object>();
        }
#endregion

        #region JigJsonPic JSON データクラス定義
        /// <summary>
        /// Request for methods whose first parameter is RequestData; Setup requires port to be
        /// non-empty and bit to be a single 0 or 1, while command, control and wait are read but
        /// not checked here.
        /// </summary>
        [JsonObjAttr]
        public class RequestData : IRQ
        {
            [JsonPropAttr("command")]
            public string Command { get; set; }
            [JsonPropAttr("port")]
            public string Port { get; set; }
            [JsonPropAttr("bit")]
            public string Bit { get; set; }
            [JsonPropAttr("control")]
            public string Control { get; set; }
            [JsonPropAttr("wait")]
            public string Wait { get; set; }
        }
        
        /// <summary>
        /// Request for methods whose first parameter is TempRequestData; both fields are nullable
        /// so Setup can tell a missing value from zero and fill in defaults of 0 and 1000.
        /// </summary>
        [JsonObjAttr]
        public class TempRequestData : IRQ
        {
            [JsonPropAttr("offsetTemp")]
            public float? OffsetTemp { get; set; }
            [JsonPropAttr("loopTime")]
            public int? LoopTime { get; set; }
        }

        /// <summary>
        /// Declares no fields, so any "req" content maps to nothing; used by methods that need no
        /// request data.
        /// </summary>
        [JsonObjAttr]
        public class NonRequestData : IRQ
        {
        }

        /// <summary>
        /// Declares no fields of its own; the Judge value Setup requires comes from the base
        /// response type.
        /// </summary>
        [JsonObjAttr]
        public class ResponseData : IRS
        {
        }

        [JsonObjAttr]
        public class NonResponseData : IRS
        {
        }
        #endregion
        #region プロパティ
        public override object ClsBaseInstance { get; protected set; }
        /// <summary>
        /// Maps a class key, the part of "call" before the dot, to the command class instance
        /// created for it.
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }
        public override string JsonName
        {
            get
            {
                return "Pic";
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
                // Created with the parameterless constructor of the type named by ClsBaseName;
                // this single instance is handed to every command class constructor below, so all
                // command classes share it.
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
                    // A command reaches CmdList only after all its checks pass; entries processed
                    // before a failing one stay in CmdList.
                    var jojCmd = (JO)cmd.Value;
                    // A missing "call" yields null and the Split below then throws; the outer
                    // catch wraps that exception.
                    var clsMethod = (string)jojCmd["call"];

                    // reflection exec
                    var clsMethodV = clsMethod.Split('.');
                    var clsKey = clsMethodV[0];
                    // With "A.B" the class key is "A" and the method "B"; a value with no dot
                    // makes this index throw, and anything after a second dot is ignored.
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
                    // The command class must have a constructor that takes the base instance as
                    // its only argument.
                    object clsInstance = cls.InvokeMember(
                                                   null,
                                                   BindingFlags.CreateInstance,
                                                   null,
                                                   null,
                                                   new object[] { ClsBaseInstance }
                    );
                    // Only the first instance per class key is kept; a later command with the same
                    // key still constructs an instance, but it is not stored.
                    if (!ClsInstances.ContainsKey(clsKey))
                    {
                        ClsInstances.Add(clsKey, clsInstance);
                    }

                    // GetMethod with only a name finds a public method, and throws
                    // AmbiguousMatchException if the name is overloaded; that exception is wrapped
                    // by the outer catch.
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
                    // The method must take exactly two parameters: the first picks the request
                    // class and the second the response class, handled below.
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
                    // Only exact type matches are accepted, so a parameter typed as a base or
                    // derived class of these falls to the error branch.
                    if (ParameterRequestType == typeof(RQ))
                    {
                        // Without "req" an empty RequestData is made, whose empty Port then fails
                        // the next check, so this kind of command needs "req"; a "req" that is not
                        // a JSON object fails the cast.
                        var rd = (jtReqest != null)
                            ? (RQ)((JO)jtReqest).ToObject(ParameterRequestType)
                            : new RQ();
                        if (string.IsNullOrEmpty(rd.Port))
                        {
                            throw new ArgumentException(string.Format(
                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "req",
                            cmd.Key,
                            ClsName + clsKey,
                            methodName,
                            "Data is not set in port."));
                        }

                        // Bit must be one character, 0 or 1: "1" passes, "10" fails on length, and
                        // "2" matches [^01] and fails.
                        if (string.IsNullOrEmpty(rd.Bit) || rd.Bit.Length != 1 || Regex.IsMatch(rd.Bit, @"[^01]"))
                        {
                            throw new ArgumentException(string.Format(
                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "req",
                            cmd.Key,
                            ClsName + clsKey,
                            methodName,
                            "Data is format error in bit."));
                        }

                        JojReq = rd;
                    }
                    else if (ParameterRequestType == typeof(TRQ))
                    {
                        var rd = (jtReqest != null)
                            ? (TRQ)((JO)jtReqest).ToObject(ParameterRequestType)
                            : new TRQ();

                        // Accepted range is -99.9999 to 99.9999 inclusive: 12.5 passes, while 100
                        // or -100 throws; a missing value becomes 0.
                        if (!rd.OffsetTemp.HasValue)
                        {
                            // default value
                            rd.OffsetTemp = 0;
                        }
                        else if(rd.OffsetTemp.Value > 99.9999 || rd.OffsetTemp.Value < -99.9999)
                        {
                            throw new ArgumentException(string.Format(
                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "req",
                            cmd.Key,
                            ClsName + clsKey,
                            methodName,
                            "Data is format error. Integer value is 3 digits or more."));
                        }

                        // A missing loop time becomes 1000; zero is allowed and only negative
                        // values throw.
                        if (!rd.LoopTime.HasValue)
                        {
                            // default value
                            rd.LoopTime = 1000;
                        }
                        else if (rd.LoopTime.Value < 0 )
                        {
                            throw new ArgumentException(string.Format(
                            "File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "req",
                            cmd.Key,
                            ClsName + clsKey,
                            methodName,
                            "Data is format error. Negative number."));
                        }


                        JojReq = rd;
                    }
                    else if (ParameterRequestType == typeof(NRQ))
                    {
                        // Whatever fields "req" contains are dropped because NonRequestData
                        // declares none; without "req" a new instance is used.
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
                        // As with the request, a missing "res" gives an empty ResponseData whose
                        // empty Judge fails the next check, so "res" with a judge is required for
                        // this type.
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
                        // NonResponseData needs no "res" and keeps none of its contents.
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
                // Exceptions that are already JigCustomException pass through unchanged;
                // everything else, including the ArgumentExceptions above, is wrapped below.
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
