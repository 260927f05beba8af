/*
 * Posts a JSON string as UTF-8 to the StarChart address from the ini settings and returns the
 * response text; any failure other than JigCustomException is wrapped in one.
 */
using System;
using System.Text;
using LanteVo.Common;
using System.Threading.Tasks;

namespace LanteVo
{
    class StarChartCommand : HttpClientBase
    {
        public async Task<string> PostJson(string json)
        {
            try
            {
                var c = JigFactoryIni.NetworkSettings.StarChart;

                var url = $"{c.Ip}:{c.Port}";

                // The 40-second timeout is passed as 40000 milliseconds.
                return await PostAndResponse(json, Encoding.UTF8, "application/json", url, TimeSpan.FromSeconds(40).TotalMilliseconds);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
