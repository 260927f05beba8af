/*
 * Sends a kiban reset request for the stored kiban id and accepts a reply that carries only a
 * header. The kiban id is sent as stored, while the IDPS and SetData requests upper-case it.
 * JudgeResponseData only runs the header check, passing false where commands that return data pass
 * true.
 */
using Newtonsoft.Json;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Picsy
{
	using Common = LanteVo.Common.JigStoreCmdResponse.Common;

	/// <summary>KibanReset要求クラス</summary>
	internal class RequestKibanReset : PicsyBase
	{
		public RequestKibanReset(PicsyCommand picsy) : base(picsy) { }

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
		/// <summary>
		/// A missing kiban id is logged and raises an ArgumentException, which the general catch
		/// wraps in JigCustomException.
		/// </summary>
		private string CreateRequestData(LanteVo.Common.JigJsonPicsy.RequestData request)
		{
			try
			{
				string kibanId = string.Empty;
				if (!string.IsNullOrEmpty(Common.KibanId.Data))
				{
					kibanId = Common.KibanId.Data;
				}
				else
				{
					JigLogManager.Instance.SetErrorAsync("Data is not set in kiban id.");
					throw new System.ArgumentException("Data is not set in kiban id.");
				}

				RequestData data = new RequestData()
				{
					KibanId = kibanId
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
			[JsonProperty("kiban-id")]
			public string KibanId { get; set; }
		}
		#endregion

		#region 応答データ判定
		/// <summary>
		/// Any failure other than a JigCustomException is logged as a parse error and wrapped.
		/// </summary>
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

		/// <summary>
		/// This class has no fields, so the reply's data part is never read.
		/// </summary>
		[JsonObject]
		protected sealed class ResponseData : Data
		{
			// もし応答に使いたい場合は置く
		}
		#endregion
	}
}
