/*
 * Exposes the base class's connect, retrying connect and disconnect as public commands that take
 * the request and response pair callers pass in; neither object is read. The class never sends a
 * framed command, so both delegate getters throw NotSupportedException and RequestAndResponse
 * cannot be used on it.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

using LanteVo.Common;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static LanteVo.Common.JigJsonSmallDiag;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// 変更なしコマンドのクラス
    /// </summary>
    internal class SmallDiagCommon : SmallDiagBase
    {
        #region プロパティ
        /// <summary>
        /// SmallDiagCommandクラス
        /// </summary>
        public SmallDiagCommon(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand) { }

        /// <summary>
        /// Getting either delegate throws, so RequestAndResponse always fails on this class.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { throw new NotSupportedException(); } }
        protected override ResponseDataSetDelegate ResponseDataSet { get { throw new NotSupportedException(); } }
        #endregion

        #region メソッド
        /// <summary>
        /// 車両との接続
        /// </summary>
        /// <param name="req">リクエストデータ</param>
        /// <param name="res">レスポンスデータ</param>
        public async Task Connect(NonRequestData req, NonResponseData res)
        {
            try
            {
                await base.Connect();
            }
            catch (Exception ex)
            {
                // Every error, including a LanConnectNg JigCustomException from the base, is
                // wrapped again in a new JigCustomException.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 車両との接続
        /// </summary>
        /// <param name="req">リクエストデータ</param>
        /// <param name="res">レスポンスデータ</param>
        public async Task LoopConnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                await base.LoopConnect();
            }
            catch (Exception ex)
            {
                // Wraps every failure from the retrying connect again, including
                // JigCustomException.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 車両からの切断
        /// </summary>
        /// <param name="req">リクエストデータ</param>
        /// <param name="res">レスポンスデータ</param>
        public async Task Disconnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                // Closes the shared connection through the base; any failure is wrapped again in
                // JigCustomException.
                await base.Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
