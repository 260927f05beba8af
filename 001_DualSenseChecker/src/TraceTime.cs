/*
 * Builds timestamp strings that pair wall-clock time with the performance counter in seconds. Now2
 * adds the milliseconds between successive reads to m_elapsedTime and shows that running total as
 * seconds with three decimals, padded to m_digits.
 */
using System;

namespace DualSense_Checker
{
    public class TraceTime
    {
		/// <summary>
		/// 最終取得Performance秒時間
		/// </summary>
		public double m_lastTime;

		/// <summary>
		/// 表示桁数指定
		/// </summary>
		public byte m_digits;

		/// <summary>
		/// 前回からの経過時間
		/// </summary>
		public ulong m_elapsedTime;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public TraceTime(byte digits)
		{
			m_lastTime = 0.0;
			m_elapsedTime = 0;
			m_digits = digits;
		}

		/// <summary>
		/// 時間表示抜け無し(貼り付け用)
		/// </summary>
		public static string Now
		{
			get
			{
				double timestamp = (double)QueryPerformance.Count / (double)QueryPerformance.Freq;
				return DateTime.Now.ToString("yyyyMMdd,HHmmss.fff,") + timestamp.ToString(("#0.0000000000"));
			}
		}

		/// <summary>
		/// 時間表示抜け無し(リアルタイム表示用)
		/// </summary>
		public string Now2
		{
			get
			{
                double timestamp = (double)QueryPerformance.Count / (double)QueryPerformance.Freq;
				ulong elapsedTime = 0;
				// The first read only records the counter, so the total starts at zero: reads at
				// 2.0 s and then 2.5 s add 500.
				if (m_lastTime != 0.0)
				{
					elapsedTime = (ulong)((timestamp - m_lastTime) * 1000.0);
				}
                m_elapsedTime += elapsedTime;
				m_lastTime = timestamp;
                return DateTime.Now.ToString("yyyy/MM/dd,HH:mm:ss,") + CommonString.GetSpaceDataString(m_elapsedTime, m_digits);
			}
		}
	}
}
