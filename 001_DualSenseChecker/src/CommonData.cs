using System;

namespace DualSense_Checker
{
	public class CommonData
	{
		#region // Data Convert Function.
		/// <summary>
		/// byte配列からUINT16形式のデータを取得（リトルエンディアン）
		/// </summary>
		/// <param name="arrayData">取得元byte配列</param>
		/// <param name="startIndex">取得元byte配列の開始位置</param>
		/// <param name="ushortData">変換データ格納変数</param>
		/// <returns>変換処理成否</returns>
		public static bool ByteArray2Uint16(byte[] arrayData, int startIndex, ref ushort ushortData)
		{
			// Needs two bytes from startIndex, so the last valid start is Length-2. A negative
			// startIndex passes this check and throws on the read.
			if (startIndex > arrayData.Length - 2)
			{
				return false;
			}
			// Little endian: {0x34,0x12} gives 0x1234. ushortData is left unchanged when the
			// method returns false.
			ushortData = (ushort)((arrayData[startIndex]) | (arrayData[startIndex + 1] << 8));

			return true;
		}

		/// <summary>
		/// byte配列からINT16形式のデータを取得（リトルエンディアン）
		/// </summary>
		/// <param name="arrayData">取得元byte配列</param>
		/// <param name="startIndex">取得元byte配列の開始位置</param>
		/// <param name="shortData">変換データ格納変数</param>
		/// <returns>変換処理成否</returns>
		public static bool ByteArray2Int16(byte[] arrayData, int startIndex, ref short shortData)
		{
			if (startIndex > arrayData.Length - 2)
			{
				return false;
			}
			// The cast reinterprets bit 15 as the sign: {0xFF,0xFF} gives -1, and {0x00,0x80}
			// gives -32768.
			shortData = (short)((arrayData[startIndex]) | (arrayData[startIndex + 1] << 8));

			return true;
		}

		/// <summary>
		/// byte配列からUINT32形式のデータを取得（リトルエンディアンopt.ビッグエンディアン）
		/// </summary>
		/// <param name="arrayData">取得元byte配列</param>
		/// <param name="startIndex">取得元byte配列の開始位置</param>
		/// <param name="uintData">変換データ格納変数</param>
		/// <param name="bigEndian">エンディアン指定</param>
		/// <returns>変換処理成否</returns>
		public static bool ByteArray2Uint32(byte[] arrayData, int startIndex, ref uint uintData, bool bigEndian = false)
		{
			if (startIndex > arrayData.Length - 4)
			{
				return false;
			}
			if (!bigEndian)
			{
				// Each byte is cast to uint before shifting, so bit 31 never goes through a signed
				// int.
				uintData = (uint)((arrayData[startIndex])
						| ((uint)arrayData[startIndex + 1] << 8)
						| ((uint)arrayData[startIndex + 2] << 16)
						| ((uint)arrayData[startIndex + 3] << 24));
			}
			else
			{
				// Big endian order: {0x12,0x34,0x56,0x78} gives 0x12345678.
				uintData = (uint)((arrayData[startIndex + 3])
						| ((uint)arrayData[startIndex + 2] << 8)
						| ((uint)arrayData[startIndex + 1] << 16)
						| ((uint)arrayData[startIndex] << 24));
			}
			return true;
		}

		/// <summary>
		/// byte配列からUINT64形式のデータを取得（リトルエンディアン）
		/// </summary>
		/// <param name="arrayData">取得元byte配列</param>
		/// <param name="startIndex">取得元byte配列の開始位置</param>
		/// <param name="ulongData">変換データ格納変数</param>
		/// <returns>変換処理成否</returns>
		public static bool ByteArray2Uint64(byte[] arrayData, int startIndex, ref ulong ulongData)
		{
			if (startIndex > arrayData.Length - 8)
			{
				return false;
			}
			// Every byte is widened to ulong before the shift. Shifting an int by 32 or more would
			// wrap the shift count.
			ulongData = ((ulong)(arrayData[startIndex + 0])) |
					   ((ulong)(arrayData[startIndex + 1]) << 8) |
					   ((ulong)(arrayData[startIndex + 2]) << 16) |
					   ((ulong)(arrayData[startIndex + 3]) << 24) |
					   ((ulong)(arrayData[startIndex + 4]) << 32) |
					   ((ulong)(arrayData[startIndex + 5]) << 40) |
					   ((ulong)(arrayData[startIndex + 6]) << 48) |
					   ((ulong)(arrayData[startIndex + 7]) << 56);
			return true;
		}
		#endregion

