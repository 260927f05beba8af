/*
 * Runs one diagnostic inspection on a device over the DiagCommand link and judges the result. The
 * public entry point connects, then builds a request holding radio channels, target SSIDs and RSSI
 * limits. It sends that request as MessagePack with a length header, reads back the header and
 * body, and fetches the final result if the device reports it is still running. The response is
 * logged field by field and judged. When it carries an RTC string, that string is compared with a
 * server time fetched through PicsyIf, within an allowed window. On a failure after connecting,
 * the response's error codes are added to the exception, existsRetryError records whether any
 * matched the caller's retry list, the device is shut down, and a finally block disconnects.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Command.Picsy.Interface;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Per-run state lives in the existsRetryError field, which each run resets. Two overlapping
    /// runs on one instance would share and clear the same flag.
    /// </summary>
    internal class StartSetInspectionForCs : DiagBase
    {
        /// <summary>
        /// Becomes true once any top-level or detail error code from the response appears in the
        /// caller's retry list, compared as eight lowercase hex digits. It is only ever OR-ed to
        /// true during a run, so one match keeps it set until the next run resets it.
        /// </summary>
        private bool existsRetryError = false;

        /// <summary>
        /// One PicsyIf per command instance. Only RequestTime uses it, to fetch the server time for
        /// the RTC check.
        /// </summary>
        private PicsyIf picsyif = new PicsyIf();

        /// <summary>
        /// The DiagCommand goes to the base constructor. RequestAndResponse then does every write
        /// and read through this.DiagCommand.
        /// </summary>
        public StartSetInspectionForCs(DiagCommand diagCommand) : base(diagCommand)
        {
            
        }


        /// <summary>
        /// Reading this property throws. This command builds its request in
        /// RequestStartSetInspectionForCsDataSet instead of through this delegate.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();


        /// <summary>
        /// Reading this property also throws. Responses are parsed in
        /// ResponseStartSetInspectionForCsDataSet instead.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();

        /// <summary>
        /// Request payload sent under the "parameter" key. The string Key values are the map keys
        /// on the wire: renaming a property leaves the protocol unchanged, while editing a Key
        /// string changes it. Dots in keys such as "wlan2.4gChannel" are ordinary characters of the
        /// key.
        /// </summary>
        [MessagePack.MessagePackObject()]
        public sealed class RequestParameter
        {
            [Key("wlan2.4gChannel")]
            public int Wlan24gChannel { get; set; }
            [Key("wlan2.4gTargetSsid")]
            public string Wlan24gTargetSsid { get; set; }
            /// <summary>
            /// Every RSSI limit is a plain int and is copied from a nullable with .Value. A missing
            /// limit therefore fails while this object is built, before anything is sent.
            /// </summary>
            [Key("wlan2.4gaRssiSpecMin")]
            public int Wlan24gaRssiSpecMin { get; set; }
            [Key("wlan2.4gaRssiSpecMax")]
            public int Wlan24gaRssiSpecMax { get; set; }
            [Key("wlan2.4gbRssiSpecMin")]
            public int Wlan24gbRssiSpecMin { get; set; }
            [Key("wlan2.4gbRssiSpecMax")]
            public int Wlan24gbRssiSpecMax { get; set; }
            [Key("wlan5gChannel")]
            public int Wlan5gChannel { get; set; }
            [Key("wlan5gTargetSsid")]
            public string Wlan5gTargetSsid { get; set; }
            [Key("wlan5gaRssiSpecMin")]
            public int Wlan5gaRssiSpecMin { get; set; }
            [Key("wlan5gaRssiSpecMax")]
            public int Wlan5gaRssiSpecMax { get; set; }
            [Key("wlan5gbRssiSpecMin")]
            public int Wlan5gbRssiSpecMin { get; set; }
            [Key("wlan5gbRssiSpecMax")]
            public int Wlan5gbRssiSpecMax { get; set; }
            [Key("btRssiSpecMin")]
            public int BtRssiSpecMin { get; set; }
            [Key("btRssiSpecMax")]
            public int BtRssiSpecMax { get; set; }
        }

        /// <summary>
        /// Measured values returned under "parameter". Every member is nullable or a string, so a
        /// field the device omits deserializes as null and ResultLogOutput skips it.
        /// </summary>
        [MessagePack.MessagePackObject()]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// RSSI values are signed ints, while channels and the not-found, retry and found-other
            /// counters are unsigned.
            /// </summary>
            [Key("wlan2.4gaRssi")]
            public int? Wlan24gaRssi { get; set; }
            [Key("wlan2.4gaChannel")]
            public uint? Wlan24gaChannel { get; set; }
            [Key("wlan2.4gaNumOfTimesNotFound")]
            public uint? Wlan24gaNumOfTimesNotFound { get; set; }
            [Key("wlan2.4gaNumOfTimesRetry")]
            public uint? Wlan24gaNumOfTimesRetry { get; set; }
            [Key("wlan2.4gbRssi")]
            public int? Wlan24gbRssi { get; set; }
            [Key("wlan2.4gbChannel")]
            public uint? Wlan24gbChannel { get; set; }
            [Key("wlan2.4gbNumOfTimesNotFound")]
            public uint? Wlan24gbNumOfTimesNotFound { get; set; }
            [Key("wlan2.4gbNumOfTimesRetry")]
            public uint? Wlan24gbNumOfTimesRetry { get; set; }
            [Key("wlan5gaRssi")]
            public int? Wlan5gaRssi { get; set; }
            [Key("wlan5gaChannel")]
            public uint? Wlan5gaChannel { get; set; }
            [Key("wlan5gaNumOfTimesNotFound")]
            public uint? Wlan5gaNumOfTimesNotFound { get; set; }
            [Key("wlan5gaNumOfTimesNotFoundOtherCh")]
            public uint? Wlan5gaNumOfTimesNotFoundOtherCh { get; set; }
            [Key("wlan5gaNumOfTimesRetry")]
            public uint? Wlan5gaNumOfTimesRetry { get; set; }
            [Key("wlan5gbRssi")]
            public int? Wlan5gbRssi { get; set; }
            [Key("wlan5gbChannel")]
            public uint? Wlan5gbChannel { get; set; }
            [Key("wlan5gbNumOfTimesNotFound")]
            public uint? Wlan5gbNumOfTimesNotFound { get; set; }
            [Key("wlan5gbNumOfTimesNotFoundOtherCh")]
            public uint? Wlan5gbNumOfTimesNotFoundOtherCh { get; set; }
            [Key("wlan5gbNumOfTimesRetry")]
            public uint? Wlan5gbNumOfTimesRetry { get; set; }
            [Key("btRssi")]
            public int? BtRssi { get; set; }
            [Key("btNumOfTimesNotFound")]
            public uint? BtNumOfTimesNotFound { get; set; }
            [Key("btNumOfTimesRetry")]
            public uint? BtNumOfTimesRetry { get; set; }
            [Key("btNumOfTimesFoundOther")]
            public uint? BtNumOfTimesFoundOther { get; set; }
            /// <summary>
            /// A non-empty RTC text makes the response parser fetch the server time and run
            /// CheckRtc against it.
            /// </summary>
            [Key("rtc")]
            public string Rtc { get; set; }
            /// <summary>
            /// The speed strings and the link error counts below are only written to the error log
            /// as detail information. They are neither stored in the data log nor judged in this
            /// class.
            /// </summary>
            [Key("usbMassHsSpeed")]
            public string UsbMassHsSpeed { get; set; }
            [Key("internalHub1Speed")]
            public string InternalHub1Speed { get; set; }
            [Key("externalHub1Speed")]
            public string ExternalHub1Speed { get; set; }
            [Key("externalHub2Speed")]
            public string ExternalHub2Speed { get; set; }
            [Key("externalHub3Speed")]
            public string ExternalHub3Speed { get; set; }
            [Key("externalHub4Speed")]
            public string ExternalHub4Speed { get; set; }
            [Key("externalHub5Speed")]
            public string ExternalHub5Speed { get; set; }
            [Key("externalHub1UsbMassSpeed")]
            public string ExternalHub1UsbMassSpeed { get; set; }
            [Key("externalHub2UsbMassSpeed")]
            public string ExternalHub2UsbMassSpeed { get; set; }
            [Key("externalHub3UsbMassSpeed")]
            public string ExternalHub3UsbMassSpeed { get; set; }
            [Key("externalHub4UsbMassSpeed")]
            public string ExternalHub4UsbMassSpeed { get; set; }
            [Key("externalHub5UsbMassSpeed")]
            public string ExternalHub5UsbMassSpeed { get; set; }
            [Key("internalHub1LinkErrorCount")]
            public uint? InternalHub1LinkErrorCount { get; set; }
            [Key("externalHub1LinkErrorCount")]
            public uint? ExternalHub1LinkErrorCount { get; set; }
            [Key("externalHub2LinkErrorCount")]
            public uint? ExternalHub2LinkErrorCount { get; set; }
            [Key("externalHub3LinkErrorCount")]
            public uint? ExternalHub3LinkErrorCount { get; set; }
            [Key("externalHub4LinkErrorCount")]
            public uint? ExternalHub4LinkErrorCount { get; set; }
            [Key("externalHub5LinkErrorCount")]
            public uint? ExternalHub5LinkErrorCount { get; set; }
            [Key("externalHub1UsbMassLinkErrorCount")]
            public uint? ExternalHub1UsbMassLinkErrorCount { get; set; }
            [Key("externalHub2UsbMassLinkErrorCount")]
            public uint? ExternalHub2UsbMassLinkErrorCount { get; set; }
            [Key("externalHub3UsbMassLinkErrorCount")]
            public uint? ExternalHub3UsbMassLinkErrorCount { get; set; }
            [Key("externalHub4UsbMassLinkErrorCount")]
            public uint? ExternalHub4UsbMassLinkErrorCount { get; set; }
            [Key("externalHub5UsbMassLinkErrorCount")]
            public uint? ExternalHub5UsbMassLinkErrorCount { get; set; }

        }

        /// <summary>
        /// Per-part error codes returned next to the parameters. Each non-null entry becomes a hex
        /// text, a log line, a line of the error detail and an NG dialog message through
        /// OutputDetailErrorCodeLog. For example, -1 is written as "0xffffffff".
        /// </summary>
        [MessagePack.MessagePackObject()]
        public sealed class DetailErrorCode
        {
            [Key("resetButton")]
            public int? ResetButton { get; set; }
            [Key("display")]
            public int? Display { get; set; }
            [Key("audio")]
            public int? Audio { get; set; }
            [Key("wlan2.4ga")]
            public int? Wlan24ga { get; set; }
            [Key("wlan2.4gb")]
            public int? Wlan24gb { get; set; }
            [Key("wlan5ga")]
            public int? Wlan5ga { get; set; }
            [Key("wlan5gb")]
            public int? Wlan5gb { get; set; }
            [Key("wlanDpd")]
            public int? WlanDpd { get; set; }
            [Key("bt")]
            public int? Bt { get; set; }
            [Key("wlanMacAddress")]
            public int? WlanMacAddress { get; set; }
            [Key("bdAddress")]
            public int? BdAddress { get; set; }
            [Key("rtc")]
            public int? Rtc { get; set; }
            [Key("usbMassHs")]
            public int? UsbMassHs { get; set; }
            [Key("internalHub1")]
            public int? InternalHub1 { get; set; }
            [Key("externalHub1")]
            public int? ExternalHub1 { get; set; }
            [Key("externalHub2")]
            public int? ExternalHub2 { get; set; }
            [Key("externalHub3")]
            public int? ExternalHub3 { get; set; }
            [Key("externalHub4")]
            public int? ExternalHub4 { get; set; }
            [Key("externalHub5")]
            public int? ExternalHub5 { get; set; }
            [Key("externalHub1UsbMassSs")]
            public int? ExternalHub1UsbMassSs { get; set; }
            [Key("externalHub1UsbMassHs")]
            public int? ExternalHub1UsbMassHs { get; set; }
            [Key("externalHub2UsbMassSs")]
            public int? ExternalHub2UsbMassSs { get; set; }
            [Key("externalHub2UsbMassHs")]
            public int? ExternalHub2UsbMassHs { get; set; }
            [Key("externalHub3UsbMassSs")]
            public int? ExternalHub3UsbMassSs { get; set; }
            [Key("externalHub3UsbMassHs")]
            public int? ExternalHub3UsbMassHs { get; set; }
            [Key("externalHub4UsbMassSs")]
            public int? ExternalHub4UsbMassSs { get; set; }
            [Key("externalHub4UsbMassHs")]
            public int? ExternalHub4UsbMassHs { get; set; }
            [Key("externalHub5UsbMassSs")]
            public int? ExternalHub5UsbMassSs { get; set; }
            [Key("externalHub5UsbMassHs")]
            public int? ExternalHub5UsbMassHs { get; set; }

        }


        /// <summary>
        /// Request command block. Command and CommandVersion are inherited from RequestCommandBlock
        /// and are filled in RequestStartSetInspectionForCsDataSet.
        /// </summary>
        [MessagePack.MessagePackObject()]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// Full response block, used by the second deserialization. The first pass reads the same
        /// bytes as the base ResponseCommandBlock only, to get Status and Command.
        /// </summary>
        [MessagePack.MessagePackObject()]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            /// <summary>
            /// Null when the device sends no detail codes; ErrorCodeOutput then skips all per-part
            /// entries.
            /// </summary>
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }

        }

        /// <summary>
        /// Public entry point, which only awaits RequestAndResponse. Connect, exchange and
        /// disconnect failures reach the caller as JigCustomException, and only the exchange
        /// failure path sets ForceRetryDisable.
        /// </summary>
        public async Task StartSetInspectionForCsRequestAndResponse(StartSetInspectionForCsRequestData reqData, ResponseData resData)
        {
            await RequestAndResponse(reqData, resData);
        }

        private async Task RequestAndResponse(StartSetInspectionForCsRequestData reqData, ResponseData resData)
        {
            string className = this.GetType().Name;
            string funcName = "RequestAndResponse";
            // The End line is written in the finally block. It therefore also appears after any
            // failure that happens after connecting.
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            // Cleared before connecting, so a match left over from an earlier run on this instance
            // cannot affect ForceRetryDisable.
            this.existsRetryError = false;
            try
            {
                // A connect failure is wrapped and thrown outside the try/finally below. For that
                // case neither ShutdownOnError nor Disconnect runs, and ForceRetryDisable is not
                // set.
                await LoopConnect();
            }
            catch(Exception ex)
            {
                throw new JigCustomException(ex);
            }
            try
            {
                // Building the request can already throw here, for example on a null RSSI limit or
                // channel. That failure takes the same shutdown path as a transport failure.
                byte[] requestPacket = RequestStartSetInspectionForCsDataSet(reqData);
                // The output of AddPacketLength is what gets written, not the bare MessagePack
                // bytes.
                byte[] sendMsgPack = AddPacketLength(requestPacket);
                await this.DiagCommand.DataWriteAsync(sendMsgPack);

                // The header is the fixed PacketLength marker followed by PacketDataLength bytes
                // giving the body length. It is read in one call, before the body size is known.
                int responseHeaderSize = PacketLength.Length + PacketDataLength;
                byte[] recvMsgPack = await this.DiagCommand.DataReadBinaryAsync(responseHeaderSize);
                // A header whose leading bytes differ from the marker is rejected before its
                // length field is used. The ArgumentException then goes through the shutdown path.
                if (!PacketLength.SequenceEqual(recvMsgPack.Take(PacketLength.Length)))
                {
                    throw new ArgumentException("Response header data was wrong.");
                }
                // The length field is reversed before BitConverter.ToInt32, which reads in host
                // byte order, so the field is taken as big-endian. On a little-endian host, field
                // bytes 00 00 01 2C become 2C 01 00 00 and give 300.
                byte[] lengthData = recvMsgPack.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray();
                int length = BitConverter.ToInt32(lengthData, 0);
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + length);
                // The body read replaces the header buffer and requests exactly length bytes.
                recvMsgPack = await this.DiagCommand.DataReadBinaryAsync(length);
                // The first pass deserializes only the base command block. That is enough to read
                // Status and Command without depending on the parameter layout.
                var responseMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(recvMsgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // A running status means this body is an interim answer. ResponseGetResult is then
                // awaited with the same command name, and its bytes replace recvMsgPack, so only
                // the final result is parsed below. Any other status has this first body parsed
                // directly.
                if (responseMsgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    recvMsgPack = await ResponseGetResult(responseMsgPack.CommandBlock.Command);
                }
                // Both data objects are needed: the request data supplies the factory code for
                // RequestTime, and the response data supplies the judge, the allowable time and
                // the retry codes.
                await ResponseStartSetInspectionForCsDataSet(recvMsgPack, reqData, resData);
            }
            catch (Exception ex)
            {
                // Shutdown runs before the exception is built, and before the Disconnect in
                // finally.
                await ShutdownOnError(resData);
                // ForceRetryDisable is true only when the caller supplied retry codes and none of
                // the response's codes matched them. With an empty list it stays false, and a
                // single match leaves retry allowed. ErrorCodeOutput has already updated
                // existsRetryError while the exception travelled up, so the flag is final here.
                throw new JigCustomException(ex) { ForceRetryDisable = ((resData.RetryErrorCode.Count > 0) && (!this.existsRetryError)) };
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                try
                {
                    // Disconnect runs after both success and failure. Because a disconnect failure
                    // is thrown inside finally, it replaces any exception already leaving the try
                    // or catch, including one carrying ForceRetryDisable.
                    await Disconnect();
                }
                catch(Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }
        }

        /// <summary>
        /// Builds and serializes the request block. The command name sent to the device is this
        /// class's runtime type name, so renaming the class changes what the device receives.
        /// </summary>
        private byte[] RequestStartSetInspectionForCsDataSet(StartSetInspectionForCsRequestData requestData)
        {
            var commandName = this.GetType().Name;
            // Channels and SSIDs come from the JigFactoryIni line settings, not from the request
            // data. Channels and every RSSI limit are read with .Value, so a missing one throws
            // InvalidOperationException before serialization. CommandVersion goes through
            // Convert.ToUInt32, which throws for a negative or too-large value.
            var commandBlock = new RequestMsgPackCmdBlock()
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = new RequestParameter
                {
                    Wlan24gChannel = JigFactoryIni.LineSettings.Wlan.Ch24g.Value,
                    Wlan24gTargetSsid = JigFactoryIni.LineSettings.Wlan.Ssid24g,
                    Wlan24gaRssiSpecMin = requestData.Wlan24gaRssiSpecMin.Value,
                    Wlan24gaRssiSpecMax = requestData.Wlan24gaRssiSpecMax.Value,
                    Wlan24gbRssiSpecMin = requestData.Wlan24gbRssiSpecMin.Value,
                    Wlan24gbRssiSpecMax = requestData.Wlan24gbRssiSpecMax.Value,
                    Wlan5gChannel = JigFactoryIni.LineSettings.Wlan.Ch5g.Value,
                    Wlan5gTargetSsid = JigFactoryIni.LineSettings.Wlan.Ssid5g,
                    Wlan5gaRssiSpecMin = requestData.Wlan5gaRssiSpecMin.Value,
                    Wlan5gaRssiSpecMax = requestData.Wlan5gaRssiSpecMax.Value,
                    Wlan5gbRssiSpecMin = requestData.Wlan5gbRssiSpecMin.Value,
                    Wlan5gbRssiSpecMax = requestData.Wlan5gbRssiSpecMax.Value,
                    BtRssiSpecMin = requestData.BtRssiSpecMin.Value,
                    BtRssiSpecMax = requestData.BtRssiSpecMax.Value
                }
            };

            // Requests are written with the contractless resolver that allows private members,
            // while responses are read with StandardResolverAllowPrivate. The command block passes
            // through CreateMessagePack before serialization.
            var msgPack = MessagePackSerializer.Serialize(CreateMessagePack(commandBlock), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            // Parameters are logged only after serialization succeeds, so a failed build leaves no
            // parameter log line.
            ParameterLogOutput(commandBlock.Parameter);
            return msgPack;
        }

        /// <summary>
        /// Parses the final result, logs it, passes it to the base judge, and then checks the RTC.
        /// Every failure gets the response's error codes attached before it leaves, so the caller's
        /// catch sees existsRetryError already updated.
        /// </summary>
        private async Task ResponseStartSetInspectionForCsDataSet(byte[] msgPack, StartSetInspectionForCsRequestData requestData, ResponseData responseData)
        {
            // Starts as a fresh instance so both catch blocks always have an object to pass to
            // ErrorCodeOutput, even when Deserialize itself throws. Any null access inside
            // ErrorCodeOutput is caught and logged there.
            var responseMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // Second, full deserialization of the same bytes, now including parameters and
                // detail codes.
                responseMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // Logging happens before judging, so measured values are recorded even for a
                // response that is then judged NG.
                ResultLogOutput(responseMsgPack);
                JudgeDiagCommandResponseStatus(responseMsgPack.CommandBlock, responseData.Judge);
                // The RTC check runs only when the device sent a non-empty RTC string and the
                // judge call above returned normally.
                if(!String.IsNullOrEmpty(responseMsgPack.CommandBlock.Parameter.Rtc))
                {
                    // The server time is read from the shared response store only after this time
                    // request has been awaited.
                    await RequestTime(requestData);
                    var serverTime = JigStoreCmdResponse.Picsy.ServerTime.Data.ChangePicsyTime();
                    var rtc = responseMsgPack.CommandBlock.Parameter.Rtc;
                    // A null AllowableTime becomes 0 seconds, in which case the RTC must match the
                    // server time to the second.
                    CheckRtc(serverTime, rtc, responseData.AllowableTime ?? 0);
                }
            }
            catch (JigCustomException cex)
            {
                // Failures that are already typed keep their type and dialog messages. These
                // include judge results, an RTC NG and logging failures. The codes are added to
                // the same object, which is rethrown with its original stack.
                ErrorCodeOutput(responseMsgPack, ref cex, responseData.RetryErrorCode);
                throw;
            }
            catch(Exception ex)
            {
                // Any other failure, such as a deserialization or date parse error, is wrapped
                // first so the detail codes can be attached to it. It is then logged as a parse
                // failure.
                var cex = new JigCustomException(ex);
                ErrorCodeOutput(responseMsgPack, ref cex, responseData.RetryErrorCode);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw cex;
            }
        }

        /// <summary>
        /// Writes each present measured value to the info log and to the WLAN data log, using its
        /// wire name as the key. USB speed strings and link error counts go only to the error log.
        /// A response without parameters writes nothing. Any failure is wrapped as
        /// JigCustomException, which the parser's typed catch then enriches with error codes.
        /// </summary>
        private void ResultLogOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // Local helper that stores one StoreProcess per key and value through the WlanDataLog
            // singleton.
            Action<string, string> StoreDataLog = (keyName, value) =>
            {
                var storeInfo = new LanteVo.Common.Log.WlanDataLog.StoreProcess()
                {
                    KeyName = keyName,
                    Value = value
                };
                LanteVo.Common.Log.WlanDataLog.Instance.Store(storeInfo);
            };
            try
            {
                if (resultMsgPack.CommandBlock.Parameter != null)
                {
                    // Each field is written only when present, so an omitted field leaves no entry
                    // rather than a zero.
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gaRssi.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gaRssi:" + resultMsgPack.CommandBlock.Parameter.Wlan24gaRssi.Value.ToString());
                        StoreDataLog("wlan2.4gaRssi", resultMsgPack.CommandBlock.Parameter.Wlan24gaRssi.Value.ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gaChannel.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gaChannel:" + ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gaChannel.Value).ToString());
                        StoreDataLog("wlan2.4gaChannel", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gaChannel.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesNotFound.HasValue == true)
                    {
                        // For counters, the info log formats the nullable itself while the data
                        // log formats an int cast. Both give the same digits for values up to
                        // int.MaxValue.
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gaNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesNotFound.ToString());
                        StoreDataLog("wlan2.4gaNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesRetry.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gaNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesRetry.ToString());
                        StoreDataLog("wlan2.4gaNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesRetry.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gbRssi.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gbRssi:" + resultMsgPack.CommandBlock.Parameter.Wlan24gbRssi.Value.ToString());
                        StoreDataLog("wlan2.4gbRssi", resultMsgPack.CommandBlock.Parameter.Wlan24gbRssi.Value.ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gbChannel.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gbChannel:" + ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gbChannel.Value).ToString());
                        StoreDataLog("wlan2.4gbChannel", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gbChannel.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesNotFound.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gbNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesNotFound.ToString());
                        StoreDataLog("wlan2.4gbNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesRetry.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gbNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesRetry.ToString());
                        StoreDataLog("wlan2.4gbNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesRetry.Value).ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaRssi.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaRssi:" + resultMsgPack.CommandBlock.Parameter.Wlan5gaRssi.Value.ToString());
                        StoreDataLog("wlan5gaRssi", resultMsgPack.CommandBlock.Parameter.Wlan5gaRssi.Value.ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaChannel.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaChannel:" + ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gaChannel.Value).ToString());
                        StoreDataLog("wlan5gaChannel", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gaChannel.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFound.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFound.ToString());
                        StoreDataLog("wlan5gaNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFoundOtherCh.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaNumOfTimesNotFoundOtherCh:" + resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFoundOtherCh.ToString());
                        StoreDataLog("wlan5gaNumOfTimesNotFoundOtherCh", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFoundOtherCh.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesRetry.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesRetry.ToString());
                        StoreDataLog("wlan5gaNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesRetry.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbRssi.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbRssi:" + resultMsgPack.CommandBlock.Parameter.Wlan5gbRssi.Value.ToString());
                        StoreDataLog("wlan5gbRssi", resultMsgPack.CommandBlock.Parameter.Wlan5gbRssi.Value.ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbChannel.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbChannel:" + ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gbChannel.Value).ToString());
                        StoreDataLog("wlan5gbChannel", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gbChannel.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFound.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFound.ToString());
                        StoreDataLog("wlan5gbNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFoundOtherCh.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbNumOfTimesNotFoundOtherCh:" + resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFoundOtherCh.ToString());
                        StoreDataLog("wlan5gbNumOfTimesNotFoundOtherCh", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFoundOtherCh.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesRetry.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesRetry.ToString());
                        StoreDataLog("wlan5gbNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesRetry.Value).ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.BtRssi.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("btRssi:" + resultMsgPack.CommandBlock.Parameter.BtRssi.Value.ToString());
                        StoreDataLog("btRssi", resultMsgPack.CommandBlock.Parameter.BtRssi.Value.ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.BtNumOfTimesNotFound.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("btNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.BtNumOfTimesNotFound.ToString());
                        StoreDataLog("btNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.BtNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.BtNumOfTimesRetry.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("btNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.BtNumOfTimesRetry.ToString());
                        StoreDataLog("btNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.BtNumOfTimesRetry.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.BtNumOfTimesFoundOther.HasValue == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("btNumOfTimesFoundOther:" + resultMsgPack.CommandBlock.Parameter.BtNumOfTimesFoundOther.ToString());
                        StoreDataLog("btNumOfTimesFoundOther", ((int)resultMsgPack.CommandBlock.Parameter.BtNumOfTimesFoundOther.Value).ToString());
                    }
                    // This is the same RTC text that triggers CheckRtc. It is logged and stored
                    // exactly as received, before any parsing.
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.Rtc) == true)
                    {
                        JigLogManager.Instance.SetInfoAsync("rtc:" + resultMsgPack.CommandBlock.Parameter.Rtc.ToString());
                        StoreDataLog("rtc", resultMsgPack.CommandBlock.Parameter.Rtc);
                    }

                    // From here on, values are written at error level under "Detail Info" and are
                    // not stored in the data log.
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.UsbMassHsSpeed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(UsbMassHsSpeed):" + resultMsgPack.CommandBlock.Parameter.UsbMassHsSpeed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.InternalHub1Speed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(InternalHub1Speed):" + resultMsgPack.CommandBlock.Parameter.InternalHub1Speed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub1Speed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub1Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub1Speed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub2Speed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub2Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub2Speed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub3Speed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub3Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub3Speed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub4Speed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub4Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub4Speed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub5Speed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub5Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub5Speed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassSpeed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub1UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassSpeed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub2UsbMassSpeed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub2UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub2UsbMassSpeed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub3UsbMassSpeed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub3UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub3UsbMassSpeed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub4UsbMassSpeed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub4UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub4UsbMassSpeed);
                    }
                    if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub5UsbMassSpeed) == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub5UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub5UsbMassSpeed);
                    }

                    // Counts are concatenated through the nullable's string form, so a present 0
                    // is still logged as 0.
                    if (resultMsgPack.CommandBlock.Parameter.InternalHub1LinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(InternalHub1LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.InternalHub1LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub1LinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub1LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub1LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub2LinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub2LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub2LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub3LinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub3LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub3LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub4LinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub4LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub4LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub5LinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub5LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub5LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassLinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub1UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassLinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub2UsbMassLinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub2UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub2UsbMassLinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub3UsbMassLinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub3UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub3UsbMassLinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub4UsbMassLinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub4UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub4UsbMassLinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub5UsbMassLinkErrorCount.HasValue == true)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub5UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub5UsbMassLinkErrorCount);
                    }
                }
            }
            catch (Exception ex)
            {
                // The raw exception text is logged before wrapping, so it is kept alongside the
                // wrapped exception.
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Adds the response's error codes to the outgoing exception and updates existsRetryError.
        /// Codes are compared with the retry list as eight lowercase hex digits with no prefix, so
        /// list entries must use that exact form; for example, 26 becomes "0000001a". Failures in
        /// this method are only logged, so they never replace the exception the caller is about to
        /// throw.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex, IList<string> retryErrorCode)
        {
            var errorCode = string.Empty;
            var errorDetail = string.Empty;
            try
            {
                // The top-level code only updates the retry flag, the log and the summary text.
                // Unlike detail codes, it adds no NG dialog message here.
                if (resultMsgPack.CommandBlock.ErrorCode.HasValue == true)
                {
                    this.existsRetryError |= retryErrorCode.Contains(resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
                    errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                    JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
                }
                // Detail codes are processed in this fixed order, which also fixes the order of
                // lines in errorDetail and of dialog messages in cex. The key texts passed here
                // are what appear in logs and dialogs, and their case need not match the wire keys
                // (for example "RTC").
                if (resultMsgPack.CommandBlock.DetailErrorCode != null)
                {
                    OutputDetailErrorCodeLog("resetButton", resultMsgPack.CommandBlock.DetailErrorCode.ResetButton, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("display", resultMsgPack.CommandBlock.DetailErrorCode.Display, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("audio", resultMsgPack.CommandBlock.DetailErrorCode.Audio, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("wlan2.4ga", resultMsgPack.CommandBlock.DetailErrorCode.Wlan24ga, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("wlan2.4gb", resultMsgPack.CommandBlock.DetailErrorCode.Wlan24gb, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("wlan5ga", resultMsgPack.CommandBlock.DetailErrorCode.Wlan5ga, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("wlan5gb", resultMsgPack.CommandBlock.DetailErrorCode.Wlan5gb, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("wlanDpd", resultMsgPack.CommandBlock.DetailErrorCode.WlanDpd, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("bt", resultMsgPack.CommandBlock.DetailErrorCode.Bt, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("wlanMacAddress", resultMsgPack.CommandBlock.DetailErrorCode.WlanMacAddress, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("bdAddress", resultMsgPack.CommandBlock.DetailErrorCode.BdAddress, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("RTC", resultMsgPack.CommandBlock.DetailErrorCode.Rtc, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.UsbMassHs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("InternalHub1", resultMsgPack.CommandBlock.DetailErrorCode.InternalHub1, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub1", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub1, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub2", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub2, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub3", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub3, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub4", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub4, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub5", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub5, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub1UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub1UsbMassSs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub1UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub1UsbMassHs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub2UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub2UsbMassSs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub2UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub2UsbMassHs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub3UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub3UsbMassSs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub3UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub3UsbMassHs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub4UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub4UsbMassSs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub4UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub4UsbMassHs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub5UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub5UsbMassSs, retryErrorCode, ref cex, ref errorDetail);
                    OutputDetailErrorCodeLog("ExternalHub5UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub5UsbMassHs, retryErrorCode, ref cex, ref errorDetail);
                }
                // Called even when both strings are still empty, for example after a parse failure
                // that produced no codes.
                errorCode.SetErrorPrintDetail(errorDetail);
            }
            catch (Exception ex)
            {
                // Only the message is logged. The method then returns normally, so the caller
                // still throws its own exception.
                JigLogManager.Instance.SetErrorAsync(ex.Message);
            }
        }

        /// <summary>
        /// Asks PicsyIf for the server time, using the factory code from the request data. Any
        /// failure is wrapped as JigCustomException, so in the response parser it takes the typed
        /// branch and gets the detail codes added.
        /// </summary>
        private async Task RequestTime(StartSetInspectionForCsRequestData requestData)
        {
            try
            {
                var data = new PicsyIf.RequestTimeRequestData()
                {
                    FactoryCodeNumber = requestData.FactoryCodeNumber
                };
                await picsyif.RequestTime(data);
            }
            catch(Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Accepts the RTC only inside the closed window from server time minus second to server
        /// time plus second; both ends pass. With second = 30 and a server time of 12:00:00,
        /// 11:59:30 through 12:00:30 pass, while an RTC of 12:00:45 fails on the After side.
        /// </summary>
        private void CheckRtc(string picsyDate, string rtc, uint second)
        {
            var className = this.GetType().Name;
            string funcName = "CheckRtc";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            // Both texts must match this layout exactly. Otherwise ParseExact throws
            // FormatException, which the parser wraps as a parse failure.
            string format = "yyyy/MM/dd HH:mm:ss";
            // The invariant culture is used, so "/" in the custom format matches a literal slash
            // whatever the station's culture is.
            var serverTime = DateTime.ParseExact(picsyDate, format, CultureInfo.InvariantCulture);
            JigLogManager.Instance.SetDebugAsync("ServerTime:" + serverTime);
            var rtcDate = DateTime.ParseExact(rtc, format, CultureInfo.InvariantCulture);
            JigLogManager.Instance.SetDebugAsync("RTC:" + rtcDate);
            // Negating the uint second produces a long, so even the largest allowable time gives a
            // valid negative offset instead of wrapping around.
            var addAllowWebServer = serverTime.AddSeconds(-second);
            JigLogManager.Instance.SetDebugAsync("Allowable Time(Before):" + addAllowWebServer);
            var subAllowWebServer = serverTime.AddSeconds(second);
            JigLogManager.Instance.SetDebugAsync("Allowable Time(After):" + subAllowWebServer);
            // Because second is never negative, the window is never empty and at most one side can
            // fail. Exactly one of the two branches below then adds a dialog message.
            if (addAllowWebServer > rtcDate || rtcDate > subAllowWebServer)
            {
                try
                {
                    // Thrown and caught immediately so that the JigCustomException below gets a
                    // real inner exception with a stack trace.
                    throw new ArgumentException("RTC is not valid.");
                }
                catch (Exception ex)
                {
                    // Marked as a spec NG of the diag command type, with the dialog's command name
                    // looked up from this class's type.
                    var cex = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                    cex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(StartSetInspectionForCs)));
                    if (addAllowWebServer > rtcDate)
                    {
                        var timeResult = JigNgDialogMsgMaker.Common.SpecJudge("Allowable Time(Before)", addAllowWebServer.ToLongDateString(), rtcDate.ToShortDateString());
                        cex.AddNgDialogIndividualMessage(timeResult.Item1, timeResult.Item2, true);

                    }
                    if (rtcDate > subAllowWebServer)
                    {
                        var resultData = JigNgDialogMsgMaker.Common.SpecJudge("RTC", rtcDate.ToLongDateString(), subAllowWebServer.ToShortDateString());
                        cex.AddNgDialogIndividualMessage(resultData.Item1, resultData.Item2, true);
                    }
                    // Leaves CheckRtc into the parser's typed catch, where the detail codes are
                    // appended before it reaches RequestAndResponse.
                    throw cex;
                }
            }

            // End is logged only when the RTC lies inside the window.
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
        }

        /// <summary>
        /// Handles one detail code; an absent code is ignored. A present code can set
        /// existsRetryError, adds a newline-terminated line to errorDetail, logs the same text and
        /// adds an NG dialog message to ex. For key "bt" with -1, "ffffffff" is checked against the
        /// retry list and "Detail Error(bt):0xffffffff" is recorded.
        /// </summary>
        private void OutputDetailErrorCodeLog(string detailErrorCodeKey, int? detailErrorCode, IList<string> retryErrorCode, ref JigCustomException ex, ref string errorDetail)
        {
            if (detailErrorCode.HasValue == true)
            {
                // The comparison uses the text before the "0x" prefix is added, the same form
                // ErrorCodeOutput uses for the top-level code.
                this.existsRetryError |= retryErrorCode.Contains(detailErrorCode.Value.ToString("x8"));
                var detailErrorCodeText = "0x" + detailErrorCode.Value.ToString("x8");
                errorDetail += "Detail Error(" + detailErrorCodeKey + "):" + detailErrorCodeText + "\n";
                JigLogManager.Instance.SetErrorAsync("Detail Error(" + detailErrorCodeKey + "):" + detailErrorCodeText);
                var errorResult = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, detailErrorCodeText);
                string ngResultHeader = errorResult.Item1;
                string ngResultData = errorResult.Item2;
                ex.AddNgDialogIndividualMessage(ngResultHeader, ngResultData, true);
            }
        }
    }
}
