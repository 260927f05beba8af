/*
 * Exposes Connect, LoopConnect and Disconnect as public methods with the request/response
 * signature, each forwarding to the protected base method of the same name and wrapping any
 * failure in a JigCustomException. Its request and response delegates throw NotSupportedException,
 * so RequestAndResponse on this class always fails with a wrapped NotSupportedException.
 */
using LanteVo.Common;
using System;
using System.Threading.Tasks;
using static LanteVo.Common.JigCustomException;
using static LanteVo.Common.JigJsonNetworkLoader;

namespace LanteVo.Command.NetworkLoader
{
    internal class NetworkLoaderCommon : NetworkLoaderBase
    {
        /// <summary>
        /// 要求用データセットを付番するプロパティー
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            // This class only handles connections; serializing any command through it fails here.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// 応答用データ判定を付番するプロパティー
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// ログ履歴登録コマンドハンドラー
        /// </summary>
        /// <param name="networkLoaderCommand">コマンドクラス</param>
        public NetworkLoaderCommon(NetworkLoaderCommand networkLoaderCommand) : base(networkLoaderCommand)
        {
        }

        #region コマンド送受信・GetResult入口メソッド

        /// <summary>
        /// デバイスへ接続する
        /// </summary>
        /// <param name="req">要求用データ</param>
        /// <param name="res">応答用データ</param>
        /// <returns></returns>
        public async Task Connect(NonRequestData req, NonResponseData res)
        {
            // req and res are not used; the call binds to the parameterless protected base Connect
            // because no arguments are passed.
            try
            {
                await Connect();
            }
            catch (Exception ex)
            {
                // An exception that is already a JigCustomException from the base is wrapped once
                // more.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// デバイスへリトライ処理を行い接続する
        /// </summary>
        /// <param name="req">要求用データ</param>
        /// <param name="res">応答用データ</param>
        /// <returns></returns>
        public async Task LoopConnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                // The retry behaviour and the LAN-connection NG tagging come from the base
                // LoopConnect; this wrapper only rewraps what escapes.
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// デバイスとの接続を切る
        /// </summary>
        /// <param name="req">要求用データ</param>
        /// <param name="res">応答用データ</param>
        /// <returns></returns>
        public async Task Disconnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                // Resolves to the protected base Disconnect, which closes the NetworkLoaderCommand
                // connection synchronously.
                await Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
