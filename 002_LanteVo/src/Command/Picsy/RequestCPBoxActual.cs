/*
 * Sends the CP box serial to PICSY and logs the board id, MAC address and model name that come
 * back, without storing them. The request side reads the serial from JigStoreCmdResponse and fails
 * when it is empty. The reply side checks the header error first and only then deserializes the
 * body.
 */
using System;
using LanteVo.Common;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
    internal class RequestCPBoxActual : PicsyBase
    {
        public RequestCPBoxActual(PicsyCommand picsy)
            : base(picsy)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get { return this.CreateRequestData; }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return this.JudgeResponseData; }
        }

        private string CreateRequestData(Common.JigJsonPicsy.RequestData request)
        {
            try
            {
                string cpBoxSerial = string.Empty;
                // A null or empty serial is logged and thrown; the general catch below turns that
                // ArgumentException into a JigCustomException.
                if (!String.IsNullOrEmpty(JigStoreCmdResponse.Barcode.CpBoxSerial.Data))
                {
                    cpBoxSerial = JigStoreCmdResponse.Barcode.CpBoxSerial.Data;
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set in cpbox serial.");
                    throw new ArgumentException("Data is not set in cpbox serial.");
                }
                var data = new RequestData()
                {
                    CpboxSerial = cpBoxSerial
                };

                return this.CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                // Runs before deserialization, so an error reported by PICSY surfaces as its own
                // exception rather than as a parse failure.
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // The body is serialized to JSON and deserialized into ResponseData, whose
                // attributes map the hyphenated keys onto properties. Fields that are absent or
                // empty are skipped in the log.
                string data = JsonConvert.SerializeObject(xmlData.Id.Data);
                ResponseData resData = JsonConvert.DeserializeObject<ResponseData>(data);
                if (!String.IsNullOrEmpty(resData.KibanId)) { JigLogManager.Instance.SetInfoAsync("KibanID:" + resData.KibanId); }
                if (!String.IsNullOrEmpty(resData.MacAddress)) { JigLogManager.Instance.SetInfoAsync("MAC Address:" + resData.MacAddress); }
                if (!String.IsNullOrEmpty(resData.ModelName)) { JigLogManager.Instance.SetInfoAsync("Model Name:" + resData.ModelName); }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Any failure other than JigCustomException, e.g. a body that does not
                // deserialize, is logged as a parse error and wrapped.
                JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        [JsonObject]
        protected sealed class RequestData : PicsyBase.Data
        {
            [JsonProperty("serial")]
            public string CpboxSerial { get; set; }
        }

        [JsonObject]
        protected sealed class ResponseData : PicsyBase.Data
        {
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }
            [JsonProperty("mac-address")]
            public string MacAddress { get; set; }
            [JsonProperty("model-name")]
            public string ModelName { get; set; }
        }
    }
}
