/*
 * Barcode reader variant built on the shared serial base. Its Scan override lets a
 * JigCustomException pass through unchanged and wraps any other exception in a new
 * JigCustomException before it leaves.
 */
namespace LanteVo
{
    using System;
    using System.Threading.Tasks;

    internal class BarcodeHoneywellXenon1900Command : BarcodeSerialCommand
    {
        public override async Task<string> Scan()
        {
            try
            {
                await Task.Delay(0);
                throw new System.NotImplementedException();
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
