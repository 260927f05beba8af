/*
 * Builds a command table from the loaded JSON object (LoadJObject). For each command key, it reads
 * a "call" string of the form Class.Method and creates that class by reflection. It then checks
 * that the named method takes exactly two parameters, and uses their types to choose which request
 * and response classes the command's "req" and "res" objects are deserialized into and checked
 * against. Each command ends up in CmdList as a tuple of the call string, the request object and
 * the response object. The constructor only creates empty containers, so Setup must run before
 * CmdList, ClsInstances or ClsBaseInstance hold anything useful, and any failure leaves Setup as a
 * JigCustomException.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanteVo.Common
{
    /// <summary>
    /// "Command/Plc.json" file management class.
    /// </summary>
    internal sealed class JigJsonPlc : JigJsonBase
    {
        #region Property

        /// <summary>
        /// Object passed as the single constructor argument to every command class that Setup
        /// creates; Setup replaces it with a new instance of the type named by ClsBaseName before
        /// any command class is built.
        /// </summary>
        public override object ClsBaseInstance { get; protected set; }

        /// <summary>
        /// Keyed by the class part of each "call" string, so "Unit.Read" and "Unit.Write" share the
        /// key "Unit"; the first command that names a class decides which instance is kept.
        /// </summary>
        public override Dictionary<string, object> ClsInstances { get; protected set; }

        /// <summary>
        /// Paired with JsonDir below; the class summary ties these two values to Command/Plc.json.
        /// </summary>
        public override string JsonName { get { return "Plc"; } }

        protected override string JsonDir { get { return "Command"; } }

        #endregion Property

        #region Initalize

        /// <summary>
        /// Constructor.
        /// </summary>
        public JigJsonPlc()
        {
            // Instance generation.
            this.CmdList = new Dictionary<string, Tuple<string, object, object>>();
            // Placeholder only; command classes are never constructed with this object because
            // Setup overwrites it first.
            this.ClsBaseInstance = new object();
            this.ClsInstances = new Dictionary<string, object>();
        }

        #endregion Initalize

        #region Method

        /// <summary>
        /// Setup data setting.
        /// </summary>
        public override void Setup()
        {
            // Every exception in the body, including the ArgumentExceptions below, reflection
            // failures and invalid casts from malformed JSON, leaves Setup as a JigCustomException
            // through the two catch blocks at the end.
            try
            {
                // Base instance creation.
                Type type = Type.GetType(this.ClsBaseName);               
                // CreateInstance with an empty argument array calls the parameterless constructor;
                // if ClsBaseName does not resolve, type is null and this line throws, which is
                // then wrapped like any other failure.
                this.ClsBaseInstance = type.InvokeMember(null, System.Reflection.BindingFlags.CreateInstance, null, null, new object[] { });

                // Each top-level property is one command: its key becomes the CmdList key and the
                // CmdName in error messages, and its value must be a JSON object or the cast on
                // the next line throws.
                foreach (KeyValuePair<string, JToken> item in this.LoadJObject)
                {
                    JObject cmd = (JObject)item.Value;
                    
                    #region Set to call member

                    string call = (string)cmd["call"];
                    // Splitting on '.' turns "Unit.Read" into class part "Unit" and method "Read";
                    // any parts after the second are ignored, and a value with no dot makes
                    // calls[1] throw IndexOutOfRangeException.
                    string[] calls = call.Split('.');

                    string clsCall = calls[0];
                    string callMethod = calls[1];

                    // The full type name is ClsName with the class part appended, and it must be a
                    // name Type.GetType can resolve; a null result is reported with that combined
                    // name.
                    Type clsType = Type.GetType(this.ClsName + clsCall);
                    if (clsType == null)
                    {
                        throw new ArgumentException("Items that cannot be set are listed in " + this.JsonFileName + "\"call\"(value).\n" +
                                               "The details : \"call\"(value)\"" + this.ClsName + clsCall + "\"is invalid value");

                    }
                    // A new instance is built for every command, even when an earlier command
                    // already created the same class, and the class needs a public constructor
                    // that accepts the runtime type of ClsBaseInstance.
                    var clsInstance = clsType.InvokeMember(null, System.Reflection.BindingFlags.CreateInstance, null, null, new object[] { this.ClsBaseInstance });

                    // Only the first instance per class part is stored, so later commands for the
                    // same class leave ClsInstances as it is and their own new instance is not
                    // kept here.
                    if (!this.ClsInstances.ContainsKey(clsCall))
                    {
                        this.ClsInstances.Add(clsCall, clsInstance);
                    }

                    // GetMethod with only a name searches public methods and throws
                    // AmbiguousMatchException when several overloads share that name; a null
                    // result means no public method of that name exists.
                    var callMethodInfo = clsType.GetMethod(callMethod);
                    if (callMethodInfo == null)
                    {
                        throw new ArgumentException(
                            string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            this.JsonFileName, "call", item.Key, this.ClsName + clsCall, callMethod, "can not be set."));
                    }

                    var callMethodArgs = callMethodInfo.GetParameters();
                    // The two parameters are the command's contract: the first parameter's type
                    // picks the request class below and the second picks the response class, so
                    // any other arity cannot be mapped.
                    if (callMethodArgs.Length != 2)
                    {
                        throw new ArgumentException(
                            string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                            this.JsonFileName, "call", item.Key, this.ClsName + clsCall, callMethod, "Argument does not match"));
                    }


                    #endregion

                    #region Set to request

                    // Types are compared exactly, so a parameter declared as BaseRequest or as a
                    // subclass of one of the listed types falls through to the final else and is
                    // rejected.
                    Type reqType = callMethodArgs[0].ParameterType;
                    Type resType = callMethodArgs[1].ParameterType;

                    // reqToken is null when the command has no "req" key; each branch then uses a
                    // default-constructed request, and since these classes start with null
                    // reference and nullable fields, every branch with a required field fails in
                    // that case.
                    JToken reqToken = cmd["req"];
                    BaseRequest reqData = null;

                    {
                        // request type RequestRead
                        if (reqType == typeof(RequestRead))
                        {
                            // Only Device is required here; Address is a plain Int32, so a missing
                            // "address" becomes 0 without an error, while Bit, Point and Timeout
                            // stay null when absent.
                            var req = (reqToken != null) ? (RequestRead)((JObject)reqToken).ToObject(reqType) : new RequestRead();
                            if (req.Device == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in device."));
                            }

                            reqData = req;
                        }
                        // request type RequestWrite
                        else if (reqType == typeof(RequestWrite))
                        {
                            // Device and Data are both required, Address defaults to 0 as above,
                            // and Bit stays null when absent; Data is a single Int16, so a value
                            // outside that range fails during ToObject.
                            var req = (reqToken != null) ? (RequestWrite)((JObject)reqToken).ToObject(reqType) : new RequestWrite();
                            if (req.Device == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in device."));
                            }
                            if (req.Data == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in data."));
                            }

                            reqData = req;
                        }
                        // request type RequestWriteArray
                        else if (reqType == typeof(RequestWriteArray))
                        {
                            // Here Address is a string, such as "1500-1507, 1512" in the
                            // property's own comment, and it is required along with Device and the
                            // Data list; the range text itself is not parsed or compared with the
                            // number of data items here.
                            var req = (reqToken != null) ? (RequestWriteArray)((JObject)reqToken).ToObject(reqType) : new RequestWriteArray();
                            if (req.Device == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in device."));
                            }
                            if (req.Address == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in address."));
                            }
                            if (req.Data == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in data."));
                            }

                            reqData = req;
                        }
                        // request type RequestRoboPlcControl
                        else if (reqType == typeof(RequestRoboPlcControl))
                        {
                            // Name is the only required field; Control and Timeout stay null when
                            // absent.
                            var req = (reqToken != null) ? (RequestRoboPlcControl)((JObject)reqToken).ToObject(reqType) : new RequestRoboPlcControl();
                            if (req.Name == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in name."));
                            }

                            reqData = req;
                        }
                        // request type RequestPlcPowerSwControl
                        else if (reqType == typeof(RequestPlcPowerSwControl))
                        {
                            // HoldTime is the only field and it is required; no range check is
                            // made, so 0 or a negative value passes.
                            var req = (reqToken != null) ? (RequestPlcPowerSwControl)((JObject)reqToken).ToObject(reqType) : new RequestPlcPowerSwControl();
                            if (req.HoldTime == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in holdTime."));
                            }

                            reqData = req;
                        }
                        // request type RequestRoboPlcSoundRecord
                        else if (reqType == typeof(RequestRoboPlcSoundRecord))
                        {
                            var req = (reqToken != null) ? (RequestRoboPlcSoundRecord)((JObject)reqToken).ToObject(reqType) : new RequestRoboPlcSoundRecord();
                            // Missing bounds get defaults instead of an error: with no "req" at
                            // all, the request becomes StartMs 0 and StopMs 5000, while a given
                            // value such as "stopMs": 3000 is kept as is and is not compared with
                            // StartMs.
                            if (req.StartMs == null)
                            {
                                req.StartMs = 0;
                            }
                            if (req.StopMs == null)
                            {
                                req.StopMs = 5000;
                            }

                            reqData = req;
                        }
                        // request type RequestRoboFacilityError
                        else if (reqType == typeof(RequestRoboFacilityError))
                        {
                            // Both Name and Facility are required, and they are checked in that
                            // order, so the error names the first field that is missing.
                            var req = (reqToken != null) ? (RequestRoboFacilityError)((JObject)reqToken).ToObject(reqType) : new RequestRoboFacilityError();
                            if (req.Name == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in name."));
                            }
                            if (req.Facility == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in facility."));
                            }

                            reqData = req;
                        }
                        // request type RequestRetry
                        else if (reqType == typeof(RequestRetry))
                        {
                            // No field is required; RetryMax stays null when absent.
                            var req = (reqToken != null) ? (RequestRetry)((JObject)reqToken).ToObject(reqType) : new RequestRetry();
                            
                            reqData = req;
                        }
                        // request type RequestRoboFacilityMaintenance
                        else if (reqType == typeof(RequestRoboFacilityMaintenance))
                        {
                            // Same required fields and order as RequestRoboFacilityError: Name
                            // first, then Facility.
                            var req = (reqToken != null) ? (RequestRoboFacilityMaintenance)((JObject)reqToken).ToObject(reqType) : new RequestRoboFacilityMaintenance();
                            if (req.Name == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in name."));
                            }
                            if (req.Facility == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in facility."));
                            }

                            reqData = req;
                        }
                        // request type RequestTimeData
                        else if (reqType == typeof(RequestTimeData))
                        {
                            // Second is required, and no range check is made on its value.
                            var req = (reqToken != null) ? (RequestTimeData)((JObject)reqToken).ToObject(reqType) : new RequestTimeData();
                            if (req.Second == null)
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in second."));
                            }

                            reqData = req;
                        }
                        // request type NonRequestData
                        else if (reqType == typeof(NonRequestData))
                        {
                            // The class has no fields of its own; with Json.NET's default
                            // settings, any properties given under "req" that it does not declare
                            // are ignored by ToObject.
                            var req = (reqToken != null) ? (NonRequestData)((JObject)reqToken).ToObject(reqType) : new NonRequestData();

                            reqData = req;
                        }
                        else
                        {
                            // Any first-parameter type not matched above ends here, so supporting
                            // a new request class needs both the class and a new branch in this
                            // chain.
                            throw new ArgumentException(
                                string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                this.JsonFileName, "res", item.Key, this.ClsName + clsCall, callMethod, reqType.Name + " is a request type that does not exist."));
                        }
                    }

                    #endregion Set to request

                    #region Set to response

                    // Response handling mirrors the request side: a missing "res" key yields a
                    // default-constructed response before validation.
                    JToken resToken = cmd["res"];
                    BaseResponse resData = null;

                    {
                        // response type ResponseData
                        if (resType == typeof(ResponseData))
                        {
                            var res = (resToken != null) ? (ResponseData)((JObject)resToken).ToObject(resType) : new ResponseData();
                            // Judge is read from the deserialized ResponseData and must be
                            // non-empty; both null and "" are rejected.
                            if (string.IsNullOrEmpty(res.Judge))
                            {
                                throw new ArgumentException(
                                    string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                    this.JsonFileName, "req", item.Key, this.ClsName + clsCall, callMethod, "Data is not set in judge."));
                            }

                            resData = res;

                        }
                        // response type NonResponseData
                        else if (resType == typeof(NonResponseData))
                        {
                            // No field is checked, so any "res" content or none at all is
                            // accepted.
                            var res = (resToken != null) ? (NonResponseData)((JObject)resToken).ToObject(resType) : new NonResponseData();

                            resData = res;
                        }
                        else
                        {
                            // Any second-parameter type other than the two response classes above
                            // is rejected, so a new response class likewise needs its own branch.
                            throw new ArgumentException(
                                string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                this.JsonFileName, "res", item.Key, this.ClsName + clsCall, callMethod, resType.Name + " is a response type that does not exist."));
                        }
                    }

                    #endregion

                    // Dictionary.Add throws on a key already present, for example if Setup runs
                    // twice on the same instance; consumers get the request and response typed as
                    // object and must cast them back to the classes above.
                    this.CmdList.Add(item.Key, new Tuple<string, object, object>(call, reqData, resData));
                }
            }
            catch (JigCustomException)
            {
                // Rethrown unchanged so exceptions that are already JigCustomException are not
                // wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                // Wraps every other exception, keeping the original as the cause.
                throw new JigCustomException(ex);
            }
        }

        #endregion Method

        #region Local member class

        #region Request

        /// <summary>
        /// RequestRead data class.
        /// </summary>
        [JsonObject]
        public class RequestRead : BaseRequest
        {
            /// <summary>
            /// Device data.(ex."X", "Y")
            /// </summary>
            [JsonProperty("device")]
            public string Device { get; set; }

            /// <summary>
            /// Address data.
            /// </summary>
            [JsonProperty("address")]
            public Int32 Address { get; set; }

            /// <summary>
            /// Bit data.
            /// </summary>
            [JsonProperty("bit")]
            public Int32? Bit { get; set; }
            
            /// <summary>
            /// Read size.
            /// </summary>
            [JsonProperty("point")]
            public Int32? Point { get; set; }
            
            /// <summary>
            /// Timeout data.(msec)
            /// </summary>
            [JsonProperty("timeout")]
            public UInt32? Timeout { get; set; }
        }

        /// <summary>
        /// RequestWrite data class.
        /// </summary>
        [JsonObject]
        public class RequestWrite : BaseRequest
        {
            /// <summary>
            /// Device data.(ex."Y")
            /// </summary>
            [JsonProperty("device")]
            public string Device { get; set; }

            /// <summary>
            /// Address data.
            /// </summary>
            [JsonProperty("address")]
            public Int32 Address { get; set; }

            /// <summary>
            /// Bit data.
            /// </summary>
            [JsonProperty("bit")]
            public Int32? Bit { get; set; }

            /// <summary>
            /// Write data.
            /// </summary>
            [JsonProperty("data")]
            public Int16? Data { get; set; }
        }

        /// <summary>
        /// RequestWriteArray data class.
        /// </summary>
        [JsonObject]
        public class RequestWriteArray : BaseRequest
        {
            /// <summary>
            /// Device data.
            /// </summary>
            [JsonProperty("device")]
            public string Device { get; set; }

            /// <summary>
            /// Address data.(ex."1500-1507, 1512")
            /// </summary>
            [JsonProperty("address")]
            public string Address { get; set; }

            /// <summary>
            /// Write data.
            /// </summary>
            [JsonProperty("data")]
            public IList<Int16> Data { get; set; }
        }

        /// <summary>
        /// RequestRoboPlcControl data class.
        /// </summary>
        [JsonObject]
        public class RequestRoboPlcControl : BaseRequest
        {
            /// <summary>
            /// Controlname data.
            /// </summary>
            [JsonProperty("name")]
            public string Name { get; set; }
            /// <summary>
            /// Control data.
            /// </summary>
            [JsonProperty("control")]
            public Int16? Control { get; set; }
            /// <summary>
            /// Timeout data.(msec)
            /// </summary>
            [JsonProperty("timeout")]
            public UInt32? Timeout { get; set; }
        }

        /// <summary>
        /// RequestPlcPowerSwControl data class.
        /// </summary>
        [JsonObject]
        public class RequestPlcPowerSwControl : BaseRequest
        {
            /// <summary>
            /// HoldTime data.
            /// </summary>
            [JsonProperty("holdTime")]
            public Int32? HoldTime { get; set; }
        }

        /// <summary>
        /// RequestRoboPlcSoundRecord data class.
        /// </summary>
        [JsonObject]
        public class RequestRoboPlcSoundRecord : BaseRequest
        {
            /// <summary>
            /// StartMs data.
            /// </summary>
            [JsonProperty("startMs")]
            public Int32? StartMs { get; set; }
            /// <summary>
            /// StopMs data.
            /// </summary>
            [JsonProperty("stopMs")]
            public Int32? StopMs { get; set; }
        }

        /// <summary>
        /// RequestRoboFacilityError data class.
        /// </summary>
        [JsonObject]
        public class RequestRoboFacilityError : BaseRequest
        {
            /// <summary>
            /// Controlname data.
            /// </summary>
            [JsonProperty("name")]
            public string Name { get; set; }
            /// <summary>
            /// FacilityPath data.
            /// </summary>
            [JsonProperty("facility")]
            public string Facility { get; set; }
        }

        /// <summary>
        /// RequestRetry data class.
        /// </summary>
        [JsonObject]
        public class RequestRetry : BaseRequest
        {
            /// <summary>
            /// RetryMax data.
            /// </summary>
            [JsonProperty("retryMax")]
            public Int32? RetryMax { get; set; }
        }

        /// <summary>
        /// RequestRoboFacilityMaintenance data class.
        /// </summary>
        [JsonObject]
        public class RequestRoboFacilityMaintenance : BaseRequest
        {
            /// <summary>
            /// Controlname data.
            /// </summary>
            [JsonProperty("name")]
            public string Name { get; set; }
            /// <summary>
            /// FacilityPath data.
            /// </summary>
            [JsonProperty("facility")]
            public string Facility { get; set; }
        }

        /// <summary>
        /// RequestTimeData data class.
        /// </summary>
        [JsonObject]
        public class RequestTimeData : BaseRequest
        {
            /// <summary>
            /// Second data.
            /// </summary>
            [JsonProperty("second")]
            public Int32? Second { get; set; }
        }

        /// <summary>
        /// NonRequestData data class.
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest
        {
        }

        #endregion

        #region Response

        /// <summary>
        /// ResponseData data class.
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse
        {
        }

        /// <summary>
        /// NonResponseData data class.
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse
        {
        }

        #endregion

        #endregion Local member class
    }
}
