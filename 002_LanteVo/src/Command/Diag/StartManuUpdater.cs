/*
 * Starts an update of the given type on the device and judges its reply. The class hands no
 * delegates to the base class. StartManuUpdaterRequestAndResponse performs the whole exchange: it
 * connects, sends a framed request, reads a length-prefixed reply, follows a running status with a
 * result query, and parses the final reply. On failure it calls ShutdownOnError, and it
 * disconnects in a finally block. The private builder and parser are called only from that method,
 * and ErrorCodeOutput logs the diag error code on failure.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using MessagePack.Resolvers;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Class for StartManuUpdater command
    /// </summary>
    internal class StartManuUpdater : DiagBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="diagCommand"></param>
        public StartManuUpdater(DiagCommand diagCommand)
            : base(diagCommand)
        {
        }

        /// <summary>
        /// RequestDataSetDelegate
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            // No request delegate; StartManuUpdaterRequestDataSet builds the request when the
            // public method below calls it.
            get { return null; }
        }

        /// <summary>
        /// ResponseDataSetDelegate
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            // No response delegate; ResponseStartManuUpdaterDataSet parses the reply when the
            // public method below calls it.
            get { return null; }
        }

        /// <summary>
        /// RequestParameter
        /// </summary>
        [MessagePackObject]
        public sealed class RequestParameter
        {
            /// <summary>
            /// UpdateType
            /// </summary>
            [Key("updateType")]
            public uint? UpdateType { get; set; }
        }

        /// <summary>
        /// RequestCommandBlock with MessagePack
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// RequestParameter
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// ResponseCommandBlock with MessagePack
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }

        /// <summary>
        /// Request and Return data for Diag StartManuUpdater
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        public async Task StartManuUpdaterRequestAndResponse(StartManuUpdaterRequestData reqData, ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = "StartManuUpdaterRequestAndResponse";

            // The Start and End log lines enclose the full exchange, connect and disconnect
            // included.
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // connect
            try
            {
                // Connecting sits outside the main try block. If it fails, the wrapped exception
                // leaves the method before ShutdownOnError or Disconnect can run.
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            try
            {
                // create and send request data
                var requestMsgPack = StartManuUpdaterRequestDataSet(reqData);
                // The request is framed by AddPacketLength. The reply is expected to start with
                // the PacketLength marker and then PacketDataLength bytes of payload size.
                var sendPacket = AddPacketLength(requestMsgPack);
                await DiagCommand.DataWriteAsync(sendPacket);

                // receive response header data
                var headPacket = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // check response header
                if (!PacketLength.SequenceEqual(headPacket.Take(PacketLength.Length)))
                {
                    // A reply without the expected marker is rejected before its length field is
                    // used.
                    throw new ArgumentException("Response header data was wrong.");
                }

                // next MessagePack data length
                var msgPackLength = BitConverter.ToInt32(
                    headPacket.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                // The length field is sent most significant byte first and is reversed so
                // BitConverter reads it correctly on a little-endian host. Example: a four-byte
                // field 00 00 02 00 becomes 00 02 00 00, which reads as 512, so 512 payload bytes
                // are read next.
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + msgPackLength);

                var resultMsgPack = await DiagCommand.DataReadBinaryAsync(msgPackLength);

                // deserialize path
                var msgPacket = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(
                    resultMsgPack, StandardResolverAllowPrivate.Instance);

                // The reply is first parsed with the base block type just to read its status. If
                // the status is RunningStatus, ResponseGetResult retrieves the finished result by
                // command name, and its bytes replace the first reply.
                if (msgPacket.CommandBlock.Status.Equals(RunningStatus))
                {
                    resultMsgPack = await ResponseGetResult(msgPacket.CommandBlock.Command);
                }

                // deserialize data
                ResponseStartManuUpdaterDataSet(resultMsgPack, resData);
            }
            catch (Exception ex)
            {
                // ShutdownOnError runs with resData while still connected, ahead of the finally
                // block's Disconnect. The exception is then wrapped again, even when it is already
                // a JigCustomException.
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            // process after success or error
            finally
            {
                // Logged whether the exchange succeeded or failed.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");

                // close (disconnect)
                try
                {
                    // Disconnect always runs here. If it throws, its wrapped exception supersedes
                    // any exception already leaving the method.
                    await Disconnect();
                }
                catch (Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }
        }

        /// <summary>
        /// RequestDataSet
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        private byte[] StartManuUpdaterRequestDataSet(StartManuUpdaterRequestData requestData)
        {
            // The command name is the class name, "StartManuUpdater". Convert.ToUInt32 throws if
            // the version cannot fit in an unsigned 32-bit value.
            string commandName = GetType().Name;

            // if use [Key("xx")]
            var msgPackCmd = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = new RequestParameter
                {
                    UpdateType = requestData.UpdateType
                }
            };

            /* MessagePackObject is standard Type */
            var obj = CreateMessagePack(msgPackCmd);
            // UpdateType is passed through as a nullable value with no check, so a null update
            // type is serialized as a MessagePack nil. Logging of the parameter follows
            // serialization.
            var msgPack = MessagePackSerializer.Serialize(obj, ContractlessStandardResolverAllowPrivate.Instance);

            // log-output
            ParameterLogOutput(msgPackCmd.Parameter);

            return msgPack;
        }

        /// <summary>
        /// ResponseDataSet
        /// </summary>
        /// <param name="msgPack"></param>
        /// <param name="resData"></param>
        private void ResponseStartManuUpdaterDataSet(byte[] msgPack, ResponseData resData)
        {
            // default value
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            // If deserialization throws, the default object assigned above is what ErrorCodeOutput
            // receives.
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                    msgPack, StandardResolverAllowPrivate.Instance);

                // This reply carries no parameter, so judging its status is all the parsing step
                // does.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);
            }
            catch (JigCustomException)
            {
                // JigCustomException is rethrown as is, after the diag error code has been logged.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                // Other exceptions are logged with the "Can not parse." suffix and rethrown
                // wrapped in JigCustomException.
                JigLogManager.Instance.SetErrorAsync(string.Format("{0}", ex) + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ErrorCodeOutput
        /// </summary>
        /// <param name="resultMsgPack"></param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // default value
            string diagResponse = string.Empty;
            // Device-side detail is not produced by this command and remains empty.
            string deviceResponse = string.Empty;

            // diag error code number
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // The code is formatted as eight lowercase hex digits with zero padding: 255
                // becomes "0x000000ff". The null-conditional skips this step when CommandBlock is
                // null.
                diagResponse = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));    // add for only error code number
            }

            // Always called, so an empty diag and device pair is passed when no error code was
            // present.
            JigExtensions.SetErrorPrintDetail(diagResponse, deviceResponse);
        }
    }
}
