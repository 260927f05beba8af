/*
 * Reads the expiration time of the device's manufacturing mode with its own request/response
 * sequence; the DiagBase delegate properties both return null here.
 * GetExpirationTimeOfManuModeRequestAndResponse connects and sends the serialized request. It then
 * reads a fixed header followed by a length-prefixed MessagePack reply, and fetches a final result
 * if the device reports it is still running. It passes those bytes to
 * ResponseSetExpirationTimeOfManuModeDataSet, which judges the status and logs the time. Once
 * connecting has succeeded, the finally block disconnects whether the exchange succeeds or fails.
 */
namespace LanteVo.Command.Diag
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using LanteVo.Common;
    using static LanteVo.Common.JigJsonDiag;
    using MessagePack;
    using MessagePack.Resolvers;

    internal class GetExpirationTimeOfManufacturingMode : DiagBase
    {
        public GetExpirationTimeOfManufacturingMode(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return null;
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return null;
            }
        }

        public async Task GetExpirationTimeOfManuModeRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = "GetExpirationTimeOfManuModeRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // A connect failure is wrapped and thrown before the second try is entered, so
                // Disconnect is not attempted for it.
                await LoopConnect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }

            try
            {
                byte[] requestData = GetExpirationTimeOfManuModeRequestDataSet(reqData);
                var reqtByte = AddPacketLength(requestData);
                await DiagCommand.DataWriteAsync(reqtByte);

                // This reads the fixed header plus the length field in one call; the payload is
                // read separately once its size is known.
                var response = await DiagCommand.DataReadBinaryAsync(
                    this.PacketLength.Length + this.PacketDataLength);

                // The received prefix is compared with the expected PacketLength bytes, and any
                // difference aborts with an ArgumentException that the catch below wraps.
                if (!this.PacketLength.SequenceEqual(response.Take(this.PacketLength.Length)))
                {
                    throw new ArgumentException("Response header data was wrong.");
                }

                // The length field is reversed before BitConverter.ToInt32, turning a big-endian
                // field into the order BitConverter uses on a little-endian machine. For example,
                // bytes 00 00 01 2C become 2C 01 00 00, which reads as 300.
                var length = BitConverter.ToInt32(response
                    .Skip(this.PacketLength.Length)
                    .Take(this.PacketDataLength)
                    .Reverse()
                    .ToArray(), 0);

                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + length);

                var msgPack = await DiagCommand.DataReadBinaryAsync(length);
                // The reply is decoded first with the generic block only to read Status and
                // Command; the full parameter is parsed later.
                var resultMsgPack = MessagePackSerializer
                    .Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                // When the device reports the running status, ResponseGetResult is called with the
                // command name, and its bytes replace the first reply.
                if (resultMsgPack.CommandBlock.Status.Equals(this.RunningStatus))
                {
                    msgPack = await ResponseGetResult(resultMsgPack.CommandBlock.Command);
                }

                ResponseSetExpirationTimeOfManuModeDataSet(msgPack, resData);
            }
            catch (Exception e)
            {
                // A JigCustomException thrown by the parse step is caught here too and wrapped a
                // second time.
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");

                // If Disconnect throws, this wrapped exception is what the caller receives,
                // replacing any exception already leaving the try block.
                try
                {
                    await this.Disconnect();
                }
                catch (Exception e)
                {
                    throw new JigCustomException(e);
                }
            }
        }

        private byte[] GetExpirationTimeOfManuModeRequestDataSet(RequestData requestData)
        {
            string name = GetType().Name;

            RequestMsgPackCmdBlock requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = name,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            return MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPackCmdBlock), ContractlessStandardResolverAllowPrivate.Instance);
        }

        private void ResponseSetExpirationTimeOfManuModeDataSet(byte[] msgPack, ResponseData resData)
        {
            // This is an empty instance so the catch blocks have an object for ErrorCodeOutput
            // when Deserialize throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);

                // The expiration time arrives as a string and is only logged; it is not put into
                // resData or any store.
                JigLogManager.Instance.SetInfoAsync("Current Expiration of Time Manufacturing Mode:" + resultMsgPack.CommandBlock.Parameter.ExpirationTime);
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string hex = string.Empty;
            string hexValue = string.Empty;

            if (resultMsgPack.CommandBlock.ErrorCode.HasValue)
            {
                // The code is written as eight lowercase hex digits, so 4096 becomes 0x00001000.
                hex = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            JigExtensions.SetErrorPrintDetail(hex, hexValue);
        }

        [MessagePackObject(false)]
        public sealed class ResponseParameter
        {
            [Key("expirationTime")]
            public string ExpirationTime { get; set; }
        }

        [MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        [MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
