/*
 * Writes an on/off mode byte to the drive with a WRITE BUFFER CDB for each entry of the Mode
 * request spec, in spec order, sending each over the diag ATAPI transport without reading a
 * result. Any failure updates all retries and is rethrown wrapped in JigCustomException.
 */
using LanteVo.Command.Cdb;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    class ElectricityAdjustMode : DriveBase
    {
        private const string On = "on";
        private const string Off = "off";
        private const string RequestKeyMode = "Mode";
        private readonly byte[] bufferOffset = new byte[] { 0x00, 0x0F, 0x00 };
        private readonly byte[] parameterLength = new byte[] { 0x00, 0x00, 0x01 };
        private readonly byte[] modeOn = new byte[] { 0xFF };
        private readonly byte[] modeOff = new byte[] { 0x00 };

        public ElectricityAdjustMode(DiagCommand diagCommand) : base(diagCommand) { }

        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                // A missing Mode key throws KeyNotFoundException, which the catch wraps like any
                // other failure.
                foreach (var setMode in reqData[RequestKeyMode].Spec)
                {
                    // Equals here is an ordinal, case-sensitive comparison, so "On" or "OFF" fail.
                    // Entries before a bad one have already been written; e.g. ["on","x"] sends
                    // 0xFF and then throws.
                    if (!(setMode.Equals(On) || setMode.Equals(Off)))
                    {
                        var errormsg = "\"Mode\" is set other than \"on\" or \"off\".";
                        JigLogManager.Instance.SetErrorAsync(errormsg);
                        throw new ArgumentException(errormsg);
                    }

                    var cdb = new WriteBuffer();
                    // ParameterLen of one matches the single-byte TransferData: 0xFF for on, 0x00
                    // for off.
                    var cdbReqData = new WriteBuffer.RequestData()
                    {
                        Mode = 0x02,
                        BufferId = 0x80,
                        BufferOffset = this.bufferOffset,
                        ParameterLen = this.parameterLength,
                        TransferData = setMode.Equals(On) ? this.modeOn : this.modeOff
                    };
                    cdbReqData = cdb.GetRequestCdbData(cdbReqData);
                    var diagReqData = CdbRequestToDiagRequest(cdbReqData);
                    // The response is awaited but not checked, so only a transport failure stops
                    // the loop.
                    await DiagIf.TransportDriveAtapiCommand(diagReqData);
                }
            }
            catch (Exception exception)
            {
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(exception);
            }
        }
    }
}
