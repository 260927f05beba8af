/*
 * Turns the loaded "Picsy" command JSON into a table of ready-to-run commands with validated
 * request data. Setup creates the shared base communication object from an inherited type name.
 * For each JSON entry it splits the "call" string ("Class.Method"), builds that class with the
 * shared object and caches it by class name. The method's two parameter types then choose which
 * nested request and response classes "req" and "res" deserialize into. Each request type has its
 * own required fields and length limits, some applied only when the PicsyServer setting is
 * "Verification". Results go into CmdList by command name, and any failure leaves Setup as a
 * JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using LanteVo.Common;
using LanteVo.Properties;

namespace LanteVo.Common
{
    /// <summary>
    /// Picsyの情報を持つ
    /// </summary>
    sealed class JigJsonPicsy : JigJsonBase
    {
        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class IndividualEvalRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// 要求データ（ファイル名)
            /// </summary>
            [JsonProperty("dataName")]
            public string DataName { get; set; }

            /// <summary>
            /// deliver I情報
            /// </summary>
            [JsonProperty("deliverI")]
            public DeliverData DeliverI { get; set; }

            /// <summary>
            /// deliver E情報
            /// </summary>
            [JsonProperty("deliverE")]
            public DeliverData DeliverE { get; set; }

            /// <summary>
            /// IDPS工場コード
            /// </summary>
            [JsonProperty("idpsFactoryCode")]
            public string IdpsFactoryCode { get; set; }

            /// <summary>
            /// IDPS製品コード
            /// </summary>
            [JsonProperty("idpsProductCode")]
            public string IdpsProductCode { get; set; }

            /// <summary>
            /// IDPSサブ製品コード
            /// </summary>
            [JsonProperty("idpsSubProductCode")]
            public string IdpsSubProductCode { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class IndividualRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// 要求データ（ファイル名)
            /// </summary>
            [JsonProperty("dataName")]
            public string DataName { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class IdpsCertRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// IDPS工場コード
            /// </summary>
            [JsonProperty("idpsFactoryCode")]
            public string IdpsFactoryCode { get; set; }

            /// <summary>
            /// IDPS製品コード
            /// </summary>
            [JsonProperty("idpsProductCode")]
            public string IdpsProductCode { get; set; }

            /// <summary>
            /// IDPSサブ製品コード
            /// </summary>
            [JsonProperty("idpsSubProductCode")]
            public string IdpsSubProductCode { get; set; }

            /// <summary>
            /// バージョン
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class AuthDriveKeyRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// バージョン
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }

            /// <summary>
            /// タイプ
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class AuthHostKeyRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// バージョン
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }

            /// <summary>
            /// タイプ
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class HostRevocationListRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// HRLフラグ
            /// </summary>
            [JsonProperty("hrlFlag")]
            public string HrlFlag { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class RequestMacRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// Mac アドレス数
            /// </summary>
            [JsonProperty("num")]
            public string Num { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class RequestAuthRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// バージョン
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }

            /// <summary>
            /// Bboxバージョン
            /// </summary>
            [JsonProperty("bboxVersion")]
            public string BboxVersion { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class RequestAuthDongleRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// Bboxバージョン
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// リクエスト用データクラス
        /// </summary>
        [JsonObject]
        public class ImageDataRequestData : BaseRequest
        {
            /// <summary>
            /// 工場コード
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }

            /// <summary>
            /// データインデックス
            /// </summary>
            [JsonProperty("dataIndex")]
            public string DataIndex { get; set; }
            
            /// <summary>
            /// リクエストフラグ
            /// </summary>
            [JsonProperty("requestFlag")]
            public string RequestFlag { get; set; }
        }

        /// <summary>
        /// リクエスト用データ（空）
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest { }

        /// <summary>
        /// レスポンス用データクラス
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse { }

        /// <summary>
        /// レスポンス用データクラス（空）
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse { }

        /// <summary>
        /// deliver情報
        /// </summary>
        [JsonObject]
        public class DeliverData
        {
            /// <summary>
            /// KibanID
            /// </summary>
            [JsonProperty("kibanId")]
            public string KibanId { get; set; }

            /// <summary>
            /// deliverバージョン
            /// </summary>
            [JsonProperty("deliverVersion")]
            public string DeliverVersion { get; set; }

            /// <summary>
            /// 共有1(Image)
            /// </summary>
            [JsonProperty("common1Image")]
            public string Common1Image { get; set; }

            /// <summary>
            /// 共有2(Image)
            /// </summary>
            [JsonProperty("common2Image")]
            public string Common2Image { get; set; }
        }

        /// <summary>
        /// Factory codeの最大サイズ
        /// </summary>
        private const int FactoryCodeLen = 2;

        /// <summary>
        /// Macアドレス数の最大バイト数
        /// </summary>
        private const int MacAddressNumLen = 2;

        /// <summary>
        /// BBoxバージョンの最大バイト数
        /// </summary>
        private const int BBoxVersionLen = 8;
    
        /// <summary>
        /// ドライブキーバージョンの最大バイト数
        /// </summary>
        private const int DriveVersionLen = 5;

        /// <summary>
        /// ドライブキータイプの最大バイト数
        /// </summary>
        private const int DriveTypeLen = 4;
        
        /// <summary>
        /// データインデックスの最大バイト数
        /// </summary>
        private const int DataIndexLen = 32;

        /// <summary>
        /// 検証サーバ設定値
        /// </summary>
        private const string Verification = "Verification";

        /// <summary>
        /// 通信する為の基底クラス本体
        /// </summary>
        override public object ClsBaseInstance { get; protected set; }

        /// <summary>
        /// 通信する為の基底クラスのインスタンス保存バッファ
        /// </summary>
        override public Dictionary<string, object> ClsInstances { get; protected set; }
        
        /// <summary>
        /// JSONファイル名定義
        /// </summary>
        override public string JsonName { get { return "Picsy"; } }

        /// <summary>
        /// JSONファイルのディレクトリ相対パス定義
        /// </summary>
        override protected string JsonDir { get { return "Command"; } }

        /// <summary>
        /// 実体となるクラスのロード(Instanceやコマンドリストの初期化)
        /// </summary>
        override public void Setup()
        {
            // Everything in Setup runs inside this block, so the two catch clauses at its end turn
            // any failure into a JigCustomException for the caller. That includes the
            // ArgumentExceptions raised by the checks below and errors from reflection or casts.
            try
            {
                //基底クラスのインスタンスを生成する
                Type baseType = Type.GetType(ClsBaseName);
                // Creates the shared base object through its public parameterless constructor,
                // since CreateInstance is given an empty argument array. This one instance is
                // later passed to the constructor of every command class, so all commands work
                // through the same object. If ClsBaseName cannot be resolved, Type.GetType returns
                // null and this call throws a NullReferenceException, which the final catch wraps.
                ClsBaseInstance = baseType.InvokeMember(null,
                    BindingFlags.CreateInstance, null, null, new object[] { });

                //コマンド＋resの値を用意
                foreach (KeyValuePair<string, JToken> cmd in LoadJObject)
                {
                    //callの値を用意 (ex : M000.Send)
                    var json = (JObject)cmd.Value;
                    // The explicit string cast reads the "call" value. When an entry has no
                    // "call", the cast yields null and the Split below throws. Setup then ends
                    // with a wrapped exception instead of skipping that command.
                    var cmdCall = (string)json["call"];

                    //calllから生成するクラス情報を算出
                    string[] cmdArray = cmdCall.Split('.');
                    // The part before the first dot names the class and the part after it names
                    // the method: "M000.Send" gives "M000" and "Send". With no dot, cmdArray has
                    // one element and reading index 1 throws. With extra dots, as in "A.B.C",
                    // anything after the second part is dropped.
                    string cmdClsName = cmdArray[0];
                    // The method part is later looked up by exact name on the resolved class,
                    // while the class part also serves as the key under which the class instance
                    // is cached.
                    string cmdMethod = cmdArray[1];
                    // The class part is appended to ClsName with nothing in between, so any
                    // namespace separator must already end ClsName. Type.GetType returns null,
                    // rather than throwing, when no such type exists, which is why the null test
                    // follows.
                    Type cmdType = Type.GetType(ClsName + cmdClsName);
                    if (cmdType == null)
                    {
                        // Unlike the other errors in this loop, this message is free text naming
                        // the JSON file and the full type name that failed to resolve, not the
                        // six-field layout used elsewhere.
                        throw new ArgumentException(
                            "Items that cannot be set are listed in " + JsonFileName + "\"call\"(value).\n" +
                            "The details : " +
                            "\"call\"(value)\"" + ClsName + cmdClsName + "\"" +
                            "is invalid value");
                    }

                    //クラスのインスタンスを生成
                    object cls = cmdType.InvokeMember(null,
                        BindingFlags.CreateInstance, null, null, new object[] { ClsBaseInstance });

                    //クラスのインスタンス保存
                    if (!ClsInstances.ContainsKey(cmdClsName))
                    {
                        // A command class is instantiated for every entry, but only the first
                        // instance per class name is stored. When several commands call methods of
                        // "M000", the dictionary keeps the one made for the earliest of them. The
                        // guard also stops Dictionary.Add from throwing on a repeated class name.
                        ClsInstances.Add(cmdClsName, cls);
                    }

                    //クラスのメソッドを取得
                    MethodInfo mi = cmdType.GetMethod(cmdMethod);
                    // GetMethod finds public methods by name only. A missing name lands here. A
                    // name with several overloads makes GetMethod itself throw
                    // AmbiguousMatchException, which also ends up wrapped in JigCustomException.
                    if (mi == null)
                    {
                        // This and the later errors share one layout: file name, the JSON key
                        // being processed, the command name, the full class name, the method name
                        // and a message, each on its own line.
                        throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "call",
                            cmd.Key,
                            ClsName + cmdClsName,
                            cmdMethod,
                            "can not be set."));
                    }

                    //メソッドの引数の型を取得
                    ParameterInfo[] piArray = mi.GetParameters();
                    // The target method must take exactly two parameters. Their types, not
                    // anything in the JSON, decide how "req" and "res" are deserialized. A method
                    // with one or three parameters is therefore rejected here, before any request
                    // data is read.
                    if (piArray.Length != 2)
                    {
                        throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "call",
                            cmd.Key,
                            ClsName + cmdClsName,
                            cmdMethod,
                            "Argument does not match"));
                    }
                    //引数の型を解決(値のDeserialize判断に使用する)
                    Type reqType = piArray[0].ParameterType;
                    // The first parameter is treated as the request type and the second as the
                    // response type. A method declared with the response first would not match any
                    // request branch below and would fail there.
                    Type resType = piArray[1].ParameterType;

                    // クラス間の通信構造体のインスタンスを生成
                    //req(request : クラス間の通信構造体)
                    var req = (JToken)json["req"];
                    // Every branch below either assigns reqParam or throws, so it is never null
                    // when the entry is added to CmdList.
                    BaseRequest reqParam = null;
                    // Types are compared for exact equality, so a class derived from one of these
                    // request types would match no branch and would reach the final else.
                    // RequestData and NonRequestData get no field checks; whatever "req" holds, or
                    // a default instance, is accepted as is.
                    if (reqType == typeof(RequestData))
                    {
                        // When "req" is present it must be a JSON object, because the JObject cast
                        // throws for a string, number or array. When it is absent, a default
                        // instance is used instead. ToObject fills properties by their
                        // JsonProperty names, for example "factoryCodeNumber" into
                        // FactoryCodeNumber.
                        reqParam = req != null ? ((JObject)req).ToObject(reqType) as RequestData : new RequestData();
                    }
                    else if (reqType == typeof(NonRequestData))
                    {
                        // NonRequestData declares no properties of its own, so only members it
                        // inherits from BaseRequest can be filled from "req".
                        reqParam = req != null ? ((JObject)req).ToObject(reqType) as NonRequestData : new NonRequestData();
                    }
                    else if (reqType == typeof(IndividualEvalRequestData))
                    {
                        // 引数のValueを解決
                        IndividualEvalRequestData param = req != null ? ((JObject)req).ToObject(reqType) as IndividualEvalRequestData : new IndividualEvalRequestData();

                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            // A missing "req" produces a default instance whose FactoryCodeNumber
                            // is null, so it fails here. Every validated request type therefore
                            // needs a "req" object with at least a factory code in the JSON.
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        // The length check comes after the empty check, so Length is never read on
                        // null. FactoryCodeLen is 2 and Length counts UTF-16 characters: "7" and
                        // "07" pass, "007" fails.
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        // At least one of deliverI and deliverE must be present; either one alone
                        // is accepted. Their inner fields (kibanId, deliverVersion, common images)
                        // are not checked one by one here.
                        if (param.DeliverE == null && param.DeliverI == null)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in deliverI or deliverE."));
                        }
                        // dataName must be present before the comparison below, because Equals is
                        // called on it and would throw on null.
                        if (String.IsNullOrEmpty(param.DataName))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in dataName."));
                        }
                        string dataMnDef = "ManufacturingImage";
                        string dataKnDef = "KernelImage";
                        // String.Equals here is ordinal and case-sensitive, so "KernelImage"
                        // passes while "kernelimage" or "KernelImage " with a trailing space is
                        // rejected with the message listing both accepted names.
                        if (!param.DataName.Equals(dataMnDef) && !param.DataName.Equals(dataKnDef))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "The DataName of request is incorrect. " +
                                    "Setting Values are \"" + dataMnDef + "\" or \"" + dataKnDef + "\"."));
                        }
                        // The three IDPS codes must each be non-empty. Unlike the factory code,
                        // they have no length limit and their content is not checked.
                        if (String.IsNullOrEmpty(param.IdpsFactoryCode))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in idpsFactoryCode."));
                        }
                        if (String.IsNullOrEmpty(param.IdpsProductCode))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in idpsProductCode."));
                        }
                        if (String.IsNullOrEmpty(param.IdpsSubProductCode))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in IdpsSubProductCode."));
                        }

                        // The overlap test runs only when both deliver blocks are present. KibanId
                        // holds '|'-separated IDs. With deliverE "A|B" and deliverI "C|B", the
                        // entry "B" appears on both sides and Setup fails; "A|B" against "C|D"
                        // passes.
                        if (param.DeliverE != null && param.DeliverI != null)
                        {
                            // Split keeps empty entries, so "A||B" yields three entries with an
                            // empty string in the middle. That is why the length test below is
                            // needed.
                            string[] kibanIdsE = param.DeliverE.KibanId.Split('|');
                            // The loop stops at the first shared ID, so the error tells that some
                            // ID overlaps without naming which one.
                            for (int i = 0; i < kibanIdsE.Length; i++)
                            {
                                // Each deliverE entry is compared with the split deliverI
                                // entries for exact equality. Empty entries, as in "A||B" or a
                                // trailing "|", are skipped.
                                if (kibanIdsE[i].Length > 0 && param.DeliverI.KibanId.Split('|').Contains(kibanIdsE[i]))
                                {
                                    throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Same KibanID set between deliverI and deliverE."));
                                }
                            }
                        }

                        // The request is handed on for CmdList only after it has passed every
                        // check above.
                        reqParam = param;
                    }
                    else if (reqType == typeof(IndividualRequestData))
                    {
                        // 引数のValueを解決
                        IndividualRequestData param = req != null ? ((JObject)req).ToObject(reqType) as IndividualRequestData : new IndividualRequestData();

                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            // IndividualRequestData has the same factory-code and dataName rules
                            // as the evaluation request, but carries no deliver blocks or IDPS
                            // codes to check.
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        // Same limit as above: at most FactoryCodeLen (2) characters, checked only
                        // after the empty test.
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        if (String.IsNullOrEmpty(param.DataName))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in dataName."));
                        }
                        string dataMnDef = "ManufacturingImage";
                        string dataKnDef = "KernelImage";
                        // As before, dataName must equal "ManufacturingImage" or "KernelImage"
                        // exactly, with case and spacing as written.
                        if (!param.DataName.Equals(dataMnDef) && !param.DataName.Equals(dataKnDef))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "The DataName of request is incorrect. " +
                                    "Setting Values are \"" + dataMnDef + "\" or \"" + dataKnDef + "\"."));
                        }

                        reqParam = param;
                    }
                    else if (reqType == typeof(IdpsCertRequestData))
                    {
                        // 引数のValueを解決
                        IdpsCertRequestData param = req != null ? ((JObject)req).ToObject(reqType) as IdpsCertRequestData : new IdpsCertRequestData();

                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            // IdpsCertRequestData is checked for the factory code and the three
                            // IDPS codes. Its Version field has no rule here and is passed on as
                            // deserialized, even if empty.
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        // Each IDPS code only has to be non-empty; for example, a single character
                        // such as "1" is accepted.
                        if (String.IsNullOrEmpty(param.IdpsFactoryCode))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in idpsFactoryCode."));
                        }
                        if (String.IsNullOrEmpty(param.IdpsProductCode))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in idpsProductCode."));
                        }
                        if (String.IsNullOrEmpty(param.IdpsSubProductCode))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in IdpsSubProductCode."));
                        }

                        reqParam = param;
                    }
                    else if (reqType == typeof(AuthDriveKeyRequestData))
                    {
                        // 引数のValueを解決
                        AuthDriveKeyRequestData param = req != null ? ((JObject)req).ToObject(reqType) as AuthDriveKeyRequestData : new AuthDriveKeyRequestData();

                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            // The factory-code rules apply to the drive-key request in every
                            // server setting. Version and type are checked only in the conditional
                            // block below.
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        // PicsyServer is compared with "Verification" using string equality, which
                        // is ordinal and case-sensitive. With any other value, including
                        // "verification", Version and Type are not required and are passed on as
                        // deserialized, even if empty.
                        if (Settings.Default.PicsyServer == Verification)
                        {
                            // Under "Verification", "version" is required for the drive key, and
                            // the empty test comes first so the length test never reads null.
                            if (String.IsNullOrEmpty(param.Version))
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Data is not set in drive key version."));
                            }
                            // DriveVersionLen is 5: "1.0.0" (5 characters) passes, while "10.0.0"
                            // (6 characters) fails.
                            if (param.Version.Length > DriveVersionLen)
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Drive key version exceeds the upper limit."));
                            }
                            // The empty test comes first so the exact-length test below never
                            // reads null.
                            if (String.IsNullOrEmpty(param.Type))
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Data is not set in drive type."));
                            }
                            // This test demands exactly DriveTypeLen (4) characters, not at most
                            // four. "ABCD" passes, while "ABC" and "ABCDE" both fail with the same
                            // message.
                            if (param.Type.Length != DriveTypeLen)
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Drive type exceeds the upper limit."));
                            }
                        }

                        reqParam = param;
                    }
                    else if (reqType == typeof(AuthHostKeyRequestData))
                    {
                        // 引数のValueを解決
                        AuthHostKeyRequestData param = req != null ? ((JObject)req).ToObject(reqType) as AuthHostKeyRequestData : new AuthHostKeyRequestData();

                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            // The host-key request follows the same rules as the drive-key request
                            // above. It uses the same constants and the same message texts, which
                            // speak of the drive key.
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        // As for the drive key, version and type checks apply only when
                        // PicsyServer equals "Verification". Otherwise only the factory code is
                        // required.
                        if (Settings.Default.PicsyServer == Verification)
                        {
                            if (String.IsNullOrEmpty(param.Version))
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Data is not set in drive key version."));
                            }
                            // The host-key "version" is capped by the same DriveVersionLen (5) as
                            // the drive key.
                            if (param.Version.Length > DriveVersionLen)
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Drive key version exceeds the upper limit."));
                            }
                            if (String.IsNullOrEmpty(param.Type))
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Data is not set in drive type."));
                            }
                            // Exact length again: Type must be 4 characters, so "ABC" fails here
                            // just as "ABCDE" does.
                            if (param.Type.Length != DriveTypeLen)
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Drive type exceeds the upper limit."));
                            }
                        }

                        reqParam = param;
                    }
                    else if (reqType == typeof(HostRevocationListRequestData))
                    {
                        // 引数のValueを解決
                        HostRevocationListRequestData param = req != null ? ((JObject)req).ToObject(reqType) as HostRevocationListRequestData : new HostRevocationListRequestData();
                        // Regex.IsMatch is not anchored, so this pattern accepts any flag that
                        // contains a '1' or '2' anywhere. "1" and "2" pass, but so do "12" and
                        // "a1"; "0" and "3" fail.
                        string regexHrlFlagValue = "[12]";
                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        // HRL requests share the 2-character factory code limit of the other
                        // request types.
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        // Empty is rejected first, since Regex.IsMatch throws
                        // ArgumentNullException on a null input.
                        if (String.IsNullOrEmpty(param.HrlFlag))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in Hrl flag."));
                        }
                        if (!Regex.IsMatch(param.HrlFlag, regexHrlFlagValue))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Hrl flag Data is incorrect."));
                        }

                        reqParam = param;
                    }
                    else if (reqType == typeof(RequestMacRequestData))
                    {
                        // 引数のValueを解決
                        RequestMacRequestData param = req != null ? ((JObject)req).ToObject(reqType) as RequestMacRequestData : new RequestMacRequestData();

                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        // num is a string; only its presence and length are checked, not whether
                        // it is numeric.
                        if (String.IsNullOrEmpty(param.Num))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in num."));
                        }
                        // MacAddressNumLen is 2: "1" and "16" pass, "100" fails.
                        if (param.Num.Length > MacAddressNumLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Mac address num exceeds the upper limit."));
                        }

                        reqParam = param;
                    }
                    else if (reqType == typeof(RequestAuthRequestData))
                    {
                        // 引数のValueを解決
                        RequestAuthRequestData param = req != null ? ((JObject)req).ToObject(reqType) as RequestAuthRequestData : new RequestAuthRequestData();

                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        // Which field is required depends on the server setting. With
                        // "Verification" the request must carry "version"; otherwise it must carry
                        // "bboxVersion". The other field is left unchecked, and both are limited
                        // to BBoxVersionLen (8) characters.
                        if (Settings.Default.PicsyServer == Verification)
                        {
                            if (String.IsNullOrEmpty(param.Version))
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Data is not set in version."));
                            }
                            if (param.Version.Length > BBoxVersionLen)
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Version exceeds the upper limit."));
                            }
                        }
                        else
                        {
                            // Outside verification, bboxVersion is the required field, so a JSON
                            // that sets only "version" fails here.
                            if (String.IsNullOrEmpty(param.BboxVersion))
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "Data is not set in bboxVersion."));
                            }
                            if (param.BboxVersion.Length > BBoxVersionLen)
                            {
                                throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                        JsonFileName,
                                        "req",
                                        cmd.Key,
                                        ClsName + cmdClsName,
                                        cmdMethod,
                                        "BboxVersion exceeds the upper limit."));
                            }
                        }

                        reqParam = param;
                    }
                    else if (reqType == typeof(RequestAuthDongleRequestData))
                    {
                        // 引数のValueを解決
                        RequestAuthDongleRequestData param = req != null ? ((JObject)req).ToObject(reqType) as RequestAuthDongleRequestData : new RequestAuthDongleRequestData();

                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        // Unlike RequestAuthRequestData, the dongle request requires "version"
                        // whatever PicsyServer holds.
                        if (String.IsNullOrEmpty(param.Version))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in version."));
                        }
                        // The dongle version reuses the BBox limit of 8 characters, so "12345678"
                        // passes and "123456789" fails.
                        if (param.Version.Length > BBoxVersionLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Version exceeds the upper limit."));
                        }

                        reqParam = param;
                    }
                    else if (reqType == typeof(ImageDataRequestData))
                    {
                        // 引数のValueを解決
                        ImageDataRequestData param = req != null ? ((JObject)req).ToObject(reqType) as ImageDataRequestData : new ImageDataRequestData();

                        // json内容エラーチェック
                        if (String.IsNullOrEmpty(param.FactoryCodeNumber))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in factory code."));
                        }
                        if (param.FactoryCodeNumber.Length > FactoryCodeLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Factory code exceeds the upper limit."));
                        }
                        // dataIndex is required and may be up to DataIndexLen (32) characters. Its
                        // content is not otherwise checked, so any 32-character string passes and
                        // a 33-character one fails.
                        if (String.IsNullOrEmpty(param.DataIndex))
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data is not set in data index."));
                        }
                        if (param.DataIndex.Length > DataIndexLen)
                        {
                            throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    JsonFileName,
                                    "req",
                                    cmd.Key,
                                    ClsName + cmdClsName,
                                    cmdMethod,
                                    "Data index exceeds the upper limit."));
                        }
                        // An empty or missing requestFlag is not an error: it is filled with "0".
                        // This is the only place in Setup where a deserialized request field is
                        // rewritten, so the stored request always carries a flag value.
                        if (String.IsNullOrEmpty(param.RequestFlag))
                        {
                            param.RequestFlag = "0";
                        }

                        reqParam = param;
                    }
                    else
                    {
                        // Reached when the method's first parameter is not one of the request
                        // classes handled above, for example BaseRequest itself or a class derived
                        // from one of them.
                        throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "res",
                            cmd.Key,
                            ClsName + cmdClsName,
                            cmdMethod,
                            reqType.Name + " is a request type that does not exist."));
                    }

                    //res(response : クラス間の通信構造体)
                    var res = (JToken)json["res"];
                    // The response is resolved only after the request has passed its checks, and
                    // it gets no field checks of its own.
                    BaseResponse resParam = null;
                    // ResponseData and NonResponseData are the two accepted types, again by exact
                    // type, and a missing "res" gives a default instance. The call string, request
                    // and response are then added to CmdList under the command name. Setup never
                    // clears CmdList, so a name already present there makes Dictionary.Add throw.
                    if (resType == typeof(ResponseData))
                    {
                        // As with "req", a "res" that is present must be a JSON object for the
                        // JObject cast to succeed.
                        resParam = res != null ? ((JObject)res).ToObject(resType) as ResponseData : new ResponseData();
                    }
                    else if (resType == typeof(NonResponseData))
                    {
                        resParam = res != null ? ((JObject)res).ToObject(resType) as NonResponseData : new NonResponseData();
                    }
                    else
                    {
                        // Reached when the second parameter is any other type. The command is then
                        // rejected even though its request already passed every check.
                        throw new ArgumentException(String.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            JsonFileName,
                            "res",
                            cmd.Key,
                            ClsName + cmdClsName,
                            cmdMethod,
                            resType.Name + " is a response type that does not exist."));
                    }

                    //CmdListにセット
                    CmdList.Add(cmd.Key, new Tuple<string, object, object>(cmdCall, reqParam, resParam));
                }
            }
            catch (JigCustomException)
            {
                // A JigCustomException is rethrown unchanged, so it is not wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                // Every other exception is wrapped, whether an ArgumentException from the checks,
                // a cast or index error from malformed JSON, or a reflection failure. Setup
                // therefore exits with a JigCustomException in each failure case shown here.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigJsonPicsy()
        {
            // CmdList is created empty here, and Setup adds to it without clearing it first.
            this.CmdList = new Dictionary<string, Tuple<string, object, object>>();

            // A placeholder. Setup replaces it with an instance of the type named by ClsBaseName
            // before any command class is built.
            this.ClsBaseInstance = new object();
            // This dictionary must exist before Setup runs, because Setup calls ContainsKey and
            // Add on it directly.
            this.ClsInstances = new Dictionary<string, object>();
        }
    }
}
