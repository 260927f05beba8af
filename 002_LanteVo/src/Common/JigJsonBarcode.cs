/*
 * Builds the barcode command table from the loaded JSON definitions. Setup first picks the barcode
 * type flagged true in the factory settings and creates the matching command object as the shared
 * base instance. It then walks every entry, resolves its "call" value to a class and method by
 * reflection, and checks the entry's "req" and "res" objects against that method's two parameter
 * types. Each accepted entry goes into CmdList under its key as a tuple of the call string,
 * request and response, and one instance per class name, each built around the shared base
 * instance, is kept in ClsInstances. Any failure reaches the caller as a JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanteVo.Common
{
	/// <summary>
	/// バーコードから識別番号を取得する
	/// </summary>
	internal sealed class JigJsonBarcode : JigJsonBase
	{
		/// <summary>
		/// Starts with empty tables and a placeholder base instance, which Setup replaces before
		/// filling both tables.
		/// </summary>
		public JigJsonBarcode()
		{
			CmdList = new Dictionary<string, Tuple<string, object, object>>();

			ClsBaseInstance = new object();
			ClsInstances = new Dictionary<string, object>();
		}

		public override object ClsBaseInstance { get; protected set; }

		public override Dictionary<string, object> ClsInstances { get; protected set; }

		/// <summary>
		/// Also serves as the prefix of the barcode command class name that Setup resolves.
		/// </summary>
		public override string JsonName
		{
			get
			{
				return "Barcode";
			}
		}

		protected override string JsonDir
		{
			get
			{
				return "Command";
			}
		}

		/// <summary>
		/// Reads every command from LoadJObject, so that must already hold the parsed file; a
		/// second call with the same entries adds the same keys to CmdList again, which
		/// Dictionary.Add rejects.
		/// </summary>
		public override void Setup()
		{
			try
			{
				// バーコードタイプの取得
				string barcodeTypeName = string.Empty;
				// Every property of BarcodeType is cast to bool, so a property of any other type
				// makes the cast fail; if several are true, the last true one the loop reaches
				// wins.
				foreach (var prop in JigFactoryIni.FeatureSettings.BarcodeType.GetType().GetProperties())
				{
					if ((bool)prop.GetValue(JigFactoryIni.FeatureSettings.BarcodeType))
					{
						barcodeTypeName = prop.Name;
					}
				}
				// No true flag leaves the name empty, so setup stops before any command is read.
				if (string.IsNullOrEmpty(barcodeTypeName))
				{
					throw new ArgumentException($"File : {JsonFileName}\nMessage : {"Unable to get barcode type."}");
				}

				// The class name is built from the active type. For example, type name "Usb"
				// resolves to "LanteVo.BarcodeUsbCommand".
				Type t1 = Type.GetType("LanteVo." + JsonName + barcodeTypeName + "Command");
				if (t1 == null)
				{
					throw new ArgumentException($"File : {JsonFileName}\nBarcodeType : {barcodeTypeName}\nMessage : {"barcode class can not found."}");
				}

				// Created with no constructor arguments; this object is then passed as the only
				// argument to every command class constructor below.
				ClsBaseInstance = t1.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });

				foreach (var data in LoadJObject)
				{
					JObject d = (JObject)data.Value;
					string call = (string)d["call"];

					// Only the first two dot-separated parts are used, so "A.B.C" gives class A
					// and method B; a value with no dot makes the [1] index throw, and a missing
					// "call" makes Split throw, both wrapped by the outer catch.
					string[] classAndMethodNames = call.Split('.');
					string clsName = classAndMethodNames[0];
					string methodName = classAndMethodNames[1];

					// call
					Type t2 = Type.GetType(ClsName + clsName);
					if (t2 == null)
					{
						throw new ArgumentException("Items that cannot be set are listed in " + JsonFileName + "\"call\"(value)." + "\n"
							+ "The details : " + "\"call\"(value)" + "\"" + ClsName + clsName + "\"" + "is invalid value");
					}

					// A new instance is built for every entry, but only the first one per class
					// name is stored; later ones for the same class are discarded.
					object instance = t2.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { ClsBaseInstance });

					if (!ClsInstances.ContainsKey(clsName))
					{
						ClsInstances.Add(clsName, instance);
					}

					// Overloads sharing the name make GetMethod throw rather than return null,
					// which the outer catch wraps.
					MethodInfo mi = t2.GetMethod(methodName);
					if (mi == null)
					{
						throw new ArgumentException($"File : {JsonFileName}\nKey : {"call"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"can not be set."}");
					}

					// req & res
					ParameterInfo[] pInfo = mi.GetParameters();
					// The first parameter fixes which request class "req" is read into, and the
					// second which response class "res" is read into.
					if (pInfo.Length != 2)
					{
						throw new ArgumentException($"File : {JsonFileName}\nKey : {"call"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Argument does not match"}");
					}

					Type type_req = pInfo[0].ParameterType;
					Type type_res = pInfo[1].ParameterType;

					JToken req_Json = d["req"];
					BaseRequest req = null;

					JToken res_Json = d["res"];
					BaseResponse res = null;

					// Types are compared for exact equality, so a derived request class matches
					// only its own branch, never its base class's, and the order of the branches
					// does not matter.
					if (type_req == typeof(RequestData))
					{
						// An absent "req" yields a fresh object so the defaults below still apply;
						// a "req" that is not a JSON object fails the cast, and this holds for
						// every branch.
						RequestData reqQuery = req_Json != null ? (RequestData)((JObject)req_Json).ToObject(type_req) : new RequestData();

						// Unset flags are stored as false rather than left null.
						if (reqQuery.TraceabilityAdd == null)
						{
							reqQuery.TraceabilityAdd = false;
						}
						if (reqQuery.CountReset == null)
						{
							reqQuery.CountReset = false;
						}
						req = reqQuery;
					}
					else if (type_req == typeof(PortRequestData))
					{
						PortRequestData reqQuery = req_Json != null ? (PortRequestData)((JObject)req_Json).ToObject(type_req) : new PortRequestData();

						// The port is mandatory, and an empty string counts as missing.
						if (string.IsNullOrEmpty(reqQuery.Port))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in port."}");
						}
						req = reqQuery;
					}
					else if (type_req == typeof(ProductSerialBarcodeRequestData))
					{
						// Nothing is checked or defaulted here, so absent fields stay null.
						req = req_Json != null ? (ProductSerialBarcodeRequestData)((JObject)req_Json).ToObject(type_req) : new ProductSerialBarcodeRequestData();
					}
					else if (type_req == typeof(ReferenceNumberBarcodeRequestData))
					{
						req = req_Json != null ? (ReferenceNumberBarcodeRequestData)((JObject)req_Json).ToObject(type_req) : new ReferenceNumberBarcodeRequestData();
					}
					else if (type_req == typeof(TraceabilityMenuSetupRequestData))
					{
						var reqData = req_Json != null ? (TraceabilityMenuSetupRequestData)((JObject)req_Json).ToObject(type_req) : new TraceabilityMenuSetupRequestData();
						// Each unset view flag defaults to true, the opposite of the RequestData
						// flags, so an omitted flag reads as enabled.
						if (reqData.ModelChangeView == null)
						{
							reqData.ModelChangeView = true;
						}
						if (reqData.IndividualSerialChangeView == null)
						{
							reqData.IndividualSerialChangeView = true;
						}
						if (reqData.MasterSerialChangeView == null)
						{
							reqData.MasterSerialChangeView = true;
						}
						if (reqData.WeightLimitChangeView == null)
						{
							reqData.WeightLimitChangeView = true;
						}
						if (reqData.Weight2LimitChangeView == null)
						{
							reqData.Weight2LimitChangeView = true;
						}
						if (reqData.SetSerialChangeView == null)
						{
							reqData.SetSerialChangeView = true;
						}
						req = reqData;
					}
					else if (type_req == typeof(TraceabilityViewSetupRequestData))
					{
						TraceabilityViewSetupRequestData reqQuery = req_Json != null ? (TraceabilityViewSetupRequestData)((JObject)req_Json).ToObject(type_req) : new TraceabilityViewSetupRequestData();

						// Both a missing and an empty keys array are rejected.
						if (reqQuery.Keys == null || reqQuery.Keys.Length == 0)
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in keys."}");
						}
						req = reqQuery;
					}
					else if (type_req == typeof(TraceabilityDataBarcodeRequestData))
					{
						TraceabilityDataBarcodeRequestData reqQuery = req_Json != null ? (TraceabilityDataBarcodeRequestData)((JObject)req_Json).ToObject(type_req) : new TraceabilityDataBarcodeRequestData();

						if (string.IsNullOrEmpty(reqQuery.Key))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in key."}");
						}
						req = reqQuery;
					}
					else if (type_req == typeof(TraceabilityDataBarcodeAndCompareRequestData))
					{
						TraceabilityDataBarcodeAndCompareRequestData reqQuery = req_Json != null ? (TraceabilityDataBarcodeAndCompareRequestData)((JObject)req_Json).ToObject(type_req) : new TraceabilityDataBarcodeAndCompareRequestData();

						if (string.IsNullOrEmpty(reqQuery.Key))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in key."}");
						}
						if (string.IsNullOrEmpty(reqQuery.CompareSourceKey))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in source key."}");
						}
						// An unset retry count becomes 0; FirstTimeOnly and FacilityAdd stay null
						// when absent.
						if (reqQuery.RetryCount == null)
						{
							reqQuery.RetryCount = 0;
						}
						req = reqQuery;
					}
					else if (type_req == typeof(TraceabilityDataBarcodeAndSerialCompareRequestData))
					{
						// Checked the same way as the compare branch above; DiffNum is neither
						// checked nor defaulted and may stay null.
						TraceabilityDataBarcodeAndSerialCompareRequestData reqQuery = req_Json != null ? (TraceabilityDataBarcodeAndSerialCompareRequestData)((JObject)req_Json).ToObject(type_req) : new TraceabilityDataBarcodeAndSerialCompareRequestData();

						if (string.IsNullOrEmpty(reqQuery.Key))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in key."}");
						}
						if (string.IsNullOrEmpty(reqQuery.CompareSourceKey))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in source key."}");
						}
						if (reqQuery.RetryCount == null)
						{
							reqQuery.RetryCount = 0;
						}
						req = reqQuery;
					}
					else if (type_req == typeof(TraceabilityDataBarcodeAndSerialConsecutiveRequestData))
					{
						// Only key is required here; CompareSourceKey and ConsecutiveNum are not
						// checked.
						TraceabilityDataBarcodeAndSerialConsecutiveRequestData reqQuery = req_Json != null ? (TraceabilityDataBarcodeAndSerialConsecutiveRequestData)((JObject)req_Json).ToObject(type_req) : new TraceabilityDataBarcodeAndSerialConsecutiveRequestData();

						if (string.IsNullOrEmpty(reqQuery.Key))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in key."}");
						}
						if (reqQuery.RetryCount == null)
						{
							reqQuery.RetryCount = 0;
						}
						req = reqQuery;
					}
					else if (type_req == typeof(DialogInputRequestData))
					{
						DialogInputRequestData reqQuery = req_Json != null ? (DialogInputRequestData)((JObject)req_Json).ToObject(type_req) : new DialogInputRequestData();

						// All three strings are required and are checked in the order message,
						// pass, fail, so the error names the first one missing.
						if (string.IsNullOrEmpty(reqQuery.Message))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in message."}");
						}
						if (string.IsNullOrEmpty(reqQuery.Pass))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in pass string."}");
						}
						if (string.IsNullOrEmpty(reqQuery.Fail))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in fail string."}");
						}
						req = reqQuery;
					}
					else if (type_req == typeof(NonRequestData))
					{
						// Accepts any "req" object, or none, without checks.
						req = req_Json != null ? (NonRequestData)((JObject)req_Json).ToObject(type_req) : new NonRequestData();
					}
					else
					{
						throw new ArgumentException($"File : {JsonFileName}\nKey : {"res"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {type_req.Name + " is a request type that does not exist."}");
					}

					// ResponseData is the only accepted type for the second parameter.
					if (type_res == typeof(ResponseData))
					{
						ResponseData resQuery = res_Json != null ? (ResponseData)((JObject)res_Json).ToObject(type_res) : new ResponseData();

						// Empty strings become null, so afterwards "" and an absent value read the
						// same for Judge, NgJudge and IdCheck.
						if (string.IsNullOrEmpty(resQuery.Judge))
						{
							resQuery.Judge = null;
						}
						if (string.IsNullOrEmpty(resQuery.NgJudge))
						{
							resQuery.NgJudge = null;
						}
						if (string.IsNullOrEmpty(resQuery.IdCheck))
						{
							resQuery.IdCheck = null;
						}
						res = resQuery;
					}
					else
					{
						throw new ArgumentException($"File : {JsonFileName}\nKey : {"res"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {type_res.Name + " is a response type that does not exist."}");
					}

					// 追加
					CmdList.Add(data.Key, new Tuple<string, object, object>(call, req, res));
				}
			}
			catch (JigCustomException)
			{
				// Rethrown unchanged so it is not wrapped a second time.
				throw;
			}
			catch (Exception ex)
			{
				// Every other exception, including the ArgumentExceptions above and reflection or
				// JSON conversion errors, is wrapped, so callers only have to catch
				// JigCustomException.
				throw new JigCustomException(ex);
			}
		}

		/// <summary>
		/// Request whose flags Setup sets to false when they are omitted.
		/// </summary>
		[JsonObject]
		public class RequestData : BaseRequest
		{
			[JsonProperty("traceabilityAdd")]
			public bool? TraceabilityAdd { get; set; }

			[JsonProperty("countReset")]
			public bool? CountReset { get; set; }
		}

		[JsonObject]
		public class PortRequestData : BaseRequest
		{
			[JsonProperty("port")]
			public string Port { get; set; }
		}

		[JsonObject]
		public class ProductSerialBarcodeRequestData : BaseRequest
		{
			[JsonProperty("siRasConf")]
			public string SiRasConf { get; set; }

			[JsonProperty("factoryCodeNumber")]
			public string FactoryCodeNumber { get; set; }
		}

		[JsonObject]
		public class ReferenceNumberBarcodeRequestData : BaseRequest
		{
			[JsonProperty("factoryCodeNumber")]
			public string FactoryCodeNumber { get; set; }
		}

		/// <summary>
		/// Setup fills every omitted view flag with true.
		/// </summary>
		[JsonObject]
		public class TraceabilityMenuSetupRequestData : BaseRequest
		{
			/// <summary>
			/// 変更のボタンを表示する
			/// </summary>
			[JsonProperty("modelChangeView")]
			public bool? ModelChangeView { get; set; }

			/// <summary>
			/// 個別シリアルのボタンを表示する
			/// </summary>
			[JsonProperty("individualSerialChangeView")]
			public bool? IndividualSerialChangeView { get; set; }

			/// <summary>
			/// 外装シリアルのボタンを表示する
			/// </summary>
			[JsonProperty("masterSerialChangeView")]
			public bool? MasterSerialChangeView { get; set; }

			/// <summary>
			/// 重さリミットのボタンを表示する
			/// </summary>
			[JsonProperty("weightLimitChangeView")]
			public bool? WeightLimitChangeView { get; set; }

			/// <summary>
			/// 重さ2リミットのボタンを表示する
			/// </summary>
			[JsonProperty("weight2LimitChangeView")]
			public bool? Weight2LimitChangeView { get; set; }

			[JsonProperty("setSerialChangeView")]
			public bool? SetSerialChangeView { get; set; }
		}

		[JsonObject]
		public class TraceabilityViewSetupRequestData : BaseRequest
		{
			[JsonProperty("keys")]
			public string[] Keys { get; set; }
		}

		[JsonObject]
		public class TraceabilityDataBarcodeRequestData : BaseRequest
		{
			[JsonProperty("key")]
			public string Key { get; set; }

			/// <summary>
			/// 施設情報も記載する
			/// </summary>
			[JsonProperty("facilityAdd")]
			public bool? FacilityAdd { get; set; }
		}

		/// <summary>
		/// Adds a second key to compare against; Setup requires both keys and defaults RetryCount
		/// to 0.
		/// </summary>
		public class TraceabilityDataBarcodeAndCompareRequestData : TraceabilityDataBarcodeRequestData
		{
			/// <summary>
			/// 比較するDataのKey
			/// </summary>
			[JsonProperty("compareSourceKey")]
			public string CompareSourceKey { get; set; }

			[JsonProperty("firstTimeOnly")]
			public bool? FirstTimeOnly { get; set; }

			/// <summary>
			/// リトライ回数
			/// </summary>
			[JsonProperty("retryCount")]
			public int? RetryCount { get; set; }
		}

		/// <summary>
		/// Adds DiffNum to the compare request; Setup applies the same checks as for its base.
		/// </summary>
		public class TraceabilityDataBarcodeAndSerialCompareRequestData : TraceabilityDataBarcodeAndCompareRequestData
		{
			[JsonProperty("diffNum")]
			public int? DiffNum { get; set; }
		}

		/// <summary>
		/// Adds ConsecutiveNum; Setup requires only key and defaults RetryCount to 0.
		/// </summary>
		public class TraceabilityDataBarcodeAndSerialConsecutiveRequestData : TraceabilityDataBarcodeAndCompareRequestData
		{
			[JsonProperty("consecutiveNum")]
			public int? ConsecutiveNum { get; set; }
		}

		[JsonObject]
		public class DialogInputRequestData : BaseRequest
		{
			[JsonProperty("message")]
			public string Message { get; set; }

			[JsonProperty("pass")]
			public string Pass { get; set; }

			[JsonProperty("fail")]
			public string Fail { get; set; }
		}

		[JsonObject]
		public class NonRequestData : BaseRequest
		{
		}

		/// <summary>
		/// Judge comes from BaseResponse; Setup turns an empty value of it, and of both fields
		/// here, into null.
		/// </summary>
		[JsonObject]
		public class ResponseData : BaseResponse
		{
			[JsonProperty("ngJudge")]
			public string NgJudge { get; set; }

			[JsonProperty("idCheck")]
			public string IdCheck { get; set; }
		}
	}
}
