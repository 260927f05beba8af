/*
 * Builds the table of diagnostic commands from a loaded JSON document and checks each entry before
 * storing it. Setup first creates one base object by reflection. For each command entry it splits
 * the "call" string into a class name and a method name, creates that class with the base object
 * as its constructor argument, and looks up the method. The method's two parameter types choose
 * which nested request and response classes the entry's "req" and "res" objects are bound to, and
 * which required-field rules apply. Each accepted entry goes into CmdList as the call string plus
 * the bound request and response objects, and any failure comes out as JigCustomException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using static LanteVo.Common.JigJsonDiag;

namespace LanteVo.Common
{
    #region json分析クラス
    /// <summary>
    /// JIGで使用するdiagコマンドを処理するクラス
    /// </summary>
    internal class JigJsonDiag : JigJsonBase
    {
        /// <summary>
        /// diag.jsonのコマンド群
        /// Diag.jsonの書式でコマンドを記載する
        /// </summary>
        public JigJsonDiag()
        {
            //CmdList = Jsonコマンド名 Tupleにコマンドの引数、戻り値をもたせる
            CmdList = new Dictionary<string, Tuple<string, object, object>>();
            //クラスインスタンスを空で作成、監視制御クラスを格納する型引数object型とする
            //コマンド解析から必要時に監視制御クラスを生成するように実装する
            ClsBaseInstance = new object();
            //コマンドを実行する監視制御クラスを格納するDictionary
            ClsInstances = new Dictionary<string, object>();
        }

        /// <summary>
        /// 監視制御のベースクラスのインスタンスを保持
        /// </summary>
        public override object ClsBaseInstance { get; protected set; }

        /// <summary>
        /// 監視制御クラスのリスト
        /// </summary>
        /// <value>キーに監視制御クラス名(サブクラス名)、値に監視制御クラスのインスタンス</value>
        public override Dictionary<string, object> ClsInstances { get; protected set; }

        /// <summary>
        /// json名取得
        /// </summary>
        /// <value>"Diag"</value>
        public override string JsonName
        {
            // The same constant comes back on every read. As an override, it replaces
            // JigJsonBase's JsonName for instances of this class, so base-class code that reads
            // JsonName sees this value.
            get { return "Diag"; }
        }

        /// <summary>
        /// json格納パス
        /// </summary>
        /// <value>"Command"</value>
        protected override string JsonDir
        {
            // This constant is also fixed for every read. Being protected, it is visible only to
            // this class, its subclasses and the JigJsonBase members it overrides.
            get { return "Command"; }
        }

        /// <summary>
        /// Jsonの解析実施メソッド
        /// Jsonを解析し、各Jsonを解析する子クラスを呼び出す
        /// </summary>
        public override void Setup()
        {
            // One try covers the base-object creation and the whole loop, so the first bad entry
            // stops processing. Nothing is rolled back: entries accepted before it stay in CmdList
            // and ClsInstances. Before the loop, Type.GetType(ClsBaseName) must find the base type
            // and it must have a parameterless constructor; a null type makes the InvokeMember
            // call throw. At the end, JigCustomException passes through unchanged, and every other
            // exception, including each ArgumentException thrown below, is wrapped in a new
            // JigCustomException.
            try
            {
                //ベースクラス名から型情報を取得する
                Type t = Type.GetType(ClsBaseName);
                //クラスのインスタンス化、引数なしのコンストラクタでクラスのインスタンスを返却する
                //返却値について使用するのはClsBaseInstanceのみであり、配下の各クラスのインスタンスはClsInstancesで管理するが、処理の統一を図るため返却値を分けておく
                ClsBaseInstance = t.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });
                //キーにコマンド名、値にJsonオブジェクトをもつDictionary
                foreach (var CmdKeyVal in LoadJObject)
                {
                    //コマンドのJson Objectを抽出
                    JObject ReqJObj = CmdKeyVal.Value as JObject;
                    //<call>の文字列を抽出(Json名.メソッド名)
                    string CallJObjStr = (string)ReqJObj["call"];

                    //.ごとに分割
                    string[] CallStrs = CallJObjStr.Split('.');
                    //Json名
                    string ClassName = CallStrs[0];
                    //メソッド名
                    string MethodName = CallStrs[1];

                    //型名から型情報を取得する
                    Type ClsSubType = Type.GetType(ClsName + ClassName);
                    // The call string is split on every dot, and only the first two parts are
                    // used. For "Foo.Bar" the class part is "Foo" and the method part is "Bar".
                    // For "Foo.Bar.Baz" the third part is ignored. For "Foo" with no dot, reading
                    // CallStrs[1] throws IndexOutOfRangeException, which is wrapped. A missing
                    // "call" key gives a null string, so Split throws before this point. A command
                    // value that is not a JSON object makes ReqJObj null and fails the same way.
                    if (ClsSubType == null)
                    {
                        // Type.GetType with a name that is not assembly-qualified searches only
                        // the calling assembly and the core library. ClsName followed by the class
                        // part must therefore form a full type name found there, for example
                        // ClsName + "Foo". A null result means no such type, and the entry is
                        // rejected with the combined name in the message.
                        throw new ArgumentException(
                            $"Items that cannot be set are listed in {JsonFileName}\"call\"(value).\nThe details : \"call\"(value)\"{ClsName + ClassName}\"is invalid value"
                            );
                    }

                    // A new instance is created for every entry, and each receives the single
                    // ClsBaseInstance built before the loop, so all subclass objects share that
                    // one base object. InvokeMember with CreateInstance needs a constructor that
                    // accepts exactly that one argument; if none fits, reflection throws and the
                    // catch clause wraps the error.
                    object ClsInstance;
                    //ベースクラスのインスタンスを引数にコンストラクタを呼ぶ
                    ClsInstance = ClsSubType.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { ClsBaseInstance });

                    //1度実行したクラスのインスタンスは保持しておき、他のコマンドの実行時にも再利用できるようにする
                    if (!ClsInstances.ContainsKey(ClassName))
                    {
                        // Only the first instance created for a given class name is cached. When
                        // two entries call methods of the same class, the second entry's newly
                        // created instance is not stored, and the key keeps referring to the first
                        // one.
                        ClsInstances.Add(ClassName, ClsInstance);                        
                    }

                    //クラス情報からメソッド情報を取得する
                    MethodInfo mi = ClsSubType.GetMethod(MethodName);
                    // GetMethod(string) searches public static and instance methods by exact name
                    // and returns null when none matches, which this check reports with the
                    // command name. If the class has several public overloads with that name,
                    // GetMethod throws AmbiguousMatchException instead, and the outer catch wraps
                    // it.
                    if (mi == null)
                    {
                        // The message lists file, key, command name, full class name and method
                        // name on separate lines, so the failing JSON entry can be found directly.
                        // Every later rejection in this loop uses the same layout.
                        throw new ArgumentException(
                            $"File : {JsonFileName}\nKey : {"call"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"can not be set."}"
                            );
                    }
                    // Only the parameter list is inspected, not the return type. The first
                    // parameter's type picks the request class and its checks; the second picks
                    // the response class.
                    ParameterInfo[] pi = mi.GetParameters();
                    // Exactly two parameters are required. A method whose name matched but which
                    // takes one or three parameters is rejected here, before any "req" or "res"
                    // data is read.
                    if (pi.Length != 2)
                    {
                        throw new ArgumentException(
                            $"File : {JsonFileName}\nKey : {"call"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Argument does not match"}"
                            );
                    }

                    //メソッド情報から引数、返却値の型を取得する
                    Type ReqType = pi[0].ParameterType;
                    // ResType is used only after the request side has been bound and checked. An
                    // entry with both a bad request and a bad response type therefore reports the
                    // request error.
                    Type ResType = pi[1].ParameterType;

                    //<req>Json Objectから必要情報を抽出する
                    JToken ReqJToken = ReqJObj["req"];
                    // Every branch that does not throw assigns ReqData, and the last else throws.
                    // So ReqData is never null when it is stored in CmdList.
                    BaseRequest ReqData = null;

                    // Type comparisons are exact. A parameter typed as a subclass or base class of
                    // a listed request class matches no branch and falls into the final else. In
                    // every branch a missing "req" produces a default-constructed object with all
                    // nullable members null, so any branch that requires commandVersion rejects an
                    // entry that has no "req" at all.
                    if (ReqType == typeof(RequestData))
                    {
                        // The cast to JObject assumes "req" is a JSON object. An array, number or
                        // string there makes the cast throw, and the error is wrapped. ToObject
                        // binds keys through the JsonProperty names; by default unknown keys are
                        // ignored, and a value that cannot convert to the property type makes
                        // ToObject throw.
                        RequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as RequestData : new RequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            // commandVersion is uint?, so this throw fires only when the key is
                            // absent or explicitly null. A value of 0 passes. Most branches below
                            // repeat this same first check.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //Offsetの子Json存在確認
                        if ((ReqDataConvert.Offset == null && ReqDataConvert.Flag != null)
                            || (ReqDataConvert.Offset != null && ReqDataConvert.Flag == null))
                        {
                            // offset and flag must be given together or not at all. Offset 4 with
                            // no flag fails here, and so does a flag with no offset. When both are
                            // absent the entry passes, and the size check below is skipped.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in offset or flag."}"
                                );
                        }

                        //Offset、Flagのデータサイズが16バイトを超えていないか確認
                        if (ReqDataConvert.Offset != null && ReqDataConvert.Flag != null && (ReqDataConvert.Offset.Value + (ReqDataConvert.Flag.Length / 2)) > 16)
                        {
                            // The code counts two characters of flag per byte, so Flag.Length / 2
                            // is its byte count, and offset plus that count must not exceed 16.
                            // Offset 8 with a 16-character flag gives 8 + 8 = 16 and passes;
                            // offset 10 with the same flag gives 18 and fails. Integer division
                            // drops an odd last character, so a 5-character flag counts as 2
                            // bytes.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data size of offset and flag exceed."}"
                                );
                        }

                        // This line is reached only after all three RequestData checks pass. The
                        // object is stored through its BaseRequest type, and the concrete class is
                        // kept for whoever reads it later.
                        ReqData = ReqDataConvert;

                    }
                    else if (ReqType == typeof(NonRequestData))
                    {
                        // NonRequestData declares no members, so nothing is checked and any keys
                        // under "req" are ignored. A "req" that is present but is not a JSON
                        // object still fails at the cast.
                        ReqData = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as NonRequestData : new NonRequestData();
                    }
                    else if (ReqType == typeof(TransportDriveAtapiCommandRequestData))
                    {
                        // Same binding pattern as above. Here commandVersion, atapiProtocol and a
                        // non-empty atapiCommand are all required before the entry is accepted.
                        TransportDriveAtapiCommandRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as TransportDriveAtapiCommandRequestData : new TransportDriveAtapiCommandRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //AtapiProtocolの子Json存在確認
                        if (ReqDataConvert.AtapiProtocol == null)
                        {
                            // atapiProtocol is int?, so any integer, including 0 or a negative
                            // value, passes. Only an absent or null key fails.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in atapiProtocol."}"
                                );
                        }

                        //AtapiCommandの子Json存在確認
                        if (string.IsNullOrEmpty(ReqDataConvert.AtapiCommand))
                        {
                            // IsNullOrEmpty rejects an empty string "" as well as a missing key.
                            // allocationLength and transferData are optional and never checked, so
                            // they may stay null.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in atapiCommand."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(ChangeHardwareSettingsRequestData))
                    {
                        // ChangeHardwareSettings has one conditional rule and one default. Its
                        // remaining LED and display fields are bound but never checked.
                        ChangeHardwareSettingsRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as ChangeHardwareSettingsRequestData : new ChangeHardwareSettingsRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //ファン制御モードがManualの場合
                        if (!string.IsNullOrEmpty(ReqDataConvert.FanControlMode) && ReqDataConvert.FanControlMode.Equals("Manual"))
                        {
                            //ファン回転設定の子Json存在確認
                            if (ReqDataConvert.FanDuty == null)
                            {
                                // fanDuty becomes mandatory only when fanControlMode is exactly
                                // "Manual". string.Equals is ordinal and case-sensitive, so
                                // "manual" or "MANUAL" skips both fanDuty checks. An absent or
                                // empty mode also skips them.
                                throw new ArgumentException(
                                    $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in fanDuty."}"
                                    );
                            }
                            //ファン回転設定の子Json値範囲確認
                            if (ReqDataConvert.FanDuty >= (uint)1024)
                            {
                                // The upper bound is exclusive: 1023 is the largest accepted duty,
                                // and 1024 fails. Because fanDuty is uint?, no negative value can
                                // reach this check.
                                throw new ArgumentException(
                                    $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"FanDuty Data exceed upper limit."}"
                                    );
                            }
                        }

                        //ブザー制御の子Json存在確認
                        if (ReqDataConvert.Buzzer == null)
                        {
                            // An absent buzzer is filled in as 0 rather than rejected, so after
                            // Setup Buzzer is never null for this request type. ledBlue, ledWhite,
                            // ledAmber and fpdPattern stay null when absent.
                            ReqDataConvert.Buzzer = 0;
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(SetSoftwareConfigurationRequestData))
                    {
                        // Software configuration needs commandVersion and factoryCodeNumber.
                        // isWriteRtc, rtcCorrection and keyData are optional.
                        SetSoftwareConfigurationRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as SetSoftwareConfigurationRequestData : new SetSoftwareConfigurationRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //試験モードナンバーの子Json存在確認
                        if (ReqDataConvert.FactoryCodeNumber == null)
                        {
                            // factoryCodeNumber is a string checked only for null, so an empty
                            // string "" passes, unlike atapiCommand above. The same rule applies
                            // in every branch that checks this key.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in FactoryCode."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(StartPwbInspectionForCsRequestData))
                    {
                        // This check set is the same as the software configuration branch.
                        // testMode and the three temperature fields are bound but not required.
                        StartPwbInspectionForCsRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as StartPwbInspectionForCsRequestData : new StartPwbInspectionForCsRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //試験モードナンバーの子Json存在確認
                        if (ReqDataConvert.FactoryCodeNumber == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in FactoryCode."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(GetDriveKeyRequestData))
                    {
                        GetDriveKeyRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as GetDriveKeyRequestData : new GetDriveKeyRequestData();

                        // These are the four key-type names accepted for this request. The next
                        // branch, for SetDriveKeyData, accepts a different set of five.
                        string DriveKey = "DriveKey";
                        string DrivePkey = "DrivePairingKey";
                        string DriveAvKey = "DriveAvKey";
                        string HostRevocationList = "HostRevocationList";
                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //keyTypeの子Json存在確認
                        if (ReqDataConvert.KeyType == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in key type."}"
                                );
                        }
                        //keyTypeの値確認
                        if (!ReqDataConvert.KeyType.Equals(DriveKey) && !ReqDataConvert.KeyType.Equals(DrivePkey) && !ReqDataConvert.KeyType.Equals(DriveAvKey) && !ReqDataConvert.KeyType.Equals(HostRevocationList))
                        {
                            // KeyType must equal one of the four literals exactly, using ordinal,
                            // case-sensitive Equals, so "drivekey" fails. HostRevocationList is
                            // accepted here but not by the SetDriveKeyData branch.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data of key type is invalid."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(SetDriveKeyData))
                    {
                        SetDriveKeyData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as SetDriveKeyData : new SetDriveKeyData();

                        // SetDriveKeyData shares DriveKey, DrivePairingKey and DriveAvKey with the
                        // get request, and adds AacsHrl and Aacs2Hrl.
                        string DriveKey = "DriveKey";
                        string DrivePkey = "DrivePairingKey";
                        string DriveAvKey = "DriveAvKey";
                        string AacsHrl = "AacsHrl";
                        string Aacs2Hrl = "Aacs2Hrl";
                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //keyTypeの子Json存在確認
                        if (ReqDataConvert.KeyType == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in key type."}"
                                );
                        }
                        //keyTypeの値確認
                        if (!ReqDataConvert.KeyType.Equals(DriveKey) && !ReqDataConvert.KeyType.Equals(DrivePkey) && !ReqDataConvert.KeyType.Equals(DriveAvKey) && !ReqDataConvert.KeyType.Equals(AacsHrl) && !ReqDataConvert.KeyType.Equals(Aacs2Hrl))
                        {
                            // A KeyType of "HostRevocationList", which is valid for the get
                            // request, fails here, as does any value that differs in case from the
                            // five literals.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data of key type is invalid."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(GetLogRequestData))
                    {
                        // Log retrieval needs commandVersion and errorCode. errorCode is a string,
                        // so an empty value passes the null check.
                        GetLogRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as GetLogRequestData : new GetLogRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //エラーコードの子Json存在確認
                        if (ReqDataConvert.ErrorCode == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in error code."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(StartDriveAgingRequestData))
                    {
                        StartDriveAgingRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as StartDriveAgingRequestData : new StartDriveAgingRequestData();

                        // These locals name the two aging types that carry extra required fields.
                        // Other values are not rejected; they only skip both extra groups.
                        int randomRead = 0;
                        int sequentialWrite = 1;

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //エージングタイプの子Json存在確認
                        if (ReqDataConvert.AgingType == null)
                        {
                            // agingType must be present, but its value is not range-checked. 0 and
                            // 1 add their own required fields below, while a value such as 2
                            // passes with only the common fields checked.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in aging type."}"
                                );
                        }
                        //ランダムリードエージング(Aging Type : 0)
                        if (ReqDataConvert.AgingType == randomRead)
                        {
                            //Random Read A LBAの子Json存在確認
                            if (ReqDataConvert.LbaA == null)
                            {
                                // AgingType is non-null at this point, so comparing it with the
                                // int constant is a plain value test. Type 0 requires lbaA, lbaB,
                                // retryThresholdTime and sleepTimeBeforeRetry, and the
                                // sequential-write fields may be absent.
                                throw new ArgumentException(
                                    $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in LBA A."}"
                                    );
                            }
                            //Random Read B LBAの子Json存在確認
                            if (ReqDataConvert.LbaB == null)
                            {
                                throw new ArgumentException(
                                    $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in LBA B."}"
                                    );
                            }
                            //Retry thresholdの子Json存在確認
                            if (ReqDataConvert.RetryThresholdTime == null)
                            {
                                throw new ArgumentException(
                                    $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in retry threshold time."}"
                                    );
                            }
                            //Sleep time before retryの子Json存在確認
                            if (ReqDataConvert.SleepTimeBeforeRetry == null)
                            {
                                throw new ArgumentException(
                                    $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in sleep time before retry."}"
                                    );
                            }
                        }

                        //シーケンシャルライトエージング(Aging Type : 1)
                        if (ReqDataConvert.AgingType == sequentialWrite)
                        {
                            //Sequential Write Start LBAの子Json存在確認
                            if (ReqDataConvert.StartLba == null)
                            {
                                // Type 1 requires startLba and lbaSpace instead, and the
                                // random-read fields may be absent. No value satisfies both the
                                // type 0 and type 1 tests.
                                throw new ArgumentException(
                                    $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in start LBA."}"
                                    );
                            }
                            //Sequential Write LBA Spaceの子Json存在確認
                            if (ReqDataConvert.LbaSpace == null)
                            {
                                throw new ArgumentException(
                                    $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in LBA space."}"
                                    );
                            }
                        }

                        //メディアタイプの子Json存在確認
                        if (ReqDataConvert.MediaType == null)
                        {
                            // From here on the checks apply to every agingType. mediaType,
                            // speedType, speed, numberOfTrials, accessLength, maxAccessTimeSpec,
                            // averageAccessTimeSpec and fua must all be present, while
                            // agingTimeout is never checked.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in media type."}"
                                );
                        }
                        //速度タイプの子Json存在確認
                        if (ReqDataConvert.SpeedType == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in speed type."}"
                                );
                        }
                        //速度の子Json存在確認
                        if (ReqDataConvert.Speed == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in speed."}"
                                );
                        }
                        //試行回数の子Json存在確認
                        if (ReqDataConvert.NumberOfTrials == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in number of trials."}"
                                );
                        }
                        //アクセス長の子Json存在確認
                        if (ReqDataConvert.AccessLength == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in access length."}"
                                );
                        }
                        //最大アクセス時間仕様の子Json存在確認
                        if (ReqDataConvert.MaxAccessTimeSpec == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in max access time spec."}"
                                );
                        }
                        //平均アクセス時間仕様の子Json存在確認
                        if (ReqDataConvert.AverageAccessTimeSpec == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in average access time spec."}"
                                );
                        }
                        //FUAの子Json存在確認
                        if (ReqDataConvert.Fua == null)
                        {
                            // fua is int?, so 0 is a valid value and passes. Only an absent key
                            // fails.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in fua."}"
                                );
                        }

                        // A request reaching this line has all common fields set, plus the
                        // type-specific group for agingType 0 or 1.
                        ReqData = ReqDataConvert;

                    }
                    else if (ReqType == typeof(AbortRequestData))
                    {
                        AbortRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as AbortRequestData : new AbortRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //コマンド種別の子Json存在確認
                        if (ReqDataConvert.CommandType == null)
                        {
                            // commandType is a string checked only for presence. Its content is
                            // not compared against any list here.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in command type."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(DInfoCheckRequestData))
                    {
                        DInfoCheckRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as DInfoCheckRequestData : new DInfoCheckRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //ディスクの子Json存在確認
                        if (ReqDataConvert.Disc == null)
                        {
                            // DInfo check requires every member it declares: commandVersion, disc,
                            // three speed and address pairs, and range. After these checks no
                            // property of the bound object is null.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in disc."}"
                                );
                        }

                        //typeASpeedの子Json存在確認
                        if (ReqDataConvert.TypeASpeed == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in typeASpeed."}"
                                );
                        }

                        //typeAAddressの子Json存在確認
                        if (ReqDataConvert.TypeAAddress == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in typeAAddress."}"
                                );
                        }

                        //typeBSpeedの子Json存在確認
                        if (ReqDataConvert.TypeBSpeed == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in typeBSpeed."}"
                                );
                        }

                        //typeBAddressの子Json存在確認
                        if (ReqDataConvert.TypeBAddress == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in typeBAddress."}"
                                );
                        }

                        //typeCandDSpeedの子Json存在確認
                        if (ReqDataConvert.TypeCandDSpeed == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in typeCandDSpeed."}"
                                );
                        }

                        //typeCandDAddressの子Json存在確認
                        if (ReqDataConvert.TypeCandDAddress == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in typeCandDAddress."}"
                                );
                        }

                        //rangeの子Json存在確認
                        if (ReqDataConvert.Range == null)
                        {
                            // range is the only ushort? member in these request classes. A JSON
                            // number outside that type's range cannot be bound, so ToObject fails
                            // before this check is reached.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in range."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(StartSetInspectionRequestData))
                    {
                        StartSetInspectionRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as StartSetInspectionRequestData : new StartSetInspectionRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            // Set inspection requires commandVersion, all ten RSSI limits and
                            // factoryCodeNumber. Only presence is checked, and because the limits
                            // are int?, negative values are accepted as given.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //wlan2.4gaRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.Wlan24gaRssiSpecMin == null)
                        {
                            // The JSON key contains a dot, "wlan2.4gaRssiSpecMin". It binds to
                            // Wlan24gaRssiSpecMin only through the JsonProperty name, so a key
                            // written without the dot does not bind and this check fails.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan2.4gaRssiSpecMin."}"
                                );
                        }

                        //wlan2.4gaRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.Wlan24gaRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan2.4gaRssiSpecMax."}"
                                );
                        }

                        //wlan2.4gbRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.Wlan24gbRssiSpecMin == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan2.4gbRssiSpecMin."}"
                                );
                        }

                        //wlan2.4gbRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.Wlan24gbRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan2.4gbRssiSpecMax."}"
                                );
                        }

                        //wlan5gaRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.Wlan5gaRssiSpecMin == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan5gaRssiSpecMin."}"
                                );
                        }

                        //wlan5gaRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.Wlan5gaRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan5gaRssiSpecMax."}"
                                );
                        }

                        //wlan5gbRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.Wlan5gbRssiSpecMin == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan5gbRssiSpecMin."}"
                                );
                        }

                        //wlan5gbRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.Wlan5gbRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan5gbRssiSpecMax."}"
                                );
                        }

                        //btRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.BtRssiSpecMin == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in btRssiSpecMin."}"
                                );
                        }

                        //btRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.BtRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in btRssiSpecMax."}"
                                );
                        }

                        //試験モードナンバーの子Json存在確認
                        if (ReqDataConvert.FactoryCodeNumber == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in FactoryCode."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(StartSetInspectionForCsRequestData))
                    {
                        StartSetInspectionForCsRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as StartSetInspectionForCsRequestData : new StartSetInspectionForCsRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            // The CS variant applies exactly the same eleven checks, in the same
                            // order, to its own class with identical key names.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //wlan2.4gaRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.Wlan24gaRssiSpecMin == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan2.4gaRssiSpecMin."}"
                                );
                        }

                        //wlan2.4gaRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.Wlan24gaRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan2.4gaRssiSpecMax."}"
                                );
                        }

                        //wlan2.4gbRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.Wlan24gbRssiSpecMin == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan2.4gbRssiSpecMin."}"
                                );
                        }

                        //wlan2.4gbRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.Wlan24gbRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan2.4gbRssiSpecMax."}"
                                );
                        }

                        //wlan5gaRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.Wlan5gaRssiSpecMin == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan5gaRssiSpecMin."}"
                                );
                        }

                        //wlan5gaRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.Wlan5gaRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan5gaRssiSpecMax."}"
                                );
                        }

                        //wlan5gbRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.Wlan5gbRssiSpecMin == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan5gbRssiSpecMin."}"
                                );
                        }

                        //wlan5gbRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.Wlan5gbRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in wlan5gbRssiSpecMax."}"
                                );
                        }

                        //btRssiSpecMinの子Json存在確認
                        if (ReqDataConvert.BtRssiSpecMin == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in btRssiSpecMin."}"
                                );
                        }

                        //btRssiSpecMaxの子Json存在確認
                        if (ReqDataConvert.BtRssiSpecMax == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in btRssiSpecMax."}"
                                );
                        }

                        //試験モードナンバーの子Json存在確認
                        if (ReqDataConvert.FactoryCodeNumber == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in FactoryCode."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(CheckUsbLinkSpeedRequestData))
                    {
                        CheckUsbLinkSpeedRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as CheckUsbLinkSpeedRequestData : new CheckUsbLinkSpeedRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            // USB link speed checking requires commandVersion, topologyType,
                            // matchingType and timeout. All are uint?, so 0 is accepted for each.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //トポロジータイプの子Json存在確認
                        if (ReqDataConvert.TopologyType == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in topologyType."}"
                                );
                        }

                        //マッチングタイプの子Json存在確認
                        if (ReqDataConvert.MatchingType == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in matchingType."}"
                                );
                        }

                        //処理タイムアウトの子Json存在確認
                        if (ReqDataConvert.Timeout == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in timeout."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(ChangeHdmiVideoOutputRequestData))
                    {
                        ChangeHdmiVideoOutputRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as ChangeHdmiVideoOutputRequestData : new ChangeHdmiVideoOutputRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //HDMI出力形式指定の子Json存在確認
                        if (ReqDataConvert.Format == null)
                        {
                            // format is a string, so only absence fails; an empty string passes.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in format."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(SetUsbTypeCJigBoardRequestData))
                    {
                        SetUsbTypeCJigBoardRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as SetUsbTypeCJigBoardRequestData : new SetUsbTypeCJigBoardRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //CC方向指定の子Json存在確認
                        if (ReqDataConvert.Cc == null)
                        {
                            // cc is a string and flava is uint?; each must be present. Their
                            // values are not compared against any allowed list.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in cc."}"
                                );
                        }

                        //Flava指定の子Json存在確認
                        if (ReqDataConvert.Flava == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in flava."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(GetHardwareConditionRequestData))
                    {
                        GetHardwareConditionRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as GetHardwareConditionRequestData : new GetHardwareConditionRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //ファン値保存の子Json存在確認はなくても成功するようにする
                        if(ReqDataConvert.IsStoreFan == null)
                        {
                            // Unlike most fields, an absent isStoreFan is allowed and filled in as
                            // false. After Setup, IsStoreFan is never null for this request type.
                            ReqDataConvert.IsStoreFan = false;
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(SetEmcBtDownloadModeRequestData))
                    {
                        SetEmcBtDownloadModeRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as SetEmcBtDownloadModeRequestData : new SetEmcBtDownloadModeRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //モード指定の子Json存在確認
                        if (ReqDataConvert.Mode == null)
                        {
                            // mode must be present. Being uint?, any non-negative number passes.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in Mode."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(StartManuUpdaterRequestData))
                    {
                        StartManuUpdaterRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as StartManuUpdaterRequestData : new StartManuUpdaterRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //Update種別の子Json存在確認
                        if (ReqDataConvert.UpdateType == null)
                        {
                            // updateType must be present. Its value is not limited to particular
                            // numbers.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in updateType."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(SetWlanBtDeviceModeRequestData))
                    {
                        SetWlanBtDeviceModeRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as SetWlanBtDeviceModeRequestData : new SetWlanBtDeviceModeRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        //モード指定の子Json存在確認
                        if (ReqDataConvert.Mode == null)
                        {
                            // Same rule as the EMC download-mode branch: commandVersion and mode
                            // are required, and any mode number is accepted.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in Mode."}"
                                );
                        }

                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(SetCsRepairInformationRequestData))
                    {
                        SetCsRepairInformationRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as SetCsRepairInformationRequestData : new SetCsRepairInformationRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        // Only commandVersion is required here. This class's offset and flag
                        // members are bound but have no pairing or size rule in this branch.
                        ReqData = ReqDataConvert;
                    }
                    else if (ReqType == typeof(SetExpiretionTimeOfManuModeRequestData))
                    {
                        SetExpiretionTimeOfManuModeRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as SetExpiretionTimeOfManuModeRequestData : new SetExpiretionTimeOfManuModeRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }


                        //timeの子Json存在確認
                        if (ReqDataConvert.Time == null)
                        {
                            // time must be present before it can be compared with the limit below.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in Time."}"
                                );
                        }


                        //timeが上限値(30日×6か月)を超えていないか
                        if (ReqDataConvert.Time > SetExpiretionTimeOfManuModeRequestData.MaxExpire)
                        {
                            // The limit is inclusive. A Time equal to MaxExpire (15,552,000)
                            // passes, and 15,552,001 fails.
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Time exceeds the upper limit."}"
                                );
                        }

                        ReqData = ReqDataConvert;


                    }
                    else if (ReqType == typeof(StartPwbInspectionRequestData))
                    {
                        StartPwbInspectionRequestData ReqDataConvert = ReqJToken != null ? ((JObject)ReqJToken).ToObject(ReqType) as StartPwbInspectionRequestData : new StartPwbInspectionRequestData();

                        //コマンドバージョンの子Json存在確認
                        if (ReqDataConvert.CommandVersion == null)
                        {
                            throw new ArgumentException(
                                $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {"Data is not set in commandVersion."}"
                                );
                        }

                        // Only commandVersion is required. The temperature fields are bound and
                        // may be null.
                        ReqData = ReqDataConvert;
                    }
                    else
                    {
                        // Any first-parameter type not listed above, including BaseRequest itself,
                        // ends here. The message reports the type's short Name without its
                        // namespace.
                        throw new ArgumentException(
                              $"File : {JsonFileName}\nKey : {"req"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {ReqType.Name + " is a request type that does not exist."}"
                              );
                    }

                    //<res>Json Objectから必要情報を抽出する　※存在しない場合があるのでnullも入ることあり
                    JToken ResJToken = ReqJObj["res"];
                    BaseResponse ResData = null;
                    // The response side follows the same pattern as the request side but with
                    // fewer rules. A missing "res" gives a default object, and no response field
                    // is ever required. A "res" that is not a JSON object still fails at the cast.
                    if (ResType == typeof(ResponseData))
                    {
                        ResponseData ResDataConvert = ResJToken != null ? ((JObject)ResJToken).ToObject(ResType) as ResponseData : new ResponseData();

                        // An absent retryErrorCode is replaced with an empty List<string>, so
                        // after Setup RetryErrorCode on ResponseData is never null. A list given
                        // in the JSON is kept as bound.
                        if (ResDataConvert.RetryErrorCode == null)
                        {
                            ResDataConvert.RetryErrorCode = new List<string>();
                        }

                        ResData = ResDataConvert;
                    }
                    else if (ResType == typeof(NonResponseData))
                    {
                        // NonResponseData declares no members, so any keys under "res" are
                        // ignored.
                        ResData = ResJToken != null ? ((JObject)ResJToken).ToObject(ResType) as NonResponseData : new NonResponseData();
                    }
                    else if (ResType == typeof(GetHardwareConditionResponseData))
                    {
                        // Hardware condition responses are bound as given, and their string fields
                        // stay null when absent.
                        ResData = ResJToken != null ? ((JObject)ResJToken).ToObject(ResType) as GetHardwareConditionResponseData : new GetHardwareConditionResponseData();
                    }
                    else if (ResType == typeof(StartUsbTypeCInspectionResponseData))
                    {
                        StartUsbTypeCInspectionResponseData ResDataConvert = ResJToken != null ? ((JObject)ResJToken).ToObject(ResType) as StartUsbTypeCInspectionResponseData : new StartUsbTypeCInspectionResponseData();

                        // This is the same empty-list default as ResponseData, so RetryErrorCode
                        // on this response type is also never null after Setup.
                        if (ResDataConvert.RetryErrorCode == null)
                        {
                            ResDataConvert.RetryErrorCode = new List<string>();
                        }

                        ResData = ResDataConvert;
                    }
                    else
                    {
                        // Any second-parameter type not listed ends here. Otherwise the entry is
                        // added to CmdList under its command name. Dictionary.Add throws on an
                        // existing key, and CmdList is never cleared, so calling Setup a second
                        // time on the same instance fails at the first command, wrapped like every
                        // other error.
                        throw new ArgumentException(
                            $"File : {JsonFileName}\nKey : {"res"}\nCmdName : {CmdKeyVal.Key}\nClass : {ClsName + ClassName}\nMethod : {MethodName}\nMessage : {ResType.Name + " is a response type that does not exist."}"
                            );
                    }

                    //このクラスで扱うCmdListにコマンドを追加する
                    CmdList.Add(
                        CmdKeyVal.Key,                                  //Cmd名
                        new Tuple<string, object, object>(CallJObjStr, ReqData, ResData)    //call文字列／Request引数／Response引数
                        );
                }
            }
            catch (JigCustomException)
            {
                //再スローする
                throw;
            }
            catch (Exception e)
            {
                //新規に独自の例外を生成し、スローする
                throw new JigCustomException(e);
            }
        }
        /// <summary>
        /// コマンド要求電文のbase
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest
        {
        }

        /// <summary>
        /// コマンド要求電文
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest
        {
            /// <summary>
            /// Members are nullable so that an absent JSON key stays null, which is how Setup tells
            /// a missing value from zero. Of these members, Setup checks only commandVersion,
            /// offset and flag.
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// depth, mode and the two firmware file names are bound but never checked in Setup, so
            /// each stays null when its key is absent.
            /// </summary>
            [JsonProperty("depth")]
            public uint? Depth { get; set; }
            [JsonProperty("mode")]
            public uint? Mode { get; set; }
            [JsonProperty("emBootFirmwareFile")]
            public string EmBootFirmwareFile { get; set; }
            [JsonProperty("mainFirmwareFile")]
            public string MainFirmwareFile { get; set; }
            /// <summary>
            /// offset is a signed int? and flag is a string. Setup counts two flag characters per
            /// byte when checking that offset plus flag length stays within 16.
            /// </summary>
            [JsonProperty("offset")]
            public int? Offset { get; set; }
            [JsonProperty("flag")]
            public string Flag { get; set; }
        }

        /// <summary>
        /// Transport Drive ATAPI Command※動作に影響するため変更禁止
        /// </summary>
        [JsonObject]
        public class TransportDriveAtapiCommandRequestData : BaseRequest
        {
            /// <summary>
            /// header内記載
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// ATAPI protocol
            /// </summary>
            [JsonProperty("atapiProtocol")]
            public int? AtapiProtocol { get; set; }
            /// <summary>
            /// ATAPI command
            /// </summary>
            [JsonProperty("atapiCommand")]
            public string AtapiCommand { get; set; }
            /// <summary>
            /// Allocation Length
            /// </summary>
            [JsonProperty("allocationLength")]
            public uint? AllocationLength { get; set; }
            /// <summary>
            /// Transfer Data
            /// </summary>
            [JsonProperty("transferData")]
            public string TransferData { get; set; }
        }

        /// <summary>
        /// ハードウェア設定変更
        /// </summary>
        [JsonObject]
        public class ChangeHardwareSettingsRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// Setup compares this value with "Manual" case-sensitively. Only that exact spelling
            /// makes fanDuty required and range-checked.
            /// </summary>
            [JsonProperty("fanControlMode")]
            public string FanControlMode { get; set; }
            /// <summary>
            /// When fanControlMode is "Manual", this value must be present and must lie between 0
            /// and 1023 inclusive.
            /// </summary>
            [JsonProperty("fanDuty")]
            public uint? FanDuty { get; set; }
            /// <summary>
            /// The LED and fpdPattern values are bound as given, with no presence or range rule in
            /// Setup.
            /// </summary>
            [JsonProperty("ledBlue")]
            public uint? LedBlue { get; set; }
            [JsonProperty("ledWhite")]
            public uint? LedWhite { get; set; }
            [JsonProperty("ledAmber")]
            public uint? LedAmber { get; set; }
            [JsonProperty("fpdPattern")]
            public uint? FpdPattern { get; set; }
            /// <summary>
            /// Setup sets this to 0 when the key is absent, so it is non-null for every stored
            /// ChangeHardwareSettings request.
            /// </summary>
            [JsonProperty("buzzer")]
            public uint? Buzzer { get; set; }
        }

        /// <summary>
        /// ソフトウェア設定時データ変更
        /// </summary>
        public class SetSoftwareConfigurationRequestData : BaseRequest
        {
            /// <summary>
            /// This class has no [JsonObject] attribute. Binding still goes through the
            /// JsonProperty names on its public properties.
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }
            /// <summary>
            /// isWriteRtc, rtcCorrection and keyData are optional and stay null when absent.
            /// </summary>
            [JsonProperty("isWriteRtc")]
            public bool? IsWriteRtc { get; set; }
            [JsonProperty("rtcCorrection")]
            public uint? RtcCorrection { get; set; }
            [JsonProperty("keyData")]
            public string KeyData { get; set; }
        }

        /// <summary>
        /// PWB受入用検査開始のリクエストデータ
        /// </summary>
        public class StartPwbInspectionForCsRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }
            /// <summary>
            /// testMode and the three temperature fields are bound but not required by Setup.
            /// </summary>
            [JsonProperty("testMode")]
            public uint? TestMode { get; set; }
            [JsonProperty("temperature")]
            public uint? Temperature { get; set; }
            [JsonProperty("temperatureTotalCount")]
            public uint? TemperatureTotalCount { get; set; }
            [JsonProperty("temperatureContinuousCount")]
            public uint? TemperatureContinuousCount { get; set; }
        }

        /// <summary>
        /// ハードウェア状態取得の要求データ
        /// </summary>
        [JsonObject]
        public class GetHardwareConditionRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }

            /// <summary>
            /// Setup replaces a null here with false, so readers of a stored request always see a
            /// value.
            /// </summary>
            [JsonProperty("isStoreFan")]
            public bool? IsStoreFan { get; set; }


        }

        /// <summary>
        /// ハードウェア状態取得の応答データ
        /// </summary>
        [JsonObject]
        public class GetHardwareConditionResponseData : BaseResponse
        {
            /// <summary>
            /// Every response field is a string and none is required, so each stays null when the
            /// "res" object omits it.
            /// </summary>
            [JsonProperty("mainSocTemperatureMax")]
            public string MainSocTemperatureMax { get; set; }
            [JsonProperty("mainSocTemperatureMin")]
            public string MainSocTemperatureMin { get; set; }
            [JsonProperty("localSensor1TemperatureMax")]
            public string LocalSensor1TemperatureMax { get; set; }
            [JsonProperty("localSensor1TemperatureMin")]
            public string LocalSensor1TemperatureMin { get; set; }
            [JsonProperty("localSensor2TemperatureMax")]
            public string LocalSensor2TemperatureMax { get; set; }
            [JsonProperty("localSensor2TemperatureMin")]
            public string LocalSensor2TemperatureMin { get; set; }
            [JsonProperty("localSensor3TemperatureMax")]
            public string LocalSensor3TemperatureMax { get; set; }
            [JsonProperty("localSensor3TemperatureMin")]
            public string LocalSensor3TemperatureMin { get; set; }
            [JsonProperty("fanControlMode")]
            public string FanControlMode { get; set; }
            [JsonProperty("currentFanDuty")]
            public string CurrentFanDuty { get; set; }
        }

        /// <summary>
        /// Drive公開鍵取得の要求データ
        /// </summary>
        [JsonObject]
        public class GetDriveKeyRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }

            /// <summary>
            /// Setup accepts only DriveKey, DrivePairingKey, DriveAvKey or HostRevocationList here,
            /// matched exactly.
            /// </summary>
            [JsonProperty("keyType")]
            public string KeyType { get; set; }


        }

        /// <summary>
        /// Drive公開鍵設定の要求データ
        /// </summary>
        [JsonObject]
        public class SetDriveKeyData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }

            /// <summary>
            /// Setup accepts only DriveKey, DrivePairingKey, DriveAvKey, AacsHrl or Aacs2Hrl here,
            /// matched exactly.
            /// </summary>
            [JsonProperty("keyType")]
            public string KeyType { get; set; }

        }

        /// <summary>
        /// Drive エージングの要求データ
        /// </summary>
        [JsonObject]
        public class StartDriveAgingRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// The values 0 and 1 pull in extra required fields; any other integer is accepted with
            /// only the common checks.
            /// </summary>
            [JsonProperty("agingType")]
            public int? AgingType { get; set; }
            [JsonProperty("mediaType")]
            public int? MediaType { get; set; }
            [JsonProperty("speedType")]
            public int? SpeedType { get; set; }
            [JsonProperty("speed")]
            public uint? Speed { get; set; }
            /// <summary>
            /// lbaA and lbaB are required only when agingType is 0.
            /// </summary>
            [JsonProperty("lbaA")]
            public uint? LbaA { get; set; }
            [JsonProperty("lbaB")]
            public uint? LbaB { get; set; }
            /// <summary>
            /// startLba and lbaSpace are required only when agingType is 1.
            /// </summary>
            [JsonProperty("startLba")]
            public uint? StartLba { get; set; }
            [JsonProperty("lbaSpace")]
            public uint? LbaSpace { get; set; }
            [JsonProperty("numberOfTrials")]
            public uint? NumberOfTrials { get; set; }
            /// <summary>
            /// agingTimeout is the one member of this class that Setup never checks.
            /// </summary>
            [JsonProperty("agingTimeout")]
            public uint? AgingTimeout { get; set; }
            [JsonProperty("accessLength")]
            public uint? AccessLength { get; set; }
            [JsonProperty("maxAccessTimeSpec")]
            public uint? MaxAccessTimeSpec { get; set; }
            [JsonProperty("averageAccessTimeSpec")]
            public uint? AverageAccessTimeSpec { get; set; }
            [JsonProperty("fua")]
            public int? Fua { get; set; }
            /// <summary>
            /// retryThresholdTime and sleepTimeBeforeRetry are required only for agingType 0.
            /// </summary>
            [JsonProperty("retryThresholdTime")]
            public uint? RetryThresholdTime { get; set; }
            [JsonProperty("sleepTimeBeforeRetry")]
            public uint? SleepTimeBeforeRetry { get; set; }
        }

        /// <summary>
        /// ログ取得の要求データ
        /// </summary>
        [JsonObject]
        public class GetLogRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }

            /// <summary>
            /// Required by Setup as a string. An empty value counts as present.
            /// </summary>
            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }


        }

        /// <summary>
        /// 中断要求要求データ
        /// </summary>
        [JsonObject]
        public class AbortRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }

            /// <summary>
            /// Required by Setup, with its content not compared against any list.
            /// </summary>
            [JsonProperty("commandType")]
            public string CommandType { get; set; }
        }



        /// <summary>
        /// Dinfo Readの要求データ
        /// </summary>
        public class DInfoCheckRequestData : BaseRequest
        {
            /// <summary>
            /// This class has no [JsonObject] attribute, and Setup requires every one of its
            /// members.
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            [JsonProperty("disc")]
            public uint? Disc { get; set; }
            [JsonProperty("typeASpeed")]
            public uint? TypeASpeed { get; set; }
            [JsonProperty("typeAAddress")]
            public uint? TypeAAddress { get; set; }
            [JsonProperty("typeBSpeed")]
            public uint? TypeBSpeed { get; set; }
            [JsonProperty("typeBAddress")]
            public uint? TypeBAddress { get; set; }
            [JsonProperty("typeCandDSpeed")]
            public uint? TypeCandDSpeed { get; set; }
            [JsonProperty("typeCandDAddress")]
            public uint? TypeCandDAddress { get; set; }
            /// <summary>
            /// The ushort? type limits range to 0 through 65535; anything outside that cannot be
            /// bound.
            /// </summary>
            [JsonProperty("range")]
            public ushort? Range { get; set; }
        }

        /// <summary>
        /// セット検査要求データ
        /// </summary>
        [JsonObject]
        public class StartSetInspectionRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// Dotted key names such as "wlan2.4gaRssiSpecMin" cannot be C# identifiers, so
            /// JsonProperty maps each one to a property name without the dot.
            /// </summary>
            [JsonProperty("wlan2.4gaRssiSpecMin")]
            public int? Wlan24gaRssiSpecMin { get; set; }
            [JsonProperty("wlan2.4gaRssiSpecMax")]
            public int? Wlan24gaRssiSpecMax { get; set; }
            [JsonProperty("wlan2.4gbRssiSpecMin")]
            public int? Wlan24gbRssiSpecMin { get; set; }
            [JsonProperty("wlan2.4gbRssiSpecMax")]
            public int? Wlan24gbRssiSpecMax { get; set; }
            [JsonProperty("wlan5gaRssiSpecMin")]
            public int? Wlan5gaRssiSpecMin { get; set; }
            [JsonProperty("wlan5gaRssiSpecMax")]
            public int? Wlan5gaRssiSpecMax { get; set; }
            [JsonProperty("wlan5gbRssiSpecMin")]
            public int? Wlan5gbRssiSpecMin { get; set; }
            [JsonProperty("wlan5gbRssiSpecMax")]
            public int? Wlan5gbRssiSpecMax { get; set; }
            [JsonProperty("btRssiSpecMin")]
            public int? BtRssiSpecMin { get; set; }
            [JsonProperty("btRssiSpecMax")]
            public int? BtRssiSpecMax { get; set; }
            /// <summary>
            /// Required by Setup as a string, with an empty value accepted.
            /// </summary>
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }
        }

        /// <summary>
        /// セット検査要求データ
        /// </summary>
        [JsonObject]
        public class StartSetInspectionForCsRequestData : BaseRequest
        {
            /// <summary>
            /// The key set and types are identical to StartSetInspectionRequestData, and Setup
            /// applies the same eleven presence checks.
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            [JsonProperty("wlan2.4gaRssiSpecMin")]
            public int? Wlan24gaRssiSpecMin { get; set; }
            [JsonProperty("wlan2.4gaRssiSpecMax")]
            public int? Wlan24gaRssiSpecMax { get; set; }
            [JsonProperty("wlan2.4gbRssiSpecMin")]
            public int? Wlan24gbRssiSpecMin { get; set; }
            [JsonProperty("wlan2.4gbRssiSpecMax")]
            public int? Wlan24gbRssiSpecMax { get; set; }
            [JsonProperty("wlan5gaRssiSpecMin")]
            public int? Wlan5gaRssiSpecMin { get; set; }
            [JsonProperty("wlan5gaRssiSpecMax")]
            public int? Wlan5gaRssiSpecMax { get; set; }
            [JsonProperty("wlan5gbRssiSpecMin")]
            public int? Wlan5gbRssiSpecMin { get; set; }
            [JsonProperty("wlan5gbRssiSpecMax")]
            public int? Wlan5gbRssiSpecMax { get; set; }
            [JsonProperty("btRssiSpecMin")]
            public int? BtRssiSpecMin { get; set; }
            [JsonProperty("btRssiSpecMax")]
            public int? BtRssiSpecMax { get; set; }
            [JsonProperty("factoryCodeNumber")]
            public string FactoryCodeNumber { get; set; }
        }

        /// <summary>
        /// USB Link速度チェック要求データ
        /// </summary>
        public class CheckUsbLinkSpeedRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// topologyType, matchingType and timeout are each required by Setup, with no range
            /// check.
            /// </summary>
            [JsonProperty("topologyType")]
            public uint? TopologyType { get; set; }
            [JsonProperty("matchingType")]
            public uint? MatchingType { get; set; }
            [JsonProperty("timeout")]
            public uint? Timeout { get; set; }
        }

        /// <summary>
        /// HDMI映像出力切り替え要求データ
        /// </summary>
        [JsonObject]
        public class ChangeHdmiVideoOutputRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// Required as a string; an empty string passes Setup.
            /// </summary>
            [JsonProperty("format")]
            public string Format { get; set; }
        }


        /// <summary>
        /// USB Type-C 治具基板制御要求データ
        /// </summary>
        [JsonObject]
        public class SetUsbTypeCJigBoardRequestData : BaseRequest
        {
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// cc is a string and flava is uint?; Setup requires both to be present.
            /// </summary>
            [JsonProperty("cc")]
            public string Cc { get; set; }
            [JsonProperty("flava")]
            public uint? Flava { get; set; }
        }

        /// <summary>
        /// USB Type-C 治具検査制御応答データ
        /// </summary>
        [JsonObject]
        public class StartUsbTypeCInspectionResponseData : BaseResponse
        {
            /// <summary>
            /// plugOrientation is bound as given and may stay null.
            /// </summary>
            [JsonProperty("plugOrientation")]
            public string PlugOrientation { get; set; }
            /// <summary>
            /// Setup replaces a null list with an empty one, so a stored response of this type
            /// always has a list.
            /// </summary>
            [JsonProperty("retryErrorCode")]
            public IList<string> RetryErrorCode { get; set; }
        }


        /// <summary>
        /// EMCブートダウンロードモード要求データ
        /// </summary>
        [JsonObject]
        public class SetEmcBtDownloadModeRequestData : BaseRequest
        {
            /// <summary>
            /// mode is required by Setup, and any non-negative number is accepted.
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            [JsonProperty("mode")]
            public uint? Mode { get; set; }
        }

        /// <summary>
        /// 手動版ファーム更新要求データ
        /// </summary>
        [JsonObject]
        public class StartManuUpdaterRequestData : BaseRequest
        {
            /// <summary>
            /// header内記載
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// Update種別
            /// </summary>
            [JsonProperty("updateType")]
            public uint? UpdateType { get; set; }
        }

        /// <summary>
        /// WLAN/BT8762 Device制御要求データ
        /// </summary>
        [JsonObject]
        public class SetWlanBtDeviceModeRequestData : BaseRequest
        {
            /// <summary>
            /// header内記載
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// モード
            /// </summary>
            [JsonProperty("mode")]
            public uint? Mode { get; set; }
        }


        /// <summary>
        /// CS修理履歴情報変更要求データ
        /// </summary>
        [JsonObject]
        public class SetCsRepairInformationRequestData : BaseRequest
        {
            /// <summary>
            /// header内記載
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// オフセット
            /// </summary>
            [JsonProperty("offset")]
            public int? Offset { get; set; }
            /// <summary>
            /// 対象フラグ
            /// </summary>
            [JsonProperty("flag")]
            public string Flag { get; set; }

        }


        /// <summary>
        /// コマンド応答電文のbase
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse
        {
        }

        /// <summary>
        /// コマンド応答電文
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse
        {
            /// <summary>
            /// allowableTime, data, isShutdownOnError and etherLinkStatus are all optional and stay
            /// null when absent.
            /// </summary>
            [JsonProperty("allowableTime")]
            public uint? AllowableTime { get; set; }
            [JsonProperty("data")]
            public string Data { get; set; }
            [JsonProperty("isShutdownOnError")]
            public bool? IsShutdownOnError { get; set; }
            [JsonProperty("etherLinkStatus")]
            public string EtherLinkStatus { get; set; }
            /// <summary>
            /// Setup guarantees this is non-null after binding by substituting an empty list when
            /// the key is absent.
            /// </summary>
            [JsonProperty("retryErrorCode")]
            public IList<string> RetryErrorCode { get; set; }
        }


        
        [JsonObject]
        /// <summary>
        /// 手動版ファーム更新モード有効時間
        /// </summary>
        public  class SetExpiretionTimeOfManuModeRequestData : BaseRequest
        {

            /// <summary>
            /// This is a static property, so ToObject does not bind it. It serves only as the fixed
            /// upper bound that Setup compares Time against.
            /// </summary>
            public static uint MaxExpire
            {
                // The product is computed as 60 × 60 = 3,600, × 24 = 86,400, × 30 = 2,592,000, × 6
                // = 15,552,000, which is the number of seconds in 180 days.
                get { return 60*60*24*30*6; }
            }
            /// <summary>
            /// header内記載
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }
            /// <summary>
            /// Time
            /// </summary>
            [JsonProperty("time")]
            public uint? Time { get; set; }
        }

        /// <summary>
        /// PWB受け用検査要求データ
        /// </summary>
        [JsonObject]
        public class StartPwbInspectionRequestData : BaseRequest
        {
            /// <summary>
            /// header内記載
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }


            /// <summary>
            /// 制御温度
            /// </summary>
            [JsonProperty("temperature")]
            public uint? Temperature { get; set; }


            /// <summary>
            /// 温度制御合計回数
            /// </summary>
            [JsonProperty("temperatureTotalCount")]
            public uint? TemperatureTotalCount { get; set; }

            /// <summary>
            /// 温度制御連続回数
            /// </summary>
            [JsonProperty("temperatureContinuousCount")]
            public uint? TemperatureContinuousCount { get; set; }
        }

    }
    #endregion
}
