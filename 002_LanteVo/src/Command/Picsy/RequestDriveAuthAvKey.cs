/*
 * Requests the AV key for the drive from PICSY and saves the returned data in
 * JigStoreCmdResponse.Picsy.AuthAvKey. The request carries the image package ID, a drive ID padded
 * to 20 characters, and the stored challenge data converted with ToByteString. The reply is
 * handled in three steps: add-info is logged, the header is checked, and the data is stored only
 * if its length is twice the declared size.
 */
using System;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
	/// <summary>
	/// Programmingコマンド(GetAuthAvKey)
	/// </summary>
	internal class RequestDriveAuthAvKey : PicsyBase
	{
		#region Constractor

		/// <summary>
		/// Constractor
		/// </summary>
		/// <param name="picsy">PicsyCommand</param>
		public RequestDriveAuthAvKey(PicsyCommand picsy) : base(picsy) { }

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
				string driveId = string.Empty;
				// Drive.OpSerial takes priority over Diag.DriveOpSerial. Both are right-padded
				// with '0' to 20 characters, so "AB123" becomes "AB123" followed by fifteen zeros.
				// PadRight never shortens, so a serial longer than 20 characters is sent whole.
				if (!string.IsNullOrEmpty(JigStoreCmdResponse.Drive.OpSerial.Data))
				{
					driveId = JigStoreCmdResponse.Drive.OpSerial.Data.PadRight(20, '0');
				}
				else if (!string.IsNullOrEmpty(JigStoreCmdResponse.Diag.DriveOpSerial.Data))
				{
					// The diag serial has its first five characters dropped before padding, so
					// "ABCDE1234" becomes "1234" plus sixteen zeros. A value of exactly five
					// characters becomes twenty zeros. A value shorter than five characters throws
					// ArgumentOutOfRangeException.
					driveId = JigStoreCmdResponse.Diag.DriveOpSerial.Data.Substring(5).PadRight(20, '0');
				}
				else
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set drive id.");
					throw new ArgumentException(
						"Data is not set in drive id.");
				}

				// Only null challenge data is rejected. Any non-null value that is stored is
				// converted with ToByteString.
				if (JigStoreCmdResponse.Diag.DriveAuthAvKeyChallengeData.Data == null)
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set request data.");
					throw new ArgumentException(
						"Data is not set in request data.");
				}

				if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.ImagePackageId.Data))
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set ImagePackageID.");
					throw new ArgumentException(
						"Data is not set ImagePackageID.");
				}

				// フィールドへ取得したデータのセット
				DriveAuthAvKeyRequestData requestData = new DriveAuthAvKeyRequestData()
				{
					ImagePackageId = JigStoreCmdResponse.Common.ImagePackageId.Data,
					DriveId = driveId,
					RequestData = JigStoreCmdResponse.Diag.DriveAuthAvKeyChallengeData.Data.ToByteString()
				};

				// xmlデータ化
				return this.CreateXmlData(request.FactoryCodeNumber, requestData);
			}
			catch (JigCustomException)
			{
				// Only JigCustomException is caught here. The ArgumentExceptions and the Substring
				// exception leave this method unwrapped.
				throw;
			}
		}

		#endregion Create RequestData XML

		#region Judge ResponseData XML

		/// <summary>
		/// Judge ResponseData Xml
		/// </summary>
		/// <param name="xmlData">Xmldata</param>
		private void JudgeResponseData(XmlData xmlData)
		{
			try
			{
				// Add-info is logged ahead of the header check, so it appears in the log even for
				// an error reply.
				string serializeData = JsonConvert.SerializeObject(xmlData.Id.Data);
				if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serializeData).Addinfo))
				{
					JigLogManager.Instance.SetInfoAsync("Add-info:" + JsonConvert.DeserializeObject<ResponseData>(serializeData).Addinfo);
				}

				// Errorチェック
				this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

				// 取得データ判定
				if (Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(serializeData).IndividualDataSize) * 2 != JsonConvert.DeserializeObject<ResponseData>(serializeData).IindividualData.Length)
				{
					// Reached when the character length of individual-data differs from twice
					// individual-data-size, for example a size of "8" with a 15-character string.
					// This exception is logged and wrapped below.
					throw new ArgumentException("Response DriveAuthAvKey data from PICSY was error.");
				}

				// Stored only after the header check and the length check have both passed.
				JigStoreCmdResponse.Picsy.AuthAvKey.Data = JsonConvert.DeserializeObject<ResponseData>(serializeData).IindividualData;
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// A null size converts to 0, missing data throws on Length, and a non-numeric size
				// throws FormatException. Each of these is logged and wrapped here.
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
		protected sealed class DriveAuthAvKeyRequestData : Data
		{
			[JsonProperty("image-package-id")]
			public string ImagePackageId { get; set; }

			/// <summary>
			/// At least 20 characters long, because of the padding in CreateRequestData.
			/// </summary>
			[JsonProperty("drive-id")]
			public string DriveId { get; set; }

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

			[JsonProperty("individual-data")]
			public string IindividualData { get; set; }

			[JsonProperty("add-info")]
			public string Addinfo { get; set; }
		}

		#endregion Data Class
	}
}
