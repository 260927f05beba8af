/*
 * Builds the fixed vendor command FC 03, which asks for 64 bytes of traceability data, and cuts
 * the drive's reply into twelve fields. A caller takes the request from GetRequestCdbData, has it
 * carried to the drive elsewhere, and passes the reply bytes to ExtractResponseCdbData. That
 * method copies each field out by the inclusive offsets its nested response type declares. No
 * parameter is ever written into the command array, so repeated calls build the same CDB.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のトレーサビリティ情報取得を実施します。
    /// </summary>
    internal class TraceabilityInfo : CdbBase
    {
        /// <summary>
        /// Twelve-byte vendor CDB; no byte after [1] is written anywhere in this class, so the rest
        /// stay zero.
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// The req argument is not read, so every request built here is identical.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                // DataIn marks the transfer as drive-to-host, since the traceability block comes
                // back as data.
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // 64 bytes are asked for although the last mapped field ends at offset 57; bytes
                // 58 to 63, if the drive sends them, are not copied anywhere.
                requestData.AllocationLength = 64;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// After the result (bytes 0 to 1): generation major 2, minor 3, drive serial 4-13, OP serial
        /// 14-21, OP ID 22-25, BU lot 26-29, soft version 30-33, drive FW (ASCII) 34-53, process ID 54,
        /// board ID 55, motor driver ID 56, loading type 57.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                // Every field holder already exists from the ResponseData constructor, so the
                // copies below only fill their ResultData buffers.
                ResponseData responseData = new ResponseData();
                // Each copy takes ResultData.Length bytes starting at the field's Start offset in
                // the reply. A reply too short to reach a field makes Buffer.BlockCopy throw
                // ArgumentException, and a null reply throws ArgumentNullException; both are
                // wrapped below.
                Buffer.BlockCopy(resCdbData, responseData.DriveGenerationMajorData.Start, responseData.DriveGenerationMajorData.ResultData, 0, responseData.DriveGenerationMajorData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.DriveGenerationMinorData.Start, responseData.DriveGenerationMinorData.ResultData, 0, responseData.DriveGenerationMinorData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.DriveSerialNumberData.Start, responseData.DriveSerialNumberData.ResultData, 0, responseData.DriveSerialNumberData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.OpSerialNumberData.Start, responseData.OpSerialNumberData.ResultData, 0, responseData.OpSerialNumberData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.OpIdData.Start, responseData.OpIdData.ResultData, 0, responseData.OpIdData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.BuLotData.Start, responseData.BuLotData.ResultData, 0, responseData.BuLotData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.SoftVersionData.Start, responseData.SoftVersionData.ResultData, 0, responseData.SoftVersionData.ResultData.Length);
                // The drive firmware field is the widest, offsets 34 to 53 inclusive, twenty
                // bytes.
                Buffer.BlockCopy(resCdbData, responseData.DriveFwData.Start, responseData.DriveFwData.ResultData, 0, responseData.DriveFwData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.ProcessIdData.Start, responseData.ProcessIdData.ResultData, 0, responseData.ProcessIdData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.BoardIdData.Start, responseData.BoardIdData.ResultData, 0, responseData.BoardIdData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.MotorDriveIdData.Start, responseData.MotorDriveIdData.ResultData, 0, responseData.MotorDriveIdData.ResultData.Length);
                // Offset 57 is the last one read, so the reply must hold at least 58 bytes for
                // this method to return.
                Buffer.BlockCopy(resCdbData, responseData.LoadingTypeData.Start, responseData.LoadingTypeData.ResultData, 0, responseData.LoadingTypeData.ResultData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                // Any failure leaves as a JigCustomException carrying the caught exception, so
                // callers handle one exception type.
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Empty because the command takes no parameters.
        /// </summary>
        public sealed class RequestData : CdbRequestBase
        {
        }

        public sealed class ResponseData : CdbResponseData
        {
            /// <summary>
            /// Creating all twelve holders here is what lets ExtractResponseCdbData copy into them
            /// directly; a property left null would make its copy throw.
            /// </summary>
            public ResponseData()
            {
                this.DriveGenerationMajorData = new DriveGenerationMajorResponseData();
                this.DriveGenerationMinorData = new DriveGenerationMinorResponseData();
                this.DriveSerialNumberData = new DriveSerialNumberResponseData();
                this.OpSerialNumberData = new OpSerialNumberResponseData();
                this.OpIdData = new OpIdResponseData();
                this.BuLotData = new BuLotResponseData();
                this.SoftVersionData = new SoftVersionResponseData();
                this.DriveFwData = new DriveFwResponseData();
                this.ProcessIdData = new ProcessIdResponseData();
                this.BoardIdData = new BoardIdResponseData();
                this.MotorDriveIdData = new MotorDriveIdResponseData();
                this.LoadingTypeData = new LoadingTypeResponseData();
            }

            /// <summary>
            /// Each property's type fixes where its bytes sit in the reply; the property holds the
            /// copied bytes after extraction.
            /// </summary>
            public DriveGenerationMajorResponseData DriveGenerationMajorData { get; set; }

            public DriveGenerationMinorResponseData DriveGenerationMinorData { get; set; }

            public DriveSerialNumberResponseData DriveSerialNumberData { get; set; }

            public OpSerialNumberResponseData OpSerialNumberData { get; set; }

            public OpIdResponseData OpIdData { get; set; }

            public BuLotResponseData BuLotData { get; set; }

            public SoftVersionResponseData SoftVersionData { get; set; }

            public DriveFwResponseData DriveFwData { get; set; }

            public ProcessIdResponseData ProcessIdData { get; set; }

            public BoardIdResponseData BoardIdData { get; set; }

            public MotorDriveIdResponseData MotorDriveIdData { get; set; }

            public LoadingTypeResponseData LoadingTypeData { get; set; }
        }

        /// <summary>
        /// The nested types below each pin one field to a fixed inclusive offset range; the ranges
        /// run back to back from 2 to 57 with no gaps, leaving bytes 0 and 1 to the result, which
        /// this command does not copy.
        /// </summary>
        internal sealed class DriveGenerationMajorResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (2); } }
        }
        /// <summary>
        /// The minor generation is the single byte right after the major one.
        /// </summary>
        internal sealed class DriveGenerationMinorResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (3); } }
            public override int End { get { return (3); } }
        }
        /// <summary>
        /// Offsets 4 through 13, ten bytes.
        /// </summary>
        internal sealed class DriveSerialNumberResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (4); } }
            public override int End { get { return (13); } }
        }
        /// <summary>
        /// Offsets 14 through 21, eight bytes.
        /// </summary>
        internal sealed class OpSerialNumberResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (14); } }
            public override int End { get { return (21); } }
        }
        /// <summary>
        /// Offsets 22 through 25, four bytes, like the lot and soft version fields that follow.
        /// </summary>
        internal sealed class OpIdResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (22); } }
            public override int End { get { return (25); } }
        }
        internal sealed class BuLotResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (26); } }
            public override int End { get { return (29); } }
        }
        internal sealed class SoftVersionResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (30); } }
            public override int End { get { return (33); } }
        }
        internal sealed class DriveFwResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (34); } }
            public override int End { get { return (53); } }
        }
        /// <summary>
        /// From offset 54 on, each field is a single byte, since Start equals End.
        /// </summary>
        internal sealed class ProcessIdResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (54); } }
            public override int End { get { return (54); } }
        }
        internal sealed class BoardIdResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (55); } }
            public override int End { get { return (55); } }
        }
        internal sealed class MotorDriveIdResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (56); } }
            public override int End { get { return (56); } }
        }
        internal sealed class LoadingTypeResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (57); } }
            public override int End { get { return (57); } }
        }
    }
}
