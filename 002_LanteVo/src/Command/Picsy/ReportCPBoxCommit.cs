/*
 * Builds the PICSY request that reports a CP box's board id, serial, MAC address and model name,
 * then checks the reply's error header. Both steps are handed to PicsyBase through the
 * RequestDataSet and ResponseDataSet overrides. All input comes from the shared
 * JigStoreCmdResponse store, so the sub board id, CP box serial and LAN MAC address must be filled
 * in before the request is built.
 */
using System;
using System.Text;
using LanteVo.Common;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
    internal class ReportCPBoxCommit : PicsyBase
    {
        public ReportCPBoxCommit(PicsyCommand picsy)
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

        /// <summary>
        /// The three required values are checked in a fixed order, so only the first missing one is
        /// logged and reported. Each ArgumentException thrown here is caught below and wrapped in a
        /// JigCustomException, so callers see only that type.
        /// </summary>
        private string CreateRequestData(Common.JigJsonPicsy.RequestData request)
        {
            try
            {
                if (String.IsNullOrEmpty(JigStoreCmdResponse.Common.SubKibanId.Data))
                {
                    var errorMessage = "Data is not set in cp box kiban id.";
                    JigLogManager.Instance.SetErrorAsync(errorMessage);
                    throw new ArgumentException(errorMessage);
                }
                if (String.IsNullOrEmpty(JigStoreCmdResponse.Barcode.CpBoxSerial.Data))
                {
                    var errorMessage = "Data is not set in cp box serial.";
                    JigLogManager.Instance.SetErrorAsync(errorMessage);
                    throw new ArgumentException(errorMessage);
                }
                if (String.IsNullOrEmpty(JigStoreCmdResponse.Diag.DevLanMacAddress.Data))
                {
                    var errorMessage = "Data is not set in cp box mac address.";
                    JigLogManager.Instance.SetErrorAsync(errorMessage);
                    throw new ArgumentException(errorMessage);
                }

                // The board id is upper-cased, e.g. "ab12" is sent as "AB12", while serial and MAC
                // are sent as stored. A null model name is sent as an empty string; otherwise its
                // UTF-8 bytes are passed through JigExtensions.ToByteString.
                var data = new RequestData()
                {
                    KibanId = JigStoreCmdResponse.Common.SubKibanId.Data.ToUpper(),
                    Serial = JigStoreCmdResponse.Barcode.CpBoxSerial.Data,
                    MacAddress = JigStoreCmdResponse.Diag.DevLanMacAddress.Data,
                    ModelName = (JigStoreCmdResponse.Common.CpBoxModelName.Data == null) ? String.Empty : JigExtensions.ToByteString(System.Text.Encoding.UTF8.GetBytes(JigStoreCmdResponse.Common.CpBoxModelName.Data))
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
        /// This command's reply carries no data fields, so only the header error code and message
        /// are checked.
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
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }
            [JsonProperty("serial")]
            public string Serial { get; set; }
            [JsonProperty("mac-address")]
            public string MacAddress { get; set; }
            [JsonProperty("model-name")]
            public string ModelName { get; set; }
        }

        /// <summary>
        /// Left empty because the reply body is never read.
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : PicsyBase.Data
        {
        }
    }
}
