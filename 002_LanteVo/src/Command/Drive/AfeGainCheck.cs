/*
 * Checks one disc medium's AFE gain through the drive's diagnostic ATAPI transport. Setup must run
 * first. It stores a per-media table of request data holding each medium's examine LBA.
 * RequestAndResponse takes the first media name in its input and looks up that medium's LBA. It
 * then runs three steps in order: a READ(10) at that LBA, a GET AFE GAIN whose result status must
 * equal ResultOk, and, for media names matching none of the three patterns, a second READ(10) at
 * LBA 0. Every call stores one OK/NG record in the drive data log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using ReadCdb	= LanteVo.Command.Cdb.Read;
using GetAfeGainCdb = LanteVo.Command.Cdb.GetAfeGain;

namespace LanteVo.Command.Drive
{
    internal class AfeGainCheck : DriveBase
    {
        #region ### private consts ###
        /// <summary>
        /// The patterns have no anchors, so each matches anywhere in the media name, and
        /// Regex.IsMatch is case-sensitive.
        /// </summary>
        private const string MediaBdRomTl = @".*BD-ROM.*TL.*";
        private const string MediaBdRomDl66Gb = @".*BD-ROM.*DL_66GB.*";
        /// <summary>
        /// "BD-R" here is followed by ".*", so this pattern also matches BD-RE or BD-ROM names that
        /// contain TL or QL later in the name.
        /// </summary>
        private const string MediBdBdxl = @".*BD-R.*(TL|QL).*";
        #endregion ### private consts ###

        #region ### Private fields ###
        /// <summary>  Created request data dictionary. </summary>
        private Dictionary<string, RequestAfeGainCheck> mediaDic;

        /// <summary>
        /// Both READ(10) requests use this same two-byte transfer length field.
        /// </summary>
        private readonly byte[] read10TransferLength = { 0x00, 0x10 };
        /// <summary>
        /// Four zero bytes make the logical block address 0x00000000 for the second read.
        /// </summary>
        private readonly byte[] read10InnermostCircumferenceL0 = new byte[4];
        #endregion ### Private fields ###

        #region ### Constructors ###
        public AfeGainCheck(DiagCommand diagCommand) : base(diagCommand)
        {
            // Starting with an empty table means a call to RequestAndResponse before Setup fails
            // with the "no standard value" FormatException, not a null reference.
            mediaDic = new Dictionary<string, RequestAfeGainCheck>();
        }
        #endregion ### Constructors ###
        #region ### Public methods ###

        public async Task Setup(Dictionary<string, RequestAfeGainCheck> reqData, Dictionary<string, RequestData> resData)
        {
            var className = GetType().Name;
            var funcName = nameof(Setup);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // The caller's dictionary object itself is held. Later changes the caller makes to
                // it are seen here.
                mediaDic = reqData;

                // This completes immediately and only keeps the method awaitable like the other
                // Setup handlers.
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            var className = GetType().Name;
            var funcName = nameof(RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            // The record is built before the try so the finally block can store it whether the
            // check passes or fails. If reqData is empty, First throws here, outside the try, so
            // no record is stored and the exception is not wrapped.
            var dataLogResult = new DriveFtDataLog.StoreProcess { KeyName = $"AFEGain_{reqData.Keys.First()}", KeyType = "[N/A]", Value = "OK" };

            try
            {
                // Only the first entry of reqData is used, and it must also be a key in the table
                // from Setup.
                var mediaName = reqData.Keys.First();

                if (!mediaDic.ContainsKey(mediaName))
                {
                    throw new FormatException("There is no standard value");
                }

                var mediaData = mediaDic[mediaName];
                // A medium listed in the table but without an examine LBA is rejected before any
                // drive command is sent.
                if (mediaData.ExamineLba == null)
                {
                    throw new FormatException($" There is no specification value of {mediaName}.");
                }

                var examineLbaBytes = mediaData.ExamineLba.HexChange2Byte();
                JigLogManager.Instance.SetInfoAsync($"LBA : [{examineLbaBytes.ToByteString()}]");

                // Read10 cdb.
                var read10 = new ReadCdb();
                var read10Request = new ReadCdb.RequestData
                {
                    LogicalBlockAddress = examineLbaBytes,
                    TransferLength = read10TransferLength
                };
                // GetRequestCdbData returns the request with its CDB filled in, so the variable is
                // reassigned before conversion.
                read10Request = read10.GetRequestCdbData(read10Request);
                var read10ReqDiag = CdbRequestToDiagRequest(read10Request);
                // The read's response is not inspected. Only an exception from the transport stops
                // the sequence here.
                await DiagIf.TransportDriveAtapiCommand(read10ReqDiag);

                // Get AFE Gain.
                var getAfeGainCdb = new GetAfeGainCdb();
                var getAfeGainRequest = getAfeGainCdb.GetRequestCdbData();
                var getAfeGainReqDiag = CdbRequestToDiagRequest(getAfeGainRequest);
                var getAfeGainResDiag = await DiagIf.TransportDriveAtapiCommand(getAfeGainReqDiag);
                // Status and gain bytes both come from this one response payload.
                var getAfeGainResult = getAfeGainCdb.ExtractResponseCdbData(getAfeGainResDiag.TransferData);
                var resultStatus = getAfeGainResult.ResultData.ResultData;
                var afeGainData = getAfeGainResult.AfeDataData.ResultData;

                // The status bytes must equal ResultOk byte for byte. Any other status fails the
                // check before the gain is logged.
                if (!resultStatus.SequenceEqual(ResultOk))
                {
                    // The throw is caught at once so it can be wrapped in a JigCustomException
                    // carrying the CDB command type, the response-NG category and the NG dialog
                    // messages. The outer catch then wraps it again and marks the record NG.
                    try
                    {
                        var errMsg = $"GET AFE GAIN command error. Result: {resultStatus.ToByteString()}";
                        JigLogManager.Instance.SetErrorAsync(errMsg);
                        throw new FormatException(errMsg);
                    }
                    catch (Exception ex)
                    {
                        var jigEx = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jigEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jigEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (cdbNgMsg, cdbNgData) = JigNgDialogMsgMaker.Drive.CdbCommandResult(resultStatus);
                        jigEx.AddNgDialogIndividualMessage(cdbNgMsg, cdbNgData, true);
                        throw jigEx;
                    }
                }

                // Gain data is appended to the AFE gain log only after a good status.
                DriveAfeGainLog.Instance.SaveAppend(mediaName, afeGainData);
                JigLogManager.Instance.SetInfoAsync($"AFE Gain Data : [{afeGainData.ToByteString()}]");

                /* Dummy read10, InnermostCircumferenceL0. LBA: 0x00000000
                 * Not for BD-ROM(TL, DL 66GB) and BDXL media. */
                if (!Regex.IsMatch(mediaName, MediaBdRomTl) &&
                    !Regex.IsMatch(mediaName, MediaBdRomDl66Gb) &&
                    !Regex.IsMatch(mediaName, MediBdBdxl))
                {
                    // This extra read runs only for media outside the three patterns. It reuses
                    // the shared transfer length, and its response is ignored.
                    var read101 = new ReadCdb();
                    var read10Request1 = new ReadCdb.RequestData
                    {
                        LogicalBlockAddress = read10InnermostCircumferenceL0,
                        TransferLength = read10TransferLength
                    };
                    read10Request1 = read101.GetRequestCdbData(read10Request1);
                    var read10ReqDiag1 = CdbRequestToDiagRequest(read10Request1);
                    await DiagIf.TransportDriveAtapiCommand(read10ReqDiag1);
                }
            }
            catch (Exception ex)
            {
                // Every failure after the record exists marks it NG: a missing table entry, a
                // missing LBA, a transport error or a bad status.
                dataLogResult.Value = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Exactly one record per call is stored, holding OK or NG.
                DriveFtDataLog.Instance.Store(dataLogResult);
            }
        }
        #endregion
    }
}
