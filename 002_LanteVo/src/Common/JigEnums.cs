namespace LanteVo.Common
{
    /// <summary>
    /// Codes the console answers with.
    /// </summary>
    internal static class JigEnums
    {
        /// <summary>
        /// Diag error codes (HRESULT form).
        /// </summary>
        public enum DiagHresult : uint
        {
            /// <summary>The AV host key does not exist.</summary>
            Kati173 = 0x9EA00139,
        }
    }
}
