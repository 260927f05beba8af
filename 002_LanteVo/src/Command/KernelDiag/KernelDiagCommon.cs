/*
 * Exposes the connect, loop-connect and disconnect steps of the kernel diag link as commands with
 * a request/response signature, each calling the parameterless Connect, LoopConnect or Disconnect
 * it inherits and wrapping any error in a JigCustomException.
 */
using MessagePack;
using System;
using System.Threading.Tasks;

using LanteVo.Common;
using static LanteVo.Common.JigJsonKernelDiag;

namespace LanteVo.Command.KernelDiag
{
    /// <summary>
    /// 共通コマンド
    /// </summary>
    internal class KernelDiagCommon : KernelDiagBase
    {
        public KernelDiagCommon(KernelDiagCommand kernelDiagCommand) : base(kernelDiagCommand) { }

        /// <summary>
        /// This class builds no request and judges no reply, so reading either delegate throws
        /// NotSupportedException; only the connection methods below are meant to be used.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();

        /// <summary>
        /// 接続
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task Connect(NonRequestData req, NonResponseData res)
        {
            try
            {
                // The req and res arguments are not read; this call resolves to the inherited
                // parameterless overload, not to this method.
                await Connect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ループ接続
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task LoopConnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 切断
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task Disconnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                await Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
