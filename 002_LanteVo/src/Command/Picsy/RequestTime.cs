/*
 * Asks the PICSY server for its current time and stores the server-time string from the reply in
 * Picsy.ServerTime.Data. CreateRequestData and JudgeResponseData are handed to the base class
 * through the overridden delegate properties. The request adds no fields of its own beyond what
 * CreateXmlData builds around the factory code.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
    using Picsy = LanteVo.Common.JigStoreCmdResponse.Picsy;
    using JigJsonPicsy = LanteVo.Common.JigJsonPicsy;

    internal class RequestTime : PicsyBase
    {
        public RequestTime(PicsyCommand picsy)
            : base(picsy)
        {

        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return JudgeResponseData;
            }
        }

        /// <summary>
        /// Any error from CreateXmlData other than JigCustomException is wrapped as
        /// JigCustomException.
        /// </summary>
        private string CreateRequestData(JigJsonPicsy.RequestData request)
        {
            try
            {
                //Make request data
                var d = new RequestData();

                //Make XML
                return CreateXmlData(request.FactoryCodeNumber, d);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// The header error check runs before parsing. The time is kept as the server's string and
        /// is not converted to a date; it is null when server-time is missing from the reply.
        /// </summary>
        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                //Judge Data
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                //Parse JSON
                string dataJson = JsonConvert.SerializeObject(xmlData.Id.Data);
                Picsy.ServerTime.Data = JsonConvert.DeserializeObject<ResponseData>(dataJson).ServerTime;
                JigLogManager.Instance.SetInfoAsync("Get ServerTime:" + Picsy.ServerTime.Data);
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
        /// Adds no fields to Data, so the request carries only what Data and CreateXmlData supply.
        /// </summary>
        [JsonObject]
        protected sealed class RequestData : Data
        {

        }

        [JsonObject]
        protected sealed class ResponseData : Data
        {
            [JsonProperty("server-time")]
            public string ServerTime { get; set; }
        }
    }
}
