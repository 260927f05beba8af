/*
 * Requests the AV host key for this unit from PICSY and saves the returned data in
 * JigStoreCmdResponse.Picsy.AuthAvHostKey. The request combines the image package ID, the
 * upper-cased kiban ID and the SoC CUID. The CUID is sent twice, as chip-uniqueid and as
 * request-data. The reply is first read for add-info to log, then its header is checked. Finally
 * the declared size is compared with the data length before the data is stored.
 */
using System;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
	/// <summary>
	/// Programmingコマンド(GetAuthAvHostKey)
	/// </summary>
	internal class RequestDriveAuthAvHostKey : PicsyBase
	{
		#region Constractor

		/// <summary>
		/// Constractor
		/// </summary>
		/// <param name="picsy">PicsyCommand</param>
		public RequestDriveAuthAvHostKey(PicsyCommand picsy) : base(picsy) { }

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
		private string CreateRequestData(RequestData request)
		{
			try
			{
				string kibanId = string.Empty;

				if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
				{
					kibanId = JigStoreCmdResponse.Common.KibanId.Data;
				}
				else
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set in kiban id.");
					throw new ArgumentException(
						"Data is not set in kiban id.");
				}

				// Only null is rejected for the SoC CUID. An empty string passes, unlike in the
				// kiban ID and image package ID checks.
				if (JigStoreCmdResponse.Common.SocCuid.Data == null)
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set SoC CUID.");
					throw new ArgumentException(
						"Data is not set in SoC CUID.");
				}
				
				if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.ImagePackageId.Data))
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set ImagePackageID.");
					throw new ArgumentException(
						"Data is not set ImagePackageID.");
				}

				// フィールドへ取得したデータのセット
				DriveAuthAvHostKeyRequestData requestData = new DriveAuthAvHostKeyRequestData()
				{
					ImagePackageId = JigStoreCmdResponse.Common.ImagePackageId.Data,
					KibanId = kibanId.ToUpper(),
					ChipUniqId = JigStoreCmdResponse.Common.SocCuid.Data,
					RequestData = JigStoreCmdResponse.Common.SocCuid.Data
				};

				// xmlデータ化
				return this.CreateXmlData(request.FactoryCodeNumber, requestData);
			}
			catch (JigCustomException)
			{
				// Only JigCustomException is caught and rethrown here. The ArgumentExceptions
				// above therefore leave this method as they are, not wrapped.
				throw;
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
				// Add-info is logged before the header error check, so it is recorded even when
				// the reply reports an error.
				string serializeData = JsonConvert.SerializeObject(xmlData.Id.Data);
				if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serializeData).Addinfo))
				{
					JigLogManager.Instance.SetInfoAsync("Add-info:" + JsonConvert.DeserializeObject<ResponseData>(serializeData).Addinfo);
				}

				// Errorチェック
				this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

				// Check response data.
				if (Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(serializeData).IndividualDataSize) * 2 != JsonConvert.DeserializeObject<ResponseData>(serializeData).IindividualData.Length)
				{
					// individual-data-size counts units of two characters, so a size of "16" needs
					// a 32-character individual-data string. A null size converts to 0, a
					// non-numeric size throws FormatException, and missing data throws on Length.
					// All of these end in the wrapping catch below.
					throw new ArgumentException("Response DriveAuthAvHostKey data from PICSY was error.");
				}

				// The data is stored only after both the header check and the length check pass. A
				// failed reply leaves the previously stored key in place.
				JigStoreCmdResponse.Picsy.AuthAvHostKey.Data = JsonConvert.DeserializeObject<ResponseData>(serializeData).IindividualData;
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Parse failures and length failures are logged with the exception text and
				// wrapped. A JigCustomException from the header check is rethrown as is.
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
		protected sealed class DriveAuthAvHostKeyRequestData : Data
		{
			[JsonProperty("image-package-id")]
			public string ImagePackageId { get; set; }

			[JsonProperty("kiban-id")]
			public string KibanId { get; set; }

			[JsonProperty("chip-uniqueid")]
			public string ChipUniqId { get; set; }

			/// <summary>
			/// Carries the same SoC CUID value as ChipUniqId.
			/// </summary>
			[JsonProperty("request-data")]
			public string RequestData { get; set; }
		}

		/// <summary>
		/// Response data
		/// </summary>
		[JsonObject]
		protected sealed class ResponseData : Data
		{
			[JsonProperty("individual-data-size")]
			public string IndividualDataSize { get; set; }

			/// <summary>
			/// Compared against IndividualDataSize, and stored as the host key when the check
			/// succeeds.
			/// </summary>
			[JsonProperty("individual-data")]
			public string IindividualData { get; set; }

			[JsonProperty("add-info")]
			public string Addinfo { get; set; }
		}

		#endregion Data Class
	}
}
