using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;     // JsonPropertyAttribute
using Newtonsoft.Json.Linq;

namespace LanteVo.Common {
    /// <summary>
    /// Class to access SmallDiag.json
    /// </summary>
    internal class JigJsonSmallDiag : JigJsonBase {

        #region　Constructor
        /// <summary>
        /// Constructor (Perform initialization)
        /// </summary>
        public JigJsonSmallDiag() {
            // Starts empty. Setup adds one entry per command key, holding the "call" string, the
            // request object and the response object.
            CmdList = new Dictionary<string, Tuple<string, object, object>>();
            // This is a placeholder object. Setup replaces it with an instance of the type named
            // by ClsBaseName.
            ClsBaseInstance = new object();
            // Holds one handler instance per class name, shared by every command whose "call"
            // names that class.
            ClsInstances = new Dictionary<string, object>();
        }
        #endregion

        /// <summary>
        /// Variable showing the instance above the Cls of Json
        /// </summary>
        public override object ClsBaseInstance { get; protected set; }

        /// <summary>
        /// Variable showing the instance below Cls of Json
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }

        /// <summary>
        /// The name of Json Name.
        /// </summary>
        public override string JsonName {
            get { return "SmallDiag"; }
        }

        /// <summary>
        /// The name of Json Directory.
        /// </summary>
        protected override string JsonDir {
            get { return "Command"; }
        }

        #region Setup
        /// <summary>
        /// Read the Json file and generate each instance to hold in each variable.
        /// </summary>
        public override void Setup() {
            // Setup fails on the first invalid command. Entries added to CmdList and ClsInstances
            // before that point stay in place.
            try {
                // Create a base class instance
                Type type = Type.GetType(ClsBaseName);
                // This needs a public parameterless constructor. If ClsBaseName does not resolve,
                // the null type raises an exception here, and the outer catch wraps it.
                ClsBaseInstance = type.InvokeMember(null, BindingFlags.CreateInstance, null, null, null);

                // Read the Json file and create an instance according to the definition
                foreach (KeyValuePair<string, JToken> item in LoadJObject) {
                    JObject LoadJObjectValue = (JObject)item.Value;

                    // Get the information of the element "call" that the element of json has.
                    string call = (string)LoadJObjectValue["call"];
                    // "call" must have the form "Class.Method". With no dot, index 1 throws and
                    // the outer catch wraps it. Any segments after the second are ignored.
                    string classname = call.Split('.')[0];
                    string methodname = call.Split('.')[1];

                    // Create a class instance
                    Type clstype = Type.GetType(ClsName + classname);
                    // Type.GetType returns null rather than throwing when the name cannot be
                    // resolved, so the check has to be explicit.
                    if (clstype == null) {
                        throw new ArgumentException("Items that cannot be set are listed in " + JsonFileName + "\"call\"(value).\nThe details : \"call\"(value)\"" +
                                                    ClsName + classname + "\"is invalid value");
                    }
                    // The handler type needs a constructor that takes the base instance as its
                    // single argument. This runs for every command, even when the class is already
                    // registered.
                    object clsIns = clstype.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { ClsBaseInstance });
                    // Only the first instance per class name is kept. Instances built for later
                    // commands of the same class are discarded.
                    if (!ClsInstances.ContainsKey(classname)) {
                        ClsInstances.Add(classname, clsIns);
                    }

                    // Get methods
                    MethodInfo mi = clstype.GetMethod(methodname);
                    if (mi == null) {
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                     JsonFileName, "call", item.Key, ClsName + classname, methodname, "can not be set."));
                    }

