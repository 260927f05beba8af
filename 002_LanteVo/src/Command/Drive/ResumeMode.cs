/*
 * Writes the requested VEP data bytes to buffer 128 at the requested address with a single WRITE
 * BUFFER CDB sent through DiagIf. Unlike LensHeatProtectionSetting, it does not poll TestUnitReady
 * first. On failure it calls UpdateAllRetry before rethrowing the error wrapped in a
 * JigCustomException.
 */
using LanteVo.Common;
using LanteVo.Common.Log;
using LanteVo.Command.Cdb;
using LanteVo.Command;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using static LanteVo.Common.JigJsonDrive;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Resume ModeのVEPデータを書き込む
    /// </summary>
    internal class ResumeMode : DriveBase
    {
        public ResumeMode(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        private byte[] WriteBufDataLen { get { return new byte[] { 0x00, 0x00, 0x01 }; } }

        public async Task RequestAndResponse(Dictionary<string, LanteVo.Common.JigJsonDrive.ResumeMode> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                var req = reqData.First().Value;

                var cdb = new WriteBuffer();

                // Only the first request entry is used. The address is left-padded to six hex
                // digits ("1A3" becomes "0001A3"), and the three-byte parameter length field holds
                // 1.
                var request = new WriteBuffer.RequestData()
                {
                    Mode = 2,
                    BufferId = 128,
                    BufferOffset = JigExtensions.HexChange2Byte(req.VepAddress.PadLeft(6, '0')),
                    ParameterLen = WriteBufDataLen,
                    TransferData = JigExtensions.HexChange2Byte(req.VepData)
                };

                request = cdb.GetRequestCdbData(request);

                var reqData2 = CdbRequestToDiagRequest(request);

                await DiagIf.TransportDriveAtapiCommand(reqData2);
            }
            catch (Exception ex)
            {
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
        }
    }
}
