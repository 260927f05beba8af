/*
 * Reads temperatures and fan state from the device through one diagnostic command and checks each
 * reading against optional limits supplied by the caller. The public method runs the connect,
 * header-prefixed write, length-prefixed read and running-status follow-up, then hands the final
 * bytes to the response parser. The request builder copies IsStoreFan into instance state. The
 * parser reads it to decide whether fan values are stored in JigStoreCmdResponse.Diag, and clears
 * it when it finishes. The parsed parameter block is also kept in a field, so
 * GetHardwareConditionInternal can return it to other commands.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static LanteVo.Common.JigExtensions;
using static LanteVo.Common.JigLogManager;
using static LanteVo.Common.JigNgDialogMsgMaker.Diag;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Get Hardware Condition
    /// </summary>
    internal class GetHardwareCondition : DiagBase
    {
        public GetHardwareCondition(DiagCommand diagCommand) : base(diagCommand)
        {

        }
        /// <summary>
        /// Reading either property throws; requests and responses go through the private
        /// GetHardwareConditionDataSet overloads instead.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { throw new NotImplementedException(); } }
        protected override ResponseDataSetDelegate ResponseDataSet { get { throw new NotImplementedException(); } }
        /// <summary>
        /// Assigned from the parsed response only after the status judgement, and returned by
        /// GetHardwareConditionInternal. A later call that fails earlier leaves the value from the
        /// last successful call, and it is null if the reply had no parameter block.
        /// </summary>
        private ResponseParameter getHardwareCondtionResponseData;
        /// <summary>
        /// Shared between the two halves of one call: the request builder sets it, the response
        /// parser reads it, and the parser's finally resets it to false. The builder must run
        /// before the parser for the caller's choice to take effect.
        /// </summary>
        private bool IsStoreFan { get; set; }

        /// <summary>
        /// Get Hardware Condition Request And Response
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task GetHardwareConditionRequestAndResponse(GetHardwareConditionRequestData reqData, GetHardwareConditionResponseData resData)
        {
            string className = GetType().Name;
            string funcName = nameof(GetHardwareConditionRequestAndResponse);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // LoopConnect sits outside the try/finally, so a failed connection is wrapped and
            // thrown without attempting Disconnect.
            try { await LoopConnect(); }
            catch (Exception ex) { throw new JigCustomException(ex); }

            try
            {
                // Any failure in the exchange is wrapped in JigCustomException with no
                // ShutdownOnError call. The outer try exists only so the finally below always logs
                // the end and disconnects.
                try
                {
                    //set request data
                    byte[] SendDataSet = GetHardwareConditionDataSet(reqData);
                    //set request data(with length data)
                    byte[] SendWithLengthDataSet = AddPacketLength(SendDataSet);
                    //request data
                    await DiagCommand.DataWriteAsync(SendWithLengthDataSet);

                    //read result code header
                    byte[] ResultMsgPackData = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                    //header check
                    if (!PacketLength.SequenceEqual(ResultMsgPackData.Take(PacketLength.Length))) { throw new ArgumentException("Response header data was wrong."); }
                    //decode header
                    int resultCodeLength = BitConverter.ToInt32(ResultMsgPackData.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                    // The length field following the PacketLength prefix is reversed before
                    // conversion, so it is read as big-endian on a little-endian host. For
                    // example, 00 00 00 40 gives 64 body bytes.
                    JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + resultCodeLength);

                    //read result code message pack
                    byte[] ResultMessagepackByteData = await DiagCommand.DataReadBinaryAsync(resultCodeLength);
                    // Only Status and Command are read from this generic parse. When the status is
                    // still running, the bytes are replaced by ResponseGetResult's final result
                    // before the typed parse.
                    ResponseMessagePackData<ResponseCommandBlock> resultMsgPack = MessagePack.MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(ResultMessagepackByteData, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                    //get detail information(when ESS_Diag_ExecuteCommand is running)
                    if (resultMsgPack.CommandBlock.Status.Equals(RunningStatus)) { ResultMessagepackByteData = await ResponseGetResult(resultMsgPack.CommandBlock.Command); }

                    //output response data set
                    GetHardwareConditionDataSet(ResultMessagepackByteData, resData);
                }
                catch (Exception ex) { throw new JigCustomException(ex); }
            }
            finally
            {
                //disconnect
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                // A Disconnect failure is wrapped and thrown from the finally block, replacing any
                // exception already in flight from the exchange.
                try { await Disconnect(); }
                catch (Exception ex) { throw new JigCustomException(ex); }
            };
        }

        /// <summary>
        /// Get Hardware Condition Internal (Use At Other command)
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task<ResponseParameter> GetHardwareConditionInternal(GetHardwareConditionRequestData reqData, GetHardwareConditionResponseData resData)
        {
            //get hardware condition command
            await GetHardwareConditionRequestAndResponse(reqData, resData);
            // Reached only when the exchange succeeded, so the field holds the parameter block
            // from this call. Any failure propagates as JigCustomException instead of returning.
            return getHardwareCondtionResponseData;
        }

        #region MessagePack
        /// <summary>
        /// Response Message Pack
        /// </summary>
        [MessagePack.MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// Temperatures arrive as strings and are converted with Convert.ToInt32 only when a
            /// limit is given. A value such as "45.5" passes with no limit set, but throws
            /// FormatException during a limit check, which the parser wraps.
            /// </summary>
            [MessagePack.Key("mainSocTemperature")]
            public string MainSocTemperature { get; set; }

            [MessagePack.Key("localSensor1Temperature")]
            public string LocalSensor1Temperature { get; set; }

            [MessagePack.Key("localSensor2Temperature")]
            public string LocalSensor2Temperature { get; set; }

            [MessagePack.Key("localSensor3Temperature")]
            public string LocalSensor3Temperature { get; set; }

            [MessagePack.Key("fanControlMode")]
            public string FanControlMode { get; set; }

            /// <summary>
            /// Nullable, so an absent duty skips both storage and judgement. When present, it is
            /// judged as its decimal string, e.g. 40 becomes "40".
            /// </summary>
            [MessagePack.Key("currentFanDuty")]
            public uint? CurrentFanDuty { get; set; }
        }

        /// <summary>
        /// Request Message Pack Command Block
        /// </summary>
        [MessagePack.MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        /// <summary>
        /// Request Message Pack
        /// </summary>
        [MessagePack.MessagePackObject]
        protected sealed class RequestParameter
        {
        }

        /// <summary>
        /// Response Message Pack Command Block
        /// </summary>
        [MessagePack.MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// Parameter carries the readings on success; DetailError carries per-sensor codes and
            /// is read only by ErrorCodeOutput after a failure.
            /// </summary>
            [MessagePack.Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            [MessagePack.Key("detailErrorCode")]
            public DetailErrorParameter DetailError { get; set; }
        }

        /// <summary>
        /// Each field is nullable, so only codes present in the reply produce messages. The
        /// property names become the keys in those messages through nameof, so renaming one changes
        /// the text shown.
        /// </summary>
        [MessagePack.MessagePackObject]
        protected sealed class DetailErrorParameter
        {
            [MessagePack.Key("mainSocTemperature")]
            public int? MainSocTemperature { get; set; }

            [MessagePack.Key("localSensor1Temperature")]
            public int? LocalSensor1Temperature { get; set; }

            [MessagePack.Key("localSensor2Temperature")]
            public int? LocalSensor2Temperature { get; set; }

            [MessagePack.Key("localSensor3Temperature")]
            public int? LocalSensor3Temperature { get; set; }

            [MessagePack.Key("fan")]
            public int? Fan { get; set; }
        }
        #endregion

        #region CreatJsonFile methods
        /// <summary>
        /// Set Get Hardware Condition
        /// </summary>
        /// <param name="requestData">request data</param>
        /// <returns>message pack</returns>
        private byte[] GetHardwareConditionDataSet(GetHardwareConditionRequestData requestData)
        {
            // The class name is sent as the command name, so renaming the class changes what the
            // device is asked to run.
            string commandMsg = GetType().Name;

            //request message pack is null
            RequestParameter requestMsg = new RequestParameter();

            //set request command block
            RequestMsgPackCmdBlock msgPackCmdBlockData = new RequestMsgPackCmdBlock()
            {
                Command = commandMsg,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
            };

            // A missing IsStoreFan in the request counts as false, so fan values are then written
            // as null rather than stored.
            IsStoreFan = requestData.IsStoreFan ?? false;

            //create message pack
            return MessagePack.MessagePackSerializer.Serialize(CreateMessagePack<RequestMsgPackCmdBlock>(msgPackCmdBlockData), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }
        #endregion

        #region AnalysisJsonFile methods
        /// <summary>
        /// Set Get Hardware Condition To Response Data (Response)
        /// </summary>
        /// <param name="msgPack"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        private void GetHardwareConditionDataSet(byte[] msgPack, GetHardwareConditionResponseData resData)
        {
            // Created before the try so ErrorCodeOutput has an object even when deserialization
            // throws. Its CommandBlock checks use ?. for that case.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                //analysis message pack
                resultMsgPack = MessagePack.MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                //judge = false then CustomException
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);

                // Stored after the status judgement, so a failing status leaves the previous
                // call's value in place. A null Parameter here makes the reads below throw
                // NullReferenceException, which the general catch wraps.
                getHardwareCondtionResponseData = resultMsgPack.CommandBlock.Parameter;

                //MainSocTemperature
                if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.MainSocTemperature))
                {
                    // Each reading is judged only when it is non-empty, and each bound only when
                    // the caller supplied it, so an empty limit means no check.
                    JigLogManager.Instance.SetInfoAsync("Get MainSoC Temperature:" + resultMsgPack.CommandBlock.Parameter.MainSocTemperature);
                    if (!string.IsNullOrEmpty(resData.MainSocTemperatureMax))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge MainSoC Temperature(Max)");
                        // IsComparison throws when its first argument is larger, so passing the
                        // reading first enforces reading <= max. A reading of 85 against "80"
                        // throws; 80 against "80" passes.
                        IsComparison(resultMsgPack.CommandBlock.Parameter.MainSocTemperature, resData.MainSocTemperatureMax);
                    }
                    if (!string.IsNullOrEmpty(resData.MainSocTemperatureMin))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge MainSoC Temperature(Min)");
                        // The arguments are swapped for the lower bound, enforcing min <= reading.
                        // A min of "10" with a reading of "5" throws.
                        IsComparison(resData.MainSocTemperatureMin, resultMsgPack.CommandBlock.Parameter.MainSocTemperature);
                    }
                }

                //LocalSensor1Temperature
                if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.LocalSensor1Temperature))
                {
                    // The three local sensors repeat the main SoC pattern, each with its own
                    // optional max and min taken from resData.
                    JigLogManager.Instance.SetInfoAsync("Get LocalSensor1 Temperature:" + resultMsgPack.CommandBlock.Parameter.LocalSensor1Temperature);
                    if (!string.IsNullOrEmpty(resData.LocalSensor1TemperatureMax))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge LocalSensor1 Temperature(Max)");
                        IsComparison(resultMsgPack.CommandBlock.Parameter.LocalSensor1Temperature, resData.LocalSensor1TemperatureMax);
                    }
                    if (!string.IsNullOrEmpty(resData.LocalSensor1TemperatureMin))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge LocalSensor1 Temperature(Min)");
                        IsComparison(resData.LocalSensor1TemperatureMin, resultMsgPack.CommandBlock.Parameter.LocalSensor1Temperature);
                    }
                }

                //LocalSensor2Temperature
                if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.LocalSensor2Temperature))
                {
                    JigLogManager.Instance.SetInfoAsync("Get LocalSensor2 Temperature:" + resultMsgPack.CommandBlock.Parameter.LocalSensor2Temperature);
                    if (!string.IsNullOrEmpty(resData.LocalSensor2TemperatureMax))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge LocalSensor2 Temperature(Max)");
                        IsComparison(resultMsgPack.CommandBlock.Parameter.LocalSensor2Temperature, resData.LocalSensor2TemperatureMax);
                    }
                    if (!string.IsNullOrEmpty(resData.LocalSensor2TemperatureMin))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge LocalSensor2 Temperature(Min)");
                        IsComparison(resData.LocalSensor2TemperatureMin, resultMsgPack.CommandBlock.Parameter.LocalSensor2Temperature);
                    }
                }

                //LocalSensor3Temperature
                if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.LocalSensor3Temperature))
                {
                    JigLogManager.Instance.SetInfoAsync("Get LocalSensor3 Temperature:" + resultMsgPack.CommandBlock.Parameter.LocalSensor3Temperature);
                    if (!string.IsNullOrEmpty(resData.LocalSensor3TemperatureMax))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge LocalSensor3 Temperature(Max)");
                        IsComparison(resultMsgPack.CommandBlock.Parameter.LocalSensor3Temperature, resData.LocalSensor3TemperatureMax);
                    }
                    if (!string.IsNullOrEmpty(resData.LocalSensor3TemperatureMin))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge LocalSensor3 Temperature(Min)");
                        IsComparison(resData.LocalSensor3TemperatureMin, resultMsgPack.CommandBlock.Parameter.LocalSensor3Temperature);
                    }
                }

                //FanControlMode
                if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.FanControlMode))
                {
                    JigLogManager.Instance.SetInfoAsync("Get Fan Control Mode:" + resultMsgPack.CommandBlock.Parameter.FanControlMode);
                    // Written before the judgement below, so the mode is stored even if that check
                    // then fails. With IsStoreFan false, null is written, which clears any value
                    // left by an earlier call.
                    JigStoreCmdResponse.Diag.FanControlMode.Data = IsStoreFan ? resultMsgPack.CommandBlock.Parameter.FanControlMode : null;

                    if (!string.IsNullOrEmpty(resData.FanControlMode))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge FanControlMode");
                        // The property name is passed as the label, followed by the reported mode
                        // and the expected mode from resData.
                        JudgeDiagCommandResponseParameter(nameof(resultMsgPack.CommandBlock.Parameter.FanControlMode), resultMsgPack.CommandBlock.Parameter.FanControlMode, resData.FanControlMode);
                    }
                }

                //CurrentFanDuty
                if (resultMsgPack.CommandBlock.Parameter.CurrentFanDuty != null)
                {
                    JigLogManager.Instance.SetInfoAsync("Get Current Fan Duty:" + resultMsgPack.CommandBlock.Parameter.CurrentFanDuty);
                    // Same storage rule as the fan mode: stored or cleared to null depending on
                    // IsStoreFan, before any judgement.
                    JigStoreCmdResponse.Diag.CurrentFanDuty.Data = IsStoreFan ? resultMsgPack.CommandBlock.Parameter.CurrentFanDuty : null;
                    if (!string.IsNullOrEmpty(resData.CurrentFanDuty))
                    {
                        JigLogManager.Instance.SetDebugAsync("Judge CurrentFanDuty");
                        // The duty is turned into its decimal string so it can be judged against
                        // the string expectation in resData.
                        JudgeDiagCommandResponseParameter(nameof(resultMsgPack.CommandBlock.Parameter.CurrentFanDuty), resultMsgPack.CommandBlock.Parameter.CurrentFanDuty.ToString(), resData.CurrentFanDuty);
                    }
                }
            }
            catch (JigCustomException ex) { ErrorCodeOutput(resultMsgPack, ref ex); throw; } //Rethrow
            catch (Exception ex) { JigCustomException cex = new JigCustomException(ex); ErrorCodeOutput(resultMsgPack, ref cex); JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse."); throw cex; }
            finally { IsStoreFan = false; }
        }
        #endregion

        #region Sub methods
        /// <summary>
        /// Error Code Output
        /// </summary>
        /// <param name="resultMsgPack"></param>
        /// <param name="cex"></param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex)
        {
            string errorCode = string.Empty;
            string errorDetail = string.Empty;

            //Error Code
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // Formatted as eight lowercase hex digits, e.g. 255 becomes 0x000000ff. The log
                // line carries the same digits without the prefix.
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");//hex
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            //Detail Error Code
            if (resultMsgPack.CommandBlock?.DetailError != null)
            {
                // Each present detail code appends one line to errorDetail and one dialog message
                // to cex, in the fixed order main SoC, sensors 1 to 3, then fan. Absent codes add
                // nothing.
                DetailErrorOutput(nameof(resultMsgPack.CommandBlock.DetailError.MainSocTemperature), resultMsgPack.CommandBlock.DetailError.MainSocTemperature, ref cex, ref errorDetail);
                DetailErrorOutput(nameof(resultMsgPack.CommandBlock.DetailError.LocalSensor1Temperature), resultMsgPack.CommandBlock.DetailError.LocalSensor1Temperature, ref cex, ref errorDetail);
                DetailErrorOutput(nameof(resultMsgPack.CommandBlock.DetailError.LocalSensor2Temperature), resultMsgPack.CommandBlock.DetailError.LocalSensor2Temperature, ref cex, ref errorDetail);
                DetailErrorOutput(nameof(resultMsgPack.CommandBlock.DetailError.LocalSensor3Temperature), resultMsgPack.CommandBlock.DetailError.LocalSensor3Temperature, ref cex, ref errorDetail);
                DetailErrorOutput(nameof(resultMsgPack.CommandBlock.DetailError.Fan), resultMsgPack.CommandBlock.DetailError.Fan, ref cex, ref errorDetail);
            }
            // Called even when both strings are empty, e.g. when deserialization itself failed and
            // no CommandBlock exists.
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        /// <summary>
        /// Output Message of Detail Error Code
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="detailErrorCodeKey"></param>
        /// <param name="detailErrorCode"></param>
        /// <param name="errorDetail"></param>
        private static void DetailErrorOutput(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errorDetail)
        {
            // Example: key Fan with code 3 appends "Detail Error(Fan):0x00000003" plus a newline,
            // logs the same text and adds the title and text returned by DetailErrorCode to the
            // exception.
            if (detailErrorCode != null)
            {
                string detail = "0x" + detailErrorCode.Value.ToString("x8");//hex
                errorDetail += $"Detail Error({detailErrorCodeKey}):{detail}" + "\n";
                JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{detail}");
                //NG Diaglog Msg Make
                var (title, text) = DetailErrorCode(detailErrorCodeKey, detail);
                ex.AddNgDialogIndividualMessage(title, text, true);
            }
        }

        /// <summary>
        /// Judgement comparrison
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        private void IsComparison(string min, string max)
        {
            // Both strings pass through Convert.ToInt32, so non-integer text throws
            // FormatException and values beyond int range throw OverflowException. Equal values
            // pass because only a strict greater-than fails.
            if (Convert.ToInt32(min) > Convert.ToInt32(max)) { throw new ArgumentException("Judgement is false."); }
        }
        #endregion
    }
}
