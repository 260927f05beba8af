/*
 * Reads every command entry of the loaded JSON, turns each into a callable registration, and
 * stores it in CmdList under the entry's key as a tuple of the "call" string, a typed request
 * object and a typed response object. Setup first builds one base instance from ClsBaseName, then
 * for each entry splits "call" into class and method, resolves the class by prefixing ClsName,
 * constructs it with that base instance, and reads the method's two parameter types. Those two
 * types choose which nested data class the "req" and "res" sections are deserialized into and
 * which required fields, defaults and ranges are checked. The first failing entry stops Setup, and
 * any failure reaches the caller as a JigCustomException. The constructor must run first so the
 * collections Setup fills exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Timers;
using System.Management;
using System.Text.RegularExpressions;

namespace LanteVo.Common
{
    /*
     指定Jsonファイル：Arbitrary.json
     のコマンドを読み込んで登録するクラス
    */
    internal sealed class JigJsonArbitrary : JigJsonBase
    {
        #region 変数（public） ※Getterのみ

        /// <summary>
        /// Starts as a plain object from the constructor and is replaced in Setup by an instance of
        /// the type named by ClsBaseName. Setup passes that same instance as the only constructor
        /// argument to every command class, so all command objects share it.
        /// </summary>
        public override object ClsBaseInstance { get; protected set; }
        /// <summary>
        /// Maps the class part of each "call" value to an instance of that class. Only the first
        /// instance created for a given class name is kept; later commands naming the same class
        /// build their own instance, which is not stored here.
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }

        #endregion

        #region プロパティ（public）

        public override string JsonName
        {
            get
            {
                return "Arbitrary";
            }
        }

        #endregion

        #region プロパティ（protected） ※getterのみとsetter可を分ける

        protected override string JsonDir
        {
            get
            {
                return "Command";
            }
        }

        #endregion



        /*
        コンストラクタ
        */
        public JigJsonArbitrary() : base()
        {
            // The collections are created here so that Setup's ContainsKey and Add calls have a
            // target. The plain object is only a placeholder until Setup replaces it with the real
            // base instance.
            CmdList = new Dictionary<string, Tuple<string, object, object>>();
            ClsBaseInstance = new object();
            ClsInstances = new Dictionary<string, object>();
        }


        /*
        セットアップ
        */
        public override void Setup()
        {
            // Every failure inside this block, including reflection and JSON conversion errors, is
            // routed through the two catch clauses at the end, so a caller only has to handle
            // JigCustomException.
            try
            {
                // 各クラスのベースとなるクラスのインスタンスを作る
                var baseType = Type.GetType(ClsBaseName);
                // CreateInstance with an empty argument array calls the parameterless constructor.
                // If the name does not resolve, baseType is null, and the exception from this call
                // is wrapped by the general catch below.
                ClsBaseInstance = baseType.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });

                // Each node is one property of the loaded JSON object. Its Key is the command name
                // used in CmdList, and its Value holds the "call", "req" and "res" sections.
                // Entries are processed in order, and registration happens only at the end of each
                // iteration.
                foreach (var node in LoadJObject)
                {
                    #region Jsonファイルを読み込んで初期化

                    // The cast requires each command value to be a JSON object. Any other value
                    // throws InvalidCastException, which is wrapped like the other errors.
                    var value = (JObject)node.Value;

                    // The value is expected in the form Class.Method. A missing "call" gives null
                    // here, and the Split below then fails.
                    var callString = (string)value["call"];

                    // ***********************
                    // callディレクトリ内の値変換
                    var strs = callString.Split('.');
                    // Only the first two dot-separated parts are used. For "Foo.Bar", className is
                    // "Foo" and methodName is "Bar". A value without a dot makes strs[1] throw
                    // IndexOutOfRangeException.
                    var className = strs[0];
                    var methodName = strs[1];

                    // 呼び出すクラスのタイプを取得
                    var type = Type.GetType(ClsName + className);

                    // Type.GetType returns null when ClsName plus the class part names no loadable
                    // type. This check turns that case into a message that names the JSON file and
                    // the full type name tried.
                    if (type == null)
                    {
                        throw new ArgumentException("Items that cannot be set are listed in " + JsonFileName + "\"call\"(value)." + "\nThe details : \"call\"(value)\"" + ClsName + className + "\"is invalid value");
                    }

                    // タイプをインスタンス化
                    var obj = type.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { ClsBaseInstance });
                    // A fresh instance is constructed for every command, with ClsBaseInstance as
                    // its only constructor argument. It is stored only if the class name is new,
                    // so duplicate class names never overwrite the first stored object.
                    if (!ClsInstances.ContainsKey(className))
                    {
                        ClsInstances.Add(className, obj);
                    }

                    // 該当するメソッドを呼ぶ
                    var method = type.GetMethod(methodName);
                    // GetMethod(string) finds public members only. If several overloads share the
                    // name, it throws AmbiguousMatchException instead of returning null, and that
                    // exception is then wrapped by the general catch.
                    if (method == null)
                    {
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                           , JsonFileName, "call", node.Key, ClsName + className, methodName, "can not be set."));
                    }
                    // The method signature drives what follows. It must take exactly two
                    // parameters: the first decides the request data class and the second the
                    // response data class built from the JSON.
                    var argments = method.GetParameters();
                    if (argments.Length != 2)
                    {
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                           , JsonFileName, "call", node.Key, ClsName + className, methodName, "Argument does not match"));
                    }
                    // For a method declared as Bar(RequestWaitData, ResponseData), requestType is
                    // RequestWaitData and responseType is ResponseData. That selects the
                    // "millisecond" check below and the judge/ngJudge checks further down.
                    var requestType = argments[0].ParameterType;
                    var responseType = argments[1].ParameterType;

                    // ***********************
                    // reqディレクトリ内の値変換
                    var req = value["req"];
                    // リクエストデータ作成
                    BaseRequest requestData = null;
                    // Types are compared with ==, not by assignability. A derived class such as
                    // TraceabilitySerialConsecutiveRequestData therefore needs its own branch and
                    // is never handled by its KeyRequestData base branch.
                    if (requestType == typeof(RequestData))
                    {
                        // When "req" is absent, a default-constructed object is used. For this
                        // class, and for NonRequestData, an omitted "req" is accepted because
                        // there are no fields to check.
                        requestData = (req != null) ?
                            (RequestData)((JObject)req).ToObject(requestType) : new RequestData();
                    }
                    else if (requestType == typeof(NonRequestData))
                    {
                        requestData = (req != null) ?
                            (NonRequestData)((JObject)req).ToObject(requestType) : new NonRequestData();
                    }
                    else if (requestType == typeof(RequestWaitData))
                    {
                        // If "req" is omitted, the new RequestWaitData has a null MilliSecond and
                        // the check below rejects it. A "req" section is therefore required in
                        // practice, and it must contain "millisecond".
                        var waitData = (req != null) ?
                            (RequestWaitData)((JObject)req).ToObject(requestType) : new RequestWaitData();

                        if (waitData.MilliSecond == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in milliSecond."));
                        }
                        requestData = waitData;
                    }
                    else if (requestType == typeof(RequestTimeData))
                    {
                        // "second" is required in the same way. A value of 0 is accepted because
                        // only null is rejected.
                        var timeData = (req != null) ?
                             (RequestTimeData)((JObject)req).ToObject(requestType) : new RequestTimeData();

                        if (timeData.Second == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in second."));
                        }
                        requestData = timeData;
                    }
                    else if (requestType == typeof(RequestFileData))
                    {
                        // Only null is rejected here, so "fileName": "" passes. Compare this with
                        // the string checks further down, which use IsNullOrEmpty.
                        var fileData = (req != null) ?
                         (RequestFileData)((JObject)req).ToObject(requestType) : new RequestFileData();

                        if (fileData.FileName == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in fileName."));
                        }
                        requestData = fileData;
                    }
                    else if (requestType == typeof(RequestMessageData))
                    {
                        // "message" is required. The optional "sound" flag is left null when
                        // omitted and is not checked here.
                        var messageData = (req != null) ?
                         (RequestMessageData)((JObject)req).ToObject(requestType) : new RequestMessageData();

                        if (messageData.Message == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in message."));
                        }
                        requestData = messageData;
                    }
                    else if (requestType == typeof(CaptureNetworkLogStartRequestData))
                    {
                        // A start request needs "exePath" and "etherNo" plus exactly one
                        // addressing mode. That mode is either the varKey/varPort pair or the
                        // hostName/port pair.
                        var capturestart = (req != null) ?
                            (CaptureNetworkLogStartRequestData)((JObject)req).ToObject(requestType) : new CaptureNetworkLogStartRequestData();

                        if (capturestart.ExePath == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in exe file path."));
                        }

                        if (capturestart.EtherNo == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in ether no."));
                        }

                        // This check passes if varKey and varPort are both set, or else if
                        // hostName and port are both set. For example, varKey "k" with varPort
                        // null but hostName "h" and port "80" passes this check.
                        if (capturestart.VarKey == null || capturestart.VarPort == null)
                        {
                            if (capturestart.HostName == null || capturestart.Port == null)
                            {
                                throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                   , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set both key and hostname."));
                            }
                        }

                        // Setting varKey together with hostName is rejected whatever the ports
                        // are. The example above (varKey "k", hostName "h") therefore fails here,
                        // even though it passed the previous check.
                        if (capturestart.VarKey != null && capturestart.HostName != null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is set either key or hostname."));
                        }

                        requestData = capturestart;
                    }
                    else if (requestType == typeof(CaptureNetworkLogStopRequestData))
                    {
                        // The same two addressing rules as for start apply, without the exePath
                        // and etherNo requirements.
                        var capturestop = (req != null) ?
                            (CaptureNetworkLogStopRequestData)((JObject)req).ToObject(requestType) : new CaptureNetworkLogStopRequestData();

                        if (capturestop.VarKey == null || capturestop.VarPort == null)
                        {
                            if (capturestop.HostName == null || capturestop.Port == null)
                            {
                                throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                   , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set both key and hostname."));
                            }
                        }

                        if (capturestop.VarKey != null && capturestop.HostName != null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is set either key or hostname."));
                        }
                        requestData = capturestop;
                    }
                    else if (requestType == typeof(InspectionSkipByModelTypeRequestData))
                    {
                        // After the null check, the value must equal one of three exact strings.
                        // The comparison is ordinal and case-sensitive, so "cex" or "testkit" is
                        // rejected.
                        var inspection = (req != null) ?
                           (InspectionSkipByModelTypeRequestData)((JObject)req).ToObject(requestType) : new InspectionSkipByModelTypeRequestData();

                        if (inspection.ModelType == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in modelType."));
                        }

                        if (inspection.ModelType != "CEX" && inspection.ModelType != "Testkit" && inspection.ModelType != "Devkit")
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Set modelType to \"CEX\" or \"Testkit\" or \"Devkit\""));
                        }
                        requestData = inspection;
                    }
                    else if (requestType == typeof(SoundRecordRequestData))
                    {
                        var soundRecondData = (req != null) ?
                          (SoundRecordRequestData)((JObject)req).ToObject(requestType) : new SoundRecordRequestData();

                        // Omitted bounds get defaults instead of errors: startMs becomes 0 and
                        // stopMs becomes 5000. Neither value is range-checked here.
                        if (soundRecondData.StartMs == null)
                        {
                            soundRecondData.StartMs = 0;
                        }

                        if (soundRecondData.StopMs == null)
                        {
                            soundRecondData.StopMs = 5000;
                        }

                        requestData = soundRecondData;
                    }
                    else if (requestType == typeof(SoundFFTRequestData))
                    {
                        var fftData = (req != null) ?
                          (SoundFFTRequestData)((JObject)req).ToObject(requestType) : new SoundFFTRequestData();

                        // Missing bounds default to 0 and 44100. Each bound is then checked on its
                        // own against the inclusive range 0 to 44100. For example, startHz -1 or
                        // endHz 44101 is rejected, while endHz 44100 is accepted.
                        if (fftData.StartHz == null)
                        {
                            fftData.StartHz = 0;
                        }

                        if (fftData.EndHz == null)
                        {
                            fftData.EndHz = 44100;
                        }

                        if (fftData.StartHz < 0 ||
                            fftData.StartHz > 44100 ||
                            fftData.EndHz < 0 ||
                            fftData.EndHz > 44100)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, string.Format("\"Hz\" is not set 0 - {0}.",44100)));
                        }

                        requestData = fftData;

                    }
                    else if (requestType == typeof(DiagArgsOptionRequestData))
                    {
                        var diagArgs = (req != null) ?
                            (DiagArgsOptionRequestData)((JObject)req).ToObject(requestType) : new DiagArgsOptionRequestData();

                        // IsNullOrEmpty rejects both a missing key and an empty string. Unlike the
                        // plain null checks above, "diagArgsOptionConf": "" fails here.
                        if (string.IsNullOrEmpty(diagArgs.DiagArgsOptionConf))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "diagArgsOptionConf."));
                        }

                        requestData = diagArgs;

                    }
                    else if (requestType == typeof(SetRepairStyleRequestData))
                    {
                        var setStyle = (req != null) ?
                             (SetRepairStyleRequestData)((JObject)req).ToObject(requestType) : new SetRepairStyleRequestData();

                        // "repairStyle" must be present and non-empty.
                        if (string.IsNullOrEmpty(setStyle.RepairStyle))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "repairStyle."));
                        }

                        requestData = setStyle;

                    }
                    else if (requestType == typeof(KibanIdOptionRequestData))
                    {
                        var kiban = (req != null) ?
                             (KibanIdOptionRequestData)((JObject)req).ToObject(requestType) : new KibanIdOptionRequestData();

                        // "kibanIdOptionConf" must be present and non-empty.
                        if (string.IsNullOrEmpty(kiban.KibanIdOptionConf))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "kibanIdOptionConf."));
                        }

                        requestData = kiban;

                    }
                    else if (requestType == typeof(ModelCheckFromDiagRequestData))
                    {
                        var modelCheck = (req != null) ?
                            (ModelCheckFromDiagRequestData)((JObject)req).ToObject(requestType) : new ModelCheckFromDiagRequestData();

                        // This fails only when both values are missing or empty. Supplying just
                        // "hwType" or just "modelType" is enough.
                        if (string.IsNullOrEmpty(modelCheck.HwType) && string.IsNullOrEmpty(modelCheck.ModelType))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in HwType or ModelType."));
                        }
                        requestData = modelCheck;

                    }
                    else if (requestType == typeof(ModelCheckRequestData))
                    {
                        var modelCheck = (req != null) ?
                            (ModelCheckRequestData)((JObject)req).ToObject(requestType) : new ModelCheckRequestData();

                        // "model" must be present and non-empty.
                        if (string.IsNullOrEmpty(modelCheck.Model))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in model."));
                        }
                        requestData = modelCheck;

                    }
                    else if (requestType == typeof(FolderRequestData))
                    {
                        var folderCheck = (req != null) ?
                         (FolderRequestData)((JObject)req).ToObject(requestType) : new FolderRequestData();

                        // "folderName" must be present and non-empty.
                        if (string.IsNullOrEmpty(folderCheck.FolderName))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in folderName."));
                        }
                        requestData = folderCheck;

                    }
                    else if (requestType == typeof(ProductSerialRequestData))
                    {
                        var productSerial = (req != null) ?
                         (ProductSerialRequestData)((JObject)req).ToObject(requestType) : new ProductSerialRequestData();

                        // "factoryCodeNumber" must be present and non-empty.
                        if (string.IsNullOrEmpty(productSerial.FactoryCodeNumber))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                               , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in factoryCodeNumber."));
                        }
                        requestData = productSerial;

                    }
                    else if (requestType == typeof(KeyRequestData))
                    {
                        var keyRequestData = (req != null) ?
                             (KeyRequestData)((JObject)req).ToObject(requestType) : new KeyRequestData();

                        // "key" must be present and non-empty.
                        if (string.IsNullOrEmpty(keyRequestData.Key))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in key."));
                        }
                        requestData = keyRequestData;
                    }
                    else if (requestType == typeof(TraceabilitySerialConsecutiveRequestData))
                    {
                        var consecutive = (req != null) ?
                            (TraceabilitySerialConsecutiveRequestData)((JObject)req).ToObject(requestType) : new TraceabilitySerialConsecutiveRequestData();

                        // Only the inherited "key" is required. "consecutiveNum" stays null when
                        // omitted.
                        if (string.IsNullOrEmpty(consecutive.Key))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in key."));
                        }

                        requestData = consecutive;

                    }
                    else if (requestType == typeof(TraceabilitySerialCompareRequestData))
                    {
                        var compare = (req != null) ?
                          (TraceabilitySerialCompareRequestData)((JObject)req).ToObject(requestType) : new TraceabilitySerialCompareRequestData();

                        // Both "sourceKey" and "destKey" must be non-empty. "diffNum" is optional
                        // and stays null when omitted.
                        if (string.IsNullOrEmpty(compare.SourceKey))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in source key."));
                        }

                        if (string.IsNullOrEmpty(compare.DestKey))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in dest key."));
                        }

                        requestData = compare;
                    }
                    else if (requestType == typeof(CompareRequestData))
                    {
                        var compare = (req != null) ?
                          (CompareRequestData)((JObject)req).ToObject(requestType) : new CompareRequestData();

                        // Both keys must be non-empty.
                        if (string.IsNullOrEmpty(compare.Key1))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in key1."));
                        }

                        if (string.IsNullOrEmpty(compare.Key2))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in key2."));
                        }

                        // An omitted "firstTimeOnly" is stored as false rather than left null.
                        if (compare.FirstTimeOnly == null)
                        {
                            compare.FirstTimeOnly = false;
                        }

                        requestData = compare;

                    }
                    else if (requestType == typeof(CommandPromptRequestData))
                    {
                        var code = (req != null) ?
                            (CommandPromptRequestData)((JObject)req).ToObject(requestType) : new CommandPromptRequestData();

                        // "command" must be present and non-empty.
                        if (string.IsNullOrEmpty(code.Command))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in command."));
                        }
                        requestData = code;
                    }
                    else if (requestType == typeof(CpBoxIpAddressQuantityRequestData))
                    {
                        var code = (req != null) ?
                         (CpBoxIpAddressQuantityRequestData)((JObject)req).ToObject(requestType) : new CpBoxIpAddressQuantityRequestData();

                        // A quantity of 0 passes, because only a missing value is rejected.
                        if (code.Quantity == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "res", node.Key, ClsName + className, methodName, "Data is not set in quantity."));
                        }
                        requestData = code;
                    }
                    else if (requestType == typeof(ShutdownStateRequestData))
                    {
                        var awake = (req != null) ?
                             (ShutdownStateRequestData)((JObject)req).ToObject(requestType) : new ShutdownStateRequestData();

                        // Both "timeout" and "interval" are required. "ipAddress" is not checked
                        // here and may stay null.
                        if (awake.Timeout == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in timeout."));
                        }

                        if (awake.Interval == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "req", node.Key, ClsName + className, methodName, "Data is not set in interval."));
                        }


                        requestData = awake;

                    }
                    else
                    {
                        // This is reached when the method's first parameter is none of the request
                        // classes listed above. Adding a new request class therefore also needs a
                        // new branch in this chain.
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                            , JsonFileName, "res", node.Key, ClsName + className, methodName, requestType.Name + " is a request type that does not exist."));
                    }

                    // ***********************
                    // resディレクトリ内の値変換
                    var res = value["res"];

                    // レスポンスデータ作成
                    BaseResponse retData = null;
                    // Response handling follows the same pattern as requests: exact type match, a
                    // default object when "res" is absent, then required-field checks.
                    if (responseType == typeof(NonResponseData))
                    {
                        retData = (res != null) ?
                            (NonResponseData)((JObject)res).ToObject(responseType) : new NonResponseData();
                    }
                    else if (responseType == typeof(ResponseData))
                    {
                        // Judge is inherited from BaseResponse. Both it and ngJudge must be
                        // present, so an omitted "res" always fails for this type.
                        var response = (res != null) ?
                         (ResponseData)((JObject)res).ToObject(responseType) : new ResponseData();

                        if (response.Judge == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "res", node.Key, ClsName + className, methodName, "Data is not set in judge."));
                        }
                        if (response.NgJudge == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "res", node.Key, ClsName + className, methodName, "Data is not set in ngJudge."));
                        }

                        retData = response;
                    }
                    else if (responseType == typeof(KouteiResponseData))
                    {
                        // "judge" and "address" are both required.
                        var response = (res != null) ?
                            (KouteiResponseData)((JObject)res).ToObject(responseType) : new KouteiResponseData();

                        if (response.Judge == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "res", node.Key, ClsName + className, methodName, "Data is not set in judge."));
                        }
                        if (response.Address == null)
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "res", node.Key, ClsName + className, methodName, "Data is not set in address."));
                        }

                        retData = response;
                    }
                    else if (responseType == typeof(SoundFFTResponseData))
                    {
                        // "max" and "min" are optional and are not checked. An omitted "res"
                        // yields an object with both left null.
                        var basicRes =  (res != null) ?
                           (SoundFFTResponseData)((JObject)res).ToObject(responseType) : new SoundFFTResponseData();

                        retData = basicRes;

                    }
                    else if (responseType == typeof(CommandPromptResponseData))
                    {
                        var code = (res != null) ?
                            (CommandPromptResponseData)((JObject)res).ToObject(responseType) : new CommandPromptResponseData();

                        // An omitted "timeout" defaults to 5000 instead of raising an error.
                        if (code.Timeout == null)
                        {
                            code.Timeout = 5000;
                        }

                        retData = code;

                    }
                    else if (responseType == typeof(CpBoxIpAddressResponseData))
                    {
                        var code = (res != null) ?
                         (CpBoxIpAddressResponseData)((JObject)res).ToObject(responseType) : new CpBoxIpAddressResponseData();

                        // The pattern is anchored and needs four octet groups, each 0 to 255
                        // without a leading zero. For example, the octet 255 is accepted, while
                        // 256 and 01 are rejected. A string with only three groups fails.
                        string strIPAddressRegex = @"^(([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5]).){3}([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$";

                        // A missing or empty value is rejected before the regex runs.
                        // Regex.IsMatch would otherwise throw ArgumentNullException on null.
                        if ((code.StartIpAddress == null) || (string.IsNullOrEmpty(code.StartIpAddress)))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "res", node.Key, ClsName + className, methodName, "Data is not set in startIpAddress."));
                        }
                       
                        if (Regex.IsMatch(code.StartIpAddress, strIPAddressRegex) == false )
                        {
                             // This error is thrown with a short message and no file or command
                             // context. The general catch wraps it like any other.
                             throw new ArgumentException("startIpAddress is invalid.");
                        }

                        // The end address gets the same presence check and the same pattern as the
                        // start address.
                        if ((code.EndIpAddress == null) || string.IsNullOrEmpty(code.EndIpAddress))
                        {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                                , JsonFileName, "res", node.Key, ClsName + className, methodName, "Data is not set in endIpAddress."));
                        }

                        if (Regex.IsMatch(code.EndIpAddress, strIPAddressRegex) == false)
                        {
                            throw new ArgumentException("endIpAddress is invalid.");
                        }

                        retData = code;
                    }
                    else
                    {
                        // This is reached when the method's second parameter is none of the
                        // response classes listed above.
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}"
                            , JsonFileName, "res", node.Key, ClsName + className, methodName, responseType.Name + " is a response type that does not exist."));
                    }

                    // Registration happens only after both sections have passed their checks.
                    // Dictionary.Add throws on a key already in CmdList; for example, running
                    // Setup a second time on the same object would fail on its first entry.
                    // Entries registered before a failing entry remain in CmdList.
                    CmdList.Add(node.Key, new Tuple<string, object, object>(callString, requestData, retData));

                    #endregion
                }


            }
            catch (JigCustomException)
            {
                // A JigCustomException is rethrown unchanged so it is not wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                // Every other exception, such as an ArgumentException from the checks, a cast
                // failure or a JSON conversion error, is wrapped so callers see a single exception
                // type.
                throw new JigCustomException(e);
            }
        }


        /*
        * クラス

        ** Json class ***********************

        req(リクエストデータクラス)
        res(レスポンスデータクラス)
        */
        #region Json内で設定できるreq/resデータクラス

        [JsonObject]
        public class RequestWaitData : BaseRequest
        {
            /// <summary>
            /// The property is nullable so Setup can tell a missing "millisecond" (null, rejected)
            /// from an explicit 0 (accepted).
            /// </summary>
            [JsonProperty("millisecond")]
            public int? MilliSecond { get; set; }
        }

        [JsonObject]
        public class RequestTimeData : BaseRequest
        {
            /// <summary>
            /// The property is nullable so Setup can tell a missing "second" from 0.
            /// </summary>
            [JsonProperty("second")]
            public int? Second { get; set; }
        }

        [JsonObject]
        public class RequestFileData : BaseRequest
        {
            /// <summary>
            /// Setup accepts an empty string here and rejects only null.
            /// </summary>
            [JsonProperty("fileName")]
            public string FileName { get; set; }
        }

        [JsonObject]
        public class RequestMessageData : BaseRequest
        {
            /// <summary>
            /// Setup requires "message". The nullable "sound" has no default applied by Setup.
            /// </summary>
            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("sound")]
            public bool? Sound { get; set; }
        }

        /// <summary>
        /// This class has no fields. It and NonRequestData are told apart only by which one the
        /// target method declares as its first parameter.
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
        }

        [JsonObject]
        public class NonRequestData : BaseRequest
        {
        }

        /// <summary>
        /// This class has no fields of its own. Setup accepts it with or without a "res" section.
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse
        {

        }

        [JsonObject]
        public class ResponseData : BaseResponse
        {
            /// <summary>
            /// Setup rejects a ResponseData whose "ngJudge" is missing, alongside the inherited
            /// judge check.
            /// </summary>
            [JsonProperty("ngJudge")]
            public string NgJudge { get; set; }
        }

        [JsonObject]
        public class KouteiResponseData : BaseResponse
        {
            /// <summary>
            /// Setup requires "address" together with the inherited judge.
            /// </summary>
            [JsonProperty("address")]
            public string Address { get; set; }
        }



        [JsonObject]
        public class CaptureNetworkLogRequestData : BaseRequest
        {
            /// <summary>
            /// The four strings form two alternative addressing pairs. Setup requires one complete
            /// pair and rejects varKey combined with hostName. Setup matches only the two derived
            /// classes, never this base class directly.
            /// </summary>
            [JsonProperty("varKey")]
            public string VarKey { get; set; }

            [JsonProperty("varPort")]
            public string VarPort { get; set; }

            [JsonProperty("hostName")]
            public string HostName { get; set; }

            [JsonProperty("port")]
            public string Port { get; set; }

        }

        /// <summary>
        /// This class adds nothing to the shared addressing fields. Its separate type is what lets
        /// Setup apply the stop rules.
        /// </summary>
        [JsonObject]
        public class CaptureNetworkLogStopRequestData : CaptureNetworkLogRequestData
        {

        }

        [JsonObject]
        public class CaptureNetworkLogStartRequestData : CaptureNetworkLogRequestData
        {
            /// <summary>
            /// Both fields are required by Setup, on top of the addressing rules inherited from the
            /// shared base.
            /// </summary>
            [JsonProperty("exePath")]
            public string ExePath { get; set; }

            [JsonProperty("etherNo")]
            public int? EtherNo { get; set; }

        }

        [JsonObject]
        public class InspectionSkipByModelTypeRequestData : BaseRequest
        {
            /// <summary>
            /// Setup accepts only "CEX", "Testkit" or "Devkit" here.
            /// </summary>
            [JsonProperty("modelType")]
            public string ModelType { get; set; }

        }

        [JsonObject]
        public class SoundRecordRequestData : BaseRequest
        {

            /// <summary>
            /// When omitted, Setup fills in 0 for "startMs" and 5000 for "stopMs".
            /// </summary>
            [JsonProperty("startMs")]
            public int? StartMs { get; set; }

            [JsonProperty("stopMs")]
            public int? StopMs { get; set; }

        }

        public class SoundFFTRequestData : BaseRequest
        {

            /// <summary>
            /// When omitted, Setup fills in 0 and 44100, then requires each bound to lie within 0
            /// to 44100.
            /// </summary>
            [JsonProperty("startHz")]
            public int? StartHz { get; set; }

            [JsonProperty("endHz")]
            public int? EndHz { get; set; }

        }

        [JsonObject]
        public class SoundFFTResponseData : BaseResponse
        {
            /// <summary>
            /// Both fields are optional; Setup applies neither defaults nor checks.
            /// </summary>
            [JsonProperty("max")]
            public int? Max { get; set; }

            [JsonProperty("min")]
            public int? Min { get; set; }
        }

        public class ModelCheckFromDiagRequestData : BaseRequest
        {
            /// <summary>
            /// At least one of the two must be non-empty for Setup to accept the command.
            /// </summary>
            [JsonProperty("hwType")]
            public string HwType { get; set; }

            [JsonProperty("modelType")]
            public string ModelType { get; set; }
        }

        public class ModelCheckRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires "model" to be non-empty.
            /// </summary>
            [JsonProperty("model")]
            public string Model { get; set; }
        }

        public class DiagArgsOptionRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires "diagArgsOptionConf" to be non-empty.
            /// </summary>
            [JsonProperty("diagArgsOptionConf")]
            public string DiagArgsOptionConf { get; set; }

        }

        public class KibanIdOptionRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires "kibanIdOptionConf" to be non-empty.
            /// </summary>
            [JsonProperty("kibanIdOptionConf")]
            public string KibanIdOptionConf { get; set; }

        }

        public class SetRepairStyleRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires "repairStyle" to be non-empty.
            /// </summary>
            [JsonProperty("repairStyle")]
            public string RepairStyle { get; set; }

        }

        public class FolderRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires "folderName" to be non-empty.
            /// </summary>
            [JsonProperty("folderName")]
            public string FolderName { get; set; }
        }

        public class ProductSerialRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires "factoryCodeNumber" to be non-empty.
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }
        }
        public class  KeyRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires "key" to be non-empty, both for this class and for the
            /// consecutive-serial class that derives from it.
            /// </summary>
            [JsonProperty("key")]
            public string Key { get; set; }
        }
        public class TraceabilitySerialConsecutiveRequestData : KeyRequestData
        {
            /// <summary>
            /// Inherits "key" from KeyRequestData. Setup checks only that key and leaves
            /// "consecutiveNum" as read.
            /// </summary>
            [JsonProperty("consecutiveNum")]
            public int? ConsecutiveNum { get; set; }
        }
        public class TraceabilitySerialCompareRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires both key names to be non-empty. "diffNum" is left as read.
            /// </summary>
            [JsonProperty("sourceKey")]
            public string SourceKey { get; set; }
            [JsonProperty("destKey")]
            public string DestKey { get; set; }
            [JsonProperty("diffNum")]
            public int? DiffNum { get; set; }
        }
        public class CompareRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires both keys. A missing "firstTimeOnly" becomes false.
            /// </summary>
            [JsonProperty("key1")]
            public string Key1 { get; set; }
            [JsonProperty("key2")]
            public string Key2 { get; set; }
            [JsonProperty("firstTimeOnly")]
            public bool? FirstTimeOnly { get; set; }
        }
        public class CommandPromptRequestData : BaseRequest
        {
            /// <summary>
            /// Setup requires "command" to be non-empty.
            /// </summary>
            [JsonProperty("command")]
            public string Command { get; set; }
        }

        [JsonObject]
        public class CommandPromptResponseData : BaseResponse
        {
            /// <summary>
            /// When omitted, Setup sets "timeout" to 5000.
            /// </summary>
            [JsonProperty("timeout")]
            public int? Timeout { get; set; }
        }

        [JsonObject]
        public class CpBoxIpAddressQuantityRequestData : BaseRequest
        {
            /// <summary>
            /// Setup rejects only a missing "quantity".
            /// </summary>
            [JsonProperty("quantity")]
            public int? Quantity { get; set; }
        }
        [JsonObject]
        public class CpBoxIpAddressResponseData : BaseResponse
        {
            /// <summary>
            /// Setup requires both addresses to be non-empty and to match its four-octet pattern.
            /// </summary>
            [JsonProperty("startIpAddress")]
            public string StartIpAddress { get; set; }
            [JsonProperty("endIpAddress")]
            public string EndIpAddress { get; set; }
        }

        [JsonObject]
        public class ShutdownStateRequestData : BaseRequest
        {
            /// <summary>
            /// Setup does not check "ipAddress". "timeout" and "interval" are unsigned and both
            /// required.
            /// </summary>
            [JsonProperty("ipAddress")]
            public string IpAddress { get; set; }
            [JsonProperty("timeout")]
            public uint? Timeout { get; set; }
            [JsonProperty("interval")]
            public uint? Interval { get; set; }
        }

        #endregion
    }
}
