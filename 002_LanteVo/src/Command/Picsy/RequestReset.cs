using Newtonsoft.Json;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Picsy
{
	using Common = LanteVo.Common.JigStoreCmdResponse.Common;

	/// <summary>Reset要求クラス</summary>
	internal class RequestReset : PicsyBase
	{
		public RequestReset(PicsyCommand picsy) : base(picsy) { }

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
				// Nulls, not empty strings, so the unused field is omitted from the request by
				// NullValueHandling.Ignore.
				string kibanId = null;
				string productSerial = null;
				if (!string.IsNullOrEmpty(Common.KibanId.Data))
				{
					kibanId = Common.KibanId.Data.ToUpper();
				}

				// The product serial is used only when no kiban id is set, so at most one
				// identifier is sent.
				if (string.IsNullOrEmpty(kibanId))
				{
					if (!string.IsNullOrEmpty(Barcode.ProductSerial.Data))
					{
						productSerial = Barcode.ProductSerial.Data;
					}
					else
					{
						// Thrown without logging and then wrapped into JigCustomException by the
						// catch below.
						throw new System.ArgumentException("Data is not set in kiban id and product serial.");
					}
				}

				RequestData data = new RequestData()
				{
					KibanId = kibanId,
					ProductSerial = productSerial,
				};
				return CreateXmlData(request.FactoryCodeNumber, data);
			}
			catch (JigCustomException) { throw; }
			catch (System.Exception exception)
			{
				throw new JigCustomException(exception);
			}
		}

		[JsonObject]
		protected sealed class RequestData : Data
		{
			[JsonProperty("kiban-id", NullValueHandling = NullValueHandling.Ignore)]
			public string KibanId { get; set; }

			[JsonProperty("product-serial", NullValueHandling = NullValueHandling.Ignore)]
			public string ProductSerial { get; set; }
		}
		#endregion

		#region 応答データ判定
		private void JudgeResponseData(XmlData xmlData)
		{
			try
			{
				// 正常判定
				// このコマンドの応答には応答期待データがないので＝応答はエラーコード部のみ
				ReponseDataErrorCheck(
						xmlData.Id.Header.ErrCode,
						xmlData.Id.Header.ErrMessage,
						false);
				return;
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
			// もし応答に使いたい場合は置く
		}
		#endregion
	}
}
