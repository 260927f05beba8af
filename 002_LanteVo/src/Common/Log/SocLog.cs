/*
 * A buffered raw text log. Write queues a message alone, and WriteWithTime also gives it the UTC
 * time. Both go through the base buffer to a FileAppender whose layout is just the message. The
 * constructor and DetachFile both detach the current file and then start a new buffered session.
 * DetachFile first waits for the buffer to drain. MakeUploadLogFile registers the saved file with
 * LogDataJson under the SocLog category when JSON output is on and the file was saved.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common.Log.Base;
using log4net.Appender;
using log4net.Layout;
using System.Linq;

namespace LanteVo.Common.Log
{
	internal sealed class SocLog : LogFile
	{
		/// <summary>
		/// A message-only entry, without time.
		/// </summary>
		public class LogBuffer : LogBase.ILogBuffer
		{
			public string Message { get; set; }
		}
		
		public class LogTimeBuffer : LogBase.ILogTimeBuffer, LogBase.ILogBuffer
		{
			public DateTime Time { get; set; }
			public string Message { get; set; }
		}

		private class LogFileName : LogFileNameBase
		{
			public override string Directory
			{
				// Written directly in the temp folder, with no subfolder.
				get { return JigStoreCmdResponse.Common.TmpLogFolder.Data; }
			}
			
			public override string LogOpenDirectory
			{
				get { return JigStoreCmdResponse.Common.LogFileOpenPath.Data; }
			}

			public override string TempName
			{
				get { return "SocLog"; }
			}

			public override string Name
			{
				get
				{
					// Uses the kiban id part where JigLog uses the serial id, followed by the
					// local yyyyMMdd_HHmmss time.
					return "SocLog" +
						   "-" +
						   ReferenceNumberFileName +
						   KibanIdFileName +
						   InspectionFileName +
						   LineCodeFileName +
						   JigNumberFileName +
						   DateTime.Now.ToString("yyyyMMdd_HHmmss");
				}
			}

			public string Serial => KibanIdFileName;
		}

		protected override LogFileNameBase LogName { get; } = new LogFileName();

		/// <summary>
		/// staticコンストラクタ。
		/// </summary>
		static SocLog()
		{
			Instance = new SocLog();
		}

		/// <summary>
		/// デフォルトコンストラクタ。
		/// </summary>
		public SocLog()
			: base(2048)
		{
			DetachFile(false);
			OutputBufferStart();
		}

		/// <summary>
		/// インスタンス。
		/// </summary>
		public static SocLog Instance { get; private set; }

		/// <summary>
		/// ファイルを切り離し、新しいファイル名を付与する。
		/// </summary>
		public async Task DetachFile()
		{
			// Waits for queued entries to be written and for buffering to end before the file is
			// detached.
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
					json.Store(LogJsonBase.JsonLogCategory.SocLog, ((LogFileName) LogName).Serial.Split('_').First(), FixedSavedFilePath);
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
		/// ログに文字列を記録します。
		/// </summary>
		/// <param name="msg">文字列</param>
		public void Write(string msg)
		{
			var buffer = new LogBuffer { Message = msg };
			this.LogWriteBuffer(buffer);
		}

		public void WriteWithTime(string msg)
		{
			// The time is taken in UTC at the call, not when the buffer is written.
			var buffer = new LogTimeBuffer { Time = DateTime.UtcNow, Message = msg };
			this.LogWriteBuffer(buffer);
		}

		/// <summary>
		/// ログファイル出力Appenderを作成
		/// </summary>
		/// <returns>ログファイル出力Appender</returns>
		protected override AppenderSkeleton CreateMasterAppender()
		{
			var appender = new FileAppender { File = LogName.TempPath };

			// The layout adds no level and no newline, so line breaks must come from the text
			// written.
			var layout = new PatternLayout("%message");
			appender.Layout = layout;
			
			return appender;
		}
	}
}
