namespace Utility
{
    /// <summary>
    /// 計測用クラス
    /// </summary>
    public class Statistics
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Statistics()
        {
        }
    }
}
