/*
 * Appends one tab-separated line per inspection to a daily total-count file: kiban id, result, UTC
 * time, total tact time, product serial and model name. A header is written first when the file is
 * new. If the file cannot be opened exclusively, numbered variants _01 to _99 are tried before
 * giving up. CreateMasterAppender returns null, so output goes only through SaveAppend.
 */
using System;
using System.IO;
using LanteVo.Common.Log.Base;
using log4net.Appender;

namespace LanteVo.Common.Log
{
	internal sealed class InspectionTotalCountLog : LogFile
	{
		private class LogFileName : LogFileNameBase
		{
			public override string Directory
			{
				get { return Properties.Settings.Default.LogPath + "/" + "Common" + "/" + "TotalCount"; }
			}

			public override string LogOpenDirectory
			{
				get { return JigStoreCmdResponse.Common.LogFileOpenPath.Data + "/" + "Common" + "/" + "TotalCount"; }
			}

			public override string Name
			{
				get 
				{
					// The name ends with the local yyyyMMdd date, so a new file starts each day.
					return "InspectionTotalCount_" +
						   InspectionFileName + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd");
				}
			}
		}

		protected override LogFileNameBase LogName { get; } = new LogFileName();

		/// <summary>
		/// staticコンストラクタ。
		/// </summary>
		static InspectionTotalCountLog()
		{
			Instance = new InspectionTotalCountLog();
		}

		/// <summary>
		/// デフォルトコンストラクタ。
		/// </summary>
		public InspectionTotalCountLog()
			: base(0)
		{
		}

		/// <summary>
		/// インスタンス。
		/// </summary>
		public static InspectionTotalCountLog Instance { get; private set; }

		public void SaveAppend(string kibanId, string result, string totalTime)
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
					// below as a JigCustomException.
					if (i > 99)
					{
						// NOTE: 隠し値。
						throw new FileLoadException("The file could not be opened.");
					}

					#region ファイルが無い場合ヘッダを生成

					// A missing file gets the header row before the access check, so the check
					// always finds a file.
					if (!File.Exists(path))
					{
						// ファイルが無ければヘッダ作成
						File.AppendAllText(path, "KibanID\tResult\tDate\tTotalTactTime\tSetSerial\tModelName" + Environment.NewLine);
					}

					#endregion

					#region ファイル状態の確認

					// The exclusive open only tests access. The stream closes at once, and the
					// write below opens the file again.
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
						// For example, i = 1 gives Name_01 plus the extension in the same
						// directory. That path is checked from the top on the next pass.
						path = Path.Combine(LogName.Directory, LogName.Name + "_" + i.ToString("D2") + LogName.Extension);
					}

					#endregion
				}

				// The Date column is UTC, unlike the local date in the file name. A null serial or
				// model name writes an empty field.
				File.AppendAllText(path, kibanId + "\t" + result + "\t" + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + totalTime + "\t" + JigStoreCmdResponse.Barcode.ProductSerial.Data + "\t" + JigStoreCmdResponse.Common.ModelName.Data + Environment.NewLine);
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

		/// <summary>
		/// ログファイル出力Appenderを作成
		/// </summary>
		/// <returns>Appenderインスタンス</returns>
		protected override AppenderSkeleton CreateMasterAppender()
		{
			// No appender is made, so this log has no log4net output.
			var appender = (AppenderSkeleton)null;

			return appender;
		}
	}
}
