/*
 * Builds the ReportKibanCommit request XML for PICSY from values already held in
 * JigStoreCmdResponse, then checks the reply header for errors. CreateRequestData and
 * JudgeResponseData reach PicsyBase through the RequestDataSet and ResponseDataSet delegate
 * overrides. The kiban ID, SoC CUID, LAN MAC and SMCU ID must all be present before any XML is
 * made. A missing one is logged and thrown, and it reaches the caller as a JigCustomException. The
 * nested classes give each field its JSON name for CreateXmlData. Empty optional elements are cut
 * from the produced XML afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
	/// <summary>
	/// Programmingコマンド(ReportKibanCommit)
	/// </summary>
	internal class ReportKibanCommit : PicsyBase
	{
		/// <summary>
		/// Lan Mac字
		/// <summary>
		private const string LanMacAddressPort = "0";

		/// <summary>
		/// DevLanMac字
		/// <summary>
		private const string DevLanMacAddressPort = "1";

		/// <summary>
		/// macアドレスのタイプ
		/// <summary>
		private const string MacAddressType = "ether";

		#region Constractor

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="picsy">PicsyCommand</param>
		public ReportKibanCommit(PicsyCommand picsy) : base(picsy) { }

		#endregion Constractor

		#region Property

		/// <summary>
		/// RequestData XMLのセットアクセサ
		/// </summary>
		protected override RequestDataSetDelegate RequestDataSet
			=> new RequestDataSetDelegate(this.CreateRequestData);

		/// <summary>
		/// ResponseData XMLのセットアクセサ
		/// </summary>
		protected override ResponseDataSetDelegate ResponseDataSet
			=> new ResponseDataSetDelegate(this.JudgeResponseData);

		#endregion Property

		#region Create RequestData XML

		/// <summary>
		/// RequestData XMLを生成する
		/// </summary>
		/// <param name="request">RequestData</param>
		/// <returns>xmlString</returns>
		private string CreateRequestData(LanteVo.Common.JigJsonPicsy.RequestData request)
		{
			try
			{
				string kibanId = string.Empty;

				// A null or empty kiban ID stops the build here. Otherwise the value is kept and
				// upper-cased when the request object is filled.
				if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
				{
					kibanId = JigStoreCmdResponse.Common.KibanId.Data;
				}
				else
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set in kiban id.");
					// This ArgumentException is caught by the general catch at the end of the
					// method and rethrown wrapped in JigCustomException, like every other check
					// below.
					throw new ArgumentException(
						"Data is not set in kiban id.");
				}

				// Check the existence of SoC CUID Data
				if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.SocCuid.Data))
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set Chip Unique Id.");
					throw new ArgumentException(
						"Data is not set Chip Unique Id.");
				}

				// Check the existence of MAC address
				List<MacAddress> lstMacAddress = new List<MacAddress>();
				// The LAN MAC is mandatory. It always becomes the first list entry, with port "0"
				// and type "ether".
				if (string.IsNullOrEmpty(JigStoreCmdResponse.Emc.LanMac.Data))
				{
                    JigLogManager.Instance.SetErrorAsync(
						"There is no macaddress.");
					throw new ArgumentException(
						"There is no macaddress.");
				}

				MacAddress lanMac = new MacAddress()
				{
					Address = JigStoreCmdResponse.Emc.LanMac.Data,
					Port = LanMacAddressPort,
					Type = MacAddressType
				};
				lstMacAddress.Add(lanMac);

                // DevLan mac added on CH_Diag ver include
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Emc.DevLanMac.Data))
                {
                    // The DevLAN MAC is optional. When its stored value is null or empty the list
                    // holds only the LAN entry; otherwise this entry is added second, with port
                    // "1".
                    MacAddress devLanMac = new MacAddress()
                    {
                        Address = JigStoreCmdResponse.Emc.DevLanMac.Data,
                        Port = DevLanMacAddressPort,
                        Type = MacAddressType
                    };
                    lstMacAddress.Add(devLanMac);
                }

                if (lstMacAddress.Count < 1)
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set in mac address.");
					throw new ArgumentException(
						"Data is not set in mac address.");
				}

				// Check the existence of Smcu id
				if (string.IsNullOrEmpty(JigStoreCmdResponse.Emc.SmcuId.Data))
				{
					JigLogManager.Instance.SetErrorAsync(
						"Data is not set SMCU ID.");
					throw new ArgumentException(
						"Data is not set SMCU ID.");
				}

				// KibanId is sent upper-cased, so "ab12cd" becomes "AB12CD". SubKibanId is copied
				// even when it is empty, and TraceabilityData is left unset.
				string xmlString = string.Empty;

				// フィールドへ取得したデータのセット
				var requestData = new RequestData()
				{
					KibanId = kibanId.ToUpper(),
					ChipUniqId = JigStoreCmdResponse.Common.SocCuid.Data,
					MacAddressGroup = new MacAddressGroup()
					{
						MacAddress = lstMacAddress.ToArray()
					},
					SmcuId = JigStoreCmdResponse.Emc.SmcuId.Data,
					SubKibanId = JigStoreCmdResponse.Common.SubKibanId.Data,
				};

				// xmlデータ化
				xmlString = this.CreateXmlData(request.FactoryCodeNumber, requestData);

				// 不要な箇所の削除
				if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.SubKibanId.Data))
				{
					// When no sub-kiban ID is stored, any "<sub-kiban-id />" text in the produced
					// XML is removed, so the request leaves the field out instead of sending it
					// empty. The match is exact text, so an empty element written in another form
					// would stay.
					Regex regex = new Regex("<sub-kiban-id />");
					xmlString = regex.Replace(xmlString, string.Empty);
				}

				if (string.IsNullOrEmpty(requestData.TraceabilityData))
				{
					// TraceabilityData is never assigned in this method, so this branch always
					// runs here and strips the empty traceability-data element.
					Regex regex = new Regex("<traceability-data />");
					xmlString = regex.Replace(xmlString, string.Empty);
				}

				// RequestDataの作成
				return xmlString;
			}
			catch (JigCustomException)
			{
				// A JigCustomException thrown inside the try passes through unchanged rather than
				// being wrapped a second time.
				throw;
			}
			catch (Exception ex)
			{
				// Everything else, including the ArgumentExceptions from the checks above, is
				// wrapped in JigCustomException.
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
			// Only the header is checked. ResponseData has no fields, so no reply payload is read
			// or stored.
			try
			{
				// Errorチェック
				ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Other failures, such as a missing Id or Header in the parsed reply, are logged
				// with the exception text and then wrapped.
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
			/// <summary>
			/// Each JsonProperty name is the key this object carries when CreateXmlData turns it
			/// into request XML.
			/// </summary>
			[JsonProperty("kiban-id")]
			public string KibanId { get; set; }

			[JsonProperty("chip-uniqueid")]
			public string ChipUniqId { get; set; }

			[JsonProperty("mac-address-group")]
			public MacAddressGroup MacAddressGroup { get; set; }

			[JsonProperty("smcu-id")]
			public string SmcuId { get; set; }

			[JsonProperty("sub-kiban-id")]
			public string SubKibanId { get; set; }

			[JsonProperty("traceability-data")]
			public string TraceabilityData { get; set; }
		}

		/// <summary>
		/// Mac address group
		/// </summary>
		[JsonObject]
		protected sealed class MacAddressGroup
		{
			/// <summary>
			/// This is an array, so each MacAddress becomes one mac-address entry inside the group,
			/// LAN first.
			/// </summary>
			[JsonProperty("mac-address")]
			public MacAddress[] MacAddress { get; set; }
		}

		/// <summary>
		/// Mac address
		/// </summary>
		[JsonObject]
		protected sealed class MacAddress
		{
			[JsonProperty("#text")]
			public string Address { get; set; }

			[JsonProperty("@port")]
			public string Port { get; set; }

			[JsonProperty("@type")]
			public string Type { get; set; }
		}

		/// <summary>
		/// Response data
		/// </summary>
		[JsonObject]
		protected sealed class ResponseData : Data
		{
		}

		#endregion Data Class
	}
}
