/*
 * Measures disc eccentricity on the drive and checks it against the Max limit in resData, with
 * optional auto-retry. Each attempt runs these steps in order: a VU seek to psn, tracking servo
 * off, spindle on, a 500 ms wait for rotation, the eccentricity measurement, and a final seek back
 * to psn. Every step goes through CdbRequestToDiagRequest and DiagIf.TransportDriveAtapiCommand.
 * Any failure inside an attempt is retried while auto-retry is on, for at most three attempts;
 * otherwise it is rethrown. The eccentricity and servo-stop data-log entries are stored in finally
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using static LanteVo.Common.JigCustomException;
using static LanteVo.Common.JigNgDialogMsgMaker;

namespace LanteVo.Command.Drive
{
    internal class DvdEccentricCheck : DriveBase
    {
        #region Constant
        /// <summary>
        /// The loop checks retryCount &gt; AutoRetryMax at the top. Attempts therefore run at
        /// retryCount 0, 1 and 2, and the third failure raises the retry error.
        /// </summary>
        private const Int32 AutoRetryMax = 2;

        private const string ResponseKeyName = "Eccentricity";
        #endregion

        #region Variable
        private Byte pause = 0x00;

        private Byte speed = 0x04;

        /// <summary>
        /// The same position is used for the first and the final seek, so each attempt ends where
        /// it started.
        /// </summary>
        private Byte[] psn = { 0x00, 0x03, 0x00, 0x00 };

        private Byte sw = 0x01;

        private Byte[] rpm = { 0x07, 0xD0 };

        #endregion
        #region Public Method
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="diagCommand">Diag.Command.</param>
        public DvdEccentricCheck(DiagCommand diagCommand) : base(diagCommand)
        {

        }
        #endregion

        #region Private Method
        /// <summary>
        /// Request and Response processing.
        /// </summary>
        /// <param name="reqData">Request data.</param>
        /// <param name="resData">Response data.</param>
        /// <returns>void.</returns>
        public async Task RequestAndResponse(Dictionary<string, AutoRetryRequestData> reqData, Dictionary<string, ResponseDvdEccentricCheck> resData)
        {
            // Counts failed attempts. It is only incremented when auto-retry is on.
            UInt32 retryCount = 0;
            string cname = this.GetType().Name;
            string mname = "RequestAndResponse";

            JigLogManager.Instance.SetInfoAsync($"{cname}.{mname} Start");

            // Both entries start at "-" and are overwritten by each attempt. finally stores
            // whatever the last attempt left.
            DriveDataLog.StoreProcess eccCheckDataLog = new DriveDataLog.StoreProcess()
            {
                KeyName = "DVD_EccCheck",
                KeyType = "[um]",
                Value = "-"
            };

            DriveDataLog.StoreProcess servoStopDataLog = new DriveDataLog.StoreProcess()
            {
                KeyName = "ServoStop",
                KeyType = "[---]",
                Value = "-"
            };

            // Used for the retry-limit dialog entry. It is replaced only when a measurement
            // exceeds Max; if every attempt failed for another reason, the dialog gets the entry
            // built here.
            var spec = JigNgDialogMsgMaker.Common.SpecJudge(string.Empty, string.Empty, string.Empty);
            try
            {
                var isAutoRetry = reqData["AutoRetry"].IsAutoRetry;

                while (true)
                {
                    if (isAutoRetry && retryCount > AutoRetryMax)
                    {
                        string message = $"Auto Retry Error. [RetryCount : {retryCount} / AutoRetry : {isAutoRetry}]";
                        JigLogManager.Instance.SetErrorAsync(message);
                        // Throwing and catching here gives the JigCustomException a real
                        // ArgumentException as its inner exception. This throw happens outside the
                        // per-attempt try, so it is not retried.
                        try
                        {
                            throw new ArgumentException(message);
                        }
                        catch (Exception ex)
                        {
                            var exception = new JigCustomException(ex, CommandType.MoseDiag, NgTypeIndex.SpecNg);
                            exception.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            exception.AddNgDialogIndividualMessage(spec.Item1, spec.Item2, true);
                            throw exception;
                        }
                    }

                    try
                    {
                        JigLogManager.Instance.SetInfoAsync("VU SEEK. PSN : " + psn.ToByteString());
                        var cdbVuSeek = new VuSeek();
                        var reqVuSeek = new VuSeek.RequestData
                        {
                            Speed = speed,
                            Pause = pause,
                            PsnMsf = psn
                        };

                        reqVuSeek = cdbVuSeek.GetRequestCdbData(reqVuSeek);
                        var diagReqVuSeek = CdbRequestToDiagRequest(reqVuSeek);
                        await DiagIf.TransportDriveAtapiCommand(diagReqVuSeek);

                        JigLogManager.Instance.SetInfoAsync("TRK OFF.");
                        try
                        {
                            // If the servo command fails, "NG" is recorded and the original
                            // exception is replaced by an ArgumentException. The attempt's catch
                            // then handles it like any other failure.
                            TrackServo ts = new TrackServo();
                            var reqTs = new TrackServo.RequestData
                            {
                                ModeA = TrackServo.RequestData.ModeAType.OFF,
                                ModeB = TrackServo.RequestData.ModeBType.Continuously
                            };

                            reqTs = ts.GetRequestCdbData(reqTs);
                            var diagReqTs = CdbRequestToDiagRequest(reqTs);
                            await DiagIf.TransportDriveAtapiCommand(diagReqTs);
                            servoStopDataLog.Value = "OK";
                        }
                        catch
                        {
                            servoStopDataLog.Value = "NG";
                            throw new ArgumentException("TRK OFF fail.");
                        }


                        JigLogManager.Instance.SetInfoAsync("SPINDLE CAV ON. 2000rpm");
                        var setSpindle = new SetSpindle();
                        var reqSpindle = new SetSpindle.RequestData()
                        {
                            Sw = sw,
                            Rpm = rpm
                        };

                        reqSpindle = setSpindle.GetRequestCdbData(reqSpindle);
                        var diagReqSpindle = CdbRequestToDiagRequest(reqSpindle);
                        await DiagIf.TransportDriveAtapiCommand(diagReqSpindle);

                        JigLogManager.Instance.SetInfoAsync("Wait 500ms for rotation.");
                        // Gives the spindle time to rotate before the measurement command is sent.
                        await Task.Delay(500);

                        JigLogManager.Instance.SetInfoAsync("Measure Eccentricity.");
                        var measureEcc = new MeasureEccentricity();
                        var reqMeasureEcc = measureEcc.GetRequestCdbData();
                        var diagReqMeasureEcc = CdbRequestToDiagRequest(reqMeasureEcc);
                        var res = await DiagIf.TransportDriveAtapiCommand(diagReqMeasureEcc);
                        var resMeasureEcc = measureEcc.ExtractResponseCdbData(res.TransferData);
                        // The result code is compared byte-for-byte with ResultOk. It is also
                        // decoded as ASCII, but only for the log message.
                        var result = (resMeasureEcc.ResultData.ResultData);
                        string message = $"Eccentricity Command Result. [Result : {Encoding.ASCII.GetString(result)}]";
                        // check command result.
                        if (!result.SequenceEqual(ResultOk))
                        {
                            // The command-error JigCustomException is thrown inside the attempt
                            // try, so with auto-retry on it is caught and retried like a spec
                            // failure.
                            try
                            {
                                JigLogManager.Instance.SetErrorAsync("NG " + message);
                                throw new FormatException("NG " + message);
                            }
                            catch (Exception ex)
                            {
                                var exception = new JigCustomException(ex, CommandType.CDB, NgTypeIndex.CommandResponseDataNg);
                                exception.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                exception.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);

                                var (command, specResult) = JigNgDialogMsgMaker.Drive.CdbCommandResult(result);
                                exception.AddNgDialogIndividualMessage(command, specResult, true);

                                throw exception;
                            }
                        }
                        JigLogManager.Instance.SetInfoAsync(message);

                        // Two measurement bytes combined big-endian: { 0x00, 0x64 } gives 100. The
                        // value is logged before it is judged.
                        int eccValue = (resMeasureEcc.MesurementResultData.ResultData[0] << 8) + resMeasureEcc.MesurementResultData.ResultData[1];
                        eccCheckDataLog.Value = eccValue.ToString();
                        message = $"Measure Eccentricity {eccValue} [SPEC Max {resData[ResponseKeyName].Max}]";
                        // A value equal to Max passes. Int32.Parse throws if Max is empty or
                        // non-numeric; that happens inside the attempt, so it counts as a failed
                        // attempt.
                        if (eccValue > Int32.Parse(resData[ResponseKeyName].Max))
                        {
                            spec = JigNgDialogMsgMaker.Common.SpecJudge(ResponseKeyName, eccValue.ToString(), $"Max {resData[ResponseKeyName].Max}");
                            JigLogManager.Instance.SetErrorAsync("NG " + message);
                            throw new ArgumentException("NG " + message);
                        }
                        else
                        {
                            JigLogManager.Instance.SetInfoAsync(message);
                        }

                        // Seeks back to psn only after a passing measurement, then the method
                        // returns.
                        JigLogManager.Instance.SetInfoAsync("VU SEEK. PSN : " + psn.ToByteString());
                        var cdbVuSeekEnd = new VuSeek();
                        var reqVuSeekEnd = new VuSeek.RequestData
                        {
                            Speed = speed,
                            Pause = pause,
                            PsnMsf = psn
                        };

                        reqVuSeekEnd = cdbVuSeekEnd.GetRequestCdbData(reqVuSeekEnd);
                        var diagReqVuSeekEnd = CdbRequestToDiagRequest(reqVuSeekEnd);
                        await DiagIf.TransportDriveAtapiCommand(diagReqVuSeekEnd);
                        // Leaves the loop on success. finally still stores both data-log entries.
                        return;
                    }
                    catch
                    {
                        // Catches every failure of the attempt, whatever step it came from.
                        if (isAutoRetry)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Auto Retry Execute. [RetryCount : {retryCount} -> {retryCount + 1}]");
                            retryCount++;
                        }
                        else
                        {
                            JigLogManager.Instance.SetErrorAsync($"Auto Retry Error. [RetryCount : {retryCount} / AutoRetry : {isAutoRetry}]");
                            // The bare throw rethrows the original exception, which the outer
                            // catch then wraps.
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Called on any failure that leaves the loop, before the exception is wrapped in a
                // JigCustomException.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and failure, storing the last eccentricity and servo-stop
                // values.
                DriveDataLog.Instance.Store(eccCheckDataLog);
                DriveDataLog.Instance.Store(servoStopDataLog);
            }
        }

        #endregion
    }
}
