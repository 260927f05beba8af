/*
 * Provides the single trick-play seek-time log instance, created in the static constructor, and
 * produces its upload file through the inherited routine with the trick-play category, wrapping
 * failures other than JigCustomException.
 */
using LanteVo.Common.Log.Base;
using System;

namespace LanteVo.Common.Log
{
/// <summary>
    /// トリックプレイシークタイムログ
    /// </summary>
    internal sealed class TrickPlaySeekTimeLog : SeekTimeLogBase
    {
        static TrickPlaySeekTimeLog()
        {
            Instance = new TrickPlaySeekTimeLog();
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        public TrickPlaySeekTimeLog() : base()
        {
        }

        /// <summary>
        /// このクラスのシングルトンインスタンスを取得する。
        /// </summary>
        /// <returns>シングルトンインスタンス</returns>
        public static TrickPlaySeekTimeLog Instance { get; private set; }

        public override void MakeUploadLogFile()
        {
            try
            {
                // Same inherited routine as the two-point log; only the category argument differs.
                MakeUploadLogFile(LogJsonBase.JsonLogCategory.TrickPlaySeekTimeLog);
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
