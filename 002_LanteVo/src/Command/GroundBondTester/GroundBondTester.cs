/*
 * Wraps a GroundBondTesterCommand: Connect and Disconnect delegate to it, and Request writes a
 * command built from Node1 and Parameter. RequestAndResponse also reads one reply, passing the
 * response's judge patterns with 45000 ms and 60000 ms timeouts. Any error from a public method is
 * rethrown as a JigCustomException.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo.Command.GroundBondTester
{
    /// <summary>
    /// 接地導通試験機コマンドを記載したクラスです。
    /// </summary>
    class GroundBondTester
    {
        #region プロパティ

        /// <summary>
        /// 接地導通試験機インスタンスを取得または設定します。
        /// </summary>
        private GroundBondTesterCommand GroundBondTesterCommand { get; set; }

        #endregion

        #region コンストラクタ        
                        
        /// <summary>
        /// <see cref="GroundBondTester"/>クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="groundBondTester">接地導通試験器インスタンス</param>
        public GroundBondTester(GroundBondTesterCommand groundBondTester)
        {
            // Every method connects, writes, reads and disconnects through this one instance.
            GroundBondTesterCommand = groundBondTester;
        }

        #endregion

        #region Publicメソッド
                
        /// <summary>
        /// 接地導通試験機と接続を行います。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task Connect(JigJsonGroundBondTester.NonRequestData req, JigJsonGroundBondTester.ResponseData res)
        {
            // Failures are wrapped in a JigCustomException, as in every public method here.
            try
            {
                await GroundBondTesterCommand.Connect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 接地導通試験機と切断を行います。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task Disconnect(JigJsonGroundBondTester.NonRequestData req, JigJsonGroundBondTester.ResponseData res)
        {
            try
            {
                await GroundBondTesterCommand.Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// コマンドの送受信を行います。
        /// </summary>
        /// <param name="req">リクエストパラメータ</param>
        /// <param name="res">レスポンスパラメータ</param>
        /// <returns></returns>
        public async Task RequestAndResponse(JigJsonGroundBondTester.RequestData req, JigJsonGroundBondTester.ResponseData res)
        {
            // The built command is written, then one reply is read; res.Judge and res.NgJudge are
            // forwarded to Read as its patterns.
            try
            {
                // Request
                var request = CreateRequestPacket(req);                

                // CommandWrite
                await GroundBondTesterCommand.Write(request);

                // CommandRead
                var result = await GroundBondTesterCommand.Read(res.Judge, res.NgJudge, nonResTimeoutMs: 45000, sysTimeoutMs: 60000);

                // The reply is only logged; res is not filled in.
                JigLogManager.Instance.SetInfoAsync("Result:" + result);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// コマンドの送信を行います。
        /// </summary>
        /// <param name="req">リクエストパラメータ</param>
        /// <param name="res">レスポンスパラメータ</param>
        /// <returns></returns>
        public async Task Request(JigJsonGroundBondTester.RequestData req, JigJsonGroundBondTester.ResponseData res)
        {
            // Write only: no reply is read after the command is sent.
            try
            {
                // Request
                var request = CreateRequestPacket(req);

                // CommandWrite
                await GroundBondTesterCommand.Write(request);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
               
        #endregion

        #region Privateメソッド
        
        /// <summary>
        /// RequestをASCIIフォーマットに変換します。
        /// </summary>
        /// <param name="request">リクエストパラメータ</param>
        /// <returns>変換したリクエスト</returns>
        private string CreateRequestPacket(JigJsonGroundBondTester.RequestData request)
        {
            // Only Node1 and Parameter are used, and all other request fields are ignored. Node1
            // "TEST" with Parameter "ON" gives "TEST ON". Parameter alone gives a leading space,
            // as in " ON", and both empty gives an empty string.
            var newRequest = string.Empty;
            
            if (!string.IsNullOrEmpty(request.Node1)) newRequest += request.Node1;
                                   
            if (!string.IsNullOrEmpty(request.Parameter))
            {
                newRequest += " " + request.Parameter;
            }
            return newRequest;
        }

        #endregion
    }
}
