/*
 * Fetches a host revocation list from PICSY and stores it in the shared JigStoreCmdResponse store,
 * in either the AACS or the AACS 2.0 slot. Unlike the delegate-based PICSY commands,
 * DriveAuthHRLRequestAndResponse runs the exchange itself: it builds the XML, writes it, reads and
 * parses the reply, then hands it to ResponseHostRevocationListDataSet. The image package id and
 * the HRL challenge data must already be in the store. The hrl-flag sent in the request also picks
 * the slot the reply is written to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using Newtonsoft.Json;
using static LanteVo.Common.JigJsonPicsy;

namespace LanteVo.Command.Picsy
{
    internal class RequestDriveAuthHRL : PicsyBase
    {
        /// <summary>
        /// The flag value that selects the AACS slot; any other flag selects the AACS 2.0 slot.
        /// </summary>
        private string HrlFlagAacs
        {
            get { return "1"; }
        }

        public RequestDriveAuthHRL(PicsyCommand picsy)
            : base(picsy)
        {

        }

        /// <summary>
        /// Throws because this command builds its request in DriveAuthHRLRequestAndResponse instead
        /// of through the base delegates.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get { throw new NotSupportedException(); }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { throw new NotSupportedException(); }
        }

        public async Task DriveAuthHRLRequestAndResponse(HostRevocationListRequestData requestData, LanteVo.Common.JigJsonPicsy.ResponseData responseData)
        {
            string className = this.GetType().Name, funcName = "DriveAuthHRLRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start"); 
            string postData = string.Empty;

            try
            {
                List<string> res = new List<string>();
                postData = this.RequestHostRevocationListDataSet(requestData);
                JigLogManager.Instance.SetInfoAsync("Request xml data : " + postData);

                // The write and the read share one PicsyCommand, and the reply read next is taken
                // as the answer to this request.
                await PicsyCommand.DataWriteAsync(postData);

                string strData = await PicsyCommand.DataReadAsync();
                XmlData xmlData = this.XmlDataParse(strData);
                this.ResponseHostRevocationListDataSet(requestData.HrlFlag, xmlData);

                res.Add(xmlData.Id.Header.ErrMessage);
                JigLogManager.Instance.SetInfoAsync("<RequestCommand>:" + xmlData.Id.Header.Command + "<ErrCode>:" + xmlData.Id.Header.ErrCode + "<ErrMessage>:" + xmlData.Id.Header.ErrMessage);
            }
            catch (Exception e)
            {
                // Every exception, including a JigCustomException raised by the inner steps, is
                // logged and wrapped in a new JigCustomException. The End entry is logged in
                // finally either way.
                JigLogManager.Instance.SetErrorAsync(e + " / Reading and writing failed.");
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }
        private string RequestHostRevocationListDataSet(HostRevocationListRequestData request)
        {
            try
            {
                // Challenge data is rejected only when null, while the image package id must also
                // be non-empty. These ArgumentExceptions are not caught here and reach the
                // caller's general catch.
                if (JigStoreCmdResponse.Diag.HostRevocationListChallengeData.Data == null)
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set request data.");
                    throw new ArgumentException("Data is not set in request data.");
                }
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.ImagePackageId.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set ImagePackageID.");
                    throw new ArgumentException("Data is not set ImagePackageID.");
                }

                var postData = new RequestData()
                {
                    ImagePackageId = JigStoreCmdResponse.Common.ImagePackageId.Data,
                    ChallengeData = JigExtensions.ToByteString(JigStoreCmdResponse.Diag.HostRevocationListChallengeData.Data),
                    HrlFlag = request.HrlFlag
                };

                return this.CreateXmlData(request.FactoryCodeNumber, postData);
            }
            catch (JigCustomException)
            {
                throw;
            }
        }
        private void ResponseHostRevocationListDataSet(string hrlFlag, XmlData xmlData)
        {
            try
            {
                // Add-info is logged before the error check, so it stays in the log even when
                // PICSY reports an error.
                string data = JsonConvert.SerializeObject(xmlData.Id.Data);
                ResponseData res = JsonConvert.DeserializeObject<ResponseData>(data);
                if (!string.IsNullOrEmpty(res.Addinfo)) { JigLogManager.Instance.SetInfoAsync("Add-info:" + res.Addinfo); }
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);
                // The size counts bytes and the data holds two characters per byte, e.g. a size of
                // "4" must come with 8 characters. A null size converts to 0, while a non-numeric
                // size or null data throws and is wrapped below as a parse error.
                if (Convert.ToUInt32(res.HrlOutDataSize) * 2 != res.HrlOutData.Length)
                {
                    throw new ArgumentException("Response DriveAuthHRL data from PICSY was error.");
                }
                // E.g. flag "1" stores into HostRevocationListAacs; "2" or null goes to
                // HostRevocationListAacs2.
                if (hrlFlag == HrlFlagAacs)
                {
                    JigStoreCmdResponse.Picsy.HostRevocationListAacs.Data = res.HrlOutData;
                    JigLogManager.Instance.SetInfoAsync("AACS HRL Data is set");
                }
                else
                {
                    JigStoreCmdResponse.Picsy.HostRevocationListAacs2.Data = res.HrlOutData;
                    JigLogManager.Instance.SetInfoAsync("AACS2.0 HRL Data is set");
                }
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
            [JsonProperty("image-package-id")]
            public string ImagePackageId { get; set; }
            [JsonProperty("request-data")]
            public string ChallengeData { get; set; }
            [JsonProperty("hrl-flag")]
            public string HrlFlag { get; set; }
        }
        [JsonObject]
        protected sealed class ResponseData : PicsyBase.Data
        {
            [JsonProperty("hrl-out-data-size")]
            public string HrlOutDataSize { get; set; }
            [JsonProperty("hrl-out-data")]
            public string HrlOutData { get; set; }
            [JsonProperty("add-info")]
            public string Addinfo { get; set; }
        }
    }
}
