/*
 * Passes a robot's named PLC control request to the RoboBase write and wait operations, and wraps
 * any failure in JigCustomException so callers see one exception type.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPlc;
using System.Threading.Tasks;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// 家電検査対応。
    /// 各種ロボットからのリクエストを処理する。
    /// </summary>
    internal class RoboCommon : RoboBase
    {
        #region constructor

        public RoboCommon(PlcCommand plc) : base(plc)
        {
        }

        #endregion

        #region Write

        public async Task Write(RequestRoboPlcControl req, NonResponseData res)
        {
            try
            {
                // req.Control is read through .Value, so a request without a control value throws
                // here, and the catch reports that as a JigCustomException.
                await base.Write(req.Name, req.Control.Value);
            }
            catch(System.Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion

        #region Wait

        public async Task Wait(RequestRoboPlcControl req, NonResponseData res)
        {
            try
            {
                if(req.Timeout.HasValue)
                {
                    await base.Wait(req.Name, req.Control.Value, req.Timeout.Value);
                }
                else
                {
                    // A request without Timeout waits with 15000 instead.
                    await base.Wait(req.Name, req.Control.Value, 15000);
                }
            }
            catch(System.Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion
        
    }
}
