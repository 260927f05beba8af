/*
 * Drives the device's EapLoder mode through the shared EapSocCommand: EapMode switches the device
 * into that mode and then sets the link to a fixed baud rate, while the other three methods send a
 * packet built by the base class's CreateRequestPacket, read a judged response, or do both in that
 * order. Every method rethrows any failure wrapped in JigCustomException.
 */
using LanteVo.Common;
using System;
using System.Threading.Tasks;

namespace LanteVo.Command.EapSoc
{
    /// <summary>
    /// EapLoder Mode向けの送受信処理
    /// </summary>
    internal class EapCommon : EapSocBase
    { /// <summary>
      /// コンストラクタ
      /// </summary>
      /// <param name="eapSocCommand"></param>
        public EapCommon(EapSocCommand eapSocCommand) : base(eapSocCommand)
        {
        }
        /// <summary>
        /// EapLoder Mode時のボーレート設定値
        /// </summary>
        private int BaudRate
        {
            // Fixed rate that EapMode applies right after the mode switch; no other method in this
            // class reads it.
            get { return 460800; }
        }
        /// <summary>
        /// EAPLOADER MODE 切り替え
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task EapMode(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try
            {
                // ModeEap is called without await and must return before the rate change starts;
                // if it throws, the baud rate is left as it was.
                this.EapSocCommand.ModeEap();
                await this.EapSocCommand.BaudrateChange(this.BaudRate);
                await Task.Delay(0);
            }
            catch (Exception e)
            {
                // Failures from either step reach the caller as JigCustomException, so callers
                // handle a single exception type.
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
                // Passes the response's Judge and NgJudge strings with the same pair of numeric
                // arguments that every Read call in these files uses.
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
                // The read starts only after the write finishes; a failed write skips the read.
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

    }
}
