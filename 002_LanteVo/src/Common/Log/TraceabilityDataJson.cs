/*
 * Writes a traceability JSON record through the base CreateJson, and only for runs whose state is
 * PASSED.
 */
using System.IO;
using System;
using static LanteVo.JigController;
using static LanteVo.Common.JigStoreCmdResponse;
using LanteVo.Properties;
using Newtonsoft.Json;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// Log File
    /// </summary>
    internal sealed class TraceabilityDataJson : Base.TraceabilityJsonBase
    {
        public static TraceabilityDataJson Instance { get; private set; } = null;

        static TraceabilityDataJson()
        {
            Instance = new TraceabilityDataJson();
        }

        public TraceabilityDataJson()
        {
        }

        /// <summary>
        /// Other states skip the JSON, but the finally block still calls Clear, so data stored
        /// during a failed run does not carry over into the next one.
        /// </summary>
        public void Store(JigController.Status.STATE state)
        {
            try
            {
                if (state != Status.STATE.PASSED)
                    return;

                CreateJson(JsonLogCategory.Traceability);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new JigCustomException(exception);
            }
            finally
            {
                Clear();
            }
        }
    }
}
