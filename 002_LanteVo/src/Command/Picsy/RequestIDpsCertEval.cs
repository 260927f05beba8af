/*
 * Requests an IDPS certificate over the PICSY link and stores the certificate hex text from the
 * reply in Picsy.Idps.Data. IdpsCertRequestAndResponse runs one exchange. RequestIdpsCertDataSet
 * builds the XML from the request and the shared Common.SocCuid and Common.KibanId values. The XML
 * is written, one reply is read and parsed, and ResponseIdpsCertDataSet checks the reply and
 * stores the result. Errors leave the exchange as JigCustomException, and any other exception is
 * logged and wrapped.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanteVo.Command.Picsy
{
    using Common = LanteVo.Common.JigStoreCmdResponse.Common;
    using Picsy = LanteVo.Common.JigStoreCmdResponse.Picsy;
    using JigJsonPicsy = LanteVo.Common.JigJsonPicsy;

    internal class RequestIDpsCertEval : PicsyBase
    {
        public RequestIDpsCertEval(PicsyCommand picsy)
            : base(picsy)
        {
        }
        // This class sends and reads its request itself, not through the base delegates.
        protected override RequestDataSetDelegate RequestDataSet { get { return null; } }
        protected override ResponseDataSetDelegate ResponseDataSet { get { return null; } }

        /// <summary>
        /// Writes one request and then reads one reply on the shared PicsyCommand, so the reply
        /// that gets parsed is whatever DataReadAsync yields next. Results go to the Picsy store.
        /// </summary>
        public async Task IdpsCertRequestAndResponse(IdpsCertRequestData requestData, JigJsonPicsy.ResponseData responseData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(IdpsCertRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                List<string> res = new List<string>();

                //Request
                string requestXml = this.RequestIdpsCertDataSet(requestData);
                JigLogManager.Instance.SetInfoAsync("Request xml data : " + requestXml);
                await PicsyCommand.DataWriteAsync(requestXml);

                //Response
                string responseRawData = await PicsyCommand.DataReadAsync();
                XmlData responseXml = XmlDataParse(responseRawData);
                ResponseIdpsCertDataSet(responseXml);
                res.Add(responseXml.Id.Header.ErrMessage);
                JigLogManager.Instance.SetInfoAsync("<RequestCommand>:" + responseXml.Id.Header.Command + "<ErrCode>:" + responseXml.Id.Header.ErrCode + "<ErrMessage>:" + responseXml.Id.Header.ErrMessage);
            }
            catch (JigCustomException)
            {
                // Errors that are already JigCustomException pass through as they are, so they are
                // not wrapped twice. Every other exception is logged and wrapped once below.
                throw;
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / Reading and writing failed.");
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and on failure, so every Start log line gets a matching End
                // line.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }
        /// <summary>
        /// Once CreateXmlData has built the XML, the literal text
        /// &lt;division&gt;M&lt;/division&gt; is replaced by &lt;division&gt;T&lt;/division&gt;. If
        /// that exact text is missing, the XML goes out unchanged.
        /// </summary>
        public string RequestIdpsCertDataSet(IdpsCertRequestData request)
        {
            string socCuid = Common.SocCuid.Data;
            string idpsFactoryCode = request.IdpsFactoryCode;
            string idpsProductCode = request.IdpsProductCode;
            string idpsSubproductCode = request.IdpsSubProductCode;
            // The serial is always sent as eight zeros and is not taken from the request.
            string idpsSerial = "00000000";
            try
            {
                string kibanId = string.Empty;
                // Common.KibanId must be set before this call. An empty or null value throws
                // ArgumentException, which the catch here does not wrap, so the catch in
                // IdpsCertRequestAndResponse logs and wraps it. A set id is upper-cased, so abc12
                // is sent as ABC12.
                if (!string.IsNullOrEmpty(Common.KibanId.Data))
                {
                    kibanId = Common.KibanId.Data;
                }
                else
                {
                    throw new System.ArgumentException("Data is not set kiban id.");
                }

                //Make request data
                var d = new RequestData
                {
                    ChipUniqId = socCuid,
                    IdpsFactoryCode = idpsFactoryCode,
                    IdpsProductCode = idpsProductCode,
                    IdpsSubproductCode = idpsSubproductCode,
                    IdpsSerial = idpsSerial,
                    KibanId = kibanId.ToUpper(),
                    Version = request.Version
                };

                //Make XML
                return CreateXmlData(request.FactoryCodeNumber, d).Replace("<division>M</division>", "<division>T</division>");
            }
            catch (JigCustomException)
            {
                throw;
            }
        }

        protected void ResponseIdpsCertDataSet(XmlData xmlData)
        {
            try
            {
                //Parse XML
                string dataJson = JsonConvert.SerializeObject(xmlData.Id.Data);
                // Add-info is logged before the header error check, so it is recorded whatever
                // ReponseDataErrorCheck decides.
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(dataJson).Addinfo))
                {
                    JigLogManager.Instance.SetInfoAsync("Add-info:" + JsonConvert.DeserializeObject<ResponseData>(dataJson).Addinfo);
                }

                //Judge Data
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // idpscert-size is read as a decimal byte count and the data as hex text with two
                // characters per byte, so a size of 128 needs exactly 256 characters. A size that
                // is not a number throws FormatException, which the catch below logs and wraps.
                if (System.Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(dataJson).IdpscertSize) * 2 != JsonConvert.DeserializeObject<ResponseData>(dataJson).IdpscertData.Length)
                {
                    throw new System.ArgumentException("Response IDPS data from PICSY was error.");
                }

                //Set store command response
                Picsy.Idps.Data = JsonConvert.DeserializeObject<ResponseData>(dataJson).IdpscertData;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }


        /// <summary>
        /// Request payload. The JsonProperty names, not the C# property names, are the keys used
        /// when it is serialized, so renaming a property keeps its key.
        /// </summary>
        [JsonObject]
        protected sealed class RequestData : Data
        {
            [JsonProperty("chip-uniqueid")]
            public string ChipUniqId { get; set; }

            [JsonProperty("idps-factory-code")]
            public string IdpsFactoryCode { get; set; }

            [JsonProperty("idps-product-code")]
            public string IdpsProductCode { get; set; }

            [JsonProperty("idps-subproduct-code")]
            public string IdpsSubproductCode { get; set; }

            [JsonProperty("idps-serial")]
            public string IdpsSerial { get; set; }

            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }

        }

        /// <summary>
        /// Reply payload, rebuilt by sending xmlData.Id.Data through JSON and back. The size is
        /// kept as a string and is converted only at the length check.
        /// </summary>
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
    }
}
