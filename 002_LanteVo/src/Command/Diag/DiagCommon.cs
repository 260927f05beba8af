/*
 * Exposes connect, looped connect and disconnect as Diag handlers over DiagBase, wrapping each
 * base call so that any failure surfaces as a JigCustomException.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using System;
using System.Threading.Tasks;

namespace LanteVo.Command.Diag
{
    internal class DiagCommon : DiagBase
    {

        public DiagCommon(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// Both delegate getters throw NotSupportedException, so this class must not be run through
        /// any path that asks for request or response data.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { throw new NotSupportedException(); } }
        protected override ResponseDataSetDelegate ResponseDataSet { get { throw new NotSupportedException(); } }

        public async Task Connect(NonRequestData req, NonResponseData res)
        {
            // The req and res arguments are unused, and every exception is wrapped in a new
            // JigCustomException, even one that already is a JigCustomException.
            try
            {
                await Connect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        public async Task LoopConnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                await LoopConnect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        public async Task Disconnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                await Disconnect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
    }
}
