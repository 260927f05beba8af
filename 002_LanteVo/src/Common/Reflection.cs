using System.Runtime.CompilerServices;

namespace LanteVo.Common
{
    /// <summary>
    /// 実行中のメソッド情報
    /// </summary>
    internal static class Reflection
    {
        /// <summary>
        /// 呼び出し元のメソッド名 (async メソッドは状態機械でなく元の名前)
        /// </summary>
        public static string GetCallerMethodName([CallerMemberName] string name = "") => name;
    }
}
