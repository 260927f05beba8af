/*
 * Sends one diagnostic command that asks the device for challenge request data of a chosen key
 * type, and stores the returned bytes in the JigStoreCmdResponse.Diag slot for that type. The
 * public method connects, builds a MessagePack request, prefixes it with the packet header and
 * writes it. It then reads a fixed header, a big-endian body length and the body. A body whose
 * status is still running is replaced by the final result from ResponseGetResult before the typed
 * parse. Failures after connecting call ShutdownOnError and are wrapped in JigCustomException, and
 * Disconnect runs in a finally block.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static LanteVo.Common.JigExtensions;
using static LanteVo.Common.JigLogManager;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Diag
{ 
    /// <summary>
    /// Get Drive Key Request Data
    /// </summary>
    internal class GetDriveKeyRequestData : DiagBase
    {
        public GetDriveKeyRequestData(DiagCommand diagCommand) : base(diagCommand)
        {

        }
        /// <summary>
        /// Reading either property throws; this command builds and parses its messages through its
        /// own private methods, called directly from the public method.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { throw new NotImplementedException(); } }
        protected override ResponseDataSetDelegate ResponseDataSet { get { throw new NotImplementedException(); } }
        /// <summary>
        /// These four names are compared with the caller's KeyType using ordinal, case-sensitive
        /// equality, so a KeyType differing only in case matches none of them.
        /// </summary>
        private string DriveKey { get { return "DriveKey"; } }
        private string DrivePairingKey { get { return "DrivePairingKey"; } }
        private string DriveAvKey { get { return "DriveAvKey"; } }
        private string HostRevocationList { get { return "HostRevocationList"; } }

        /// <summary>
        /// Get Drive Key Request Data Request And Response
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task GetDriveKeyRequestDataRequestAndResponse(LanteVo.Common.JigJsonDiag.GetDriveKeyRequestData reqData, ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = nameof(GetDriveKeyRequestDataRequestAndResponse);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // LoopConnect sits outside the main try, so when it throws, the wrapped error leaves
            // at once and neither ShutdownOnError nor Disconnect runs.
            try { await LoopConnect(); }
            catch (Exception ex) { throw new JigCustomException(ex); }

            // The order is fixed: write the request, read exactly the header plus the length
            // field, then read exactly the announced body length. Reading more or less would leave
            // the stream misaligned for the next exchange.
            try
            {
                //set request data
                byte[] SendDataSet = GetDriveKeyRequestDataRequestDataSet(reqData);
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
                // The length field is reversed before BitConverter.ToInt32, so it is read as
                // big-endian on a little-endian host. For example, bytes 00 00 01 2C become 300,
                // the byte count read next. A header prefix that differs from PacketLength throws
                // before any length is decoded.
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + resultCodeLength);

                //read result code message pack
                byte[] ResultMessagepackByteData = await DiagCommand.DataReadBinaryAsync(resultCodeLength);
                // This first parse uses the generic ResponseCommandBlock only to read Status and
                // Command. The typed parameter block is parsed later from whichever bytes survive
                // the running-status check.
                ResponseMessagePackData<ResponseCommandBlock> resultMsgPack = MessagePack.MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(ResultMessagepackByteData, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                //get detail information(when ESS_Diag_ExecuteCommand is running)
                if (resultMsgPack.CommandBlock.Status.Equals(RunningStatus)) { ResultMessagepackByteData = await ResponseGetResult(resultMsgPack.CommandBlock.Command); }

                //output response data set
                GetDriveKeyRequestDataResponseDataSet(reqData, ResultMessagepackByteData, resData);
            }
            catch (Exception ex) { await ShutdownOnError(resData); throw new JigCustomException(ex); }
            finally
            {
                //disconnect
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                // Disconnect runs whether or not the exchange failed. If it throws, its wrapped
                // exception replaces any exception already leaving the try block, so the earlier
                // error is lost to the caller.
                try { await Disconnect(); }
                catch (Exception ex) { throw new JigCustomException(ex); }
            };
        }

        #region MessagePack
        /// <summary>
        /// Request Message Pack
        /// </summary>
        [MessagePack.MessagePackObject]
        public sealed class RequestParameter
        {
            [MessagePack.Key("keyType")]
            public string KeyType { get; set; }
        }

        /// <summary>
        ///  Response Message Pack
        /// </summary>
        [MessagePack.MessagePackObject]
        public sealed class ResponseParameter
        {
            [MessagePack.Key("requestData")]
            public byte[] RequestData { get; set; }
        }

        /// <summary>
        /// Request Message Pack Command Block
        /// </summary>
        [MessagePack.MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            [MessagePack.Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// Response Message Pack Command Block
        /// </summary>
        [MessagePack.MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [MessagePack.Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
        #endregion

        #region Creat Message Pack methods
        /// <summary>
        /// Set Get Drive Key Request Data (Request)
        /// </summary>
        /// <param name="requestData">request data</param>
        /// <returns>message pack</returns>
        private byte[] GetDriveKeyRequestDataRequestDataSet(LanteVo.Common.JigJsonDiag.GetDriveKeyRequestData requestData)
        {
            // The class name is sent as the command name, so renaming this class changes the
            // command the device receives.
            string commandMsg = GetType().Name;
            //Judegement to DriveKey
            string KeyTypeMsg = requestData.KeyType;
            // A DriveAvKey or HostRevocationList request is sent to the device as DriveKey. The
            // response is still filed under the caller's original KeyType, so those two types fill
            // their own store slots.
            if (KeyTypeMsg == DriveAvKey || KeyTypeMsg == HostRevocationList) { KeyTypeMsg = DriveKey; }

            RequestParameter requestMsg = new RequestParameter
            {
                KeyType = KeyTypeMsg
            };

            //set request command block
            RequestMsgPackCmdBlock msgPackCmdBlockData = new RequestMsgPackCmdBlock()
            {
                Command = commandMsg,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = requestMsg
            };

            //create message pack
            byte[] msgPack = MessagePack.MessagePackSerializer.Serialize(CreateMessagePack<RequestMsgPackCmdBlock>(msgPackCmdBlockData), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            // Logging runs after serialization, so a request that fails to serialize is never
            // logged.
            ParameterLogOutput(requestMsg);
            return msgPack;
        }
        #endregion

        #region Analysis Message Pack methods
        /// <summary>
        /// Set Get Drive Key To Response Data (Response)
        /// </summary>
        /// <param name="requestData">Request Data</param>
        /// <param name="msgPack">response data</param>
        /// <param name="resData">expectation data</param>
        private void GetDriveKeyRequestDataResponseDataSet(LanteVo.Common.JigJsonDiag.GetDriveKeyRequestData requestData, byte[] msgPack, ResponseData resData)
        {
            // The envelope is created before the try so ErrorCodeOutput always receives an object,
            // even when deserialization throws. The ?. inside it covers a missing CommandBlock.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                //analysis message pack
                resultMsgPack = MessagePack.MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // If the status judgement throws a JigCustomException, nothing is stored and the
                // first catch rethrows it unchanged.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);

                // A missing parameter block or RequestData raises a NullReferenceException here,
                // which the general catch logs as a parse failure and wraps. The chain below needs
                // a non-null KeyType. A KeyType matching none of the four names stores nothing and
                // raises no error.
                JigLogManager.Instance.SetTraceAsync("Request Data:" + resultMsgPack.CommandBlock.Parameter.RequestData.ToByteString());

                //output store data
                if (requestData.KeyType.Equals(DriveKey)) { JigStoreCmdResponse.Diag.DriveAuthDriveKeyChallengeData.Data = resultMsgPack.CommandBlock.Parameter.RequestData; }
                else if (requestData.KeyType.Equals(DrivePairingKey)) { JigStoreCmdResponse.Diag.DrivePairingKeyChallengeData.Data = resultMsgPack.CommandBlock.Parameter.RequestData; }
                else if (requestData.KeyType.Equals(DriveAvKey)) { JigStoreCmdResponse.Diag.DriveAuthAvKeyChallengeData.Data = resultMsgPack.CommandBlock.Parameter.RequestData; }
                else if (requestData.KeyType.Equals(HostRevocationList)) { JigStoreCmdResponse.Diag.HostRevocationListChallengeData.Data = resultMsgPack.CommandBlock.Parameter.RequestData; }
            }
            catch (JigCustomException) { ErrorCodeOutput(resultMsgPack); throw; } //Rethrow
            catch (Exception ex) { ErrorCodeOutput(resultMsgPack); JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse."); throw new JigCustomException(ex); }
        }

        /// <summary>
        /// Error Code Output
        /// </summary>
        /// <param name="resultMsgPack"></param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCode = string.Empty;
            string errorDetail = string.Empty;

            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // The code is written as eight lowercase hex digits, e.g. 255 becomes 0x000000ff.
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");//hex
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            // errorDetail is never filled in this class, and errorCode stays empty when no error
            // code came back. SetErrorPrintDetail can therefore receive two empty strings.
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }
        #endregion
    }
}
