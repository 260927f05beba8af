/*
 * Writes EM boot firmware to a drive that reports no firmware version. It first reads drive
 * information and returns early if a version is present, and rejects a response carrying a DspType
 * error code. It then picks the firmware file from the request spec or a default lookup and
 * validates its size and trailing bytes. Next it runs the diag firmware update, treats
 * DiagErrorStatus as failure, waits one second and reads INQUIRY to compare the reported string
 * with the expected spec plus firmware mode. Each stage wraps its failures in JigCustomException,
 * while a version mismatch is only logged.
 */
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    class EmBootFirmwareWrite : DriveBase
    {
        private const string InqiiryString = ".*SONY.*";
        private const string FirmFile = "FirmFile";
        private const string EmBootFwDataIndex = "BD_EM_BOOT_FW";
        private const int EmBootFirmwareSizeMin = 1;
        /// <summary>
        /// 2 * 1024 * 1024 is 2,097,152 bytes, the largest accepted file.
        /// </summary>
        private const int EmBootFirmwareSizeMax = 2 * 1024 * 1024; //2Mbyte

        public EmBootFirmwareWrite(DiagCommand diagCommand) : base(diagCommand) { }

        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            var className = GetType().Name;
            var funcName = nameof(RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                JigLogManager.Instance.SetInfoAsync($"Check whether can get drive firmware version.");
                var getDriveInformationResp = await DiagIf.GetDriveInformation();

                // A non-empty FwVersion ends the method here with nothing written; a null
                // Parameter counts as no version because of the null-conditional access.
                if (!string.IsNullOrEmpty(getDriveInformationResp.Parameter?.FwVersion))
                {
                    JigLogManager.Instance.SetInfoAsync($"Firmware already written. versoin {getDriveInformationResp.Parameter.FwVersion}, skip this process.");
                    return;
                }

                JigLogManager.Instance.SetInfoAsync($"Judge \"DspType\".");
                string errMsg = string.Empty;
                try
                {
                    // The DspType check runs only when both DetailErrorCode and DspType are
                    // non-null. errMsg stays empty unless that branch throws, and it is then
                    // attached to the SpecNg exception.
                    if (getDriveInformationResp.DetailErrorCode != null)
                    {
                        if (getDriveInformationResp.DetailErrorCode.DspType != null)
                        {
                            errMsg = $"DspType Error. error code : 0x{getDriveInformationResp.DetailErrorCode.DspType.Value.ToString("x8")}";
                            JigLogManager.Instance.SetErrorAsync(errMsg);
                            throw new ArgumentException(errMsg);
                        }
                    }
                }
                catch(Exception exception)
                {
                    JigCustomException customException = new JigCustomException(exception, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                    customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetDriveInformation)));
                    customException.AddErrorMessage(errMsg);
                    throw customException;
                }

            }
            catch (Exception exception)
            {
                // This also wraps the SpecNg exception built above again, so callers receive
                // JigCustomException from this stage.
                throw new JigCustomException(exception);
            }

            // With no FirmFile spec, the path comes from JigExtensions.FileExistenceCheck for the
            // BD_EM_BOOT_FW index; otherwise the first spec entry names a file under the
            // configured firmware folder. This step lies outside any try block, so a missing
            // FirmFile key or FileNotFoundException escapes unwrapped.
            var filepath = string.Empty;
            //Specがない場合、取得したファイルパスを参照
            if ((reqData[FirmFile].Spec == null) || (reqData[FirmFile].Spec.Count == 0))
            {
                filepath = JigExtensions.FileExistenceCheck(EmBootFwDataIndex);
            }
            //Specがある場合、specで記載されているファイル名を${MCS}/「機種名(Settingsの値を利用)」/firm/_{BD_FW}の下から探して参照
            else
            {
                // FirmPath and the file name are joined by plain concatenation, so FirmPath must
                // already end with a directory separator; e.g. "C:\firm\" and "a.bin" give
                // "C:\firm\a.bin".
                filepath = Settings.Default.FirmPath + reqData[FirmFile].Spec.First();
                if (!File.Exists(filepath))
                {
                    JigLogManager.Instance.SetErrorAsync($"{filepath} File not found.");
                    throw new FileNotFoundException($"{filepath} File not found.");
                }
            }

            JigLogManager.Instance.SetInfoAsync($"Confirm EM Boot Firmware file format \"{filepath}\".");
            try
            {
                var filebytes = filepath.GetFileDataBinary();
                var filesize = filebytes.Length;
                JigLogManager.Instance.SetInfoAsync($"\"{filepath}\" size {filebytes.Length}.");

                // Accepted sizes run from 1 to 2,097,152 bytes inclusive.
                if (filesize < EmBootFirmwareSizeMin || EmBootFirmwareSizeMax < filesize)
                {
                    var message = $"file size is invalid. size: {EmBootFirmwareSizeMax}bytes.";
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new FormatException(message);
                }

                // Requiring an even size also guarantees at least two bytes, so the filesize - 2
                // index below cannot go negative.
                if (filesize % 2 != 0)
                {
                    var message = $"file size is odd number.";
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new FormatException(message);
                }

                // Only a file whose last two bytes are both zero is rejected; e.g. a tail of 0x12
                // 0x00 passes and 0x00 0x00 does not.
                if (filebytes[filesize - 1] == 0 && filebytes[filesize - 2] == 0)
                {
                    var message = $"end of the file is \"0x0000\".";
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new FormatException(message);
                }
            }
            catch (Exception exception)
            {
                throw new JigCustomException(exception);
            }

            try
            {
                // The update request carries the file path, not the bytes read during validation,
                // and Judge is set to "finished|error" in the response definition passed along
                // with it.
                JigLogManager.Instance.SetInfoAsync($"Transfer EM Boot firmware.");
                //---Diag Execution---
                var diagReqData = new DiagIf.UpdateDriveFirmwareRequestData()
                {
                    EmBootFirmware = filepath
                };

                //Jsonの定義かDiag実行時に実施する
                var diagRespData = new JigJsonDiag.ResponseData()
                {
                    Judge = "finished|error"  //"finished" など
                };

                var diagResData = await DiagIf.UpdateDriveFirmware(diagReqData, diagRespData);

                // The sense code message is built before the status check so it can be added to
                // the NG dialog if the update reports DiagErrorStatus.
                var senseCodeMessage = JigNgDialogMsgMaker.Drive.SenseCode((diagResData.SenseKey, diagResData.Asc, diagResData.Ascq));

                try
                {
                    if (diagResData.Status.Equals(DiagErrorStatus))
                    {
                        JigLogManager.Instance.SetErrorAsync($"Update Result Error.");
                        throw new ArgumentException($"Update Result Error.");
                    }
                }
                catch (Exception exception)
                {
                    JigCustomException customException = new JigCustomException(exception, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.CommandResponseStatusNg);
                    customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(UpdateDriveFirmware)));
                    var responseMessage = JigNgDialogMsgMaker.Diag.GetDiagCommandResponse(JigStoreCmdResponse.Diag.UpdateDriveFirmwareVersion.Data, diagResData.Status, diagResData.ErrorCode);
                    customException.AddNgDialogIndividualMessage(responseMessage, true);
                    customException.AddNgDialogIndividualMessage(senseCodeMessage.Item1, senseCodeMessage.Item2, true);
                    throw customException;
                }
            }
            catch (JigCustomException)
            {
                // A JigCustomException already carries the command name and dialog messages, so it
                // is rethrown unchanged; any other exception is wrapped plainly.
                throw;
            }
            catch (Exception exception)
            {
                throw new JigCustomException(exception);
            }

            JigLogManager.Instance.SetInfoAsync($"Wait 1000ms.");
            // The one-second pause separates the firmware update from the INQUIRY read below.
            await Task.Delay(1000);

            try
            {
                JigLogManager.Instance.SetInfoAsync($"Check inquiry after writing EM Boot firmware.");
                var cdb = new Inquiry();
                var cdbReqData = cdb.GetRequestCdbData(InquriyDataSize);
                var diagReqData = CdbRequestToDiagRequest(cdbReqData);
                var diagResData = await DiagIf.TransportDriveAtapiCommand(diagReqData);

                // OPU＋FW のアルマイト番号(ASCII 10C)と、バンドル時に設定している、日付と機種知識を入れた判別用文字列が連結した情報
                // 8451S_20191029_BD79A
                ASCIIEncoding ascii = new ASCIIEncoding();
                // The INQUIRY response is parsed twice from the same TransferData, once for the
                // firmware version bytes and once for the inquiry bytes, each decoded as ASCII.
                string fwversion = ascii.GetString(cdb.ExtractResponseCdbData(diagResData.TransferData).FwVersionData.ResultData);
                var inquiryString = ascii.GetString(cdb.ExtractResponseCdbData(diagResData.TransferData).InquiryData.ResultData) + fwversion; //Result top 4 byte "SONY"
                // The expected value is the first FirmFile entry of resData, not reqData, followed
                // by GetInquiryFwMode(); it is compared with the inquiry text joined to the
                // firmware version.
                var writeFirmFileName = resData[FirmFile].Spec.First() + GetInquiryFwMode();

                JigLogManager.Instance.SetInfoAsync($"##### Inquiry : {inquiryString} SPEC[Inquiry: {resData[FirmFile].Spec.First()} FW Mode: {GetInquiryFwMode()}]");
                // The comparison is exact and ordinal. On a mismatch the method logs and returns
                // normally, and on a match it falls through and also completes, so a mismatch
                // alone does not fail the write.
                if (!(inquiryString.Equals(writeFirmFileName)))
                {
                    try
                    {
                        var message = $"Firmware versions do not match. But continue. target version : {writeFirmFileName}";
                        JigLogManager.Instance.SetInfoAsync(message);
                        return;
                    }
                    catch (Exception exception)
                    {
                        JigCustomException jigCustomException = new JigCustomException(exception, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                        jigCustomException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        var ret = JigNgDialogMsgMaker.Common.SpecJudge("Inquiry", inquiryString ?? string.Empty, writeFirmFileName ?? string.Empty);
                        jigCustomException.AddNgDialogIndividualMessage(ret.Item1, ret.Item2, true);
                        throw jigCustomException;
                    }
                }
            }
            catch (Exception exception)
            {
                // Transport or parsing failures in the INQUIRY step, including a missing FirmFile
                // key in resData, are wrapped here.
                throw new JigCustomException(exception);
            }
        }
    }
}
