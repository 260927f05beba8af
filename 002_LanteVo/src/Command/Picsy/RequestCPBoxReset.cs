/*
 * Sends the CP box's sub board id to PICSY in a reset request and checks only the error header of
 * the reply. The id is read from the shared JigStoreCmdResponse store, so it must be set before
 * the request is built.
 */
using System;
using LanteVo.Common;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
    internal class RequestCPBoxReset : PicsyBase
    {
        public RequestCPBoxReset(PicsyCommand picsy)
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
                string cpBoxkibanId = string.Empty;
                // A null or empty sub board id is logged and thrown as an ArgumentException, which
                // the general catch below wraps in a JigCustomException. The value is sent
                // unchanged, unlike the upper-cased id in ReportCPBoxCommit.
                if (!String.IsNullOrEmpty(JigStoreCmdResponse.Common.SubKibanId.Data))
                {
                    cpBoxkibanId = JigStoreCmdResponse.Common.SubKibanId.Data;
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set in cpbox kiban id.");
                    throw new ArgumentException("Data is not set in cpbox kiban id.");
                }
                var data = new RequestData()
                {
                    CpboxKibanId = cpBoxkibanId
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
        /// <summary>
        /// Only the header error code and message are passed to ReponseDataErrorCheck; the body is
        /// not read.
        /// </summary>
        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);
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
            /// Sent under the key "kiban-id", although it holds the sub board id.
            /// </summary>
            [JsonProperty("kiban-id")]
            public string CpboxKibanId { get; set; }
        }

        [JsonObject]
        protected sealed class ResponseData : PicsyBase.Data
        {
        }
    }
}
