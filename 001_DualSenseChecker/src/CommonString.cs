using System;
using System.Collections.Generic;

namespace DualSense_Checker
{
	public class CommonString
	{
		#region // Data Convert Function.
		/// <summary>
		/// Set Space String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetSpaceString(ushort data, byte digits = 4)
		{
			// Returns only the padding, not the number. No spaces are added when data already has
			// at least digits characters.
			int spaces = (digits > data.ToString().Length) ? digits - data.ToString().Length : 0;
			return new string(' ', spaces);
		}

		/// <summary>
		/// Set Space String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetSpaceDataString(ushort data, byte digits = 4)
		{
			int spaces = (digits > data.ToString().Length) ? digits - data.ToString().Length : 0;
			return new string(' ', spaces) + data.ToString();
		}

		/// <summary>
		/// Set Space String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetSpaceDataString(double data, byte digits = 4)
		{
			// Width counts the sign and the decimal point: -1.5 becomes "-1.500", six characters,
			// so digits=4 adds no padding.
			int spaces = (digits > data.ToString("#0.000").Length) ? digits - data.ToString("#0.000").Length : 0;
			return new string(' ', spaces) + data.ToString("#0.000");
		}

		/// <summary>
		/// Set Space String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetSpaceDataString(ulong data, byte digits = 4)
		{
			string exDataStr;
			// Treats data as thousandths and puts a point before the last three digits: 5 gives
			// "0.005", and 12345 gives "12.345".
			if (data.ToString().Length < 4)
			{
				// Length is 1 to 3 here, so exLen is 0 to 2 and is never negative.
				int exLen = 3 - data.ToString().Length;
				exDataStr = "0." + new string('0', exLen) + data.ToString();
			}
			else
			{
				exDataStr = data.ToString();
				exDataStr = exDataStr.Insert(exDataStr.Length - 3, ".");
			}
			int spaces = (digits > exDataStr.Length) ? digits - exDataStr.Length : 0;
			return new string(' ', spaces) + exDataStr;
		}

		/// <summary>
		/// Set Space String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetSpaceDataString(byte data, byte digits = 4)
		{
			int spaces = (digits > data.ToString().Length) ? digits - data.ToString().Length : 0;
			return new string(' ', spaces) + data.ToString();
		}

		/// <summary>
		/// Set Space String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetSpaceDataString(sbyte data, byte digits = 4)
		{
			int spaces = (digits > data.ToString().Length) ? digits - data.ToString().Length : 0;
			return new string(' ', spaces) + data.ToString();
		}

		/// <summary>
		/// Set Space String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetSpaceDataString(short data, byte digits = 6)
		{
			int spaces = (digits > data.ToString().Length) ? digits - data.ToString().Length : 0;
			return new string(' ', spaces) + data.ToString();
		}

		/// <summary>
		/// Set Space String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetSpaceDataString(uint data, byte digits = 4)
		{
			int spaces = (digits > data.ToString().Length) ? digits - data.ToString().Length : 0;
			return new string(' ', spaces) + data.ToString();
		}

		/// <summary>
		/// Set Space String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetSpaceDataString(int data, byte digits = 5)
		{
			int spaces = (digits > data.ToString().Length) ? digits - data.ToString().Length : 0;
			return new string(' ', spaces) + data.ToString();
		}

		/// <summary>
		/// Get Table Data String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetDataString(byte data, byte digits)
		{
			return string.Format("0x{0:X2}\r\n({1})", data, GetSpaceDataString(data, digits));
		}

		/// <summary>
		/// Get Table Data String.
		/// </summary>
		/// <param name="data0">データ0</param>
		/// <param name="data1">データ1</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetDataString(byte data0, byte data1, byte digits)
		{
			// data0 is the low byte: data0=0x34, data1=0x12 gives 0x1234.
			ushort uiData = (ushort)((data1 << 8) + data0);
			return string.Format("0x{0:X4}\r\n({1})", uiData, GetSpaceDataString(uiData, digits));
		}

		/// <summary>
		/// Get Table Data String.
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>表示用文字列</returns>
		public static string GetDataString(ushort data, byte digits)
		{
			return string.Format("0x{0:X4}\r\n({1})", data, GetSpaceDataString(data, digits));
		}

		/// <summary>
		/// 指定した文字列数ごとに分割して配列で返す
		/// </summary>
		/// <param name="str">分割する文字列</param>
		/// <param name="count">文字数</param>
		/// <returns>分割後の配列</returns>
		public static string[] MySplit(string str, int count)
		{
			List<string> ret = new List<string>();

			// Number of chunks, rounded up: a length of 10 with count 3 gives 4 chunks, the last
			// one a single character. count must be positive.
			int loop_count = (int)Math.Ceiling((double)str.Length / count);
			for (int i = 0; i < loop_count; i++)
			{
				int start = (int)count * i;
				// Cannot be reached while loop_count is ceil(Length/count). An empty str gives an
				// empty array.
				if (str.Length <= start) { break; }
				// The final short chunk takes whatever is left.
				if (str.Length < (start + count))
				{
					ret.Add(str.Substring(start));
				}
				else
				{
					ret.Add(str.Substring(start, count));
				}
			}
			return ret.ToArray();
		}

		/// <summary>
		/// データを指定桁の文字列（H）で取得
		/// </summary>
		/// <param name="data">データ</param>
		/// <param name="digits">桁数</param>
		/// <returns>変換文字列</returns>
		public static string GetDataHexString(ulong data, int digits)
		{
			string exDataStr = data.ToString("X");
			int spaces = (digits > exDataStr.Length) ? digits - exDataStr.Length : 0;
			// Pads with zeros, not spaces, and never truncates: 0xABC with digits 2 gives "ABC".
			return new string('0', spaces) + exDataStr;
		}
		#endregion
    }
}
