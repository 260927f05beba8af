using System.Collections.Generic;
using Newtonsoft.Json;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Picsy
{
	using Common = LanteVo.Common.JigStoreCmdResponse.Common;
	using Picsy = LanteVo.Common.JigStoreCmdResponse.Picsy;

	/// <summary>SetData要求クラス</summary>
	internal class RequestSetData : PicsyBase
	{
		public RequestSetData(PicsyCommand picsy) : base(picsy) { }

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
				string kibanId = string.Empty;
				if (!string.IsNullOrEmpty(Common.KibanId.Data))
				{
					kibanId = Common.KibanId.Data;
				}

				string productCode = string.Empty;
				// A product code only counts when a branch code is also configured, so a product
				// code without a branch falls through to the product-code-only request below.
				if (!string.IsNullOrEmpty(Barcode.ProductCode.Data) && !string.IsNullOrEmpty(Properties.Settings.Default.ProductBranchCode))
				{
					productCode = Barcode.ProductCode.Data;
				}

				// ProductCodeとKibanIdの両方での要求
				string requestData = string.Empty;
				// Precedence: both identifiers, then product code alone, then kiban id alone; at
				// least one must be present or the request is refused.
				if (!string.IsNullOrEmpty(productCode) && !string.IsNullOrEmpty(kibanId))
				{
					// The kiban id is upper-cased in every request shape that carries it.
					RequestData data = new RequestData()
					{
						ProductCode = Barcode.ProductCode.Data,
						ProductCodeBranch = Properties.Settings.Default.ProductBranchCode,
						KibanId = kibanId.ToUpper()
					};
					requestData = CreateXmlData(request.FactoryCodeNumber, data);
				}
				// ProductCodeのみの要求
				else if (!string.IsNullOrEmpty(Barcode.ProductCode.Data))
				{
					ProductCodeRequestData data = new ProductCodeRequestData()
					{
						ProductCode = Barcode.ProductCode.Data,
						ProductCodeBranch = Properties.Settings.Default.ProductBranchCode
					};
					requestData = CreateXmlData(request.FactoryCodeNumber, data);
				}
				// KibanIdのみの要求
				else if (!string.IsNullOrEmpty(kibanId))
				{
					KibanIdRequestData data = new KibanIdRequestData()
					{
						KibanId = kibanId.ToUpper()
					};
					requestData = CreateXmlData(request.FactoryCodeNumber, data);
				}
				// エラー
				else
				{
					// Only an ArgumentException is thrown here; the catch below rethrows only
					// JigCustomException, so this propagates unwrapped.
					JigLogManager.Instance.SetErrorAsync("Data is not set ProductCode and ProductCode Branch and KibanID.");
					throw new System.ArgumentException("Data is not set ProductCode and ProductCode Branch and KibanID.");
				}

				return requestData;
			}
			catch (JigCustomException) { throw; }
		}

		[JsonObject]
		protected sealed class RequestData : Data
		{
			[JsonProperty("product-code")]
			public string ProductCode { get; set; }

			[JsonProperty("product-code-branch")]
			public string ProductCodeBranch { get; set; }

			[JsonProperty("kiban-id")]
			public string KibanId { get; set; }
		}

		[JsonObject]
		protected sealed class ProductCodeRequestData : Data
		{
			[JsonProperty("product-code")]
			public string ProductCode { get; set; }

			[JsonProperty("product-code-branch")]
			public string ProductCodeBranch { get; set; }
		}

		[JsonObject]
		protected sealed class KibanIdRequestData : Data
		{
			[JsonProperty("kiban-id")]
			public string KibanId { get; set; }
		}
		#endregion

		#region 応答データ判定
		protected void JudgeResponseData(XmlData xmlData)
		{
			try
			{
				// 正常判定
				ReponseDataErrorCheck(
						xmlData.Id.Header.ErrCode,
						xmlData.Id.Header.ErrMessage,
						true);

				// The response body is round-tripped through JSON so the generic data node can be
				// read as this command's own shape.
				string res = JsonConvert.SerializeObject(xmlData.Id.Data);
				ItemList itemList = new ItemList()
				{
					Item = JsonConvert.DeserializeObject<ResponseData>(res).ItemList.Item
				};
				// The declared "@num" count must equal the number of items received, otherwise the
				// response is rejected before anything is stored; a non-numeric count fails the
				// parse and is wrapped below.
				if (int.Parse(JsonConvert.DeserializeObject<ResponseData>(res).ItemList.Num) != itemList.Item.Length)
				{
					JigLogManager.Instance.SetErrorAsync("Item count of response data is wrong.");
					throw new System.ArgumentException("Item count of response data is wrong.");
				}
				// 格納
				Picsy.HardWareConfiguration.Reset();
				Picsy.HardWareConfiguration.Data = new Dictionary<string, string>();
				foreach (var item in itemList.Item)
				{
					// Dictionary.Add throws on a duplicate item name, which turns the whole
					// response into a JigCustomException.
					Picsy.HardWareConfiguration.Data.Add(item.ItemName, item.ItemValue);
					JigLogManager.Instance.SetInfoAsync($"Get Hardware Configuration Item:{item.ItemName}, Value:{item.ItemValue}");
				}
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
			[JsonProperty("item-list")]
			public ItemList ItemList { get; set; }
		}

		[JsonObject]
		protected sealed class ItemList
		{
			/// <summary>
			/// The "@" prefix maps an XML attribute after conversion to JSON.
			/// </summary>
			[JsonProperty("@num")]
			public string Num { get; set; }

			[JsonProperty("item")]
			public HardWareConfiguration[] Item { get; set; }
		}

		[JsonObject]
		protected sealed class HardWareConfiguration
		{
			[JsonProperty("item-no")]
			public string ItemNo { get; set; }

			[JsonProperty("item-name")]
			public string ItemName { get; set; }

			[JsonProperty("item-value")]
			public string ItemValue { get; set; }
		}
		#endregion
	}
}
