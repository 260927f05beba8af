/*
 * Looks up the model name for the scanned product code from PICSY, decodes it and stores it in
 * JigStoreCmdResponse.Common.ModelName. The request sends the barcode product code and the product
 * branch code from the application settings. The reply header is checked before the model-name
 * field is read.
 */
using System;
using System.Text;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
	/// <summary>
	/// ModelNameを取得する
	/// </summary>
	internal class RequestModelName : PicsyBase
	{
		#region Constractor

		/// <summary>
		/// Constractor
		/// </summary>
		/// <param name="picsy">PicsyCommand</param>
		public RequestModelName(PicsyCommand picsy) : base(picsy) { }

		#endregion Constractor

		#region Property

		/// <summary>
		/// セットアクセサ
		/// </summary>
		protected override RequestDataSetDelegate RequestDataSet
			=> new RequestDataSetDelegate(this.CreateRequestData);

		/// <summary>
		/// 応答データ判定アクセサ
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
		public string CreateRequestData(LanteVo.Common.JigJsonPicsy.RequestData request)
		{
			try
			{
				// Neither value is checked here, so a null product code or branch is passed to
				// CreateXmlData as it is.
				var requestData = new RequestData()
				{
					ProductCode = JigStoreCmdResponse.Barcode.ProductCode.Data,
					ProductCodeBranch = LanteVo.Properties.Settings.Default.ProductBranchCode
				};

				// xmlデータ化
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
		protected void JudgeResponseData(XmlData xmlData)
		{
			try
			{
				// Errorチェック
				this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);
				// Reached only when the header check did not throw.
				string serializeData = JsonConvert.SerializeObject(xmlData.Id.Data);
				// JigExtensions.HexChange2Byte turns the model-name string into bytes, and those
				// bytes are decoded as UTF-8 text before being stored.
				JigStoreCmdResponse.Common.ModelName.Data = Encoding.GetEncoding("utf-8").GetString(JigExtensions.HexChange2Byte(JsonConvert.DeserializeObject<ResponseData>(serializeData).ModelName));
				JigLogManager.Instance.SetInfoAsync("Get ModelName:" + JigStoreCmdResponse.Common.ModelName.Data);

				// Get the Generation / 世代：Chassisから取る
				string modelChassis = JigStoreCmdResponse.Common.ModelName.Data.Substring(4, 2);
				// modelChassis is the two characters at index 4 and 5 of the model name, so
				// "ABCDEFGH" gives "EF"; the value is only logged. A name shorter than six
				// characters throws here, but ModelName has already been stored by then.
				JigLogManager.Instance.SetInfoAsync("Generation(chassis from modelname):" + modelChassis);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Decode failures and names that are too short are logged and wrapped. A
				// JigCustomException from the header check is rethrown unchanged.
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
			[JsonProperty("product-code")]
			public string ProductCode { get; set; }

			[JsonProperty("product-code-branch")]
			public string ProductCodeBranch { get; set; }
		}

		/// <summary>
		/// Response data
		/// </summary>
		[JsonObject]
		protected sealed class ResponseData : Data
		{
			/// <summary>
			/// Arrives as encoded text and is decoded through HexChange2Byte before being stored.
			/// </summary>
			[JsonProperty("model-name")]
			public string ModelName { get; set; }
		}

		#endregion Data Class
	}
}
