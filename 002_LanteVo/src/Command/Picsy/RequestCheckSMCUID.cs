/*
 * Asks PICSY whether the stored SMCU ID can be used and turns the answer into a pass or a failure.
 * CreateRequestData sends only the SMCU ID from JigStoreCmdResponse.Emc. JudgeResponseData first
 * checks the reply header, then reads check-result, stores it in
 * JigStoreCmdResponse.Picsy.RequestCheckSMCUID and throws unless the value is "0".
 */
using System;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
	/// <summary>
	/// Programmingコマンド(ChcekSMCUID)
	/// </summary>
	internal class RequestCheckSMCUID : PicsyBase
	{
		#region Constractor

		/// <summary>
		/// Constractor
		/// </summary>
		/// <param name="picsy">PicsyCommand</param>
		public RequestCheckSMCUID(PicsyCommand picsy) : base(picsy) { }

		#endregion Constractor

		#region Property

		/// <summary>
		/// Setter of RequestData XML
		/// </summary>
		protected override RequestDataSetDelegate RequestDataSet
			=> new RequestDataSetDelegate(this.CreateRequestData);

		/// <summary>
		/// Judge ResponseData XML
		/// </summary>
		protected override ResponseDataSetDelegate ResponseDataSet
			=> new ResponseDataSetDelegate(this.JudgeResponseData);

		#endregion Property

		#region Create RequestData XML

		/// <summary>
		/// Create RequestData Xml
		/// </summary>
		/// <param name="request">RequestData</param>
		/// <returns>xmlString</returns>
		private string CreateRequestData(LanteVo.Common.JigJsonPicsy.RequestData request)
		{
			try
			{
				// Check the existence of Smcu id
				if (string.IsNullOrEmpty(JigStoreCmdResponse.Emc.SmcuId.Data))
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set SMCU ID.");
					// A missing SMCU ID is logged and thrown before any XML is built. The catch
					// below wraps it in JigCustomException.
					throw new ArgumentException(
						"Data is not set SMCU ID.");
				}

				// フィールドへ取得したデータのセット
				var requestData = new RequestData()
				{
					SmcuId = JigStoreCmdResponse.Emc.SmcuId.Data
				};

				// Create xml data based on request data
				return this.CreateXmlData(request.FactoryCodeNumber, requestData);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
		}

		#endregion Create RequestData XML

		#region Judge ResponseData XML

		/// <summary>
		/// Judge ResponseData Xml
		/// </summary>
		/// <param name="xmlData">XmlData</param>
		private void JudgeResponseData(XmlData xmlData)
		{
			try
			{
				// Errorチェック
				this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

				// The reply data object is serialized back to JSON so that it can be read as this
				// class's ResponseData.
				string serializeData = JsonConvert.SerializeObject(xmlData.Id.Data);
				// A null or empty check-result skips all judgment. The call then passes, and the
				// stored result keeps whatever value it had before.
				if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serializeData).CheckResult))
				{
					// The result is stored before it is judged, so the store holds it even when
					// one of the throws below fires.
					JigStoreCmdResponse.Picsy.RequestCheckSMCUID.Data = JsonConvert.DeserializeObject<ResponseData>(serializeData).CheckResult;
					JigLogManager.Instance.SetInfoAsync("CheckResult:" + JigStoreCmdResponse.Picsy.RequestCheckSMCUID.Data);

					// Result codes work as follows: "0" passes, "1" means already used, and "2"
					// means not generated. Anything else, such as "3", is treated as unknown. Each
					// failure is logged and thrown.
					if (JigStoreCmdResponse.Picsy.RequestCheckSMCUID.Data.Equals("1"))
					{
						JigLogManager.Instance.SetErrorAsync(
							"This SMCU ID was already used.");
						throw new ArgumentException(
							"This SMCU ID was already used.");
					}
					else if (JigStoreCmdResponse.Picsy.RequestCheckSMCUID.Data.Equals("2"))
					{
						JigLogManager.Instance.SetErrorAsync(
							"This SMCU ID has not generate.");
						throw new ArgumentException(
							"This SMCU ID has not generate.");
					}
					else if (!JigStoreCmdResponse.Picsy.RequestCheckSMCUID.Data.Equals("0"))
					{
						JigLogManager.Instance.SetErrorAsync(
							"Check result is unknown.");
						throw new ArgumentException(
							"Check result is unknown.");
					}
				}
			}
			catch (JigCustomException)
			{
				// A JigCustomException from the header check passes unchanged. The
				// ArgumentExceptions above are logged again with the exception text and then
				// wrapped.
				throw;
			}
			catch (Exception ex)
			{
				JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
				throw new JigCustomException(ex);
			}
		}

		#endregion Judge ResponseData XML

		#region Data Class

		/// <summary>
		/// Request data
		/// </summary>
		[JsonObject]
		protected sealed class RequestData : Data
		{
			[JsonProperty("smcu-id")]
			public string SmcuId { get; set; }
		}

		/// <summary>
		/// Response data
		/// </summary>
		[JsonObject]
		protected sealed class ResponseData : Data
		{
			/// <summary>
			/// Holds the code judged above. It is kept as a string and compared exactly, so "00"
			/// counts as unknown, not as "0".
			/// </summary>
			[JsonProperty("check-result")]
			public string CheckResult { get; set; }
		}

		#endregion Data Class
	}
}
