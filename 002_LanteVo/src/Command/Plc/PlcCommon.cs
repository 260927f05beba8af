using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// Connection control and word writes, all reading the host and port from JigFactoryIni.
    /// </summary>
    class PlcCommon : PlcBase
    {
        public PlcCommon(PlcCommand plc) : base(plc) { }

        /// <summary>
        /// Connect to Plc
        /// </summary>
        /// <param name="req">null</param>
        /// <param name="res">null</param>
        /// <returns></returns>
        public async Task Connect(JigJsonPlc.NonRequestData req, JigJsonPlc.NonResponseData res)
        {
            try
            {
                var networkData = JigFactoryIni.NetworkSettings.Plc;
                string ip = networkData.Ip;
                int port = networkData.Port;
                await this.PlcCommand.Connect(ip, port);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Connect to Plc until success
        /// </summary>
        /// <param name="req">
        ///     "RetryMax" = (Nullable[int]) Timeout Milliseconds. null: Loop forever / eg: 3000
        /// </param>
        /// <param name="res">null</param>
        /// <returns></returns>
        public async Task LoopConnect(JigJsonPlc.RequestRetry req, JigJsonPlc.NonResponseData res)
        {
            try
            {
                var networkData = JigFactoryIni.NetworkSettings.Plc;
                string host = networkData.Ip;
                int port = networkData.Port;

                int? retryMax = req.RetryMax ?? null;
                // Only the first attempt logs. After a failure the retry callback turns logging
                // off, so repeated attempts do not flood the log.
                bool writeLog = true;

                await JigRetryExecutor.RetryTimeDesignationErrorAsync(
                    onAction: async () => await this.PlcCommand.Connect(host, port, writeLog),
                    onError: (ex) => throw ex,
                    exception: (ex) => { writeLog = false; return true; },
                    retryTime: retryMax
                );
            }
            catch(JigCustomException)
            {
                // A JigCustomException is rethrown as it is, so it is not wrapped a second time.
                throw;
            }
            catch(Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Disconnect 
        /// </summary>
        /// <param name="req">null</param>
        /// <param name="res">null</param>
        /// <returns></returns>
        public async Task Disconnect(JigJsonPlc.NonRequestData req, JigJsonPlc.NonResponseData res)
        {
            try
            {
                // Awaits an already-finished task so the method stays async while the disconnect
                // itself runs synchronously.
                await Task.Delay(0);

                this.PlcCommand.Disconnect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Write Word Device
        /// </summary>
        /// <param name="req">
        ///     "Device"     = (string) PLC Devie.  eg: W0
        ///     "Point"      = (Nullable[int]) null.
        ///     "Address"    = (string) Word PLC Devie Address eg:"0064"
        ///     "Bit"        = (Nullable[int]) null.
        ///     "Data"       = (short?[]) Write Array Data. eg: { 0x1221, 0x5221, 0xffab } or it will throw exception.
        /// </param>
        /// <param name="res">null</param>
        /// <returns></returns>
        public async Task WriteWord(JigJsonPlc.RequestWriteArray req, JigJsonPlc.NonResponseData res)
        {
            try
            {
                // Each word is turned into its BitConverter bytes, in the machine's byte order,
                // and used only for the log line.
                var data = req.Data.Select(x => BitConverter.GetBytes(x).ToArray().ToByteString());
                // Address is a hex string, for example "0064" gives 100. A string that is not hex
                // throws a FormatException.
                int address = Convert.ToInt32(req.Address, 16);
                JigLogManager.Instance.SetInfoAsync($@"Write ""{req.Device}{req.Address}"" [{string.Join("", data)}]");
                await this.WriteWordData(req.Device, address, req.Data.ToArray());
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
    }
}
