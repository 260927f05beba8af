/*
 * Builds the command table for the SFTP delivery commands from the loaded JSON definitions. Setup
 * creates the base class named by ClsBaseName, then for every entry resolves its "call" value to a
 * class and method, reads "req" and "res" into the types of that method's two parameters, and adds
 * the call string with both objects to CmdList under the entry's key. One instance per class name,
 * each built around the base instance, is kept in ClsInstances, and every failure reaches the
 * caller as a JigCustomException.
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
	/// Sftpで送る配信の対象のファイル
	/// </summary>
	internal sealed class JigJsonSftpLsiDiag : JigJsonBase
	{
		public JigJsonSftpLsiDiag()
		{
			CmdList = new Dictionary<string, Tuple<string, object, object>>();

			ClsBaseInstance = new object();
			ClsInstances = new Dictionary<string, object>();
		}

		public override object ClsBaseInstance { get; protected set; }

		public override Dictionary<string, object> ClsInstances { get; protected set; }

		public override string JsonName
		{
			get
			{
				return "SftpLsiDiag";
			}
		}

		protected override string JsonDir
		{
			get
			{
				return "Command";
			}
		}

		public override void Setup()
		{
			try
			{
				// Unlike the barcode table, the base class name comes straight from ClsBaseName
				// and is created with no arguments.
				Type t1 = Type.GetType(ClsBaseName);
				ClsBaseInstance = t1.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { });

				foreach (var data in LoadJObject)
				{
					JObject d = (JObject)data.Value;
					string call = (string)d["call"];

					// Class and method come from the first two dot-separated parts; a value with
					// no dot throws at the [1] index.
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

					// Built for every entry, but only the first instance for each class name is
					// stored.
					object instance = t2.InvokeMember(null, BindingFlags.CreateInstance, null, null, new object[] { ClsBaseInstance });

					if (!ClsInstances.ContainsKey(clsName))
					{
						ClsInstances.Add(clsName, instance);
					}

					MethodInfo mi = t2.GetMethod(methodName);
					if (mi == null)
					{
						throw new ArgumentException($"File : {JsonFileName}\nKey : {"call"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"can not be set."}");
					}

					// req & res
					ParameterInfo[] pInfo = mi.GetParameters();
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

					if (type_req == typeof(RequestData))
					{
						RequestData reqQuery = req_Json != null ? (RequestData)((JObject)req_Json).ToObject(type_req) : new RequestData();

						// fileName is the only required request field, and an empty string counts
						// as missing.
						if (string.IsNullOrEmpty(reqQuery.FileName))
						{
							throw new ArgumentException($"File : {JsonFileName}\nKey : {"req"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {"Data is not set in fileName."}");
						}
						req = reqQuery;
					}
					else if (type_req == typeof(NonRequestData))
					{
						req = req_Json != null ? (NonRequestData)((JObject)req_Json).ToObject(type_req) : new NonRequestData();
					}
					else
					{
						throw new ArgumentException($"File : {JsonFileName}\nKey : {"res"}\nCmdName : {data.Key}\nClass : {ClsName + clsName}\nMethod : {methodName}\nMessage : {type_req.Name + " is a request type that does not exist."}");
					}

					// The response is read as is, with no fields normalized.
					if (type_res == typeof(ResponseData))
					{
						res = res_Json != null ? (ResponseData)((JObject)res_Json).ToObject(type_res) : new ResponseData();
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
				throw;
			}
			catch (Exception ex)
			{
				// Wraps everything else, so callers only have to handle JigCustomException.
				throw new JigCustomException(ex);
			}
		}

		/// <summary>
		/// Request for methods that need a target file name.
		/// </summary>
		[JsonObject]
		public class RequestData : BaseRequest
		{
			[JsonProperty("fileName")]
			public string FileName { get; set; }
		}

		[JsonObject]
		public class NonRequestData : BaseRequest
		{
		}

		[JsonObject]
		public class ResponseData : BaseResponse
		{
		}
	}
}
