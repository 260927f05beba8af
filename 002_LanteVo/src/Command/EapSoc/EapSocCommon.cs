/*
 * Generic commands for the EapSoc link through the shared EapSocCommand: opening and closing the
 * connection, sending request packets and reading judged responses, switching to a baud rate given
 * in the request, and sending a file by XMODEM-1K. XmodemTransferForEapLoader first unpacks the
 * "EAP_LOADER_FW" archive entry and then runs the same transfer as XmodemTransfer. Each method
 * wraps any failure in JigCustomException.
 */
using LanteVo.Common;
using System;
using System.Threading.Tasks;

namespace LanteVo.Command.EapSoc
{
    /// <summary>
    /// Unlike EapCommon, it has no mode switch, and the baud rate comes from the request rather
    /// than a fixed value.
    /// </summary>
    internal class EapSocCommon : EapSocBase
    {
        public EapSocCommon(EapSocCommand eapSocCommand) : base(eapSocCommand)
        {
        }

        /// <summary>
        /// 接続
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task Connect(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try
            {
                // Connect and Disconnect pass no data from req or res; they only forward to the
                // command object.
                await this.EapSocCommand.Connect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 切断
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task Disconnect(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try
            {
                await this.EapSocCommand.Disconnect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// コマンド送信のみ( Request )
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task RequestOnly(JigJsonEapSoc.RequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try
            {
                var command = this.CreateRequestPacket(req);
                // The packet comes from the base class's CreateRequestPacket, built from req
                // alone; nothing is read back, so res is not used.
                await this.EapSocCommand.Write(command);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// レスポンス受信のみ( Response )
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task ResponseOnly(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.ResponseData res)
        {
            try
            {
                // Uses the same Judge, NgJudge and numeric arguments as RequestAndResponse, so a
                // split send and read behaves like the combined call.
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 送受信処理( Request & Response )
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task RequestAndResponse(JigJsonEapSoc.RequestData req, JigJsonEapSoc.ResponseData res)
        {
            try
            {
                var command = this.CreateRequestPacket(req);
                await this.EapSocCommand.Write(command);
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Baudrate の切替
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task BaudrateChange(JigJsonEapSoc.BaudrateRequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try
            {
                // The rate is taken from req.Baudrate through its Value member; any exception from
                // reading it or from the change is wrapped below.
                await this.EapSocCommand.BaudrateChange(req.Baudrate.Value);
                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Xmodem転送
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task XmodemTransferForEapLoader(JigJsonEapSoc.FileRequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try
            {
                // Unpacks the "EAP_LOADER_FW" entry before delegating, so the file named in the
                // request can be found once XmodemTransfer checks for it.
                JigExtensions.ExtractFileFromZip("EAP_LOADER_FW");
                await this.XmodemTransfer(req, res);
            }
            catch (Exception e)
            {
                // XmodemTransfer already throws JigCustomException, so its failures arrive here
                // wrapped a second time.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Xmodem転送(zipから取得しない場合)
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task XmodemTransfer(JigJsonEapSoc.FileRequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try
            {
                // The transfer uses the path that FileExistenceCheck returns, not the raw
                // req.FileName.
                string outputFileImage = JigExtensions.FileExistenceCheck(req.FileName);
                // Always sends with the XModem1K variant; the request has no field for choosing
                // another.
                await this.EapSocCommand.XmodemTransfer(outputFileImage, Common.XMODEM_FullDotNET.Variants.XModem1K);

            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
    }
}
