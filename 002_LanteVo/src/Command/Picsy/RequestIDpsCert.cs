using System;
using Newtonsoft.Json;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Picsy
{
	using Common = LanteVo.Common.JigStoreCmdResponse.Common;
	using Picsy = LanteVo.Common.JigStoreCmdResponse.Picsy;

	/// <summary>IDPS証明書取得要求クラス</summary>
	internal class RequestIDpsCert : PicsyBase
	{
		public RequestIDpsCert(PicsyCommand picsy) : base(picsy) { }

		/// <summary>要求データセットデリゲート</summary>
		protected override RequestDataSetDelegate RequestDataSet
		{
			get { return new RequestDataSetDelegate(CreateRequestData); }
		}

		/// <summary>応答データセットデリゲート</summary>
		protected override ResponseDataSetDelegate ResponseDataSet
		{
			get { return new ResponseDataSetDelegate(JudgeResponseData); }
		}

		#region 要求データセット
		private string CreateRequestData(LanteVo.Common.JigJsonPicsy.RequestData request)
		{
			try
			{
				// Every identifier is mandatory for the certificate request; each missing one is
				// logged and refused in turn.
				if (string.IsNullOrEmpty(Common.SocCuid.Data))
				{
					JigLogManager.Instance.SetErrorAsync("Data is not set ChipUniqueID.");
					throw new System.ArgumentException("Data is not set ChipUniqueID.");
				}

				if (string.IsNullOrEmpty(Barcode.ProductCode.Data))
				{
					JigLogManager.Instance.SetErrorAsync("Data is not set ProductCode.");
					throw new System.ArgumentException("Data is not set ProductCode.");
				}

				if (string.IsNullOrEmpty(Properties.Settings.Default.ProductBranchCode))
				{
					JigLogManager.Instance.SetErrorAsync("Data is not set ProductCode Branch.");
					throw new System.ArgumentException("Data is not set ProductCode Branch.");
				}

				string kibanId = string.Empty;
				if (!string.IsNullOrEmpty(Common.KibanId.Data))
				{
					kibanId = Common.KibanId.Data;
				}
				else
				{
					JigLogManager.Instance.SetErrorAsync("Data is not set kiban id.");
					throw new System.ArgumentException("Data is not set kiban id.");
				}

				if (string.IsNullOrEmpty(Common.ImagePackageId.Data))
				{
					JigLogManager.Instance.SetErrorAsync("Data is not set ImagePackageID.");
					throw new System.ArgumentException("Data is not set ImagePackageID.");
				}

				RequestData data = new RequestData()
				{
					ChipUniqId = Common.SocCuid.Data,
					ProductCode = Barcode.ProductCode.Data,
					ProductCodeBranch = Properties.Settings.Default.ProductBranchCode,
					KibanId = kibanId.ToUpper(),
					ImagePackageId = Common.ImagePackageId.Data
				};

				return CreateXmlData(request.FactoryCodeNumber, data);
			}
			catch (JigCustomException) { throw; }
		}

		[JsonObject]
		protected sealed class RequestData : Data
		{
			[JsonProperty("chip-uniqueid")]
			public string ChipUniqId { get; set; }

			[JsonProperty("product-code")]
			public string ProductCode { get; set; }

			[JsonProperty("product-code-branch")]
			public string ProductCodeBranch { get; set; }

			[JsonProperty("kiban-id")]
			public string KibanId { get; set; }

			[JsonProperty("image-package-id")]
			public string ImagePackageId { get; set; }
		}
		#endregion

		#region 応答データ判定
		protected void JudgeResponseData(XmlData xmlData)
		{
			try
			{
				// addInfo要素が存在する場合のログ出力
				string res = JsonConvert.SerializeObject(xmlData.Id.Data);
				// Add-info is logged before the error check so it is recorded even when the header
				// reports a failure.
				if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(res).Addinfo))
				{
					JigLogManager.Instance.SetInfoAsync("Add-info:" + JsonConvert.DeserializeObject<ResponseData>(res).Addinfo);
				}

				// 正常判定
				ReponseDataErrorCheck(
						xmlData.Id.Header.ErrCode,
						xmlData.Id.Header.ErrMessage,
						true);

				// The certificate arrives as hex text, two characters per byte, so its length must
				// be twice the declared size; for example size 128 requires 256 characters.
				if (Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(res).IdpscertSize) * 2 != JsonConvert.DeserializeObject<ResponseData>(res).IdpscertData.Length)
				{
					// Throws without logging first; the logging happens when it is wrapped in the
					// catch below.
					throw new System.ArgumentException("Response IDPS data from PICSY was error.");
				}

				// The hex text is stored as received, not converted to bytes.
				Picsy.Idps.Data = JsonConvert.DeserializeObject<ResponseData>(res).IdpscertData;
			}
			catch (JigCustomException) { throw; }
			catch (System.Exception exception)
			{
				JigLogManager.Instance.SetErrorAsync($"{exception} / Can not parse.");
				throw new JigCustomException(exception);
			}
		}

		[JsonObject]
		protected sealed class ResponseData : Data
		{
			[JsonProperty("idpscert-size")]
			public string IdpscertSize { get; set; }

			[JsonProperty("idpscert-data")]
			public string IdpscertData { get; set; }

			[JsonProperty("add-info")]
			public string Addinfo { get; set; }
		}
		#endregion
	}
}
