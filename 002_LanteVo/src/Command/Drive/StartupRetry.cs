/*
 * Passes the first key of the request dictionary to the inherited StartupRetry and wraps any
 * failure in a JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;

namespace LanteVo.Command.Drive
{
    class StartupRetry : DriveBase
    {
        public StartupRetry(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// リクエストデータとレスポンスデータ取得
        /// </summary>
        /// <param name="reqData">リクエストデータの集合</param>
        /// <param name="resData">レスポンスデータの集合</param>
        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                // First throws on an empty reqData, and that exception is wrapped in the same way.
                await this.StartupRetry(reqData.Keys.First());  //標準値をArgに入れてAwait
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
    }
}
