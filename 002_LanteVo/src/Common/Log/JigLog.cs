/*
 * A buffered text log for the jig. The Debug to Warn methods wrap each message with its level and
 * UTC time and queue it through the base buffer, which writes via a log4net FileAppender to the
 * temp path. The constructor and DetachFile both detach the current file and then start a new
 * buffered session. DetachFile first waits for the buffer to drain and stop. MakeUploadLogFile
 * registers the saved file with LogDataJson when JSON output is on and the file was saved.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common.Log.Base;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using System.Linq;

namespace LanteVo.Common.Log
{
	internal sealed class JigLog : LogFile
	{
		/// <summary>
		/// A buffered entry carrying time, message and level for the base writer.
		/// </summary>
		public class LogBuffer : LogBase.ILogTimeBuffer, LogBase.ILogBuffer, LogBase.ILogLevelBuffer
		{
			public DateTime Time { get; set; }
			public string Message { get; set; }
			public LogBase.LogLevel Level { get; set; }
		}

		private class LogFileName : LogFileNameBase
		{
			public override string Directory
			{
				get
				{
					// In drive inspection the log goes into a JigLog subfolder of the temp folder.
					// Otherwise it goes directly into the temp folder.
					return JigConfigSetting.IsDriveInspection
							   ? JigStoreCmdResponse.Common.TmpLogFolder.Data + "/" + "JigLog"
							   : JigStoreCmdResponse.Common.TmpLogFolder.Data;
				}
			}

			public override string LogOpenDirectory
			{
				get
				{
					return JigConfigSetting.IsDriveInspection
							   ? JigStoreCmdResponse.Common.LogFileOpenPath.Data + "/" + "JigLog"
							   : JigStoreCmdResponse.Common.LogFileOpenPath.Data;
				}
			}
			public override string Name
			{
				get
				{
					// Joins the reference number, serial id, inspection, line code and jig number
					// parts, then the local yyyyMMdd_HHmmss time.
					return "JigLog" +
						   "-" +
						   ReferenceNumberFileName +
						   SerialIdFileName +
						   InspectionFileName +
						   LineCodeFileName +
						   JigNumberFileName +
						   DateTime.Now.ToString("yyyyMMdd_HHmmss");
				}
			}

			public override string TempName
			{
				get { return "JigLog"; }
			}

			// リネーム用のキバンを記録する
			public string Serial => KibanIdFileName;
		}

		protected override LogFileNameBase LogName { get; } = new LogFileName();

		/// <summary>
		/// staticコンストラクタ。
		/// </summary>
		static JigLog()
		{
			Instance = new JigLog();
		}

		/// <summary>
		/// デフォルトコンストラクタ。
		/// </summary>
		public JigLog()
			: base(2048)
		{
			// Detaches first and then starts buffering, the same order DetachFile uses after
			// draining.
			DetachFile(false);
			OutputBufferStart();
		}

		/// <summary>
		/// インスタンス。
		/// </summary>
		public static JigLog Instance { get; private set; }

		/// <summary>
		/// ファイルを切り離し、新しいファイル名を付与する。
		/// </summary>
		public async Task DetachFile()
		{
			// Waits for queued entries to be written and for buffering to end, so they land in the
			// current file before it is detached.
			await OutputBufferIsEmptyAsync();
			await OutputBufferEndAsync();
			DetachFile(false);
			OutputBufferStart();
		}

		/// <summary>
		/// 本体ログ指定のJsonファイルを作成する。
		/// </summary>
		public override void MakeUploadLogFile()
		{
			try
			{
				if (JigConfigSetting.IsJsonLogOutput && IsSaved)
				{
					var json = LogDataJson.Instance;
					// Split('_').First() keeps only the text before the first underscore of the
					// kiban name part as the id.
					json.Store(LogJsonBase.JsonLogCategory.JigLog, ((LogFileName) LogName).Serial.Split('_').First(), FixedSavedFilePath);
				}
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
		/// Debugログを記録します。
		/// </summary>
		/// <param name="msg">文字列</param>
		public void Debug(string msg)
		{
			LogWrite(LogBase.LogLevel.Debug, msg);
		}

		/// <summary>
		/// Errorログを記録します。
		/// </summary>
		/// <param name="msg">文字列</param>
		public void Error(string msg)
		{
			LogWrite(LogBase.LogLevel.Error, msg);
		}

		/// <summary>
		/// Fatalログを記録します。
		/// </summary>
		/// <param name="msg">文字列</param>
		public void Fatal(string msg)
		{
			LogWrite(LogBase.LogLevel.Fatal, msg);
		}

		/// <summary>
		/// Infoログを記録します。
		/// </summary>
		/// <param name="msg">文字列</param>
		public void Info(string msg)
		{
			LogWrite(LogBase.LogLevel.Info, msg);
		}

		/// <summary>
		/// Traceログを記録します。
		/// </summary>
		/// <param name="msg">文字列</param>
		public void Trace(string msg)
		{
			LogWrite(LogBase.LogLevel.Trace, msg);
		}

		/// <summary>
		/// Warningログを記録します。
		/// </summary>
		/// <param name="msg">文字列</param>
		public void Warn(string msg)
		{
			LogWrite(LogBase.LogLevel.Warn, msg);
		}

		/// <summary>
		/// ログファイル出力Appenderを作成
		/// </summary>
		/// <returns>ログファイル出力Appender</returns>
		protected override AppenderSkeleton CreateMasterAppender()
		{
			var appender = new FileAppender { File = LogName.TempPath };

			// Each line is the level padded to five characters, a tab, then the message.
			var layout = new PatternLayout("%-5level\t%message%newline");
			appender.Layout = layout;

			// Only Info through Fatal reach the file, so lower levels are dropped here.
			var filter = new LevelRangeFilter
			{
				LevelMin = Level.Info,
				LevelMax = Level.Fatal
			};
			appender.AddFilter(filter);

			return appender;
		}

		private void LogWrite(LogBase.LogLevel level, string msg)
		{
			// The time is taken in UTC when the call is made, not when the buffer is written.
			var buffer = new LogBuffer { Level = level, Time = DateTime.UtcNow, Message = msg};
			this.LogWriteBuffer(buffer);
		}
	}
}