		/// <summary>
		/// 符号付きshort型データ結合
		/// </summary>
		/// <param name="lsb">LSB側</param>
		/// <param name="msb">MSB側</param>
		/// <returns>変換データ</returns>
		public static short GetShortData(byte lsb, byte msb)
		{
			// msb 0x80 or above gives a negative result, because the cast keeps the low 16 bits as
			// two's complement.
			return (short)(lsb | (msb << 8));
		}

		/// <summary>
		/// 符号なしshort型データ結合
		/// </summary>
		/// <param name="lsb">LSB側</param>
		/// <param name="msb">MSB側</param>
		/// <returns>変換データ</returns>
		public static ushort GetUshortData(byte lsb, byte msb)
		{
			return (ushort)(lsb | (msb << 8));
		}

		/// <summary>
		/// H/W型式情報を32bit型式に変換
		/// </summary>
		/// <param name="generation">generation</param>
		/// <param name="trial">trial</param>
		/// <returns>32bit型式情報</returns>
		public static uint ModelInfo(DeviceCtrl.HwInfoGeneration generation, DeviceCtrl.HwInfoTrial trial)
		{
			// Packs generation into bits 8 and up, and trial into the low byte. trial is not
			// masked, so a value above 0xFF overlaps generation.
			return ((uint)generation << 8) | (uint)trial;
		}

		/// <summary>
		/// X,Y,Z最小最大値保持クラス
		/// </summary>
		public class Vector3MinMax
		{
			/// <summary>
			/// 最初にセットした値かどうか
			/// </summary>
			private bool m_isFirst;

			/// <summary>
			/// 最小値
			/// </summary>
			private Vector3 m_min;

			/// <summary>
			/// 最大値
			/// </summary>
			private Vector3 m_max;

			/// <summary>
			/// コンストラクタ
			/// </summary>
			public Vector3MinMax()
			{
				// Until the first Set, Min and Max return all-zero vectors.
				m_isFirst = true;
			}

			/// <summary>
			/// 最小値
			/// </summary>
			public Vector3 Min
			{
				get { return m_min; }
			}

			/// <summary>
			/// 最大値
			/// </summary>
			public Vector3 Max
			{
				get { return m_max; }
			}

			/// <summary>
			/// 値格納
			/// </summary>
			/// <param name="data">格納する値</param>
			public void Set(Vector3 data)
			{
				// The first sample seeds both bounds. Starting from zero would keep 0 as the min
				// of an all-positive stream.
				if (m_isFirst)
				{
					m_isFirst = false;
					m_min = data;
					m_max = data;
				}
				else
				{
					// Each axis is tracked on its own, so Min and Max can combine values from
					// different samples.
					if (m_min.x > data.x) { m_min.x = data.x; }
					if (m_min.y > data.y) { m_min.y = data.y; }
					if (m_min.z > data.z) { m_min.z = data.z; }

					if (m_max.x < data.x) { m_max.x = data.x; }
					if (m_max.y < data.y) { m_max.y = data.y; }
					if (m_max.z < data.z) { m_max.z = data.z; }
				}
			}

			/// <summary>
			/// X,Y,Zデータ
			/// </summary>
			public struct Vector3
			{
				public short x;
				public short y;
				public short z;
			}
		}
	} // class CommonData
}
