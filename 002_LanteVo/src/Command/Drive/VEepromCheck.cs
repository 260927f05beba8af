/*
 * Reads a drive buffer in one ATAPI read-buffer exchange, runs a checksum check on it and records
 * OK or NG in the drive data log. RequestAndResponse builds the request, converts it, sends it,
 * parses the transfer data and then checks it; the result entry is stored whatever happens.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Drive;
using LanteVo.Common;
using LanteVo.Common.Log;
using MessagePack;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Command.Cdb;
using static LanteVo.Command.Diag.Interface.DiagIf;

namespace LanteVo.Command.Drive
{
    class VEepromCheck : DriveBase
    {
        #region constructor
        public VEepromCheck(DiagCommand diagCommand)
            : base(diagCommand)
        {
        }
        #endregion
        #region Main process
        public async Task RequestAndResponse(
            Dictionary<string, RequestData> reqData,
            Dictionary<string, ResponseData> resData)
        {
            var className = this.GetType().Name;
            var funcName = "RequestAndResponse";
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");
            // Starts as OK and only the catch block switches it to NG, so a call that gets through
            // the try block without throwing logs OK.
            var vEEPEOMCheck = new DriveDataLog.StoreProcess() { KeyName = "VEEPEOM Check", KeyType = "-", Value = "OK" };

            try
            {
                JigLogManager.Instance.SetInfoAsync("V-EEPROM write data check.");

                ReadBuff veepromBuff = new ReadBuff();

                // The three-byte allocation length 00 20 00 reads as 0x002000, so 8192 bytes are
                // requested from offset zero.
                ReadBuff.RequestData request = new ReadBuff.RequestData
                {
                    Mode = 0x02,
                    BufferId = 0x80,
                    BufferOffset = new byte[3],
                    AllocationLen = new byte[] { 0x00, 0x20, 0x00 }
                };

                request = veepromBuff.GetRequestCdbData(request);
                var diagReqData = CdbRequestToDiagRequest(request);
                var diagResData = await DiagIf.TransportDriveAtapiCommand(diagReqData);
                var parsedResponseData = veepromBuff.ExtractResponseCdbData(diagResData.TransferData);
                veepromBuff.CurrentCheckSum(parsedResponseData);
            }
            catch (Exception e)
            {
                // Set before rethrowing so that the finally block stores NG; the exception is
                // wrapped and passed on, not swallowed.
                vEEPEOMCheck.Value = "NG";
                throw new JigCustomException(e);
            }
            finally
            {
                // Runs on success and on failure, so each call stores one result entry.
                DriveDataLog.Instance.Store(vEEPEOMCheck);
                JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");
            }
        }
        #endregion
    }
}
