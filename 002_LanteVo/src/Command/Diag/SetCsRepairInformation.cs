/*
 * Writes one field of the repair information at a given offset through a full cycle of connect,
 * send, receive and disconnect. This runs through SetCsRepairInformationRequestAndResponse, not
 * through RequestDataSet and ResponseDataSet, which throw. The request from
 * SetCsRepairInformationRequestDataSet is framed and sent. Then a header and a length-prefixed
 * MessagePack body are read, with one more ResponseGetResult call when the status equals
 * RunningStatus. The final bytes go to ResponseSetCsRepairInformationDataSet for judging. The
 * bytes written depend on the offset and come from barcode, server-time and diag values in
 * JigStoreCmdResponse. Errors call ShutdownOnError and are rethrown as JigCustomException, and
 * Disconnect runs in the finally block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using System.Text;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Class Setting the Repair Flag.
    /// </summary>
    internal class SetCsRepairInformation : DiagBase
    {
        public SetCsRepairInformation(DiagCommand diagCommand) : base(diagCommand) { }
        /// <summary>
        /// Reading either delegate property throws NotSupportedException. This command builds and
        /// parses its messages in SetCsRepairInformationRequestAndResponse instead.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();

        /// <summary>
        /// Set Repair Information.
        /// </summary>
        /// <param name="reqData">Request Data.</param>
        /// <param name="resData">Response Data.</param>
        /// <returns></returns>
        public async Task SetCsRepairInformationRequestAndResponse(SetCsRepairInformationRequestData reqData, ResponseData resData)
        {
            // Since the class name and method name change the output message, they are kept in the variable though the cost increases.
            string className = this.GetType().Name;
            // A fixed string supplies the method name for the start and end log lines.
            string funcName = "SetCsRepairInformationRequestAndResponse";

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // A connection failure is wrapped and thrown before any request is built. For that
                // failure ShutdownOnError and Disconnect do not run, because the second try has
                // not started.
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }


            try
            {

                // Request
                byte[] backupReqMsgPackCmdBlock = SetCsRepairInformationRequestDataSet(reqData);

                // Add 4bytes ',' that the data length.
                byte[] writeReqMsgPackCmdBlock = AddPacketLength(backupReqMsgPackCmdBlock);

                // Data Write
                await DiagCommand.DataWriteAsync(writeReqMsgPackCmdBlock);

                // Response
                byte[] respReadBinary = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // Diag data header check.
                if (!PacketLength.SequenceEqual(respReadBinary.Take(PacketLength.Length)))
                {
                    // The reply must start with the PacketLength header bytes. Any other start is
                    // rejected and ends in ShutdownOnError.
                    throw new ArgumentException("Response header data was wrong.");
                }
                // Diag data length
                int respDiagDataLength = BitConverter.ToInt32(respReadBinary.Skip(PacketLength.Length)
                                                              .Take(PacketDataLength)
                                                              .Reverse()
                                                              .ToArray(), 0);

                // The PacketDataLength bytes after the header hold the body length. They are
                // reversed before BitConverter.ToInt32, so on a little-endian host they are read
                // most significant byte first, and 00 00 01 00 gives 256. After the body is read,
                // a RunningStatus reply triggers one ResponseGetResult call, whose bytes replace
                // the body before judging.
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + respDiagDataLength);
                // Diag data
                respReadBinary = await DiagCommand.DataReadBinaryAsync(respDiagDataLength);

                // Convert Diag data to Msg Packet data.
                var resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(respReadBinary, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // Processing is necessary when the diag data requested at onece was invalid and it is necessary to request the acquisition again.
                if (resultMsgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    // Retry request.
                    respReadBinary = await ResponseGetResult(resultMsgPack.CommandBlock.Command);
                }

                // Res data set
                ResponseSetCsRepairInformationDataSet(respReadBinary, resData);

            }
            catch (Exception ex)
            {
                // When error occurred, it turns off.
                await ShutdownOnError(resData);

                // ShutdownOnError has already run with resData. The original exception is then
                // wrapped, and the finally block still disconnects.
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
                try
                {
                    // Disconnect runs on success and on failure. An exception here is wrapped and
                    // replaces any exception already leaving the try block.
                    await Disconnect();
                }
                catch (Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }

        }

        /// <summary>
        /// Builds the request bytes for one repair field chosen by requestData.Offset. Offsets 0
        /// and 32 take the barcode reference number, 20 and 52 a server-time count, 24 the symptom
        /// code, 25 the hex flag from the request, and 26 the next commit count. Any other offset
        /// leaves the data null. The offset and data are then serialized under the class name.
        /// </summary>
        private byte[] SetCsRepairInformationRequestDataSet(SetCsRepairInformationRequestData requestData)
        {
            // Since the class name and method name change the output message, they are kept in the variable though the cost increases.
            string funcName = this.GetType().Name;

            byte[] setCsRepairRequestData = null;

            if (requestData.Offset == 0)
            {
                // An empty reference number throws before any bytes are built.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ReferenceNumber.Data))
                {
                    string strMessage = "ReferenceNumber Data is invalid.";
                    JigLogManager.Instance.SetErrorAsync(strMessage);
                    throw new ArgumentException(strMessage);
                }
                byte[] asciiReferenceNumber = Encoding.ASCII.GetBytes(JigStoreCmdResponse.Barcode.ReferenceNumber.Data);
                JigLogManager.Instance.SetInfoAsync("ReferenceNumber(Barcode):" + JigStoreCmdResponse.Barcode.ReferenceNumber.Data);
                // The field is a fixed 20 bytes. The ASCII text is copied to the start and the
                // rest stays zero, so ABC123 fills six bytes and leaves fourteen zeros. Array.Copy
                // throws if the text is longer than 20 bytes.
                setCsRepairRequestData = Enumerable.Repeat((byte)0, 20).ToArray();
                Array.Copy(asciiReferenceNumber, setCsRepairRequestData, asciiReferenceNumber.Length);
            }
            else if (requestData.Offset == 20)
            {
                string picsyServerTime = JigExtensions.ChangePicsyTime(JigStoreCmdResponse.Picsy.ServerTime.Data);
                // ChangePicsyTime must yield exactly the yyyy/MM/dd HH:mm:ss layout. Otherwise
                // ParseExact throws FormatException and nothing is sent.
                DateTime picsyDateTime = DateTime.ParseExact(picsyServerTime, "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                JigLogManager.Instance.SetInfoAsync("Reference time/UTC(Server):" + picsyDateTime);
                // This is the number of seconds elapsed since the fixed reference instant in the
                // code, truncated to int, so a time one day after it gives 86400. ToBytes then
                // turns the count into the field bytes.
                int elapsedTime = (int)picsyDateTime.Subtract(new DateTime(2012, 1, 1)).TotalSeconds;
                JigLogManager.Instance.SetInfoAsync("Elapsed time from 2012/UTC(NVS):" + elapsedTime);
                setCsRepairRequestData = elapsedTime.ToBytes();
            }
            else if (requestData.Offset == 24)
            {
                setCsRepairRequestData = new byte[1] { JigStoreCmdResponse.Barcode.SymptomCode.Data };
                JigLogManager.Instance.SetInfoAsync("Symptom Code:" + JigStoreCmdResponse.Barcode.SymptomCode.Data.ToString());
            }
            else if (requestData.Offset == 25)
            {
                // Unlike the other offsets, this value comes from the request itself and is passed
                // through HexChange2Byte.
                setCsRepairRequestData = requestData.Flag.HexChange2Byte();
                JigLogManager.Instance.SetInfoAsync("Commit flag:" + requestData.Flag);
            }
            else if (requestData.Offset == 26)
            {
                // Sends one more than the stored commit count, so a stored 3 writes 4. The stored
                // count itself is not changed here.
                setCsRepairRequestData = new byte[1] { (byte)(JigStoreCmdResponse.Diag.CmtCount.Data + 1) };
                JigLogManager.Instance.SetInfoAsync("Commit count:" + setCsRepairRequestData[0].ToString());
            }
            else if (requestData.Offset == 32)
            {
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ReferenceNumber.Data))
                {
                    string strMessage = "ReferenceNumber Data is invalid.";
                    JigLogManager.Instance.SetErrorAsync(strMessage);
                    throw new ArgumentException(strMessage);
                }
                byte[] asciiReferenceNumber = Encoding.ASCII.GetBytes(JigStoreCmdResponse.Barcode.ReferenceNumber.Data);
                JigLogManager.Instance.SetInfoAsync("ReferenceNumberMCB:" + JigStoreCmdResponse.Barcode.ReferenceNumber.Data);
                setCsRepairRequestData = Enumerable.Repeat((byte)0, 20).ToArray();
                Array.Copy(asciiReferenceNumber, setCsRepairRequestData, asciiReferenceNumber.Length);
                // Offset 32 also copies the reference number into Diag.ReferenceNumberMcb, which
                // offset 0 does not do.
                JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data = JigStoreCmdResponse.Barcode.ReferenceNumber.Data;
            }
            else if (requestData.Offset == 52)
            {
                // Uses the same time encoding as offset 20, with MCB-labelled log lines.
                string picsyServerTime = JigExtensions.ChangePicsyTime(JigStoreCmdResponse.Picsy.ServerTime.Data);
                DateTime picsyDateTime = DateTime.ParseExact(picsyServerTime, "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                JigLogManager.Instance.SetInfoAsync("Reference time/UTC(Server)/MCB:" + picsyDateTime);
                int elapsedTime = (int)picsyDateTime.Subtract(new DateTime(2012, 1, 1)).TotalSeconds;
                JigLogManager.Instance.SetInfoAsync("Elapsed time(MCB) from 2012/UTC(NVS):" + elapsedTime);
                setCsRepairRequestData = elapsedTime.ToBytes();
            }

            // Command is the runtime class name from GetType, not the method name used in the log
            // lines.
            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = funcName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = new RequestParameter
                {
                    Offset = requestData.Offset,
                    Data = setCsRepairRequestData
                }
            };

            // Convert message pack.
            byte[] writeReqMsgPackCmdBlock = MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPackCmdBlock), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            // Parameters are logged after serialization, so a failed serialization leaves no
            // parameter log.
            ParameterLogOutput(requestMsgPackCmdBlock.Parameter);
            return writeReqMsgPackCmdBlock;
        }

        private void ResponseSetCsRepairInformationDataSet(byte[] msgPack, ResponseData resData)
        {
            // Result gathering variable.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try 
            {
                // resultMsgPack starts as a new object, so ErrorCodeOutput has something to read
                // if this deserialization throws.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                
                // Judge the result.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);
            }
            catch (JigCustomException)
            {
                // A JigCustomException from the status judge keeps its type. Other exceptions are
                // logged as parse failures and wrapped.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Records the returned error code as 0x plus eight lower-case hex digits, so 4096 becomes
        /// 0x00001000. The print detail is set even when no code came back.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCode = string.Empty;       // For print command.
            string factoryErrorCode = string.Empty; // For print command.

            // Set print data to store.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errorCode = $"0x{resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8")}";
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            // Set output log.
            JigExtensions.SetErrorPrintDetail(errorCode, factoryErrorCode);
        }

        #region MessagePack data
        /// <summary>
        /// Offset is nullable and Data is null for an unmatched offset, so either can be serialized
        /// as nil under the offset and data keys.
        /// </summary>
        [MessagePackObject]
        public sealed class RequestParameter
        {
            [Key("offset")]
            public int? Offset { get; set; }

            [Key("data")]
            public byte[] Data { get; set; }
        }

        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// The reply carries no parameter block, so only the base status and error code are read.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            // Do not use private set and "get".
        }
        #endregion
    }
}
