/*
 * Records per-run tact times. Callers store header values by Key and timed StoreProcess items,
 * then Apply writes one row to a daily tab-separated .dat file. The header holds the fixed Key
 * columns followed by one column per process SubName. When a run brings sub names the file lacks,
 * Apply backs up the file, rewrites the header with the new columns at the end, pads old rows with
 * "-", then appends the new row aligned to that header. Stored data is cleared in a finally block,
 * even when Apply fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using Newtonsoft.Json;
using LanteVo.Common.Log.Base;

namespace LanteVo.Common.Log
{
	//------------------------------------------------------------------------------
	// JigTactLog.cs
	//------------------------------------------------------------------------------
	// データ書き込みログファイル出力
	//------------------------------------------------------------------------------

	internal sealed class JigTactLog : LogFile
	{
		#region 定義

		/// <summary>
		/// Written for a missing value or a zero time.
		/// </summary>
		private const string NoData = "-";
		private const char Delimiter = '\t';

		/// <summary>
		/// Fixed header columns in file order. Max is only the count and the loop end.
		/// </summary>
		public enum Key
		{
			SoftVersion,
			SeqVersion,
			Inspection,
			Mode,
			JigNo,
			Judge,
			Date,
			Serial,
			Tact,
			Max
		}

		private class LogFileName : LogFileNameBase
		{
			public override string Directory
			{
				get { return Properties.Settings.Default.LogPath + "/" + "Common" + "/" + "TactLog"; }
			}

			public override string Name
			{
				get 
				{
					return "TactLog_" +
						   InspectionFileName + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd");
				}
			}

			public override string TempName
			{
				get { return "TactLog"; }
			}

			public override string Extension
			{
				get { return ".dat"; }
			}

			public string Date { get; set; }
		}

		/// <summary>
		/// Process items in run order. Store appends to it, Clear empties it, and FacilityDataJson
		/// reads its last item.
		/// </summary>
		public List<StoreProcess> StoreProcessList { get; private set; } = new List<StoreProcess>();
		protected override LogFileNameBase LogName { get; } = new LogFileName();

		/// <summary>
		/// Header values for this run. A key not stored falls back to the defaults in Apply.
		/// </summary>
		private Dictionary<Key, string> StoreKeyList { get; set; } = new Dictionary<Key, string>();

		#endregion

		#region 構造体

		/// <summary>
		/// TactLog格納構造体。
		/// </summary>
		public struct StoreProcess
		{
			#region プロパティ

			/// <summary>
			/// 大項目名。
			/// </summary>
			public string MainName { get; set; }

			/// <summary>
			/// 小項目名。
			/// </summary>
			public string SubName { get; set; }

			/// <summary>
			/// Taxt参照項目。
			/// </summary>
			public TimeSpan Time { get; set; }

			/// <summary>
			/// 実行：大項番
			/// </summary>
			public int MainId { get; set; }

			/// <summary>
			/// 実行：小項番
			/// </summary>
			public int SubId { get; set; }

			/// <summary>
			/// 実行：開始時間 yyyyMMddHHmmss.fff+0900
			/// </summary>
			public string StartTime { get; private set; }

			/// <summary>
			/// Local time as yyyyMMddHHmmss.fff, then a literal + and the UTC offset as hhmm, so a
			/// 9-hour offset gives +0900. StoreProcess is a struct, so call this on the variable
			/// before Store. Calling it on a copy read from the list leaves the stored item
			/// unchanged.
			/// </summary>
			public void StartTimeSet()
			{
				var be = DateTime.Now;
				var of = TimeZoneInfo.Local;
				var offset = of.GetUtcOffset(be).ToString(@"hhmm");
				StartTime = be.ToString(@"yyyyMMddHHmmss.fff+") + offset;
			}

			#endregion
		}

		#endregion

		#region 生成・破棄

		/// <summary>
		/// staticコンストラクタ。
		/// </summary>
		static JigTactLog()
		{
			Instance = new JigTactLog();
		}

		/// <summary>
		/// デフォルトコンストラクタ。
		/// </summary>
		public JigTactLog()
			: base(0)
		{
		}

		/// <summary>
		/// インスタンス。
		/// </summary>
		public static JigTactLog Instance { get; set; }

		#endregion

		#region データ設定メソッド

		/// <summary>
		/// 項目をストアします。
		/// </summary>
		/// <param name="key">識別用キー</param>
		/// <param name="msg">文字列</param>
		public void Store(Key key, string msg)
		{
			if (StoreKeyList.ContainsKey(key))
			{
				StoreKeyList[key] = msg;
			}
			else
			{
				StoreKeyList.Add(key, msg);
			}
		}

		/// <summary>
		/// プロセス情報を格納します。
		/// </summary>
		/// <param name="item">プロセス情報</param>
		public void Store(StoreProcess item)
		{
			// Repeated sub names are kept, and Apply matches them to columns in order.
			StoreProcessList.Add(item);
		}

		/// <summary>
		/// 登録したデータを破棄します。
		/// </summary>
		public void Clear()
		{
			StoreKeyList.Clear();
			StoreProcessList.Clear();
		}

		#endregion

		#region ログ保存メソッド

		/// <summary>
		/// 登録したデータをログに出力します。
		/// </summary>
		public void Apply()
		{
			try
			{
				if (!Directory.Exists(LogName.Directory))
				{
					Directory.CreateDirectory(LogName.Directory);
				}
				var path = LogName.Path; // デフォルトファイル名を用意

				var i = 0;
				while (true)
				{
					// Once i reaches 100 the run stops with FileLoadException, which is wrapped
					// below.
					if (i > 99)
					{
						// NOTE: 隠し値。
						throw new FileLoadException("The file could not be opened.");
					}

					#region ファイルが無い場合ヘッダを生成

					// A new file gets a header built from this run's processes, so it needs no
					// added columns this run.
					if (!File.Exists(path))
					{
						// ファイルが無ければヘッダ作成
						using var sw = new StreamWriter(path);
						// Every Key name is followed by a tab, so the process columns start right
						// after the Max fixed fields.
						for (var j = Key.SoftVersion; j < Key.Max; j++)
						{
							sw.Write(j.ToString());
							sw.Write(Delimiter);
						}

						for (var j = 0; j < StoreProcessList.Count; j++)
						{
							sw.Write(StoreProcessList[j].SubName);
							// No tab follows the last column.
							if (j != (StoreProcessList.Count - 1))
							{
								sw.Write(Delimiter);
							}
						}
						sw.Write(Environment.NewLine);
					}

					#endregion

					#region ファイル状態の確認

					// The header writer's using declaration ends with the if block, so the file is
					// closed before this exclusive access test.
					try
					{
						// 正常にOpenできるか確認
						using var fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
						// 正常にOpenできたら確認完了
						break;
					}
					catch
					{
						// Openできない場合はFileに＊を追加して再確認
						i++;
						path = Path.Combine(LogName.Directory, LogName.Name + "_" + i.ToString("D2") + LogName.Extension);
					}

					#endregion
				}

				var itemList = new List<StoreProcess>();
				using (var sr = new StreamReader(path))
				{
					// Reads the header line. Skipping the Max fixed fields leaves the existing
					// process columns.
					var lineArray = sr.ReadLine().Split(Delimiter);
					var titleArray = lineArray.Skip((int)Key.Max);
					foreach (var title in titleArray)
					{
						var item = new StoreProcess
						{
							SubName = title,
							Time = TimeSpan.Zero
						};
						itemList.Add(item);
					}
				}

				// strArray becomes the new column layout. Each existing header column comes first,
				// filled with this run's item of that name or a zero-time placeholder.
				var strArray = new List<StoreProcess>();
				foreach (var savedItem in itemList)
				{
					var extractSameSubname = StoreProcessList.Where(item => item.SubName == savedItem.SubName).ToList();
					if (extractSameSubname.Count > 0)
					{
						// subNameが同値のデータが見つかった

						var foundIndex = extractSameSubname.FindIndex(0, item => item.SubName == savedItem.SubName);
						// The n-th column with a given name takes the n-th stored item of that
						// name. For example, with header A, A and one stored A, the first column
						// gets the stored A. The second gets a placeholder because FindIndex from
						// 1 returns -1.
						var existSameSubNameCount = strArray.Count(item => item.SubName == savedItem.SubName);
						for (var i2 = 0; i2 < existSameSubNameCount; i2++)
						{
							if (foundIndex == -1)
							{
								break;
							}

							foundIndex = extractSameSubname.FindIndex(foundIndex + 1, item => item.SubName == savedItem.SubName);
						}

						if (foundIndex == -1)
						{
							strArray.Add(savedItem);
						}
						else
						{
							strArray.Add(extractSameSubname[foundIndex]);
						}
					}
					else
					{
						// subNameが同値のデータが見つからなかった

						strArray.Add(savedItem);
					}
				}

				// Each match removes one name from itemList, so repeated sub names claim one
				// header column each. A stored item left without a column is appended as a new
				// column and counted.
				var addColumnCount = 0;
				foreach (var storeItem in StoreProcessList)
				{
					if (itemList.Where(item => item.SubName == storeItem.SubName).ToList().Count > 0) // 配列移動が必要か
					{
						var extractItem = itemList.Where(item => item.SubName == storeItem.SubName).First();
						itemList.Remove(extractItem); // 配列から見つかった項目を削除
					}
					else
					{
						addColumnCount++;
						strArray.Add(storeItem);
					}
				}

				// 追加されたファイルが1列以上あるか
				if (addColumnCount > 0)
				{
					// Copies the file to a rotated backup before it is overwritten below.
					CreateBackup(path);
					var savedStrList = new List<string>();
					using (var sr = new StreamReader(path))
					{
						// Skips the old header and keeps only the data rows.
						sr.ReadLine();
						while (sr.Peek() != -1)
						{
							savedStrList.Add(sr.ReadLine());
						}
					}
					// Opens without append, so the file is rewritten from the start.
					using var sw = new StreamWriter(path);

					#region 並び替えたヘッダを書く

					// ヘッダから書き始める
					for (var j = Key.SoftVersion; j < Key.Max; j++)
					{
						sw.Write(j.ToString());
						sw.Write(Delimiter);
					}

					for (var j = 0; j < strArray.Count; j++)
					{
						sw.Write(strArray[j].SubName);
						if (j != (strArray.Count - 1))
						{
							sw.Write(Delimiter);
						}
					}
					sw.Write(Environment.NewLine);

					#endregion

					#region 並びかえたデータを書く

					foreach (var str in savedStrList)
					{
						sw.Write(str);
						// For example, two new columns add a tab and "-" twice to each old row, so
						// it matches the widened header.
						for (var j = 0; j < addColumnCount; j++)
						{
							sw.Write(Delimiter);
							sw.Write(NoData);
						}

						sw.Write(Environment.NewLine);
					}

					#endregion
				}

				#region 元ファイルに追記して終了

				using (var sw2 = new StreamWriter(path, true))
				{
					for (var key = Key.SoftVersion; key < Key.Max; key++)
					{
						// A stored value comes first. Otherwise the defaults below apply, and Tact
						// and Judge have none, which leaves their field empty.
						if (StoreKeyList.ContainsKey(key))
						{
							sw2.Write(StoreKeyList[key]);
						}
						else
						{
							switch (key)
							{
								case Key.Tact: break;
								case Key.SoftVersion:
									sw2.Write(JigCommon.ApplicationVersionStr);
									break;
								case Key.Inspection:
									sw2.Write(JigFactoryIni.LineSettings.Inspection);
									break;
								case Key.Mode:
									sw2.Write(NoData);
									break;
								case Key.JigNo:
									sw2.Write(JigFactoryIni.LineSettings.JigNumber);
									break;
								case Key.Date:
									// The Date default is UTC.
									sw2.Write(DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
									break;
								case Key.Serial:
									var kibanid = JigStoreCmdResponse.Common.KibanId.Data ?? NoData;
									var driveidBin = JigStoreCmdResponse.Common.DriveSerial.Data ?? JigStoreCmdResponse.Diag.DriveSerial.Data ?? NoData;
									var driveidCd = (JigStoreCmdResponse.Drive.OpSerial.Data ?? JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5)) ?? NoData;
									var subkibanid = JigStoreCmdResponse.Common.SubKibanId.Data ?? NoData;
									// Priority is the drive serial in drive inspection, then the
									// op serial in drive inspection, then the sub kiban id in
									// Cpbox mode, then the kiban id. Each one becomes "-" when
									// null.
									if (JigConfigSetting.IsDriveInspection && driveidBin != string.Empty && driveidBin != NoData)
									{
										sw2.Write(driveidBin);
									}
									else if (JigConfigSetting.IsDriveInspection && driveidCd != string.Empty)
									{
										sw2.Write(driveidCd);
									}
									else if (JigCommon.IsCpboxMode)
									{
										sw2.Write(subkibanid);
									}
									else
									{
										sw2.Write(kibanid);
									}
									break;
							}
						}
						sw2.Write(Delimiter);
					}

					for (var j = 0; j < strArray.Count; j++)
					{
						// A zero time means no time for that column this run and writes "-". Other
						// times use TimeSpan's default format, so 1.5 s gives 00:00:01.5000000.
						if (strArray[j].Time.Equals(TimeSpan.Zero))
						{
							sw2.Write(NoData);
						}
						else
						{
							sw2.Write(strArray[j].Time.ToString());
						}
						if (j != (strArray.Count - 1))
						{
							sw2.Write(Delimiter);
						}
					}
					sw2.Write(Environment.NewLine);
				}

				#endregion

				// Records the name actually written, which may carry a _NN suffix.
				LogName.SavedName = Path.GetFileNameWithoutExtension(path);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (System.Exception ex)
			{
				throw new JigCustomException(ex);
				
			}
			finally
			{
				Clear();
			}
		}

		#endregion

		#region 本体ログ記録メソッド

		/// <summary>
		/// ログファイル出力Appenderを作成
		/// </summary>
		/// <returns>Appenderインスタンス</returns>
		protected override AppenderSkeleton CreateMasterAppender()
		{
			// No appender is made, so this log writes only through Apply.
			return null;
		}

		/// <summary>
		/// バックアップファイルを作成します。
		/// </summary>
		/// <param name="path">バックアップ元ファイルパス</param>
		/// <param name="backupMax">バックアップ最大数</param>
		private void CreateBackup(string path, int backupMax = 5)
		{
			try
			{
				// When backupMax or more files exist for TempPath, the one with the oldest last
				// write time is deleted before the new copy is made.
				var fileList = LogName.TempPath.SameFileList();
				if (fileList.Count() >= backupMax)
				{
					var delete =
						fileList
							.Select(fileName => new FileInfo(fileName))
							.OrderBy(info => info.LastWriteTime)
							.First();
					JigLogManager.Instance.SetInfoAsync("Delete File : " + delete.FullName);
					File.Delete(delete.FullName);
				}

				File.Copy(path, LogName.TempPath.SameFileNameReplaceRotate());
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (System.Exception ex)
			{
				throw new JigCustomException(ex);
				
			}
		}

		#endregion
	}
}
