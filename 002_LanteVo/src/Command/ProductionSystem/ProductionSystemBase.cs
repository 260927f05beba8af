/*
 * Base class for production-system commands. It keeps the command object passed to the constructor
 * and defines the request JSON. Serialized with Newtonsoft.Json, a request reads as
 * {"DATA":{"FUNCTION":...,"CATEGORY":...}}, with the common fields nested inside DATA.
 */
using Newtonsoft.Json;

namespace LanteVo.Command.ProductionSystem
{
    /// <summary>
    /// 生産システムコマンドの基底クラス
    /// </summary>
    internal abstract class ProductionSystemBase
    {
        /// <summary>
        /// 生産システムへの機能名
        /// </summary>
        public enum Command
        {
            PDM_OUT
        }

        protected ProductionSystemBase(ProductionSystemCommand productionSystemCommand)
        {
            ProductionSystemCommand = productionSystemCommand;
        }

        protected ProductionSystemCommand ProductionSystemCommand { get; set; }

        /// <summary>
        /// 生産システムへの要求(全要求の共通項目)
        /// </summary>
        [JsonObject]
        protected class RequestBaseData
        {
            /// <summary>
            /// 機能
            /// </summary>
            [JsonProperty("FUNCTION")]
            public string Function { get; set; }

            /// <summary>
            /// 区分
            /// </summary>
            [JsonProperty("CATEGORY")]
            public string Category { get; set; }
        }

        /// <summary>
        /// 生産システムへの要求Json
        /// </summary>
        [JsonObject]
        protected sealed class ProductionSystemRequestJson
        {
            /// <summary>
            /// The property is typed as the base class, but Newtonsoft.Json serializes the runtime
            /// object. Any derived request assigned here therefore adds its own properties next to
            /// FUNCTION and CATEGORY.
            /// </summary>
            [JsonProperty("DATA")]
            public RequestBaseData ProductionSystemData { get; set; }
        }
    }
}
