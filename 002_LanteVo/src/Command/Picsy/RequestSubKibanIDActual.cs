/*
 * Asks PICSY for the main board id that belongs to the CP box's sub board id and stores the answer
 * in JigStoreCmdResponse.Common.KibanId. The sub board id must already be in the store.
 * RequestIndividualImageBase later requires the stored id to be non-empty when it builds its
 * request and names its image file.
 */
using System;
using LanteVo.Common;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
    internal class RequestSubKibanIDActual : PicsyBase
    {
        public RequestSubKibanIDActual(PicsyCommand picsy)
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
                string subKibanId = string.Empty;
                // A null or empty sub id is logged and thrown; the general catch below wraps it in
                // a JigCustomException.
                if (!String.IsNullOrEmpty(JigStoreCmdResponse.Common.SubKibanId.Data))
                {
                    subKibanId = JigStoreCmdResponse.Common.SubKibanId.Data;
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set in sub kiban id.");
                    throw new ArgumentException("Data is not set in sub kiban id.");
                }
                var data = new RequestData()
                {
                    SubKibanId = subKibanId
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
                // Runs first, so an error reply leaves the stored board id untouched.
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                string data = JsonConvert.SerializeObject(xmlData.Id.Data);
                ResponseData resData = JsonConvert.DeserializeObject<ResponseData>(data);
                // Stored even when null or empty, replacing any earlier value; only the log line
                // is skipped in that case.
                JigStoreCmdResponse.Common.KibanId.Data = resData.KibanId;
                if (!String.IsNullOrEmpty(resData.KibanId)) { JigLogManager.Instance.SetInfoAsync("KibanID:" + resData.KibanId); }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        [JsonObject]
        protected sealed class RequestData : PicsyBase.Data
        {
            /// <summary>
            /// The request key is "sub-kiban-id", while the reply returns the id under "kiban-id".
            /// </summary>
            [JsonProperty("sub-kiban-id")]
            public string SubKibanId { get; set; }
        }

        [JsonObject]
        protected sealed class ResponseData : PicsyBase.Data
        {
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }
        }
    }
}
