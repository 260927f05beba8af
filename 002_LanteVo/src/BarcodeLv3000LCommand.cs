/*
 * Barcode reader variant that sends its trigger command bare and returns the last line of the
 * reply.
 */
namespace LanteVo
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    internal class BarcodeLv3000LCommand : BarcodeSerialCommand
    {
        /// <summary>
        /// Empty, so Write(cmd) sends the command with nothing appended.
        /// </summary>
        protected override string WriteEndStr { get; } = string.Empty;

        public override async Task<string> Scan()
        {
            try
            {
                const string CMD = "*#06#";

                // Command Write
                await this.Write(CMD);

                // Scan Response Read
                string scanRes = await this.Read($"^.*{this.ReadEndStr[0]}$", null, 3000, 5000);

                // Split
                var barcodeData = scanRes.Split(this.ReadEndStr, StringSplitOptions.RemoveEmptyEntries);
                // The read pattern is "^.*" plus the inherited first terminator "\r" plus "$",
                // with a 3000 ms silence limit and a 5000 ms overall limit. Example: "12345\r"
                // matches, splits to ["12345"], and the method returns "12345".
                return barcodeData.Last();
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Common.JigCustomException(ex);
            }
        }
    }
}
