using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;     // JsonPropertyAttribute
using Newtonsoft.Json.Linq;

namespace LanteVo.Common {

    /// <summary>
    /// Class to access ProductionSystem.json
    /// </summary>
    internal sealed class JigJsonProductionSystem : JigJsonBase {

        #region　Constructor
        /// <summary>
        /// Constructor (Perform initialization)
        /// </summary>
        public JigJsonProductionSystem() {
            // Starts empty. Setup adds one entry per command key, holding the "call" string, the
            // request object and the response object.
            CmdList = new Dictionary<string, Tuple<string, object, object>>();
            ClsBaseInstance = new object();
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
            get { return "ProductionSystem"; }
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
            // Setup fails on the first invalid command. Entries already added to CmdList and
            // ClsInstances stay in place.
            try {
                // Create a base class instance
                Type type = Type.GetType(ClsBaseName);
                ClsBaseInstance = type.InvokeMember(null, BindingFlags.CreateInstance, null, null, null);

                // Read the Json file and create an instance according to the definition
                foreach (KeyValuePair<string, JToken> item in LoadJObject) {
                    JObject LoadJObjectValue = (JObject)item.Value;

                    // Get the information of the element "call" that the element of json has.
                    string call = (string)LoadJObjectValue["call"];
                    // "call" must have the form "Class.Method". With no dot, index 1 throws and
                    // the outer catch wraps it.
                    string classname = call.Split('.')[0];
                    string methodname = call.Split('.')[1];

                    // Create a class instance
                    Type clstype = Type.GetType(ClsName + classname);
                    if (clstype == null) {
                        throw new ArgumentException("Items that cannot be set are listed in " + JsonFileName + "\"call\"(value).\nThe details : \"call\"(value)\"" +
                                                    ClsName + classname + "\"is invalid value");
                    }
                    // The handler type needs a constructor that takes the base instance as its
                    // single argument. Only the first instance per class name is kept.
                    object clsIns = clstype.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { ClsBaseInstance });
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
                    // Handlers must take exactly (request, response), and those types choose the
                    // classes used below.
                    if (pInfo.Length != 2) {
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                     JsonFileName, "call", item.Key, ClsName + classname, methodname, "Argument does not match"));
                    }

                    // Gets a type that has req and res classes
                    Type reqClass = pInfo[0].ParameterType;
                    Type resClass = pInfo[1].ParameterType;

                    // Analyze the req element of json element&Generate object
                    JToken objReq = LoadJObjectValue["req"];
                    BaseRequest reqItem = null;

                    // Only NonRequestData is accepted for requests in this file. Any other first
                    // parameter type is rejected.
                    if (reqClass == typeof(NonRequestData)) {
                        reqItem = objReq != null ? (NonRequestData)((JObject)objReq).ToObject(reqClass) : new NonRequestData();
                    } else {
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                            JsonFileName, "res", item.Key, ClsName + classname, methodname, reqClass.Name + " is a request type that does not exist."));
                    }

                    // Analyze the res element of the element of json&Generate object
                    JToken objRes = LoadJObjectValue["res"];
                    BaseResponse resItem = null;

                    if (resClass == typeof(ResponseData)) {
                        // A missing "res" gives an object with an empty Judge, which the check
                        // below rejects, so "res" is required for this type.
                        ResponseData res_class = objRes != null ? (ResponseData)((JObject)objRes).ToObject(resClass) : new ResponseData();
                        // Judge is read from BaseResponse. It must be a non-empty string.
                        if (String.IsNullOrEmpty(res_class.Judge)) {
                            throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                    JsonFileName, "req", item.Key, ClsName + classname, methodname, "Data is not set in judge."));
                        }
                        resItem = res_class;
                    } else if (resClass == typeof(NonResponseData)) {
                        resItem = objRes != null ? (NonResponseData)((JObject)objRes).ToObject(resClass) : new NonResponseData();
                    } else {
                        throw new ArgumentException(string.Format("File : {0}\nKey : {1}\nCmdName : {2}\nClass : {3}\nMethod : {4}\nMessage : {5}",
                                                    JsonFileName, "res", item.Key, ClsName + classname, methodname, resClass.Name + " is a response type that does not exist."));
                    }

                    // A key already present in CmdList makes Add throw, and the outer catch wraps
                    // that.
                    CmdList.Add(item.Key, new Tuple<string, object, object>(call, reqItem, resItem));
                }  // foreach (KeyValuePair<string, JToken> item in LoadJObject)
            } catch (JigCustomException) {
                // The exception is rethrown unchanged so it is not wrapped twice. Every other
                // exception is wrapped below.
                throw;
            } catch (Exception e) {
                throw new JigCustomException(e);
            }
        }
        #endregion

        #region Setting
        /// <summary>
        /// No "req" defined.
        /// </summary>
        [JsonObject]
        public class NonRequestData : BaseRequest {
            //none
        }

        /// <summary>
        /// Class to hold response data.
        /// </summary>
        [JsonObject]
        public class ResponseData : BaseResponse {

            /// <summary>
            /// NG judgment result.
            /// </summary>
            [JsonProperty("ngJudge")]
            public string NgJudge { get; set; }
        }

        /// <summary>
        /// Under Response there is no response.
        /// </summary>
        [JsonObject]
        public class NonResponseData : BaseResponse {
            //none
        }      
        #endregion

    }
}
