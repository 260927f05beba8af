/*
 * Handlers for two commands that both drive the shared JigNgPrinter singleton. The transfer
 * handler hands the current NG slip off in one call. The print handler prints each JSON slip file
 * the singleton lists, one after another. Neither handler writes to its response.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonNgPrinter;
using System;
using System.Threading.Tasks;

namespace LanteVo.Command.NgPrinter
{
    /// <summary>
    /// NGプリンタコマンド: NG票の転送(またはその場で印刷)と、届いたNG票の印刷
    /// </summary>
    internal class NgPrinter
    {
        public NgPrinter(NgPrinterCommand ngPrinterCommand)
        {
            NgPrinterCommand = ngPrinterCommand;
        }

        private NgPrinterCommand NgPrinterCommand { get; set; }

        /// <summary>
        /// 今回のNG票を作り、SFTPでプリンタへ送る(NgSftpPrint無効時はここで印刷する)
        /// </summary>
        public async Task NgPrintTransfer(NonRequestData req, NonResponseData res)
        {
            JigNgPrinter.Instance.NgPrintTransfer();
            // The zero delay finishes at once, so the whole transfer runs synchronously on the
            // caller's thread.
            await Task.Delay(0);
        }

        /// <summary>
        /// 転送先フォルダに届いているNG票をすべて印刷する。印刷の間は interval ms 空ける
        /// </summary>
        public async Task NgPrintReceived(IntervalRequestData req, NonResponseData res)
        {
            try
            {
                foreach (var file in JigNgPrinter.Instance.NgPrintFile("*.json"))
                {
                    JigNgPrinter.Instance.NgPrinter(file);
                    // The pause follows every file, including the last. Three files with Interval
                    // 500 therefore take at least 1500 ms.
                    await Task.Delay(req.Interval.Value);
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
