/*
 * Reads the drive's process ID and checks it against optional hex limits. Two VuInit commands are
 * sent first, First and then Second, and their responses are discarded. A ReadBuff then reads one
 * byte from buffer 0x80 at offset 0x28. That byte is logged, saved to
 * JigStoreCmdResponse.Drive.ProcessId, and compared with the Max and Min of resData["ProcessId"].
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;

namespace LanteVo.Command.Drive
{
    internal class ProcessCheck : DriveBase
    {
        private const string ProcessId = "ProcessId";

        /// <summary>
        /// These are three-byte big-endian fields: the offset 0x000028 is 40 and the allocation
        /// length 0x000001 is 1 byte, so the read returns only the process ID byte. ProcessWrite
        /// writes to the same buffer ID with the same mode.
        /// </summary>
        private readonly byte[] bufferOffset = { 0x00, 0x00, 0x28 };
        private readonly byte[] allocationLen = { 0x00, 0x00, 0x01 };
        public ProcessCheck(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, Dictionary<string, JigJsonDrive.ResponseProcessCheck> resData)
        {
            var className = GetType().Name;
            var methodName = "RequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{methodName} Start");

            try
            {
                var vuInit = new VuInit();
                // First
                var vuInitRequest1 = new VuInit.RequestData();
                vuInitRequest1 = vuInit.GetRequestCdbData(VuInit.CdbName.First);
                var vuInitDiagRequest1 = CdbRequestToDiagRequest(vuInitRequest1);
                // The two VuInit commands are sent before the read, and their responses are not
                // inspected.
                await DiagIf.TransportDriveAtapiCommand(vuInitDiagRequest1);

                // Second
                var vuInit2 = new VuInit();
                var vuInitRequest2 = vuInit2.GetRequestCdbData(VuInit.CdbName.Second);
                var vuInitDiagRequest2 = CdbRequestToDiagRequest(vuInitRequest2);
                await DiagIf.TransportDriveAtapiCommand(vuInitDiagRequest2);

                var readBuff = new ReadBuff();
                var readBuffRequestData = new ReadBuff.RequestData
                {
                    Mode = 0x02,
                    BufferId = 0x80,
                    BufferOffset = bufferOffset,
                    AllocationLen = allocationLen
                };
                readBuffRequestData = readBuff.GetRequestCdbData(readBuffRequestData);
                var diagReadBufferRequestData = CdbRequestToDiagRequest(readBuffRequestData);
                var diagReadBufferResponseData = await DiagIf.TransportDriveAtapiCommand(diagReadBufferRequestData);
                var readBufferData = readBuff.ExtractResponseCdbData(diagReadBufferResponseData.TransferData);

                var processIdByte = readBufferData.TransferData[0];
                // Logged without padding: 0x0A shows as "A" here but as "0A" in the NG dialog,
                // which uses X2.
                var processIdStr = Convert.ToString(processIdByte, 16).ToUpper();
                JigLogManager.Instance.SetInfoAsync($"ProcessID[{processIdStr}]");
                // Stored before the limits are checked, so an out-of-range ID is still saved.
                JigStoreCmdResponse.Drive.ProcessId.Data = processIdByte;

                // Limits are hex strings and inclusive: Max "10" parses to 16, so ID 0x10 passes
                // and 0x11 fails. Max is tested before Min, and an empty or null limit is skipped.
                // byte.Parse throws on a non-hex string or a value above FF, and that lands in the
                // outer catch.
                if (!string.IsNullOrEmpty(resData[ProcessId].Max))
                {
                    JigLogManager.Instance.SetInfoAsync($"Max[{resData[ProcessId].Max}]");
                    if (processIdByte > byte.Parse(resData[ProcessId].Max, NumberStyles.AllowHexSpecifier))
                    {
                        try
                        {
                            // Thrown and caught at once so it can be wrapped into a spec NG
                            // JigCustomException with the command name and a dialog line showing
                            // the ID in two-digit hex against Max.
                            throw new ArgumentException($"ProcessID exceeds the maximum value.");
                        }
                        catch (Exception error)
                        {
                            var customError = new JigCustomException(error, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            var assemblyName = JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand));
                            customError.AddCommandName(assemblyName);
                            var specJudge = JigNgDialogMsgMaker.Common.SpecJudge("ProcessID", $"{processIdByte:X2}", $"Max {resData[ProcessId].Max}");
                            customError.AddNgDialogIndividualMessage(specJudge.Item1, specJudge.Item2, true);
                            throw customError;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(resData[ProcessId].Min))
                {
                    JigLogManager.Instance.SetInfoAsync($"Min[{resData[ProcessId].Min}]");
                    if (processIdByte < byte.Parse(resData[ProcessId].Min, NumberStyles.AllowHexSpecifier))
                    {
                        try
                        {
                            // Same pattern as the Max branch, with the dialog line showing the ID
                            // against Min.
                            throw new ArgumentException($"ProcessID is below the minimum value.");
                        }
                        catch (Exception error)
                        {
                            var customError = new JigCustomException(error, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            var assemblyName = JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand));
                            customError.AddCommandName(assemblyName);
                            var specJudge = JigNgDialogMsgMaker.Common.SpecJudge("ProcessID", $"{processIdByte:X2}", $"Min {resData[ProcessId].Min}");
                            customError.AddNgDialogIndividualMessage(specJudge.Item1, specJudge.Item2, true);
                            throw customError;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Every failure, spec NG included, is wrapped in another JigCustomException here.
                JigRetryHolder.Instance.UpdateAllRetry(); // リトライ発生状態を更新
                throw new JigCustomException(error);
            }
        }
    }
}
