/*
 * Turns the drive-command definitions loaded as JSON into ready-to-run entries, using reflection
 * and Json.NET. Each entry's "call" value is split into a class name and a method name. The class
 * is created with the shared command instance as its constructor argument. The method must take
 * exactly two parameters of generic types. The entry's "req" and "res" objects are converted into
 * those two types and stored in CmdList under the command name. The nested classes are the
 * JSON-mapped data holders for those objects. The constructor has to run before Setup, since Setup
 * fills the dictionaries it creates.
 */
using LanteVo.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LanteVo.Common
{
    /// <summary>
    /// 検査SWであるドライブコマンドを定義するJSONファイルの情報を管理します。
    /// 検査SWでのドライブコマンドの基本仕様は以下の通りです。
    ///   ・Request：JSONオブジェクト
    ///     省略可能とする
    ///     
    ///   ・Response: JSONオブジェクト
    ///     省略可能とする
    /// i.e. JSONリクエストの基本形
    /// <code>
    /// {
    ///   "req": JObject・・・リクエストデータ(ドライブコマンド個別のもの)
    /// }
    /// </code>
    /// <p>
    /// JSONで基本仕様を外れている場合はセットアップ時に例外が発生します。<br/>
    /// </p>
    /// </summary>
    internal class JigJsonDrive : JigJsonBase
    {
        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public JigJsonDrive() : base()
        {
            // Keyed by command name, that is, the key of each entry in the loaded JSON. Setup adds
            // to it with Add, so a name already present makes Add throw. A second Setup call on
            // the same object therefore fails at its first command.
            CmdList = new Dictionary<string, Tuple<string, object, object>>();
            // A plain object serves only as a placeholder until Setup replaces it with the command
            // instance. Any code that reads ClsBaseInstance before Setup gets this empty object
            // rather than a command.
            ClsBaseInstance = new Object();
            // Keyed by the class part of each "call" value (the text before the first dot). Setup
            // keeps one instance per class name, and nothing here clears the dictionary between
            // runs.
            ClsInstances = new Dictionary<string, Object>();
        }

        /// <summary>コマンドの基本クラスののインスタンスを返却します。</summary>
        public override Object ClsBaseInstance { get; protected set; }

        /// <summary>コマンドごとのクラスのインスタンスを返却します。</summary>
        public override Dictionary<string, Object> ClsInstances { get; protected set; }

        /// <summary>管理するJsonの項目名(Drive)を返却します。</summary>
        public override string JsonName
        {
            // The name is a constant, so every instance reports "Drive". The directory name below
            // is fixed to "Command" in the same way.
            get { return "Drive"; }
        }

        /// <summary>コマンドを定義するJSONファイルが格納されているディレクトリ名(Command)を返却します。</summary>
        protected override string JsonDir { get { return "Command"; } }

        /// <summary>
        /// コマンドを実行可能にします。
        /// </summary>
        /// <exception cref="JigCustomException">コマンドを実行できないとき</exception>
        public override void Setup()
        {
            // A single try covers the whole loop, so the first bad entry stops Setup. Entries
            // processed before it stay in CmdList and ClsInstances, and later entries are not
            // read.
            try
            {
                var cmd = Type.GetType(ClsBaseName);
                // A new command instance is created on each Setup call and becomes the one object
                // passed to the constructor of every command class built below. All classes
                // created in this run therefore share it, and it must be assigned before the loop
                // starts.
                ClsBaseInstance = new DiagCommand();

                // Each item pairs a command name (item.Key) with its JSON definition. The loop
                // handles entries in the order the loaded object yields them. That order matters
                // only for which instance of a repeated class is kept and for where a failure
                // stops.
                foreach (var item in LoadJObject)
                {
                    // JSONファイルで定義されたドライブコマンドあるか検査します。
                    var jd = (JObject)item.Value;
                    // The cast to JObject above throws if an entry's value is not a JSON object. A
                    // missing "call" key makes the Split below fail. Either exception is wrapped
                    // into JigCustomException by the general catch.
                    var call = (string)jd["call"];
                    // The value is expected in the form "Class.Method". For example,
                    // "DiscCtl.Insert" splits into ["DiscCtl", "Insert"].
                    var splitCall = call.Split('.');
                    // Only the text before the first dot names the class. It is used both to look
                    // up the type and as the key in ClsInstances.
                    var clsName = splitCall[0];
                    // A value with no dot yields a one-element array, so this index throws
                    // IndexOutOfRangeException, which is wrapped later. Parts after a second dot
                    // are ignored: "A.B.C" gives method "B".
                    var methodName = splitCall[1];

                    // The class part is appended directly to the ClsName prefix, so the prefix
                    // must already end with whatever separator the full type name needs.
                    // Type.GetType with a name that is not assembly-qualified searches only the
                    // calling assembly and the core library, and returns null when nothing
                    // matches.
                    var cls = Type.GetType(ClsName + clsName);

                    // A null type means the "call" class cannot be resolved. This is caught here
                    // so the message can name the file and the full type name that failed.
                    if (cls == null)
                    {
                        // This ArgumentException is not a JigCustomException, so the general catch
                        // at the end of Setup wraps it before it reaches the caller.
                        throw new ArgumentException(
                            "Items that cannot be set are listed in " + JsonFileName + "\"call\"(value).\n"
                            + "The details : \"call\"(value)\"" + ClsName + clsName + "\"is invalid value"
                         );
                    }

                    // With a null member name, BindingFlags.CreateInstance runs a constructor
                    // chosen by the arguments. The class therefore needs a public constructor that
                    // accepts the shared command instance. A new object is built for every entry,
                    // including entries whose class name has already been seen.
                    var clsInstance = cls.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });
                    // Only the first instance created for a class name is stored. Instances built
                    // for later entries with the same class name are discarded, so ClsInstances
                    // ends with one object per distinct class name.
                    if (!ClsInstances.ContainsKey(clsName))
                    {
                        // These stored instances are the objects the resolved methods can later be
                        // invoked on. They all share the command instance assigned at the start of
                        // Setup.
                        ClsInstances.Add(clsName, clsInstance);
                    }

                    // GetMethod with a name alone finds public methods only. It returns null when
                    // none matches and throws AmbiguousMatchException when the name is overloaded.
                    // The exception is wrapped like the others.
                    var method = cls.GetMethod(methodName);

                    // A null method means the method part of "call" does not exist as a public
                    // method on the resolved class. The message below names the command, class and
                    // method so the JSON entry can be traced.
                    if (method == null)
                    {
                        // Like the other checks, this exception carries the file name, the key
                        // checked, the command name, class and method. It reaches callers only
                        // after the general catch has wrapped it.
                        throw new ArgumentException(
                                                    "File : " + JsonFileName + "\n" +
                                                    "Key : " + "call" + "\n" +
                                                    "CmdName : " + item.Key + "\n" +
                                                    "Class : " + ClsName + clsName + "\n" +
                                                    "Method : " + methodName + "\n" +
                                                    "Message : " + "can not be set."
                                                   );
                    }

                    // The parameter list defines the command's signature, and the rest of the loop
                    // depends on its shape.
                    var isParam = method.GetParameters();
                    // Exactly two parameters are required, because the first is read as the
                    // request type and the second as the response type. A method with one or three
                    // parameters is rejected here rather than failing later when it is invoked.
                    if (isParam.Length != 2)
                    {
                        // The message says the arguments do not match, and it identifies the entry
                        // by file, command, class and method.
                        throw new ArgumentException(
                                                    "File : " + JsonFileName + "\n" +
                                                    "Key : " + "call" + "\n" +
                                                    "CmdName : " + item.Key + "\n" +
                                                    "Class : " + ClsName + clsName + "\n" +
                                                    "Method : " + methodName + "\n" +
                                                    "Message : " + "Argument does not match"
                                                   );
                    }

                    // Position decides the role, so swapping the two parameters in a command
                    // method would make "req" convert into the response type.
                    var genericTypeDefinitionReq = isParam[0].ParameterType;    // Request Data Type.
                    // The same positional rule gives the response type.
                    var genericTypeDefinitionRes = isParam[1].ParameterType;    // Response Data Type.

                    // Json情報を格納するデータクラスをセットします。
                    JToken jtReq = jd["req"]; // 省略可能であり、その場合はnull = 初期値
                    // When "req" is absent, an empty JObject stands in, so the conversion below
                    // still produces an instance whose properties keep their defaults. When "req"
                    // is present but is not a JSON object, this cast throws and Setup stops.
                    var req = (jtReq != null) ? (JObject)jtReq : new JObject();

                    // The request parameter must be a generic type. A non-generic parameter type
                    // is rejected before any conversion is attempted.
                    if (!genericTypeDefinitionReq.IsGenericType)
                    {
                        // Because the "req" value was already read, an entry can get past a bad
                        // "req" shape only to fail here on the method signature. The message names
                        // the offending parameter type.
                        throw new ArgumentException(
                                                    "File : " + JsonFileName + "\n" +
                                                    "Key : " + "req" + "\n" +
                                                    "CmdName : " + item.Key + "\n" +
                                                    "Class : " + ClsName + clsName + "\n" +
                                                    "Method : " + methodName + "\n" +
                                                    "Message : " + genericTypeDefinitionReq.Name + " is a request type that is not a generic type."
                                                   );
                    }

                    // As with "req", a missing "res" is allowed and falls back to an empty object.
                    JToken jtRes = jd["res"]; // 省略可能であり、その場合はnull = 初期値
                    // A "res" value that is present must be a JSON object, or this cast throws and
                    // is wrapped.
                    var res = (jtRes != null) ? (JObject)jtRes : new JObject();

                    // The response parameter needs a generic type as well. This check runs after
                    // the request check, so a method where both are non-generic reports only the
                    // request problem.
                    if (!genericTypeDefinitionRes.IsGenericType)
                    {
                        // The message for a failed response check names "res" as the key and gives
                        // the parameter type.
                        throw new ArgumentException(
                                                    "File : " + JsonFileName + "\n" +
                                                    "Key : " + "res" + "\n" +
                                                    "CmdName : " + item.Key + "\n" +
                                                    "Class : " + ClsName + clsName + "\n" +
                                                    "Method : " + methodName + "\n" +
                                                    "Message : " + genericTypeDefinitionRes.Name + " is a response type that is not a generic type."
                                                   );
                    }

                    // The tuple holds the raw "call" text (Item1), the request converted to the
                    // first parameter type (Item2) and the response converted to the second
                    // (Item3). ToObject maps JSON keys to properties through Json.NET, so the
                    // JsonProperty names on the data classes must match the keys written in the
                    // file.
                    CmdList.Add(item.Key, new Tuple<string, object, object>(call, req.ToObject(genericTypeDefinitionReq), res.ToObject(genericTypeDefinitionRes)));
                }
            }
            catch (JigCustomException)
            {
                // An exception that is already a JigCustomException is rethrown unchanged with its
                // stack trace. Without this catch, the general catch below would wrap it a second
                // time.
                throw;
            }
            catch (Exception e)
            {
                // Every other failure is wrapped into the one exception type documented for Setup.
                // That includes the ArgumentExceptions above, cast and index errors, and
                // reflection and conversion errors. Callers therefore need to catch only
                // JigCustomException.
                throw new JigCustomException(e);
            }
        }

        /// <summary>Jsonキー'Req'のデータ格納用クラス</summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
            /// <summary>コマンドの使用仕様</summary>
            [JsonProperty("Spec")]
            public List<string> Spec { get; set; }
        }

        /// <summary>Jsonキー'Req'のAutoRetryの付いたItemテスト項目でのデータ格納用クラス</summary>
        public class AutoRetryRequestData : RequestData
        {
            /// <summary>オートリトライ可能か</summary>
            [JsonProperty("IsAutoRetry")]
            public Boolean IsAutoRetry { get; set; }
        }

        /// <summary>Jsonキー'Res'のデータ格納用クラス</summary>
        [JsonObject]
        public class ResponseData : BaseResponse
        {
            /// <summary>コマンドの使用仕様</summary>
            [JsonProperty("Spec")]
            public List<String> Spec { get; set; }
        }

        #region Step Management Parameter
        /// <summary>
        /// [1] M_Disc_Insert
        /// </summary>
        [JsonObject]
        public class RequestDiscInsert : RequestData
        {
            /// <summary>タイムアウト時間</summary>
            [JsonProperty("PlcDiscIn")]
            public string PlcDiscIn { get; set; }
        }

        /// <summary>
        /// [2] M_Disc_Insert_Ft
        /// </summary>
        [JsonObject]
        public class RequestDiscInsertFt : RequestData
        {
            /// <summary>電圧減少比</summary>
            [JsonProperty("ElectricDecreaseRate")]
            public string ElectricDecreaseRate { get; set; }
        }

        /// <summary>
        /// [3] M_Disc_Insert_Ft
        /// </summary>
        [JsonObject]
        public class ResponseDiscInsertFt : ResponseData
        {
            /// <summary>結果：ディスク構造テーブルバッファ4[byte-hex string format]</summary>
            [JsonProperty("DiscStructureBuf_4")]
            public String DiscStructureBuf_4 { get; set; }

            /// <summary>結果：ディスク構造テーブルバッファ6[byte-hex string format]</summary>
            [JsonProperty("DiscStructureBuf_6")]
            public String DiscStructureBuf_6 { get; set; }

            /// <summary>結果：ディスク構造テーブルバッファ12[byte-hex string format]</summary>
            [JsonProperty("DiscStructureBuf_12")]
            public String DiscStructureBuf_12 { get; set; }

            /// <summary>結果：ディスク構造テーブルバッファ13[byte-hex string format]</summary>
            [JsonProperty("DiscStructureBuf_13")]
            public String DiscStructureBuf_13 { get; set; }

            /// <summary>結果：ディスク構造テーブルバッファ14[byte-hex string format]</summary>
            [JsonProperty("DiscStructureBuf_14")]
            public String DiscStructureBuf_14 { get; set; }

            /// <summary>結果：ディスク構造テーブルバッファ15[byte-hex string format]</summary>
            [JsonProperty("DiscStructureBuf_15")]
            public String DiscStructureBuf_15 { get; set; }

            /// <summary>結果：ディスク構造テーブルバッファ16[byte-hex string format]</summary>
            [JsonProperty("DiscStructureBuf_16")]
            public String DiscStructureBuf_16 { get; set; }

            /// <summary>結果：ディスク構造テーブルバッファ19[byte-hex string format]</summary>
            [JsonProperty("DiscStructureBuf_19")]
            public String DiscStructureBuf_19 { get; set; }

            /// <summary>結果： ディスク情報テーブルバッファ2[byte-hex string format]</summary>
            [JsonProperty("DiscInfoBuf_2")]
            public String DiscInfoBuf_2 { get; set; }

            /// <summary>結果： コンフィグテーブルバッファ7[byte-hex string format]</summary>
            [JsonProperty("ConfigBuf_7")]
            public String ConfigBuf_7 { get; set; }

            /// <summary>結果： PFI252～255[byte-hex string format]</summary>
            [JsonProperty("PFI252_255")]
            public String PFI252_255 { get; set; }

            /// <summary>結果：L=>P基準値最小値</summary>
            [JsonProperty("LoadingTimeMin")]
            public String LoadingTimeMin { get; set; }

            /// <summary>結果：L=>P基準値最大値</summary>
            [JsonProperty("LoadingTimeMax")]
            public String LoadingTimeMax { get; set; }

            /// <summary>結果：P=>S基準値最小値</summary>
            [JsonProperty("StartupTimeMin")]
            public String StartupTimeMin { get; set; }

            /// <summary>結果：P=>S基準値最大値</summary>
            [JsonProperty("StartupTimeMax")]
            public String StartupTimeMax { get; set; }
        }

        /// <summary>
        /// [4] M_Veeprom_Init
        /// </summary>
        [JsonObject]
        public class RequestVeepromInit : RequestData
        {
            /// <summary>Veeprom_Checkで使用するVEEプロム値</summary>
            [JsonProperty("Initialize")]
            public string Initialize { get; set; }

            /// <summary>VEEプロム値</summary>
            [JsonProperty("VepData")]
            public string VepData { get; set; }
        }

        /// <summary>
        /// [5] M_Veeprom_Init
        /// </summary>
        [JsonObject]
        public class ResponseVeepromInit : ResponseData
        {
            /// <summary>機種名</summary>
            [JsonProperty("OpId")]
            public String OpId { get; set; }

            /// <summary>BUコード</summary>
            [JsonProperty("BuCode")]
            public List<String> BuCode { get; set; }
        }

        /// <summary>
        /// M_Lsi_Ver_Check
        /// </summary>
        [JsonObject]
        public class ResponseLsiVerCheck : ResponseData
        {
            /// <summary>ORION Family</summary>
            [JsonProperty("OrionFamily")]
            public String OrionFamily { get; set; }

            /// <summary>ORION Revision</summary>
            [JsonProperty("OrionRevision")]
            public String OrionRevision { get; set; }

            /// <summary>ORION Option</summary>
            [JsonProperty("OrionOption")]
            public String OrionOption { get; set; }

            /// <summary>機種名の最小</summary>
            [JsonProperty("ProductCodeMin")]
            public String ProductCodeMin { get; set; }

            /// <summary>機種名の最大</summary>
            [JsonProperty("ProductCodeMax")]
            public String ProductCodeMax { get; set; }
        }

        /// <summary>
        /// M_Temp_Check
        /// </summary>
        [JsonObject]
        public class ResponseTempCheck : ResponseData
        {
            /// <summary>温度取得</summary>
            [JsonProperty("TemperatureMax")]
            public String TemperatureMax { get; set; }
        }

        /// <summary>
        /// M_Initial_Offset
        /// </summary>
        [JsonObject]
        public class ResponseInitialOffset : ResponseData
        {
            /// <summary>オフセット左限界値</summary>
            [JsonProperty("OffsetMin")]
            public String OffsetMin { get; set; }

            /// <summary>オフセット右限界値</summary>
            [JsonProperty("OffsetMax")]
            public String OffsetMax { get; set; }
        }

        /// <summary>
        /// M_Iop_Check
        /// </summary>
        [JsonObject]
        public class ResponseIopCheck : ResponseData
        {
            /// <summary>電流最小値</summary>
            [JsonProperty("ElectricityMin")]
            public String ElectricityMin { get; set; }

            /// <summary>電流最大値</summary>
            [JsonProperty("ElectricityMax")]
            public String ElectricityMax { get; set; }

            /// <summary>Ft閾値最小値</summary>
            [JsonProperty("FtMin")]
            public String FtMin { get; set; }

            /// <summary>Ft閾値最大値</summary>
            [JsonProperty("FtMax")]
            public String FtMax { get; set; }
        }

        /// <summary>
        /// M_Vop_Check
        /// </summary>
        [JsonObject]
        public class ResponseVopCheck : ResponseData
        {
            /// <summary>EL_LD_PLy(%)_最小</summary>
            [JsonProperty("ElAndFtMin")]
            public String ElAndFtMin { get; set; }

            /// <summary>EL_LD_PLy(%)_最大</summary>
            [JsonProperty("ElAndFtMax")]
            public String ElAndFtMax { get; set; }
        }

        /// <summary>
        /// [9] M_Ti_Driver_Bit_Check
        /// </summary>
        [JsonObject]
        public class RequestDriverBitCheck : RequestData
        {
            /// <summary>ドライバタイプ</summary>
            [JsonProperty("TiDriver")]
            public String TiDriver { get; set; }
        }

        /// <summary>
        /// [10] M_Ti_Driver_Bit_Check
        /// </summary>
        [JsonObject]
        public class ResponseDriverBitCheck : ResponseData
        {
            /// <summary>TIドライバビット</summary>
            [JsonProperty("TiBit")]
            public String TiBit { get; set; }
        }

        /// <summary>
        /// [13] M_Disc_Insert_El
        /// </summary>
        [JsonObject]
        public class RequestDiscInsertEl : RequestData
        {
            /// <summary>L→P間電圧減少比</summary>
            [JsonProperty("LoadingElectricDecreaseRate")]
            public string LoadingElectricDecreaseRate { get; set; }

            /// <summary>     P→E間電圧減少比</summary>
            [JsonProperty("EjectElectricDecreaseRate")]
            public string EjectElectricDecreaseRate { get; set; }
        }

        /// <summary>
        /// [14] M_Disc_Insert_El
        /// </summary>
        [JsonObject]
        public class ResponseDiscInsertEl : ResponseData
        {
            /// <summary>結果：L=>P基準値最小値</summary>
            [JsonProperty("LoadingTimeMin")]
            public string LoadingTimeMin { get; set; }

            /// <summary>結果：L=>P基準値最大値</summary>
            [JsonProperty("LoadingTimeMax")]
            public string LoadingTimeMax { get; set; }

            /// <summary>基準値：P=>E基準値最小値</summary>
            [JsonProperty("EjectTimeMin")]
            public string EjectTimeMin { get; set; }

            /// <summary>結果：P=>E基準値最大値</summary>
            [JsonProperty("EjectTimeMax")]
            public string EjectTimeMax { get; set; }
        }

        /// <summary>
        /// [15] M_Servo_Adjust
        /// </summary>
        [JsonObject]
        public class ResponseServoAdjust : ResponseData
        {
            /// <summary>最小値</summary>
            [JsonProperty("Min")]
            public String Min { get; set; }

            /// <summary>最大値</summary>
            [JsonProperty("Max")]
            public String Max { get; set; }

            /// <summary>呼び出す調整項目の調整番号</summary>
            [JsonProperty("AdjustNo")]
            public String AdjustNo { get; set; }

            /// <summary>最大最小がマイナスのとき、最小と最大が2層エラーのときに使用するエラーコード</summary>
            [JsonProperty("ErrorCode")]
            public String ErrorCode { get; set; }
        }

        /// <summary>
        /// [16] M_Disc_Judge_Adjust
        /// </summary>
        [JsonObject]
        public class ResponseDiscJudgeAdjust : ResponseData
        {
            /// <summary>最小値</summary>
            [JsonProperty("Min")]
            public String Min { get; set; }

            /// <summary>最大値</summary>
            [JsonProperty("Max")]
            public String Max { get; set; }
        }

        /// <summary>
        /// [17] M_DVD_Ecentric_Check
        /// </summary>
        [JsonObject]
        public class ResponseDvdEccentricCheck : ResponseData
        {
            /// <summary>最大値</summary>
            [JsonProperty("Max")]
            public String Max { get; set; }
        }

        /// <summary>
        /// [18] M_DVD_Jit_And_Ber_Check
        /// </summary>
        [JsonObject]
        public class ResponseDvdJitAndBerCheck : ResponseData
        {
            /// <summary>最大値</summary>
            [JsonProperty("Max")]
            public String Max { get; set; }
        }

        /// <summary>
        /// [19] M_Defocus_Margin_Check
        /// </summary>
        [JsonObject]
        public class ResponseDefocusMarginCheck : ResponseData
        {
            /// <summary>最大値</summary>
            [JsonProperty("Max")]
            public String Max { get; set; }
        }

        /// <summary>
        /// [20] M_Driver_Id_Check
        /// </summary>
        [JsonObject]
        public class ResponseDriverIcCheck : ResponseData
        {
            /// <summary>結果：BPWのRD_DRVID</summary>
            [JsonProperty("Bpwdrvid")]
            public String Bpwdrvid { get; set; }

            /// <summary>結果：ボードID</summary>
            [JsonProperty("BoardId")]
            public String BoardId { get; set; }

            /// <summary>結果：ドライバIC</summary>
            [JsonProperty("DriverIc")]
            public String DriverIc { get; set; }
        }

        /// <summary>
        /// [21] M_Jit_And_Ser_Check
        /// </summary>
        [JsonObject]
        public class ResponseJitAndSerCheck : ResponseData
        {
            /// <summary>最大値</summary>
            [JsonProperty("Max")]
            public String Max { get; set; }
        }

        /// <summary>
        /// [22] M_ORION_RFDAC_Check
        /// </summary>
        [JsonObject]
        public class ResponseOrionRfdacCheck : ResponseData
        {
            /// <summary>RF最小値</summary>
            [JsonProperty("Min")]
            public String Min { get; set; }

            /// <summary>RF最大値</summary>
            [JsonProperty("Max")]
            public String Max { get; set; }
        }

        /// <summary>
        /// [23] M_Disc_Eject
        /// </summary>
        [JsonObject]
        public class RequestDiscEject : RequestData
        {
            /// <summary>排出減電圧比</summary>
            [JsonProperty("ElectricDecreaseRate")]
            public string ElectricDecreaseRate { get; set; }
        }

        /// <summary>
        /// [24] M_Disc_Eject
        /// </summary>
        [JsonObject]
        public class ResponseDiscEject : ResponseData
        {
            /// <summary>取出し時間最小値[ms]</summary>
            [JsonProperty("EjectTimeMin")]
            public string EjectTimeMin { get; set; }

            /// <summary>取出し時間最大値[ms]</summary>
            [JsonProperty("EjectTimeMax")]
            public string EjectTimeMax { get; set; }

            /// <summary>ディスクストップ時間最小値[ms]</summary>
            [JsonProperty("DiscStopTimeMin")]
            public string DiscStopTimeMin { get; set; }

            /// <summary>ディスクストップ時間最大値[ms]</summary>
            [JsonProperty("DiscStopTimeMax")]
            public string DiscStopTimeMax { get; set; }
        }

        /// <summary>
        /// [25] M_Disc_Stop
        /// </summary>
        [JsonObject]
        public class ResponseDiscStop : ResponseData
        {
            /// <summary>ディスクストップ最小値[ms]</summary>
            [JsonProperty("DiscStopTimeMin")]
            public string DiscStopTimeMin { get; set; }

            /// <summary>ディスクストップ最大値[ms]</summary>
            [JsonProperty("DiscStopTimeMax")]
            public string DiscStopTimeMax { get; set; }
        }

        /// <summary>
        /// $M_Two_Point_Seek_Setup
        /// </summary>
        [JsonObject]
        public class RequestTwoPointSeekSetup : RequestData
        {
        	/// <summary>Speed Type</summary>
            [JsonProperty("SpeedType")]
            public string SpeedType { get; set; }

        	/// <summary>speed</summary>
            [JsonProperty("Speed")]
            public string Speed { get; set; }

        	/// <summary>Lba</summary>
            [JsonProperty("Lba_A")]
            public string Lba_A { get; set; }
            
            /// <summary>Lba_B</summary>
            [JsonProperty("Lba_B")]
            public string Lba_B { get; set; }
            
            /// <summary>試験ポイント</summary>
	[JsonProperty("N")]
	public string N { get; set; }
            
            /// <summary>データ長</summary>
	[JsonProperty("Len")]
	public string Len { get; set; }
	    
            /// <summary>最大Access Time 上限</summary>
	[JsonProperty("MaxAccessTime_A")]
	public string MaxAccessTime_A { get; set; }
	        
	/// <summary>平均Access Time 上限</summary>
	[JsonProperty("AveAccessTime_B")]
	public string AveAccessTime_B { get; set; }
	        
	/// <summary>Retry 判定時間</summary>
            [JsonProperty("RetryJudgeTime_C")]
	public string RetryJudgeTime_C { get; set; }
	        
	/// <summary>累積回数更新時間</summary>
	[JsonProperty("AgingCountUpdateTime_D")]
	public string AgingCountUpdateTime_D { get; set; }
	        
	/// <summary>Delta LBA_A</summary>
	[JsonProperty("DeltaLba_A")]
	public string DeltaLba_A { get; set; }
	        
	/// <summary>Delta LBA_B</summary>
	[JsonProperty("DeltaLba_B")]
	public string DeltaLba_B { get; set; }
	       
	/// <summary>Retry 前cool down sleep時間</summary>
	[JsonProperty("BeforeRetrySleepTime_E")]
	public string BeforeRetrySleepTime_E { get; set; }
	        
	/// <summary>Sled Gain</summary>
	[JsonProperty("SledGain")]
	public string SledGain { get; set; }
	        
	/// <summary>BDモデル番号</summary>
	[JsonProperty("BdModelNumber")]
	public string BdModelNumber { get; set; }
	        
	/// <summary>Disc</summary>
	[JsonProperty("Disc")]
	public string DInfoDisc { get; set; }
	        
	/// <summary>TypeASpeed</summary>
	[JsonProperty("TypeASpeed")]
	public string DInfoTypeASpeed { get; set; }
	        
	/// <summary>TypeAAddress</summary>
	[JsonProperty("TypeAAddress")]
	public string DInfoTypeAAddress { get; set; }
	        
	/// <summary>TypeBSpeed</summary>
	[JsonProperty("TypeBSpeed")]
	public string DInfoTypeBSpeed { get; set; }
	        
	/// <summary>TypeBAddress</summary>
	[JsonProperty("TypeBAddress")]
	public string DInfoTypeBAddress { get; set; }
	        
	/// <summary>TypeCandDSpeed</summary>
	[JsonProperty("TypeCandDSpeed")]
	public string DInfoTypeCandDSpeed { get; set; }
	        
	/// <summary>TypeCandDAddress</summary>
	[JsonProperty("TypeCandDAddress")]
	public string DInfoTypeCandDAddress { get; set; }
	        
	/// <summary>Range</summary>
	[JsonProperty("Range")]
	public string DInfoRange { get; set; }

            /// <summary>FUA bit of the drive aging reads</summary>
            public enum FuaBit
            {
                /// <summary>
                /// The only member has the value 1, so default(FuaBit) is 0, which is not a named
                /// member. The enum is nested in this request class but carries no JsonProperty, so
                /// Json.NET never fills it from the file.
                /// </summary>
                Enabled = 1,
            }
        }

        /// <summary>
        /// $M_Two_Point_Seek
        /// </summary>
        [JsonObject]
        public class ResponseTwoPointSeek : ResponseData
        {
        	/// <summary>Max減速回数</summary>
	[JsonProperty("MaxDecelerationNum")]
	public string MaxDecelerationNum { get; set; }
        }

        /// <summary>
        /// M_Trick_Play_Seek_Setup
        /// </summary>
        [JsonObject]
        public class RequestTrickPlaySeek : RequestData
        {
        	/// <summary>Speed Type</summary>
            [JsonProperty("SpeedType")]
            public string SpeedType { get; set; }

        	/// <summary>speed</summary>
            [JsonProperty("Speed")]
            public string Speed { get; set; }

        	/// <summary>開始Lba</summary>
	[JsonProperty("StartLba")]
	public string StartLba { get; set; }
	    
	/// <summary>移動区間</summary>
	[JsonProperty("SkipLba")]
	public string SkipLba { get; set; }
	    
	/// <summary>試験回数</summary>
	[JsonProperty("N")]
	public string N { get; set; }
	    
	/// <summary>データ長</summary>
	[JsonProperty("Len")]
	public string Len { get; set; }
	    
	/// <summary>Max Access Time 上限</summary>
	[JsonProperty("MaxAccessTime_A")]
	public string MaxAccessTime_A { get; set; }
	        
	/// <summary>平均Access Time 上限</summary>
	[JsonProperty("AveAccessTime_B")]
	public string AveAccessTime_B { get; set; }
	        
	/// <summary>累積回数更新時間</summary>
	[JsonProperty("AgingCountUpdateTime_C")]
	public string AgingCountUpdateTime_C { get; set; }
        }

        /// <summary>
        /// $M_Trick_Play_Seek
        /// </summary>
        [JsonObject]
        public class ResponseTrickPlaySeek : ResponseData
        {
        	/// <summary>Max減速回数</summary>
	[JsonProperty("MaxDecelerationNum")]
	public string MaxDecelerationNum { get; set; }
        }

        /// <summary>
        /// M_Jitter
        /// </summary>
        [JsonObject]
        public class RequestJitter : RequestData
        {
        	/// <summary>Speed Type</summary>
            [JsonProperty("SpeedType")]
            public string SpeedType { get; set; }

        	/// <summary>speed</summary>
            [JsonProperty("Speed")]
            public string Speed { get; set; }
            
		/// <summary>StartPsn</summary>
            [JsonProperty("StartPsn")]
            public string StartPsn { get; set; }
         	
         	/// <summary>RetryShiftAddress</summary>
         	[JsonProperty("RetryShiftAddress")]
         	public string RetryShiftAddress{ get; set; }
        }

        /// <summary>
        /// M_Jitter
        /// </summary>
        [JsonObject]
        public class ResponseJitter : ResponseData
        {
        	/// <summary>PJitter</summary>
		[JsonProperty("PJitter")]
		public string PJitter { get; set; }
         	
		/// <summary>IMlseJitter</summary>
		[JsonProperty("IMlseJitter")]
		public string IMlseJitter { get; set; }
        }

        /// <summary>
        /// M_Data_ErrorRate
        /// </summary>
        [JsonObject]
        public class RequestDataErrorRate : RequestData
        {
        	/// <summary>Speed Type</summary>
            [JsonProperty("SpeedType")]
            public string SpeedType { get; set; }

        	/// <summary>speed</summary>
            [JsonProperty("Speed")]
            public string Speed { get; set; }

        	/// <summary>StartPsn</summary>
            [JsonProperty("StartPsn")]
            public string StartPsn { get; set; }

        	/// <summary>MeasurementNum</summary>
            [JsonProperty("MeasurementNum")]
            public string MeasurementNum { get; set; }

        	/// <summary>RetryShiftAddress</summary>
            [JsonProperty("RetryShiftAddress")]
            public string RetryShiftAddress { get; set; }
        }

        /// <summary>
        /// M_Data_ErrorRate
        /// </summary>
        [JsonObject]
        public class ResponseDataErrorRate : ResponseData
        {
        	/// <summary>結果：Max Ldc Corr</summary>
	[JsonProperty("MaxLdcCorr")]
	public string MaxLdcCorr { get; set; }
	    
	/// <summary>結果：Ave Ldc Corr</summary>
	[JsonProperty("AveLdcCorr")]
	public string AveLdcCorr { get; set; }
	    
	/// <summary>結果：Ldc Fail Count</summary>
	[JsonProperty("LdcFail")]
	public string LdcFail { get; set; }
	    
	/// <summary>結果：Max Bis Corr</summary>
	[JsonProperty("MaxBisCorr")]
	public string MaxBisCorr { get; set; }
	    
	/// <summary>結果：Ave Bis Corr</summary>
	[JsonProperty("AveBisCorr")]
	public string AveBisCorr { get; set; }
	    
	/// <summary>結果：Bis Fail Count</summary>
	[JsonProperty("BisFail")]
	public string BisFail { get; set; }
	    
	/// <summary>結果：PI Error_Count</summary>
	[JsonProperty("PiError")]
	public string PiError { get; set; }
	    
	/// <summary>結果：PI No Solution Error_Count</summary>
	[JsonProperty("PiNoSolutionError")]
	public string PiNoSolutionError { get; set; }
	    
	/// <summary>結果：PO Error_Count</summary>
	[JsonProperty("PoError")]
	public string PoError { get; set; }
	    
	/// <summary>結果：PO No Solution Error_Count</summary>
	[JsonProperty("PoNoSolutionError")]
	public string PoNoSolutionError { get; set; }
        }

        /// <summary>
        /// M_Address_ErrorRate
        /// </summary>
        [JsonObject]
        public class RequestAddressErrorRate : RequestData
        {
        	/// <summary>Speed Type</summary>
            [JsonProperty("SpeedType")]
            public string SpeedType { get; set; }

        	/// <summary>speed</summary>
            [JsonProperty("Speed")]
            public string Speed { get; set; }
            
	/// <summary>開始Psn(Record)</summary>
	[JsonProperty("StartPsnRecord")]
	public string StartPsnRecord { get; set; }

	/// <summary>開始Psn(UnRecord)</summary>
	[JsonProperty("StartPsnUnRecord")]
	public string StartPsnUnRecord { get; set; }
            
	/// <summary>試験回数</summary>
	[JsonProperty("MeasurementRubNum")]
	public string MeasurementRubNum { get; set; }
        }

        /// <summary>
        /// M_Address_ErrorRate
        /// </summary>
        [JsonObject]
        public class ResponseAddressErrorRate : ResponseData
        {
        	/// <summary>結果：Msk Count</summary>
	[JsonProperty("Msk")]
	public string Msk { get; set; }
	    
	/// <summary>結果：Stw Count</summary>
	[JsonProperty("Stw")]
	public string Stw { get; set; }
	    
	/// <summary>結果：AdipAuto Count</summary>
	[JsonProperty("AdipAuto")]
	public string AdipAuto { get; set; }
        }

        /// <summary>
        /// M_RD_Check
        /// </summary>
        [JsonObject]
        public class ResponseRdCheck : ResponseData
        {
	    /// <summary>結果：Teratio Min</summary>
	    [JsonProperty("TeRatioMin")]
	    public string TeRatioMin { get; set; }
	    
	    /// <summary>結果：Teratio Max</summary>
	    [JsonProperty("TeRatioMax")]
	    public string TeRatioMax { get; set; }
        }

        /// <summary>
        /// M_Bd_Rom_TL_Rd_Check
        /// </summary>
        [JsonObject]
        public class ResponseBdRomTlRdCheck : ResponseData
        {
	    /// <summary>結果：Teratio Min</summary>
	    [JsonProperty("TeRatioMin")]
	    public string TeRatioMin { get; set; }
	    
	    /// <summary>結果：Teratio Max</summary>
	    [JsonProperty("TeRatioMax")]
	    public string TeRatioMax { get; set; }
	    
	    /// <summary>結果：Dpp Min</summary>
	    [JsonProperty("DppMin")]
	    public string DppMin { get; set; }
	    
	    /// <summary>結果：Dpp Max</summary>
	    [JsonProperty("DppMax")]
	    public string DppMax { get; set; }

	    /// <summary>結果：Mpp Min</summary>
	    [JsonProperty("MppMin")]
	    public string MppMin { get; set; }

	    /// <summary>結果：Mpp Max</summary>
	    [JsonProperty("MppMax")]
	    public string MppMax { get; set; }            
        }

        /// <summary>
        /// M_AFE_Gain_Check
        /// </summary>
        [JsonObject]
        public class RequestAfeGainCheck : RequestData
        {
        	/// <summary>検査Lba</summary>
	[JsonProperty("ExamineLba")]
	public string ExamineLba { get; set; }
        }

        /// <summary>
        /// M_Loader_Mode_Set
        /// </summary>
        [JsonObject]
        public class RequestLoaderMode : RequestData
        {
        	/// <summary>VepAddress</summary>
	[JsonProperty("VepAddress")]
	public string VepAddress { get; set; }

        /// <summary>VepData</summary>
	[JsonProperty("VepData")]
	public string VepData { get; set; }

        /// <summary>settingValue</summary>
	[JsonProperty("settingValue")]
	public string SettingValue { get; set; }

        /// <summary>Mode</summary>
	[JsonProperty("mode")]
	public string Mode { get; set; }
        }

        /// <summary>
        /// M_Loader_Mode_Diff_Check
        /// </summary>
        [JsonObject]
        public class RequestLoaderModeDiffCheck : RequestData
        {
        	/// <summary>VepAddress</summary>
	[JsonProperty("VepAddress")]
	public string VepAddress { get; set; }

        /// <summary>VepBit</summary>
	[JsonProperty("VepBit")]
	public string VepBit { get; set; }

        /// <summary>VepData</summary>
	[JsonProperty("VepData")]
	public string VepData { get; set; }
        }

        /// <summary>
        /// M_Process_Check
        /// </summary>
        [JsonObject]
        public class ResponseProcessCheck : ResponseData
        {
        	/// <summary>Min値</summary>
	[JsonProperty("Min")]
	public String Min { get; set; }

        /// <summary>Max値</summary>
	[JsonProperty("Max")]
	public String Max { get; set; }
	}

        /// <summary>
        /// M_Process_Write
        /// </summary>
        [JsonObject]
        public class RequestProcessWrite : RequestData
        {
        	/// <summary>Address</summary>
	[JsonProperty("Address")]
	public string Address { get; set; }

        /// <summary>Id</summary>
	[JsonProperty("Id")]
	public string Id { get; set; }
        }

        /// <summary>
        /// M_FB_SA_TILT_Cal
        /// </summary>
        [JsonObject]
        public class RequestFbSaTiltCal : RequestData
        {
        	/// <summary>Speed Type</summary>
            [JsonProperty("SpeedType")]
            public string SpeedType { get; set; }

        	/// <summary>speed</summary>
            [JsonProperty("Speed")]
            public string Speed { get; set; }

            /// <summary>Psn</summary>
            [JsonProperty("Psn")]
            public string Psn { get; set; }
        }

        /// <summary>
        /// M_Bdxl_Support_Setting
        /// </summary>
        [JsonObject]
        public class RequestBdxlSupportSetting : RequestLoaderMode
        {
        }

        /// <summary>
        /// M_ResumeMode
        /// </summary>
        [JsonObject]
        public class ResumeMode : RequestLoaderMode
        {
        }

        /// <summary>
        /// M_JAMI_Check
        /// </summary>
        [JsonObject]
        public class RequestJamiCheck : RequestData
        {
	        /// <summary>開始Psn</summary>
	[JsonProperty("StartPsn")]
	public string StartPsn { get; set; }
	    
	        /// <summary>終了Psn</summary>
	[JsonProperty("LimitPsn")]
	public string LimitPsn { get; set; }

	    /// <summary>増減Psn</summary>
	[JsonProperty("IncrementPsn")]
	public string IncrementPsn { get; set; }
        }

        /// <summary>
        /// M_Lens_Heat_Protection_Setting
        /// </summary>
        [JsonObject]
        public class RequestLensHeatProtectionSetting : RequestLoaderMode
        {
        }

        /// <summary>
        /// M_JAMI_Check
        /// </summary>
        [JsonObject]
        public class ResponseJamiCheck : ResponseData
        {
        	/// <summary>Min値</summary>
	[JsonProperty("Min")]
	public String Min { get; set; }

        /// <summary>Max値</summary>
	[JsonProperty("Max")]
	public String Max { get; set; }

        /// <summary>負側Max値</summary>
	[JsonProperty("NegSideMax")]
	public String NegSideMax { get; set; }

        /// <summary>正側Max値</summary>
	[JsonProperty("PosSideMax")]
	public String PosSideMax { get; set; }
	}

        /// <summary>
        /// M_Fan_Duty
        /// </summary>
        [JsonObject]
        public class RequestFanDuty : RequestData
        {
        	/// <summary>Fan制御方法</summary>
	[JsonProperty("fanControlMode")]
	public string FanControlMode { get; set; }
	    
	/// <summary>Fanデューティ</summary>
	[JsonProperty("fanDuty")]
	public string FanDuty { get; set; }
        }

        /// <summary>
        /// M_DPP_Balance_Check
        /// </summary>
        [JsonObject]
        public class ResponseDppBalance : ResponseData
        {
        	/// <summary>DPP二乗平均平方根誤差差分値（下限値）</summary>
	[JsonProperty("DppBalanceMin")]
	public String DppBalanceMin { get; set; }

        /// <summary>DPP二乗平均平方根誤差差分値（上限値）</summary>
	[JsonProperty("DppBalanceMax")]
	public String DppBalanceMax { get; set; }
	}
        #endregion
    }
}
