/*
 * Calls StarChart operations through one StarChartCommand created by the constructor and shared by
 * every call. Each method wraps that command in a fresh StarChart, passes empty request and
 * response objects, and discards the response.
 */
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonStarChart;
using LanteVo.Command.StarChart;

/// <summary>LanteVo.Command.StarChart.Interface</summary>
namespace LanteVo.Command.StarChart.Interface
{
    class StarChartIf
    {
        StarChartCommand starChartCommand;

        public StarChartIf()
        {
            this.starChartCommand = new StarChartCommand();
        }

        public async Task BindId()
        {
            StarChart starChart = new StarChart(this.starChartCommand);
            try
            {
                NonRequestData reqData = new NonRequestData();
                NonResponseData resData = new NonResponseData();

                // JigCustomException passes through unchanged, while any other exception is
                // wrapped, so callers see a single exception type.
                await starChart.BindId(reqData, resData);
            }
            catch (JigCustomException){throw;}
            catch (System.Exception ex) {throw new JigCustomException(ex);}
            finally {starChart = null;}        
        }

        public async Task GetBoardId()
        {
            StarChart starChart = new StarChart(this.starChartCommand);
            try
            {
                NonRequestData reqData = new NonRequestData();
                NonResponseData resData = new NonResponseData();

                await starChart.GetBoardId(reqData, resData);
            }
            catch (JigCustomException){throw;}
            catch (System.Exception ex) {throw new JigCustomException(ex);}
            finally {starChart = null;}
        }
    }
}
