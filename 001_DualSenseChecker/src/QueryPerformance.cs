/*
 * Measures elapsed time with the Windows high-resolution performance counter. The constructor
 * stores the starting count, and each elapsed-time call reads the counter again and scales the
 * difference by the counter frequency.
 */
using System;
using System.Runtime.InteropServices;

namespace DualSense_Checker
{
	public class QueryPerformance
	{
		public ulong m_startCnt;

		[DllImport("kernel32.dll")]
		public static extern bool QueryPerformanceFrequency(out UInt64 frequency);

		[DllImport("kernel32.dll")]
		public static extern bool QueryPerformanceCounter(out UInt64 count);

		public QueryPerformance()
		{
			QueryPerformanceCounter(out this.m_startCnt);
		}

		public UInt64 GetElapsedTimeUs()
		{
			UInt64 nowCnt = 0;
			QueryPerformanceCounter(out nowCnt);        // 現在のカウンタ値を取得
			// Multiplying before dividing keeps fractions of a tick: for example, 10,000 counts at
			// a frequency of 10,000,000 per second give 1000 µs.
			return 1000000 * (nowCnt - m_startCnt) / Freq; // 周期を取得し、経過時間を算出
		}

		public UInt64 GetElapsedTimeMs()
		{
			UInt64 nowCnt = 0;
			QueryPerformanceCounter(out nowCnt);        // 現在のカウンタ値を取得
			return 1000 * (nowCnt - m_startCnt) / Freq; // 周期を取得し、経過時間を算出
		}

		public static UInt64 Freq
		{
			get
			{
				// 周期
				UInt64 frequency = 0;
				QueryPerformanceFrequency(out frequency);
				return frequency;
			}
		}

		public static UInt64 Count
		{
			get
			{
				// カウンタ値を取得
				UInt64 cnt = 0;
				QueryPerformanceCounter(out cnt);
				return cnt;
			}
		}
	}
}
