/*
 * Exposes arbitrary-command operations as async methods. Each method creates a fresh helper bound
 * to the shared ArbitraryCommand, copies its arguments into a request object and awaits the
 * helper. Sound playback goes through ArbitraryCommon, and the serial-number and data comparisons
 * go through TraceabilityCommon. Each call passes a new NonResponseData that is not read
 * afterwards here, so the caller sees only the helper's side effects or exceptions. A
 * JigCustomException is rethrown as is, and any other exception is wrapped in one.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonArbitrary;
using System;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace LanteVo.Command.Arbitrary.Interface
{
    /// <summary>
    /// ArbitraryCommandIFクラス
    /// </summary>
    class ArbitraryIf
    {
        #region フィールド
        /// <summary>
        /// Set once in the constructor and handed to every helper created by the methods below.
        /// </summary>
        ArbitraryCommand arbitraryCommand; // ArbitraryCommandクラスオブジェクト
        #endregion 

        #region constructor

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="arbitraryCommand"></param>
        public ArbitraryIf(ArbitraryCommand arbitraryCommand)
        {
            this.arbitraryCommand = arbitraryCommand;
        }

        #endregion

        #region VACommon

        /// <summary>
        /// 雑音音再生
        /// </summary>
        /// <param name="prefix">ファイル名</param>
        public async Task ArbitraryNoiseSoundPlay(string prefix)
        {
            #region 変数宣言
            // A new helper is built per call, so no helper instance is reused between calls.
            ArbitraryCommon ac = new ArbitraryCommon(this.arbitraryCommand);            // Arbitraryコモンクラス
            // Only FileName is set, and prefix is copied unchanged, null included.
            RequestFileData requestData = new RequestFileData();                        // リクエストデータ
            NonResponseData responseData = new NonResponseData();                       // レスポンスデータ
            #endregion

            try
            {
                // リクエストデータセット
                requestData.FileName = prefix;

                // 雑音音再生
                await ac.SoundPlay(requestData ,responseData);
            }
            catch (JigCustomException jex)
            {
                // Rethrown unchanged so the caller gets the helper's own JigCustomException.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure from the helper reaches the caller wrapped in
                // JigCustomException.
                throw new JigCustomException(ex);
            }
            finally
            {
                // Clearing the local only drops this reference; it does not dispose the helper.
                ac = null;
            }
        }

        #endregion

        #region Traceability

        /// <summary>
        /// トレーサビリティ：シリアル番号の連番
        /// ※前回保存したシリアル番号よりも大きい（繰り上がった先の最小値）
        /// </summary>
        /// <param name="key">キー</param>
        /// <param name="consecutiveNum">最大値</param>
        public async Task ArbitraryTraceabilitySerialNoConsecutive(string key, int? consecutiveNum)
        {
            #region 変数宣言
            // Fresh TraceabilityCommon bound to the shared command object.
            TraceabilityCommon tc = new TraceabilityCommon(this.arbitraryCommand);            // Traceabilityコモンクラス
            TraceabilitySerialConsecutiveRequestData requestData = new TraceabilitySerialConsecutiveRequestData();                        // リクエストデータ
            NonResponseData responseData = new NonResponseData();                       // レスポンスデータ
            #endregion

            try
            {
                // リクエストデータセット
                requestData.Key = key;
                // The nullable count is copied as it is; how a null value is handled is left to
                // TraceabilityCommon.
                requestData.ConsecutiveNum = consecutiveNum;

                // シリアル番号の連番チェック
                await tc.SerialNoConsecutive(requestData, responseData);
            }
            catch (JigCustomException jex)
            {
                // Rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions are wrapped so callers only need to handle JigCustomException.
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// トレーサビリティ：シリアル番号比較
        /// ※前回保存したシリアル番号との差分：numberの数
        /// </summary>
        /// <param name="sourceKey">前回データのキー</param>
        /// <param name="destKey">今回データのキー</param>
        /// <param name="diffNum">差分</param>
        public async Task ArbitraryTraceabilitySerialNoCompare(string sourceKey, string destKey, int? diffNum)
        {
            #region 変数宣言
            // Compares the values stored under two keys through a fresh TraceabilityCommon.
            TraceabilityCommon tc = new TraceabilityCommon(this.arbitraryCommand);            // Traceabilityコモンクラス
            TraceabilitySerialCompareRequestData requestData = new TraceabilitySerialCompareRequestData();                        // リクエストデータ
            NonResponseData responseData = new NonResponseData();                       // レスポンスデータ
            #endregion

            try
            {
                // リクエストデータセット
                requestData.SourceKey = sourceKey;
                requestData.DestKey = destKey;
                // diffNum is nullable and copied unchanged, together with both keys.
                requestData.DiffNum = diffNum;

                // シリアル番号比較
                await tc.SerialNoCompare(requestData, responseData);
            }
            catch (JigCustomException jex)
            {
                // Rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions are wrapped in JigCustomException.
                throw new JigCustomException(ex);
            }
            finally
            {
                // Only releases the local reference.
                tc = null;
            }
        }
        /// <summary>
        /// トレーサビリティ：データ比較
        /// </summary>
        /// <param name="key1">キー</param>
        /// <param name="key2">キー</param>
        /// <param name="firstTimeOnly">初回のみ</param>
        public async Task ArbitraryTraceabilityDataCompare(string key1, string key2, bool? firstTimeOnly)
        {
            #region 変数宣言
            // Same pattern as the serial-number methods, using the general data comparison.
            TraceabilityCommon tc = new TraceabilityCommon(this.arbitraryCommand);            // Traceabilityコモンクラス
            CompareRequestData requestData = new CompareRequestData();                        // リクエストデータ
            NonResponseData responseData = new NonResponseData();                       // レスポンスデータ
            #endregion

            try
            {
                // リクエストデータセット
                requestData.Key1 = key1;
                requestData.Key2 = key2;
                // firstTimeOnly is nullable and passed through unchanged.
                requestData.FirstTimeOnly = firstTimeOnly;

                // データ比較
                await tc.DataCompare(requestData, responseData);
            }
            catch (JigCustomException jex)
            {
                // Rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions are wrapped in JigCustomException.
                throw new JigCustomException(ex);
            }
            finally
            {
                // Only releases the local reference.
                tc = null;
            }
        }

        #endregion
    }
}
