/*
 * Runs an optical-drive IOP check. It sends two VuInit CDBs, then one GetViop measurement CDB
 * through DiagIf, decodes seven two-byte readings (one OP temperature, three IOP and three dIOP
 * values) and judges each against the Min/Max bounds in resData. The request's CheckType picks the
 * stage. "El" uses the Electricity bounds and short BD waits. "Ft" uses the Ft bounds and longer
 * BD waits, and also stores the IOP and dIOP readings in JigStoreCmdResponse.Drive. Every reading
 * is written into the dataLogDic instance field, and the finally block flushes that field to the
 * EL or FT data log, so values measured before a failure still reach the log.
 */
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// IOP Check command class.
    /// </summary>
    class IopCheck : DriveBase
    {
        /// <summary>
        /// Time out value.
        /// </summary>
        private const int TimeOut = 60000;

        /// <summary>
        /// Key value of check type.
        /// </summary>
        private const string CheckType = "CheckType";

        /// <summary>
        /// Index of check type.
        /// </summary>
        private const int TypeIndex = 0;

        /// <summary>
        /// EL measuring.
        /// </summary>
        private const string TypeEl = "El";

        /// <summary>
        /// FT measuring.
        /// </summary>
        private const string TypeFt = "Ft";

        /// <summary>
        /// BD EX2 IOP key.
        /// </summary>
        private const string BdEx2Iop = "BD_EX2_IOP";
        /// <summary>
        /// BD EX2 dIOP key.
        /// </summary>
        private const string BdEx2dIop = "BD_EX2_dIOP";
        /// <summary>
        /// DVD IOP key.
        /// </summary>
        private const string DvdIop = "DVD_IOP";
        /// <summary>
        /// DVD dIOP key.
        /// </summary>
        private const string DvddIop = "DVD_dIOP";
        /// <summary>
        /// BD SL IOP key.
        /// </summary>
        private const string BdSlIop = "BD_SL_IOP";
        /// <summary>
        /// BD SL dIOP key.
        /// </summary>
        private const string BdSldIop = "BD_SL_dIOP";
        /// <summary>
        /// Optical drive temperature key.
        /// </summary>
        private const string OpTemp = "OpTemp";

        /// <summary>
        /// Data Log key type.
        /// </summary>
        private enum DataLogKey
        {
            /// <summary>
            /// In the shown code these members only serve as keys of dataLogDic. UpdataDataLog
            /// walks the dictionary, not this enum, and the dictionary lists BD EX2 first, so these
            /// numeric values do not decide the order of the logged rows.
            /// </summary>
            IopBdSl = 0,
            IopBdEx2,
            IopDvd,
            DIopBdSl,
            DIopBdEx2,
            DIopDvd,
            IopTemp,
        }

        /// <summary>
        /// The dictionary with responsive Key and Value of Data log.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            //              Key(Idx)                  {Key         , Key type, Value}
            { DataLogKey.IopBdEx2 , new string[]{"IOP(BDEX2)"   , "[dec]"   , "-" } },
            { DataLogKey.IopDvd   , new string[]{"IOP(DVD)"     , "[dec]"   , "-" } },
            { DataLogKey.IopBdSl  , new string[]{"IOP(BDSL)"    , "[dec]"   , "-" } },
            { DataLogKey.DIopBdEx2, new string[]{"dIOP(BDEX2)"  , "[dec]"   , "-" } },
            { DataLogKey.DIopDvd  , new string[]{"dIOP(DVD)"    , "[dec]"   , "-" } },
            { DataLogKey.DIopBdSl , new string[]{"dIOP(BDSL)"   , "[dec]"   , "-" } },
            { DataLogKey.IopTemp  , new string[]{"IOP_OPTemp"   , "[dec]"   , "-" } },
        };

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="diagCommand">Specify the DiagCommand instance.</param>
        public IopCheck(DiagCommand diagCommand) : base(diagCommand)
        {

        }

        /// <summary>
        /// Request and response(IopCheck)
        /// </summary>
        /// <param name="reqData">request parameter</param>
        /// <param name="resData">response parameter</param>
        public async System.Threading.Tasks.Task RequestAndResponse(
            Dictionary<string, JigJsonDrive.RequestData> reqData,
            Dictionary<string, JigJsonDrive.ResponseIopCheck> resData)
        {
            // The class and method names frame a Start/End pair of debug lines. The End line is
            // written in the finally block, so it appears whether the check passes, fails a spec
            // or throws.
            string className = GetType().Name;
            string funcName = nameof(RequestAndResponse);
            JigLogManager.Instance.SetDebugAsync(
                className + "." + funcName + " Start");

            // Every exception raised inside this block is caught below, where the retry holder is
            // updated and the exception is wrapped again, including JigCustomException instances
            // built here. The finally block then reads reqData[CheckType] a second time to pick
            // the data log, so the log target always matches the branch that ran.
            try
            {
                // errorMessage gathers the NG text of each failed judgement and is concatenated
                // into one exception message. errmsg gathers the matching (Item1, Item2) pairs
                // from SpecJudge, which become one NG dialog line each.
                var errorMessage = new List<string>();
                var errmsg = new List<ValueTuple<string, string>>();

                // Log Datainitialize
                foreach (var item in dataLogDic)
                {
                    // Index 2 is the Value column. dataLogDic belongs to the instance, so values
                    // from an earlier call on the same object would stay in it. Resetting every
                    // value to "-" means that a run which fails before a reading is decoded logs
                    // "-" for that key instead of a stale number.
                    item.Value[2] = "-";
                }

                // CDB Command processing of command completion permission is performed.
                JigLogManager.Instance.SetInfoAsync(
                    "VU Command receiving permit.");
                // The two VuInit CDBs, First and then Second, are sent before any measurement and
                // before the check type is examined. An unknown check type therefore still sends
                // both. Their responses are discarded, so only an exception from the transport
                // stops the flow here.
                VuInit vuInit = new VuInit();

                var cdbReq1_2 = vuInit.GetRequestCdbData(VuInit.CdbName.First);
                var driveReq1_2 = CdbRequestToDiagRequest(cdbReq1_2);
                await DiagIf.TransportDriveAtapiCommand(driveReq1_2);

                var cdbReq1_3 = vuInit.GetRequestCdbData(VuInit.CdbName.Second);
                var driveReq1_3 = CdbRequestToDiagRequest(cdbReq1_3);
                await DiagIf.TransportDriveAtapiCommand(driveReq1_3);
                
                // The reqData indexer throws KeyNotFoundException when the "CheckType" entry is
                // missing. A null Spec gives a null checkType through the ?. operator, which
                // matches neither stage and reaches the "Check type is not set." branch.
                var checkType = reqData[CheckType].Spec?[TypeIndex];

                // String equality here is ordinal and case-sensitive, so "el" or "EL" does not
                // select this branch and ends in the ArgumentException.
                if (checkType == TypeEl)
                {
                    // 電気調整
                    JigLogManager.Instance.SetInfoAsync
                        ("Electry Adjustment.");

                    // Get IOP
                    JigLogManager.Instance.SetInfoAsync(
                        "Get IOP.");
                    // The electric stage asks for IOP measurement on all three media (BD EX2, DVD
                    // and BD SL) with waits of 9, 5 and 9. The FT stage sends the same request
                    // with 200 in place of both BD waits.
                    GetViop getIop = new GetViop();

                    var cdbReq1_4 = new GetViop.RequestData()
                    {
                        Mode = GetViop.ModeType.MEASURE_IOP,
                        Media = GetViop.MediaType.BDEX2_DVD_BDSL,
                        WaitBd = 9,
                        WaitDvd = 5,
                        WaitBd2 = 9
                    };
                    // GetRequestCdbData returns the request filled in for the CDB, and the local
                    // is replaced by it before it is turned into a diag request.
                    cdbReq1_4 = getIop.GetRequestCdbData(cdbReq1_4);
                    var driveReq1_4 = CdbRequestToDiagRequest(cdbReq1_4);
                    var driveRes1_4 = await DiagIf.TransportDriveAtapiCommand(driveReq1_4);
                    // The raw TransferData is split into a status block (ResultData) and one block
                    // per reading. Each reading block is decoded below from its first two bytes.
                    var cdbRes1_4 = getIop.ExtractResponseCdbData(driveRes1_4.TransferData);
                    // The first two status bytes are shown as hex for the log. For example, bytes
                    // 0x00 and 0x01 give "Get IOP Result : 0001". The indexing assumes the status
                    // block holds at least two bytes.
                    string msg1_4 = "Get IOP Result : "
                        + cdbRes1_4.ResultData.ResultData[0].ToString("X2")
                        + cdbRes1_4.ResultData.ResultData[1].ToString("X2");
                    // Any status that differs byte-for-byte from ResultOk stops the check before
                    // any reading is judged. A FormatException is thrown and caught straight away
                    // only so that it can be wrapped. The wrapper is tagged CDB /
                    // CommandResponseDataNg, and it gets the transport command's name, the drive
                    // CDB name and a line built from the status bytes as dialog messages.
                    if (!cdbRes1_4.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        try
                        {
                            JigLogManager.Instance.SetErrorAsync("NG " + msg1_4);
                            throw new FormatException("NG " + msg1_4);
                        }
                        catch (Exception e)
                        {
                            var customEx = new JigCustomException(
                            e,
                            JigCustomException.CommandType.CDB,
                            JigCustomException.NgTypeIndex.CommandResponseDataNg);
                            customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(
                                typeof(TransportDriveAtapiCommand)));
                            customEx.AddNgDialogIndividualMessage(
                                JigNgDialogMsgMaker.Drive.CdbCommandName.Item1,
                                JigNgDialogMsgMaker.Drive.CdbCommandName.Item2,
                                true);
                            var result = JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbRes1_4.ResultData.ResultData);
                            customEx.AddNgDialogIndividualMessage(
                                result.Item1,
                                result.Item2,
                                true);
                            throw customEx;
                        }
                    }
                    // The status check passed, so all seven readings below are judged and logged.
                    // None of them throws on its own, which lets every NG item be reported
                    // together.
                    JigLogManager.Instance.SetInfoAsync(
                        "OK " + msg1_4);

                    //--Spec Judge--//
                    // OP Temp
                    bool isNg1 = false;
                    // The temperature is a big-endian 16-bit value cast to short, so readings of
                    // 0x8000 and above become negative. For example, bytes 0x00,0x2D give 45, and
                    // bytes 0xFF,0xF6 give 65526, which is cast to -10.
                    short optemp = (short)((cdbRes1_4.OpTempData.ResultData[0] << 8) + cdbRes1_4.OpTempData.ResultData[1]);
                    // The value is stored in the data log before it is judged, so the log shows
                    // the reading even when the judgement fails.
                    dataLogDic[DataLogKey.IopTemp][2] = optemp.ToString();
                    // The resData indexer throws KeyNotFoundException if the "OpTemp" entry is
                    // absent. A null or empty bound skips that side of the check. Bound text that
                    // short.Parse cannot read, or that falls outside short, throws, and the outer
                    // catch reports it as a failure.
                    var elecMax1 = resData[OpTemp].ElectricityMax;
                    if (!string.IsNullOrEmpty(elecMax1))
                    {
                        // Comparisons are strict, so a reading equal to a bound passes. With Max
                        // "60", a reading of 60 is OK and 61 is NG.
                        isNg1 |= (optemp > short.Parse(elecMax1));
                    }
                    var elecMin1 = resData[OpTemp].ElectricityMin;
                    if (!string.IsNullOrEmpty(elecMin1))
                    {
                        isNg1 |= (optemp < short.Parse(elecMin1));
                    }
                    // For logging message.
                    var spec1 = $"OP Temp {optemp}deg. [SPEC: Min {elecMin1}deg. Max {elecMax1}deg.]";
                    // An NG result is only logged and recorded here. The exception is raised once,
                    // after all seven readings, with every failed item in judgement order.
                    if (isNg1)
                    {
                        spec1 = "NG " + spec1;
                        JigLogManager.Instance.SetErrorAsync(spec1);
                        errorMessage.Add(spec1);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "OP Temp",
                                $"{optemp}deg.",
                                $"Min {elecMin1}deg. Max {elecMax1}deg."));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec1);
                    }

                    // BD EX2 IOP
                    bool isNg2 = false;
                    // IOP readings are decoded as unsigned 16-bit values from 0 to 65535. For
                    // example, bytes 0x01,0x2C give 300 mA. Their bounds go through ushort.Parse,
                    // so a negative bound string throws instead of being compared.
                    ushort iopBdEx2 = (ushort)((cdbRes1_4.BdViopData.ResultData[0] << 8) + cdbRes1_4.BdViopData.ResultData[1]);
                    dataLogDic[DataLogKey.IopBdEx2][2] = iopBdEx2.ToString();
                    var elecMax2 = resData[BdEx2Iop].ElectricityMax;
                    if (!string.IsNullOrEmpty(elecMax2))
                    {
                        isNg2 |= (iopBdEx2 > ushort.Parse(elecMax2));
                    }
                    var elecMin2 = resData[BdEx2Iop].ElectricityMin;
                    if (!string.IsNullOrEmpty(elecMin2))
                    {
                        isNg2 |= (iopBdEx2 < ushort.Parse(elecMin2));
                    }
                    // For logging message.
                    var spec2 = $"BD EX2 IOP {iopBdEx2}mA [SPEC: Min {elecMin2}mA Max {elecMax2}mA]";
                    if (isNg2)
                    {
                        spec2 = "NG " + spec2;
                        JigLogManager.Instance.SetErrorAsync(spec2);
                        errorMessage.Add(spec2);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "BD EX2 IOP",
                                $"{iopBdEx2}mA",
                                $"Min {elecMin2}mA Max {elecMax2}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec2);
                    }

                    // DVD IOP
                    bool isNg3 = false;
                    // The DVD IOP is decoded, logged and judged the same way as the BD EX2 IOP,
                    // but from DvdViopData and against the DVD_IOP bounds.
                    ushort iopDvd = (ushort)((cdbRes1_4.DvdViopData.ResultData[0] << 8) + cdbRes1_4.DvdViopData.ResultData[1]);
                    dataLogDic[DataLogKey.IopDvd][2] = iopDvd.ToString();
                    var elecMax3 = resData[DvdIop].ElectricityMax;
                    if (!string.IsNullOrEmpty(elecMax3))
                    {
                        isNg3 |= (iopDvd > ushort.Parse(elecMax3));
                    }
                    var elecMin3 = resData[DvdIop].ElectricityMin;
                    if (!string.IsNullOrEmpty(elecMin3))
                    {
                        isNg3 |= (iopDvd < ushort.Parse(elecMin3));
                    }
                    // For logging message.
                    var spec3 = $"DVD IOP {iopDvd}mA [SPEC: Min {elecMin3}mA Max {elecMax3}mA]";
                    if (isNg3)
                    {
                        spec3 = "NG " + spec3;
                        JigLogManager.Instance.SetErrorAsync(spec3);
                        errorMessage.Add(spec3);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "DVD IOP",
                                $"{iopDvd}mA",
                                $"Min {elecMin3}mA Max {elecMax3}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec3);
                    }

                    // BD SL IOP
                    bool isNg4 = false;
                    // The BD SL IOP is decoded from BdSlViopData and judged against the BD_SL_IOP
                    // bounds, using the same unsigned decoding and strict comparison.
                    ushort iopBdSl = (ushort)((cdbRes1_4.BdSlViopData.ResultData[0] << 8) + cdbRes1_4.BdSlViopData.ResultData[1]);
                    dataLogDic[DataLogKey.IopBdSl][2] = iopBdSl.ToString();
                    var elecMax4 = resData[BdSlIop].ElectricityMax;
                    if (!string.IsNullOrEmpty(elecMax4))
                    {
                        isNg4 |= (iopBdSl > ushort.Parse(elecMax4));
                    }
                    var elecMin4 = resData[BdSlIop].ElectricityMin;
                    if (!string.IsNullOrEmpty(elecMin4))
                    {
                        isNg4 |= (iopBdSl < ushort.Parse(elecMin4));
                    }
                    // For logging message.
                    var spec4 = $"BD SL IOP {iopBdSl}mA [SPEC: Min {elecMin4}mA Max {elecMax4}mA]";
                    if (isNg4)
                    {
                        spec4 = "NG " + spec4;
                        JigLogManager.Instance.SetErrorAsync(spec4);
                        errorMessage.Add(spec4);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "BD SL IOP",
                                $"{iopBdSl}mA",
                                $"Min {elecMin4}mA Max {elecMax4}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec4);
                    }

                    // BD EX2 dIOP
                    bool isNg5 = false;
                    // dIOP readings are signed. The two bytes are cast to short, so bytes
                    // 0xFF,0xFE give -2 mA, and bounds are read with short.Parse so they may be
                    // negative.
                    short iopBdEx2diop = (short)((cdbRes1_4.BddViopData.ResultData[0] << 8) + cdbRes1_4.BddViopData.ResultData[1]);
                    dataLogDic[DataLogKey.DIopBdEx2][2] = iopBdEx2diop.ToString();
                    var elecMax5 = resData[BdEx2dIop].ElectricityMax;
                    if (!string.IsNullOrEmpty(elecMax5))
                    {
                        isNg5 |= (iopBdEx2diop > short.Parse(elecMax5));
                    }
                    var elecMin5 = resData[BdEx2dIop].ElectricityMin;
                    if (!string.IsNullOrEmpty(elecMin5))
                    {
                        isNg5 |= (iopBdEx2diop < short.Parse(elecMin5));
                    }
                    // For logging message.
                    var spec5 = $"BD EX2 dIOP {iopBdEx2diop}mA [SPEC: Min {elecMin5}mA Max {elecMax5}mA]";
                    if (isNg5)
                    {
                        spec5 = "NG " + spec5;
                        JigLogManager.Instance.SetErrorAsync(spec5);
                        errorMessage.Add(spec5);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "BD EX2 dIOP",
                                $"{iopBdEx2diop}mA",
                                $"Min {elecMin5}mA Max {elecMax5}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec5);
                    }

                    // DVD dIOP
                    bool isNg6 = false;
                    // The DVD dIOP is decoded as signed from DvddViopData and judged against the
                    // DVD_dIOP bounds.
                    short iopDvddiop = (short)((cdbRes1_4.DvddViopData.ResultData[0] << 8) + cdbRes1_4.DvddViopData.ResultData[1]);
                    dataLogDic[DataLogKey.DIopDvd][2] = iopDvddiop.ToString();
                    var elecMax6 = resData[DvddIop].ElectricityMax;
                    if (!string.IsNullOrEmpty(elecMax6))
                    {
                        isNg6 |= (iopDvddiop > short.Parse(elecMax6));
                    }
                    var elecMin6 = resData[DvddIop].ElectricityMin;
                    if (!string.IsNullOrEmpty(elecMin6))
                    {
                        isNg6 |= (iopDvddiop < short.Parse(elecMin6));
                    }
                    // For logging message.
                    var spec6 = $"DVD dIOP {iopDvddiop}mA [SPEC: Min {elecMin6}mA Max {elecMax6}mA]";
                    if (isNg6)
                    {
                        spec6 = "NG " + spec6;
                        JigLogManager.Instance.SetErrorAsync(spec6);
                        errorMessage.Add(spec6);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "DVD dIOP",
                                $"{iopDvddiop}mA",
                                $"Min {elecMin6}mA Max {elecMax6}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec6);
                    }

                    // BD SL dIOP
                    bool isNg7 = false;
                    // The BD SL dIOP is the last signed reading. It is decoded from BdSldViopData
                    // and judged against the BD_SL_dIOP bounds.
                    short iopBdSldiop = (short)((cdbRes1_4.BdSldViopData.ResultData[0] << 8) + cdbRes1_4.BdSldViopData.ResultData[1]);
                    dataLogDic[DataLogKey.DIopBdSl][2] = iopBdSldiop.ToString();
                    var elecMax7 = resData[BdSldIop].ElectricityMax;
                    if (!string.IsNullOrEmpty(elecMax7))
                    {
                        isNg7 |= (iopBdSldiop > short.Parse(elecMax7));
                    }
                    var elecMin7 = resData[BdSldIop].ElectricityMin;
                    if (!string.IsNullOrEmpty(elecMin7))
                    {
                        isNg7 |= (iopBdSldiop < short.Parse(elecMin7));
                    }
                    // For logging message.
                    var spec7 = $"BD SL dIOP {iopBdSldiop}mA [SPEC: Min {elecMin7}mA Max {elecMax7}mA]";
                    if (isNg7)
                    {
                        spec7 = "NG " + spec7;
                        JigLogManager.Instance.SetErrorAsync(spec7);
                        errorMessage.Add(spec7);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "BD SL dIOP",
                                $"{iopBdSldiop}mA",
                                $"Min {elecMin7}mA Max {elecMax7}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec7);
                    }

                    // NG texts are appended with no separator, for example "NG OP Temp ...NG BD
                    // EX2 IOP ...". An ArgumentException carrying that text is thrown and caught
                    // only to be wrapped as MoseDiag / SpecNg, and each recorded SpecJudge pair is
                    // added as its own dialog message.
                    if (errorMessage.Count != 0)
                    {
                        var sb = new StringBuilder();
                        foreach (var item in errorMessage)
                        {
                            sb.Append(item);
                        }
                        try
                        {
                            throw new ArgumentException(sb.ToString());
                        }
                        catch (Exception e)
                        {
                            var customEx = new JigCustomException(
                            e,
                            JigCustomException.CommandType.MoseDiag,
                            JigCustomException.NgTypeIndex.SpecNg);
                            customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(
                                typeof(TransportDriveAtapiCommand)));
                            foreach (var item in errmsg)
                            {
                                customEx.AddNgDialogIndividualMessage(
                                    item.Item1,
                                    item.Item2,
                                    true);
                            }
                            throw customEx;
                        }
                    }
                }
                else if (checkType == TypeFt)
                {
                    // FT調整
                    JigLogManager.Instance.SetInfoAsync
                        ("FT Adjustment.");

                    // Get IOP
                    GetViop getIop = new GetViop();
                    // The FT stage follows the same steps as the electric stage. It differs in
                    // three ways: longer BD waits, FtMax and FtMin bounds, and copying each IOP
                    // and dIOP reading into JigStoreCmdResponse.Drive.
                    JigLogManager.Instance.SetInfoAsync(
                        "Get IOP.");

                    // Only the two BD waits differ from the electric request: 200 instead of 9.
                    // The DVD wait stays at 5.
                    var cdbReq1_4 = new GetViop.RequestData()
                    {
                        Mode = GetViop.ModeType.MEASURE_IOP,
                        Media = GetViop.MediaType.BDEX2_DVD_BDSL,
                        WaitBd = 200,
                        WaitDvd = 5,
                        WaitBd2 = 200
                    };
                    cdbReq1_4 = getIop.GetRequestCdbData(cdbReq1_4);
                    var driveReq1_4 = CdbRequestToDiagRequest(cdbReq1_4);
                    var driveRes1_4 = await DiagIf.TransportDriveAtapiCommand(driveReq1_4);
                    // The response is split into the same status and reading blocks as in the
                    // electric stage.
                    var cdbRes1_4 = getIop.ExtractResponseCdbData(driveRes1_4.TransferData);
                    string msg1_4 = "Get IOP Result : "
                        + cdbRes1_4.ResultData.ResultData[0].ToString("X2")
                        + cdbRes1_4.ResultData.ResultData[1].ToString("X2");
                    // A status that does not match ResultOk is handled the same way as in the
                    // electric stage. The readings are never decoded, and the check fails as a CDB
                    // / CommandResponseDataNg exception.
                    if (!cdbRes1_4.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        try
                        {
                            JigLogManager.Instance.SetErrorAsync("NG " + msg1_4);
                            throw new FormatException("NG " + msg1_4);
                        }
                        catch (Exception e)
                        {
                            var customEx = new JigCustomException(
                            e,
                            JigCustomException.CommandType.CDB,
                            JigCustomException.NgTypeIndex.CommandResponseDataNg);
                            customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(
                                typeof(TransportDriveAtapiCommand)));
                            customEx.AddNgDialogIndividualMessage(
                                JigNgDialogMsgMaker.Drive.CdbCommandName.Item1,
                                JigNgDialogMsgMaker.Drive.CdbCommandName.Item2,
                                true);
                            var result = JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbRes1_4.ResultData.ResultData);
                            customEx.AddNgDialogIndividualMessage(
                                result.Item1,
                                result.Item2,
                                true);
                            throw customEx;
                        }
                    }
                    JigLogManager.Instance.SetInfoAsync(
                        "OK " + msg1_4);

                    //--Spec Judge--//
                    // OP Temp
                    bool isNg1 = false;
                    // The temperature is decoded as signed in the same way as the electric stage.
                    // It is logged but, unlike the current readings below, not copied into
                    // JigStoreCmdResponse.
                    short optemp = (short)((cdbRes1_4.OpTempData.ResultData[0] << 8) + cdbRes1_4.OpTempData.ResultData[1]);
                    dataLogDic[DataLogKey.IopTemp][2] = optemp.ToString();
                    // The FT stage reads the FtMax and FtMin bounds of the same resData entries.
                    // Null or empty still disables that side.
                    var elecMax1 = resData[OpTemp].FtMax;
                    if (!string.IsNullOrEmpty(elecMax1))
                    {
                        isNg1 |= (optemp > short.Parse(elecMax1));
                    }
                    var elecMin1 = resData[OpTemp].FtMin;
                    if (!string.IsNullOrEmpty(elecMin1))
                    {
                        isNg1 |= (optemp < short.Parse(elecMin1));
                    }
                    // For logging message.
                    var spec1 = $"OP Temp {optemp}deg. [SPEC: Min {elecMin1}deg. Max{elecMax1}deg.]";
                    if (isNg1)
                    {
                        spec1 = "NG " + spec1;
                        JigLogManager.Instance.SetErrorAsync(spec1);
                        errorMessage.Add(spec1);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "OP Temp",
                                $"{optemp}deg.",
                                $"Min {elecMin1}deg. Max{elecMax1}deg."));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec1);
                    }

                    // BD EX2 IOP
                    bool isNg2 = false;
                    // This reading is decoded as an unsigned big-endian value, the same as in the
                    // electric stage.
                    var iopBdEx2 = (ushort)((cdbRes1_4.BdViopData.ResultData[0] << 8)
                                                + cdbRes1_4.BdViopData.ResultData[1]);
                    // The reading is kept in the shared JigStoreCmdResponse.Drive holder whether
                    // or not it passes the spec. The data log value is then read back from that
                    // holder.
                    JigStoreCmdResponse.Drive.IopBdEx2.Data = iopBdEx2;
                    dataLogDic[DataLogKey.IopBdEx2][2] = 
                        JigStoreCmdResponse.Drive.IopBdEx2.Data.ToString();
                    var elecMax2 = resData[BdEx2Iop].FtMax;
                    if (!string.IsNullOrEmpty(elecMax2))
                    {
                        isNg2 |= (iopBdEx2 > ushort.Parse(elecMax2));
                    }
                    var elecMin2 = resData[BdEx2Iop].FtMin;
                    if (!string.IsNullOrEmpty(elecMin2))
                    {
                        isNg2 |= (iopBdEx2 < ushort.Parse(elecMin2));
                    }
                    // For logging message.
                    var spec2 = $"BD EX2 IOP {iopBdEx2}mA [SPEC: Min {elecMin2}mA Max {elecMax2}mA]";
                    if (isNg2)
                    {
                        spec2 = "NG " + spec2;
                        JigLogManager.Instance.SetErrorAsync(spec2);
                        errorMessage.Add(spec2);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "BD EX2 IOP",
                                $"{iopBdEx2}mA",
                                $"Min {elecMin2}mA Max {elecMax2}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec2);
                    }

                    // DVD IOP
                    bool isNg3 = false;
                    // The DVD IOP is decoded as unsigned, stored in
                    // JigStoreCmdResponse.Drive.IopDvd and judged against the DVD_IOP Ft bounds.
                    var iopDvd = (ushort)((cdbRes1_4.DvdViopData.ResultData[0] << 8)
                                                + cdbRes1_4.DvdViopData.ResultData[1]);
                    JigStoreCmdResponse.Drive.IopDvd.Data = iopDvd;
                    dataLogDic[DataLogKey.IopDvd][2] = 
                        JigStoreCmdResponse.Drive.IopDvd.Data.ToString();
                    var elecMax3 = resData[DvdIop].FtMax;
                    if (!string.IsNullOrEmpty(elecMax3))
                    {
                        isNg3 |= (iopDvd > ushort.Parse(elecMax3));
                    }
                    var elecMin3 = resData[DvdIop].FtMin;
                    if (!string.IsNullOrEmpty(elecMin3))
                    {
                        isNg3 |= (iopDvd < ushort.Parse(elecMin3));
                    }
                    // For logging message.
                    var spec3 = $"DVD IOP {iopDvd}mA [SPEC: Min {elecMin3}mA Max {elecMax3}mA]";
                    if (isNg3)
                    {
                        spec3 = "NG " + spec3;
                        JigLogManager.Instance.SetErrorAsync(spec3);
                        errorMessage.Add(spec3);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "DVD IOP",
                                $"{iopDvd}mA",
                                $"Min {elecMin3}mA Max {elecMax3}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec3);
                    }

                    // BD SL IOP
                    bool isNg4 = false;
                    // The BD SL IOP is decoded as unsigned, stored in
                    // JigStoreCmdResponse.Drive.IopBdSl and judged against the BD_SL_IOP Ft
                    // bounds.
                    var iopBdSl = (ushort)((cdbRes1_4.BdSlViopData.ResultData[0] << 8)
                                                + cdbRes1_4.BdSlViopData.ResultData[1]);
                    JigStoreCmdResponse.Drive.IopBdSl.Data = iopBdSl;
                    dataLogDic[DataLogKey.IopBdSl][2] = 
                        JigStoreCmdResponse.Drive.IopBdSl.Data.ToString();
                    var elecMax4 = resData[BdSlIop].FtMax;
                    if (!string.IsNullOrEmpty(elecMax4))
                    {
                        isNg4 |= (iopBdSl > ushort.Parse(elecMax4));
                    }
                    var elecMin4 = resData[BdSlIop].FtMin;
                    if (!string.IsNullOrEmpty(elecMin4))
                    {
                        isNg4 |= (iopBdSl < ushort.Parse(elecMin4));
                    }
                    // For logging message.
                    var spec4 = $"BD SL IOP {iopBdSl}mA [SPEC: Min {elecMin4}mA Max {elecMax4}mA]";
                    if (isNg4)
                    {
                        spec4 = "NG " + spec4;
                        JigLogManager.Instance.SetErrorAsync(spec4);
                        errorMessage.Add(spec4);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "BD SL IOP",
                                $"{iopBdSl}mA",
                                $"Min {elecMin4}mA Max {elecMax4}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec4);
                    }

                    // BD EX2 dIOP
                    bool isNg5 = false;
                    // The signed BD EX2 dIOP goes into DiopBdEx2 in the shared holder before it is
                    // judged, so it is kept even when it turns out NG.
                    var iopBdEx2diop = (short)((cdbRes1_4.BddViopData.ResultData[0] << 8)
                                                + cdbRes1_4.BddViopData.ResultData[1]);
                    JigStoreCmdResponse.Drive.DiopBdEx2.Data = iopBdEx2diop;
                    dataLogDic[DataLogKey.DIopBdEx2][2] = 
                        JigStoreCmdResponse.Drive.DiopBdEx2.Data.ToString();
                    var elecMax5 = resData[BdEx2dIop].FtMax;
                    if (!string.IsNullOrEmpty(elecMax5))
                    {
                        isNg5 |= (iopBdEx2diop > short.Parse(elecMax5));
                    }
                    var elecMin5 = resData[BdEx2dIop].FtMin;
                    if (!string.IsNullOrEmpty(elecMin5))
                    {
                        isNg5 |= (iopBdEx2diop < short.Parse(elecMin5));
                    }
                    // For logging message.
                    var spec5 = $"BD EX2 dIOP {iopBdEx2diop}mA [SPEC: Min {elecMin5}mA Max {elecMax5}mA]";
                    if (isNg5)
                    {
                        spec5 = "NG " + spec5;
                        JigLogManager.Instance.SetErrorAsync(spec5);
                        errorMessage.Add(spec5);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "BD EX2 dIOP",
                                $"{iopBdEx2diop}mA",
                                $"Min {elecMin5}mA Max {elecMax5}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec5);
                    }

                    // DVD dIOP
                    bool isNg6 = false;
                    // The signed DVD dIOP goes into DiopDvd in the shared holder and is then
                    // judged against the DVD_dIOP Ft bounds.
                    var iopDvddiop = (short)((cdbRes1_4.DvddViopData.ResultData[0] << 8)
                                                + cdbRes1_4.DvddViopData.ResultData[1]);
                    JigStoreCmdResponse.Drive.DiopDvd.Data = iopDvddiop;
                    dataLogDic[DataLogKey.DIopDvd][2] = 
                        JigStoreCmdResponse.Drive.DiopDvd.Data.ToString();
                    var elecMax6 = resData[DvddIop].FtMax;
                    if (!string.IsNullOrEmpty(elecMax6))
                    {
                        isNg6 |= (iopDvddiop > short.Parse(elecMax6));
                    }
                    var elecMin6 = resData[DvddIop].FtMin;
                    if (!string.IsNullOrEmpty(elecMin6))
                    {
                        isNg6 |= (iopDvddiop < short.Parse(elecMin6));
                    }
                    // For logging message.
                    var spec6 = $"DVD dIOP {iopDvddiop}mA [SPEC: Min {elecMin6}mA Max {elecMax6}mA]";
                    if (isNg6)
                    {
                        spec6 = "NG " + spec6;
                        JigLogManager.Instance.SetErrorAsync(spec6);
                        errorMessage.Add(spec6);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "DVD dIOP",
                                $"{iopDvddiop}mA",
                                $"Min {elecMin6}mA Max {elecMax6}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec6);
                    }

                    // BD SL dIOP
                    bool isNg7 = false;
                    // The signed BD SL dIOP goes into DiopBdSl. By this point every FT reading has
                    // been stored whatever the judgement results.
                    var iopBdSldiop = (short)((cdbRes1_4.BdSldViopData.ResultData[0] << 8)
                                                + cdbRes1_4.BdSldViopData.ResultData[1]);
                    JigStoreCmdResponse.Drive.DiopBdSl.Data = iopBdSldiop;
                    dataLogDic[DataLogKey.DIopBdSl][2] = 
                        JigStoreCmdResponse.Drive.DiopBdSl.Data.ToString();
                    var elecMax7 = resData[BdSldIop].FtMax;
                    if (!string.IsNullOrEmpty(elecMax7))
                    {
                        isNg7 |= (iopBdSldiop > short.Parse(elecMax7));
                    }
                    var elecMin7 = resData[BdSldIop].FtMin;
                    if (!string.IsNullOrEmpty(elecMin7))
                    {
                        isNg7 |= (iopBdSldiop < short.Parse(elecMin7));
                    }
                    // For logging message.
                    var spec7 = $"BD SL dIOP {iopBdSldiop}mA [SPEC: Min {elecMin7}mA Max {elecMax7}mA]";
                    if (isNg7)
                    {
                        spec7 = "NG " + spec7;
                        JigLogManager.Instance.SetErrorAsync(spec7);
                        errorMessage.Add(spec7);
                        errmsg.Add(
                            JigNgDialogMsgMaker.Common.SpecJudge(
                                "BD SL dIOP",
                                $"{iopBdSldiop}mA",
                                $"Min {elecMin7}mA Max {elecMax7}mA"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + spec7);
                    }

                    // The FT stage aggregates and wraps NG results in the same way: one
                    // concatenated message, and one dialog line per failed item.
                    if (errorMessage.Count != 0)
                    {
                        var sb = new StringBuilder();
                        foreach (var item in errorMessage)
                        {
                            sb.Append(item);
                        }
                        try
                        {
                            throw new ArgumentException(sb.ToString());
                        }
                        catch (Exception e)
                        {
                            var customEx = new JigCustomException(
                            e,
                            JigCustomException.CommandType.MoseDiag,
                            JigCustomException.NgTypeIndex.SpecNg);
                            customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(
                                typeof(TransportDriveAtapiCommand)));
                            foreach (var item in errmsg)
                            {
                                customEx.AddNgDialogIndividualMessage(
                                    item.Item1,
                                    item.Item2,
                                    true);
                            }
                            throw customEx;
                        }
                    }
                }
                else
                {
                    // Reached for a null CheckType or any text other than "El" or "Ft". The VuInit
                    // commands have already been sent, and no reading is taken.
                    throw new ArgumentException("Check type is not set.");
                }
            }
            catch (Exception ex)
            {
                // Every failure passes through here, whether it is a transport error, a bad
                // status, a spec NG, a parse error or an unknown check type. Each is wrapped in
                // one more JigCustomException after the retry holder is updated.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // output datalog
                UpdataDataLog(reqData[CheckType].Spec?[TypeIndex]);

                // The data log has already been flushed just above. For a null or unknown check
                // type that flush writes nothing, and this End line still follows.
                JigLogManager.Instance.SetDebugAsync(
                    className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// Output datalog. 
        /// </summary>
        /// <param name="checkType">measure stage</param>
        private void UpdataDataLog(string checkType)
        {
            // Only "El" and "Ft" produce output. Any other value, including null, writes no rows.
            // All seven entries of dataLogDic are written, and entries not measured in this run
            // carry the "-" set at the start.
            if (checkType == TypeEl)
            {
                // A single StoreProcess object is reused for every row. Its three fields are
                // overwritten for each entry before Store is called.
                DriveDataLog.StoreProcess dLog_elStore = new DriveDataLog.StoreProcess();
                foreach (var item in dataLogDic)
                {
                    // Positions 0, 1 and 2 of each entry hold the key name, key type and value, as
                    // laid out in dataLogDic's initializer.
                    dLog_elStore.KeyName = item.Value[0];
                    dLog_elStore.KeyType = item.Value[1];
                    dLog_elStore.Value = item.Value[2];
                    DriveDataLog.Instance.Store(dLog_elStore);
                }
            }
            else if (checkType == TypeFt)
            {
                // The FT stage writes the same seven rows to the FT data log instead of the
                // electric one, reusing one StoreProcess object the same way.
                DriveFtDataLog.StoreProcess dLog_ftStore = new DriveFtDataLog.StoreProcess();
                foreach (var item in dataLogDic)
                {
                    dLog_ftStore.KeyName = item.Value[0];
                    dLog_ftStore.KeyType = item.Value[1];
                    dLog_ftStore.Value = item.Value[2];
                    DriveFtDataLog.Instance.Store(dLog_ftStore);
                }
            }
        }
    }
}
