// Stand-in for the log4net.Ext.Trace extension (ITraceLog, TraceLogManager), which no package
// registry serves. Written from its callers (src/Common/Log/Base/LogBase.cs) over the real
// log4net: an ILog that also logs at log4net's Trace level.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net.Core;

namespace log4net.Ext.Trace
{
    /// <summary>
    /// log4net の ILog に Trace レベルの出力を加えたインターフェース
    /// </summary>
    public interface ITraceLog : ILog
    {
        /// <summary>
        /// Trace レベルでログを出力する。
        /// </summary>
        /// <param name="message">ログ対象のメッセージ</param>
        void Trace(object message);
    }

    /// <summary>
    /// ITraceLog の実装。Debug 以上は log4net の LogImpl に任せる。
    /// </summary>
    internal class TraceLogImpl : LogImpl, ITraceLog
    {
        /// <summary>
        /// log4net が呼び出し元の位置情報を求めるときの境界となる型
        /// </summary>
        private static readonly Type ThisDeclaringType = typeof(TraceLogImpl);

        public TraceLogImpl(ILogger logger) : base(logger)
        {
        }

        public void Trace(object message)
        {
            Logger.Log(ThisDeclaringType, Level.Trace, message, null);
        }
    }

    /// <summary>
    /// ITraceLog を取得するためのマネージャ
    /// </summary>
    public static class TraceLogManager
    {
        /// <summary>
        /// 呼び出し元アセンブリのリポジトリから、名前付きのロガーを取得する。
        /// </summary>
        /// <param name="name">ロガー名</param>
        /// <returns>Trace レベルを持つロガー</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ITraceLog GetLogger(string name)
        {
            return new TraceLogImpl(LogManager.GetLogger(Assembly.GetCallingAssembly(), name).Logger);
        }
    }
}
