/*
 * Drives the sequence logged as HOT RESET as three fixed commands over the diagnostic transport.
 * First a MODE SELECT with a fixed 16-byte parameter list, then a WRITE BUFFER with an 8-byte zero
 * payload, then, after a 1500 ms wait, a TEST UNIT READY whose sense triple must match one of two
 * accepted values. Each command is built as a CDB request, converted by CdbRequestToDiagRequest
 * and sent through DiagIf. One data-log entry named Reset is stored per call, OK unless any step
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using LanteVo.Common;
using LanteVo.Common.Log;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Cdb;
using static LanteVo.Common.JigJsonDrive;

namespace LanteVo.Command.Drive
{
    class Reset : DriveBase
    {
        public Reset(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// リクエストデータとレスポンスデータ取得
        /// </summary>
        /// <param name="reqData">リクエストデータの集合</param>
        /// <param name="resData">レスポンスデータの集合</param>
        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            string className = this.GetType().Name;
            string funcName = "RequestAndResponse";
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");
            // Starts as OK and is changed to NG only in the outer catch. The finally block stores
            // it, so exactly one Reset entry is logged whether the call succeeds or fails.
            var resetDataLog = new DriveDataLog.StoreProcess { KeyName = "Reset", KeyType = "-", Value = "OK" };
            try
            {
                JigLogManager.Instance.SetInfoAsync("HOT RESET permit.");
                var modeSelect = new ModeSelect();
                var modeSelectReq = new ModeSelect.RequestData();
                modeSelectReq.TransferData = new byte[] { 0x00, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
                                                        , 0x2D, 0x06, 0x0F, 0x00, 0x00, 0x00, 0x00, 0x00 };
                // Big-endian length 0x0010 = 16, matching the 16 bytes of TransferData above, so
                // the two must change together.
                modeSelectReq.ParameterListLength = new byte[] { 0x00, 0x10 };
                ModeSelect.RequestData modeSelectCdbData = modeSelectReq;
                modeSelectCdbData = modeSelect.GetRequestCdbData(modeSelectCdbData);
                var modeSelecDiagReq = CdbRequestToDiagRequest(modeSelectCdbData);
                var _ = await DiagIf.TransportDriveAtapiCommand(modeSelecDiagReq);

                modeSelect.ExtractResponseCdbData(_.TransferData);
                modeSelect = null;

                JigLogManager.Instance.SetInfoAsync("HOT RESET.");
                var writeBuffer = new WriteBuffer();
                var writeBufferReq = new WriteBuffer.RequestData();
                writeBufferReq.Mode = 0x05;
                writeBufferReq.BufferId = 0x0F;
                writeBufferReq.BufferOffset = new byte[] { 0x00, 0x00, 0x00 };
                // Three-byte big-endian length 0x000008 = 8, equal to the 8-byte zero-filled
                // TransferData on the next line.
                writeBufferReq.ParameterLen = new byte[] { 0x00, 0x00, 0x08 };
                writeBufferReq.TransferData = new byte[8];
                WriteBuffer.RequestData writeBufferCdbData = writeBufferReq;
                writeBufferCdbData = writeBuffer.GetRequestCdbData(writeBufferCdbData);
                var writeBufferDiagReq = CdbRequestToDiagRequest(writeBufferCdbData);
                var writeBufferResData = await DiagIf.TransportDriveAtapiCommand(writeBufferDiagReq);

                JigLogManager.Instance.SetInfoAsync("Wait 1500ms.");
                // Fixed pause after the WRITE BUFFER, so the sense check below is made only after
                // it.
                await Task.Delay(1500);

                JigLogManager.Instance.SetInfoAsync("SENSE CODE Check.");
                var testUnitReady = new TestUnitReady();
                var testUnitReadyReq = testUnitReady.GetRequestCdbData();
                var testUnitReadyDiagReq = CdbRequestToDiagRequest(testUnitReadyReq);
                // TEST UNIT READY is the only command in this sequence sent with an explicit judge
                // string. Its response supplies the sense key, ASC and ASCQ checked below.
                var judge = new LanteVo.Common.JigJsonDiag.ResponseData { Judge = "finished|error" };
                var testUnitReadyResData = await DiagIf.TransportDriveAtapiCommand(testUnitReadyDiagReq, judge);
                var testUnitReadySenseCode = (testUnitReadyResData.SenseKey, testUnitReadyResData.Asc, testUnitReadyResData.Ascq);
                var okSenseCode = new (uint?, uint?, uint?)[] { (6, 0x29, 0), (2, 0x3A, 0) };
                // Value throws if SenseKey, Asc or Ascq is null, and the outer catch turns that
                // into an NG result. X2 formats each field as at least two upper-case hex digits,
                // e.g. 6 becomes "06".
                string senseKeyStr = testUnitReadyResData.SenseKey.Value.ToString("X2");
                string ascStr = testUnitReadyResData.Asc.Value.ToString("X2");
                string ascqStr = testUnitReadyResData.Ascq.Value.ToString("X2");
                string senseText = $"SenseKey : {senseKeyStr} / Asc : {ascStr} / Ascq : {ascqStr}";
                // Passes only when all three fields equal one of the two accepted triples. E.g.
                // (6, 0x29, 0) and (2, 0x3A, 0) pass, while (5, 0x24, 0) goes to the else branch
                // and logs "NG SenseKey : 05 / Asc : 24 / Ascq : 00".
                if ((testUnitReadyResData.SenseKey == okSenseCode[0].Item1 && testUnitReadyResData.Asc == okSenseCode[0].Item2 && testUnitReadyResData.Ascq == okSenseCode[0].Item3) ||
                    (testUnitReadyResData.SenseKey == okSenseCode[1].Item1 && testUnitReadyResData.Asc == okSenseCode[1].Item2 && testUnitReadyResData.Ascq == okSenseCode[1].Item3))
                {
                    JigLogManager.Instance.SetInfoAsync($"OK {senseText}");
                }
                else
                {
                    try
                    {
                        senseText = $"NG {senseText}";
                        JigLogManager.Instance.SetErrorAsync(senseText);
                        // Thrown only to be caught at once, so the FormatException becomes the
                        // inner exception of a JigCustomException carrying the CDB
                        // command-response NG type and dialog messages.
                        throw new FormatException(senseText);
                    }
                    catch (Exception e)
                    {
                        JigCustomException jce = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jce.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jce.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                        // The NG dialog text is built from both the actual sense triple and the
                        // list of accepted ones.
                        var senseCode = JigNgDialogMsgMaker.Drive.SenseCode(testUnitReadySenseCode, okSenseCode);
                        jce.AddNgDialogIndividualMessage(senseCode.Item1, senseCode.Item2);
                        throw jce;
                    }
                }
            }
            catch(Exception e)
            {
                // Any failure in the sequence, including the wrapped NG above, marks the entry NG
                // and calls UpdateAllRetry. It is then rethrown, wrapped once more in a
                // JigCustomException.
                resetDataLog.Value = "NG"; 
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
            finally
            {
                // Runs on success and on failure, so the stored value shows whether an exception
                // occurred.
                DriveDataLog.Instance.Store(resetDataLog);
                JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");
            }
        }
    }
}
