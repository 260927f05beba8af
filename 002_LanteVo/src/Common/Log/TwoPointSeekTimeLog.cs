/*
 * Provides the single two-point seek-time log instance, created in the static constructor, and
 * builds its upload file through the inherited routine with the two-point category, wrapping any
 * failure that is not already a JigCustomException.
 */
using LanteVo.Common.Log.Base;
using System;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// 2点シークタイムログ
    /// </summary>
    internal sealed class TwoPointSeekTimeLog : SeekTimeLogBase
    {
        static TwoPointSeekTimeLog()
        {
            Instance = new TwoPointSeekTimeLog();
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        public TwoPointSeekTimeLog() : base()
        {
        }

        /// <summary>
        /// このクラスのシングルトンインスタンスを取得する。
        /// </summary>
        /// <returns>シングルトンインスタンス</returns>
        public static TwoPointSeekTimeLog Instance { get; private set; }

        public override void MakeUploadLogFile()
        {
            try
            {
                // Only the category passed here distinguishes this upload file from the trick-play
                // one.
                MakeUploadLogFile(LogJsonBase.JsonLogCategory.TwoPointSeekTimeLog);
            }
            catch(JigCustomException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
