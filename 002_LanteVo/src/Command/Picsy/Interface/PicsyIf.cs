/*
 * Runs each command exchange over one PicsyCommand as a connect, exchange, disconnect sequence.
 * Each PicsyIf creates a single PicsyCommand, and every PicsyCommon and request object built here
 * shares it, so the exchange uses the connection that Connect opened. Each request method copies
 * the caller's factory code number into a JigJsonPicsy.RequestData and sets the judge pattern to
 * ".*". It then runs the request object's exchange and calls Disconnect in finally, whether the
 * exchange succeeded or not. Exceptions other than JigCustomException are wrapped in one, so
 * callers catch a single exception type.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo.Command.Picsy.Interface
{
    /// <summary>
    /// ピスィインターフェースクラス
    /// </summary>
    internal class PicsyIf
    {
        /// <summary>ピスィーコマンドクラス</summary>
        private PicsyCommand picsyCommand;
        
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PicsyIf()
        {
            // Created once per PicsyIf and handed to every PicsyCommon and request object, so
            // Connect, the exchange and Disconnect all act on this one instance.
            picsyCommand = new PicsyCommand();
        }

        /// <summary>
        /// ピスィー接続
        /// </summary>
        public async Task Connect()
        {
            // A new PicsyCommon is built on each call around the shared command, and
            // NonRequestData and NonResponseData are passed as its request and response arguments.
            var connect = new PicsyCommon(picsyCommand);
            try
            {
                await connect.Connect(new JigJsonPicsy.NonRequestData(),
                                 new JigJsonPicsy.NonResponseData());
            }
            catch (JigCustomException)
            {
                // An existing JigCustomException passes through unchanged, so the command and
                // dialog details it already carries are kept. Only other exception types are
                // wrapped below.
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                connect = null;
            }
        }

        /// <summary>
        /// ピスィー切断
        /// </summary>
        public async Task Disconnect()
        {
            // Mirrors Connect: a fresh PicsyCommon around the same command, with the same
            // exception handling.
            var disConnect = new PicsyCommon(picsyCommand);
            try
            {
                await disConnect.Disconnect(new JigJsonPicsy.NonRequestData(),
                                 new JigJsonPicsy.NonResponseData());
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                disConnect = null;
            }
        }

        /// <summary>
        /// 時間要求リクエストデータ
        /// </summary>
        public class RequestTimeRequestData
        {
            /// <summary>
            /// 工場コードプロパティ
            /// </summary>
            public string FactoryCodeNumber { get; set; }
        }


        /// <summary>
        /// 時間要求
        /// </summary>
        /// <param name="request">リクエスト</param>
        public async Task RequestTime(RequestTimeRequestData request)
        {
            // The request object wraps the same PicsyCommand that Connect and Disconnect use, so
            // its exchange goes over the connection opened below.
            var requestBase = new RequestTime(picsyCommand);

            // If Connect throws, the finally block still runs Disconnect before the exception
            // leaves this method.
            try
            {
                // ピスィー接続
                await Connect();

                // リクエストデータ設定
                var req = new JigJsonPicsy.RequestData()
                {
                    FactoryCodeNumber = request.FactoryCodeNumber
                };

                // レスポンスデータ設定
                var res = new JigJsonPicsy.ResponseData()
                {
                    Judge = ".*"
                };

                // リクエスト・レスポンス
                await requestBase.RequestAndResponse(req, res);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                // Runs on success and on failure. If Disconnect throws here, that exception
                // replaces any exception from the try block.
                await Disconnect();
            }
        }

        /// <summary>
        /// 装置機能情報取得リクエストデータ
        /// </summary>
        public class RequestSMCUDataRequestData
        {
            /// <summary>
            /// 工場コードプロパティ
            /// </summary>
            public string FactoryCodeNumber { get; set; }
        }
        /// <summary>
        /// 装置機能情報取得要求
        /// </summary>
        /// <param name="request">リクエスト</param>
        public async Task RequestSMCUData(RequestSMCUDataRequestData request)
        {
            // Same connect, exchange, disconnect sequence as RequestTime, but with a
            // RequestSMCUData object doing the exchange.
            var data = new RequestSMCUData(picsyCommand);

            try
            {
                // ピスィー接続
                await Connect();

                // リクエストデータ設定
                var req = new JigJsonPicsy.RequestData()
                {
                    FactoryCodeNumber = request.FactoryCodeNumber
                };

                // レスポンスデータ設定
                var res = new JigJsonPicsy.ResponseData()
                {
                    Judge = ".*"
                };

                // リクエスト・レスポンス
                await data.RequestAndResponse(req, res);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>
        /// 量産商品コードリクエストデータ
        /// </summary>
        public class RequestProductCodeRequestData
        {
            /// <summary>
            /// 工場コードプロパティ
            /// </summary>
            public string FactoryCodeNumber { get; set; }
        }

        /// <summary>
        /// 量産商品コード要求
        /// </summary>
        /// <param name="request">リクエスト</param>
        public async Task RequestProductCode(RequestProductCodeRequestData request)
        {
            // Same sequence as RequestTime. The ".*" judge matches any err-code string, so the
            // judge step in the exchange never rejects the reply.
            var data = new RequestProductCode(picsyCommand);

            try
            {
                // ピスィー接続
                await Connect();

                // リクエストデータ設定
                var req = new JigJsonPicsy.RequestData()
                {
                    FactoryCodeNumber = request.FactoryCodeNumber
                };

                // レスポンスデータ設定
                var res = new JigJsonPicsy.ResponseData()
                {
                    Judge = ".*"
                };

                // リクエスト・レスポンス
                await data.RequestAndResponse(req, res);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>
        /// 量産商品コード抽出実験用 要求
        /// </summary>
        /// <param name="request">リクエスト</param>
        public async Task RequestProductCodeProto(RequestProductCodeRequestData request)
        {
            // Builds the same RequestProductCode object and data as RequestProductCode, but calls
            // RequestAndResponseProto instead of RequestAndResponse.
            var data = new RequestProductCode(picsyCommand);

            try
            {
                // ピスィー接続
                await Connect();

                // リクエストデータ設定
                var req = new JigJsonPicsy.RequestData()
                {
                    FactoryCodeNumber = request.FactoryCodeNumber
                };

                // レスポンスデータ設定
                var res = new JigJsonPicsy.ResponseData()
                {
                    Judge = ".*"
                };

                // リクエスト・レスポンス
                await data.RequestAndResponseProto(req, res);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                await Disconnect();
            }

        }
    }
}