                    // Check method arguments
                    ParameterInfo[] pInfo = mi.GetParameters();
                    // Handlers must take exactly (request, response). Their parameter types decide
                    // which classes the "req" and "res" JSON is read into.
                    if (pInfo.Length != 2) {
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                     JsonFileName, "call", item.Key, ClsName + classname, methodname, "Argument does not match"));
                    }

                    // Gets a type that has req and res classes
                    Type reqClass = pInfo[0].ParameterType;
                    Type resClass = pInfo[1].ParameterType;

                    // Disassemble json in instance of request / response class&Generate object
                    JToken objReq = LoadJObjectValue["req"];
                    BaseRequest reqItem = null;
                    // Types are matched exactly, so a subclass of a listed request type falls
                    // through to the error branch.
                    if (reqClass == typeof(RequestData)) {
                        // A missing "req" gives a default object. The commandVersion check below
                        // then rejects it, so "req" is required for this type. When "req" is
                        // present, it must be a JSON object for the cast to succeed.
                        RequestData req_class = objReq != null ? (RequestData)((JObject)objReq).ToObject(reqClass) : new RequestData();
                        if (req_class.CommandVersion == null) {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                    JsonFileName, "req", item.Key, ClsName + classname, methodname, "Data is not set in commandVersion."));
                        }
                        // offset and flag must both be set or both be absent.
                        if (req_class.Offset == null && req_class.Flag != null || req_class.Offset != null && req_class.Flag == null) {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                    JsonFileName, "req", item.Key, ClsName + classname, methodname, "Data is not set in offset or flag."));
                        }
                        if (req_class.Offset != null && req_class.Flag != null) {
                            // Offset + flag length should not exceed 16
                            if (((int)req_class.Offset + req_class.Flag.Length / 2) > 16) {
                                throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                        JsonFileName, "req", item.Key, ClsName + classname, methodname, "Data size of offset and flag exceed."));
                            }
                        }
                        reqItem = req_class;
                    } else if (reqClass == typeof(ChangeHardwareSettingsRequestData)) {
                        ChangeHardwareSettingsRequestData req_class = objReq != null ? (ChangeHardwareSettingsRequestData)((JObject)objReq).ToObject(reqClass) : new ChangeHardwareSettingsRequestData();
                        if (req_class.CommandVersion == null) {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                    JsonFileName, "req", item.Key, ClsName + classname, methodname, "Data is not set in commandVersion."));
                        }
                        // The comparison is ordinal and case-sensitive, so only exactly "Manual"
                        // makes fanDuty mandatory. Other modes accept any fanDuty or none.
                        if (!string.IsNullOrEmpty(req_class.FanControlMode) && req_class.FanControlMode.Equals("Manual")) {
                            if (req_class.FanDuty == null) {
                                throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                        JsonFileName, "req", item.Key, ClsName + classname, methodname, "Data is not set in fanDuty."));
                            }
                            // The accepted range is 0 to 1023.
                            if (req_class.FanDuty >= 1024) {
                                throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                        JsonFileName, "req", item.Key, ClsName + classname, methodname, "FanDuty Data exceed upper limit."));
                            }
                        }
                        // Buzzer Since Request is used by ProductionTest without checking the presence or absence of data, nullcheck is not performed
                        if (req_class.Buzzer == null) {
                            // This default is applied after validation, so a missing buzzer value
                            // becomes 0.
                            req_class.Buzzer = 0;
                        }
                        reqItem = req_class;
                    } else if (reqClass == typeof(NonRequestData)) {
                        // No fields are validated. "req" may be omitted or given as any JSON
                        // object.
                        reqItem = objReq != null ? (NonRequestData)((JObject)objReq).ToObject(reqClass) : new NonRequestData();
                    } else {
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                            JsonFileName, "res", item.Key, ClsName + classname, methodname, reqClass.Name + " is a request type that does not exist."));
                    }

                    // Analyze the res element of the element of json&Generate object
                    JToken objRes = LoadJObjectValue["res"];
                    BaseResponse resItem = null;
                    if (resClass == typeof(ResponseData)) {
                        // A missing "res" gives an object with null LogJudge, which skips every
                        // check below.
                        ResponseData res_class = objRes != null ? (ResponseData)((JObject)objRes).ToObject(resClass) : new ResponseData();
                        if (res_class.LogJudge != null) {
                            foreach (LsiThermalDiagLogJudge logJ in res_class.LogJudge) {
                                // Each judge entry needs a non-empty key.
                                if (string.IsNullOrEmpty(logJ.Key)) {
                                    // Key is required
                                    throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                                JsonFileName, "req", item.Key, ClsName + classname, methodname, "Data is not set in key."));
                                }
                                if (logJ.Min != null) {
                                    if (logJ.Max != null) {
                                        // Less than Max if Min setting exists
                                        if (logJ.Min > logJ.Max) {
                                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                                        JsonFileName, "req", item.Key, ClsName + classname, methodname, "Min is larger than Max."));
                                        }
                                    }
                                }
                                // At least one bound is required. A single bound alone gives a
                                // one-sided limit.
                                if (logJ.Min == null) {
                                    if (logJ.Max == null) {
                                        // If Min not set, Max required
                                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                                    JsonFileName, "req", item.Key, ClsName + classname, methodname, "Data is not set in Min or Max."));
                                    }
                                }
                            }
                        }
                        resItem = res_class;
                    } else if (resClass == typeof(NonResponseData)) {
                        // Like NonRequestData, nothing here is validated.
                        resItem = objRes != null ? (NonResponseData)((JObject)objRes).ToObject(resClass) : new NonResponseData();
                    } else {
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                    JsonFileName, "res", item.Key, ClsName + classname, methodname, resClass.Name + " is a response type that does not exist."));
                    }
                    // Dictionary.Add throws on a key that is already present, and the outer catch
                    // wraps that into JigCustomException.
                    CmdList.Add(item.Key, new Tuple<string, object, object>(call, reqItem, resItem));
                }  // foreach (KeyValuePair<string, JToken> item in LoadJObject)
            } catch (JigCustomException) {
                // The exception is rethrown unchanged so it is not wrapped a second time.
                throw;
            } catch (Exception e) {
                // Every other failure, including casts, lookups and constructor errors, reaches
                // callers as JigCustomException.
                throw new JigCustomException(e);
            }
        }
        #endregion

        #region non-request data
        /// <summary>
        /// No "req" defined.
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest {
        }
        #endregion

        #region request data
        /// <summary>
        /// Class to hold request data.
        /// </summary>
        [JsonObject]
        public class RequestData : BaseRequest {

            // Please make the setting set only in the base class below, and the setting you want to use for each class in the derived class below.
            // If you are specifying a different method for each method of the same class, the method name and the setting class should be the same,
            // and may be diverted by weiting judgment.

            /// <summary>
            /// Common Header Version.
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }

            /// <summary>
            /// Designated Offset.
            /// </summary>
            [JsonProperty("offset")]
            public int? Offset { get; set; }

            /// <summary>
            /// Specified Flag.
            /// </summary>
            [JsonProperty("flag")]
            public string Flag { get; set; }

            /// <summary>
            /// Polling time for Temperature detection.
            /// </summary>
            [JsonProperty("pollingTime")]
            public int? PollingTime { get; set; }

            /// <summary>
            /// Measurement mode setting.
            /// </summary>
            [JsonProperty("mode")]
            public uint? Mode { get; set; }

            /// <summary>
            /// Temperature threshold
            /// </summary>
            [JsonProperty("temperature")]
            public uint? Temperature { get; set; }

            /// <summary>
            /// Number of polls.
            /// </summary>
            [JsonProperty("temperatureTotalCount")]
            public uint? TemperatureTotalCount { get; set; }

            /// <summary>
            /// Number of continuous ON polling.
            /// </summary>
            [JsonProperty("temperatureContinuousCount")]
            public uint? TemperatureContinuousCount { get; set; }
        }
        #endregion

        #region Additional information
        /// <summary>
        /// Class to hold request data.
        /// </summary>
        [JsonObject]
        public class ChangeHardwareSettingsRequestData : BaseRequest {

            // Please make the setting set only in the base class below, and the setting you want to use for each class in the derived class below.
            // If you are specifying a different method for each method of the same class, the method name and the setting class should be the same,
            // and may be diverted by weiting judgment.

            /// <summary>
            /// Common Header Version.
            /// </summary>
            [JsonProperty("commandVersion")]
            public uint? CommandVersion { get; set; }

            /// <summary>
            /// FAN control mode
            /// </summary>
            [JsonProperty("fanControlMode")]
            public string FanControlMode { get; set; }

            /// <summary>
            /// FAN duty value
            /// </summary>
            [JsonProperty("fanDuty")]
            public uint? FanDuty { get; set; }

            /// <summary>
            /// LED(Blue) control
            /// </summary>
            [JsonProperty("ledBlue")]
            public uint? LedBlue { get; set; }

            /// <summary>
            /// LED(White) control
            /// </summary>
            [JsonProperty("ledWhite")]
            public uint? LedWhite { get; set; }

            /// <summary>
            /// LED(Amber) control
            /// </summary>
            [JsonProperty("ledAmber")]
            public uint? LedAmber { get; set; }

            /// <summary>
            /// Buzzer control
            /// </summary>
            [JsonProperty("buzzer")]
            public uint? Buzzer { get; set; }

            /// <summary>
            /// Chassis board setting
            /// </summary>
            [JsonProperty("chassis")]
            public string Chassis { get; set; }
        }

        /// <summary>
        /// Under Response there is no response.
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse {
            //none
        }

        /// <summary>
        /// Class to hold response data.
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse {
            /// <summary>
            /// Existence of shutdown due to error
            /// </summary>
            [JsonProperty("isShutdownOnError")]
            public bool? IsShutdownOnError { get; set; }
            /// <summary>
            /// Ethernet Link Status
            /// </summary>
            [JsonProperty("etherLinkStatus")]
            public string EtherLinkStatus { get; set; }
            /// <summary>
            /// Log judge data.
            /// </summary>
            [JsonProperty("logJudge")]
            public IList<LsiThermalDiagLogJudge> LogJudge { get; set; }
        }

        //-------------------------------------------------------------------------
        /// <summary>
        /// Request judgment criterion.
        /// </summary>
        [JsonObject]
        public class LsiThermalDiagLogJudge {

            /// <summary>
            /// Log judge key.
            /// </summary>
            [JsonProperty("key")]
            public string Key { get; set; }

            /// <summary>
            /// Minimum judge
            /// </summary>
            [JsonProperty("min")]
            public double? Min { get; set; }

            /// <summary>
            /// Maximum judge
            /// </summary>
            [JsonProperty("max")]
            public double? Max { get; set; }
        }
        #endregion
    }
}
