/*
 * Talks to a precision scale over a serial port whose name and baud rate come from the factory ini
 * settings, with two stop bits and CRLF line ends. Connect opens the port through SerialBase.
 * Write sends a CRLF-terminated command, and Read polls the port until a reply that starts after
 * an ACK character and ends in CRLF matches a pattern. The parameterless Read uses the ReadFormat
 * pattern, stores the raw reply in JigStoreCmdResponse and parses it into weight, unit and header.
 * Connect must come before Write, which checks that the port is open.
 */
using LanteVo.Common;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace LanteVo
{
	/// <summary>
	/// CgiR-6000コマンドクラス
	/// </summary>
	class WeightCg6000Command : SerialBase
	{
		#region override

		protected override string KeyName => "WeightCg6000";
		protected override string PortName => JigFactoryIni.SerialSettings.WeightCg6000.PortName;
		private StopBits StopBits => StopBits.Two;
		private string WriteEndStr { get; } = "\r\n";
		/// <summary>
		/// A reply counts only from this start character (ASCII ACK); Read discards anything
		/// received before it.
		/// </summary>
		private string ReadStartStr { get; } = "\u0006";
		private string ReadEndStr { get; } = "\r\n";

		#endregion override

		#region 通信

		/// <summary>高精度秤と通信を開始します</summary>
		public override async Task Connect()
		{
			try
			{
				var SerialData = JigFactoryIni.SerialSettings.WeightCg6000;
				string portName = SerialData.PortName;
				// int.Parse throws on a non-numeric baud rate setting; that error is wrapped below
				// with the open-error message.
				int baudRate = int.Parse(SerialData.BaudRate);
				int timeout = 3000;

				// Beyond port, baud rate and timeout, only the stop bits are given; the other
				// settings are passed as null.
				await Open(portName, baudRate, null, null, StopBits, null, timeout);
				await Task.Delay(0);
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex)
			{
				var e = new JigCustomException(ex);
				e.AddMessage("WeightCg6000 Open Error.");
				throw e;
			}
		}
		/// <summary>高精度秤との通信を終了します</summary>
		public async override Task Disconnect()
		{
			try
			{
				int timeout = 3000;
				await Close(timeout);
				await Task.Delay(0);
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex)
			{
				var e = new JigCustomException(ex);
				e.AddMessage("WeightCg6000 Close Error.");
				throw e;
			}
		}

		/// <summary>対象シリアルデバイスに文字列コマンドを書き込みます</summary>
		public void Write(string cmd)
		{
			try
			{
				ThrowIfSerialNotOpened();      // COMポートが開いていない場合は例外

				// コマンド書き込み
				SerialPort.Write(cmd + WriteEndStr);
			}
			catch (JigCustomException) { throw; }
			catch (Exception e) { throw new JigCustomException(e); }
		}

		/// <summary>対象シリアルデバイスから文字列コマンドを読み取ります</summary>
		public async Task<string> Read(string okJudge, string ngJudge, int nonResTimeoutMs = 1000, int sysTimeoutMs = 3000)
		{
			try
			{
				JigLogManager.Instance.SetDebugAsync("WeightCg6000 Command Read.");

				// The token source is handed to JigTaskMonitor, which can cancel the polling task;
				// each loop pass checks the token first.
				var cancelTokenSource = new CancellationTokenSource();
				Task<string> task = Task.Run(async () =>
				{
					// タイマー定義
					Stopwatch nonResTimer = new Stopwatch();
					// A timeout of 0 means no limit: its stopwatch is never started, so
					// ElapsedMilliseconds stays 0 and the "greater than limit" checks never fire.
					Stopwatch systemTimer = new Stopwatch();
					// インフィニティの場合
					if (nonResTimeoutMs != 0)
						nonResTimer.Start();
					else
						JigLogManager.Instance.SetDebugAsync("Non Response Timeout Infinity.");
					if (sysTimeoutMs != 0)
						systemTimer.Start();
					else
						JigLogManager.Instance.SetDebugAsync("System Timeout Infinity.");

					// 読み込み開始まで
					string res = string.Empty;
					while (true)
					{
						// キャンセル判定
						cancelTokenSource.Token.ThrowIfCancellationRequested();

						// システムタイムアウト確認
						if (systemTimer.ElapsedMilliseconds > sysTimeoutMs)
						{
							string stm = "Command system timeout.";
							JigLogManager.Instance.SetErrorAsync(stm);
							throw new TimeoutException(stm);
						}

						// 値受信
						var getRes = SerialPort.ReadExisting();

						// 受信内容確認
						if (getRes.Length > 0)
						{
							if (nonResTimeoutMs != 0)
								nonResTimer.Restart();
							// Only the text after the first ACK in this chunk is kept. Bytes
							// before it, and whole chunks without it, are dropped; e.g. a chunk of
							// junk, ACK, "+001" keeps "+001".
							if (getRes.Contains(ReadStartStr))
							{
								res = getRes.Substring(getRes.IndexOf(ReadStartStr) + ReadStartStr.Length);
								break;
							}
						}
						// 非応答タイムアウト判定
						else if (nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
						{
							string stm = "Command non response timeout.";
							JigLogManager.Instance.SetErrorAsync(stm);
							throw new TimeoutException(stm);
						}

						await Task.Delay(1);
					}

					// 受信開始状態

					// タイマースタート
					if (sysTimeoutMs != 0)
						systemTimer.Restart();
					// Both timers restart once the start character is seen, so the system timeout
					// bounds the wait for ACK and, separately, the wait for the rest of the reply.
					if (nonResTimeoutMs != 0)
						nonResTimer.Restart();

					// 受信データ待機
					while (true)
					{
						// キャンセル判定
						cancelTokenSource.Token.ThrowIfCancellationRequested();

						// システムタイムアウト確認
						if (systemTimer.ElapsedMilliseconds > sysTimeoutMs)
						{
							string stm = "Command system timeout.";
							JigLogManager.Instance.SetErrorAsync(stm);
							throw new TimeoutException(stm);
						}

						// 値受信
						var getRes = SerialPort.ReadExisting();

						// 値が入ったかチェック
						if (getRes.Length > 0)
						{
							if (nonResTimeoutMs != 0)
								nonResTimer.Restart();
							// Chunks keep being appended even after a CRLF has arrived. If the
							// text matches neither pattern, reading goes on until one matches or a
							// timeout fires. On an okJudge match, every CRLF is removed from the
							// returned text.
							res += getRes;
						}
						// 非応答タイムアウト判定
						else if (nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
						{
							string stm = "Command non response timeout.";
							JigLogManager.Instance.SetErrorAsync(stm);
							throw new TimeoutException(stm);
						}

						// 終端文字が見つかった場合
						if (res.Contains(ReadEndStr))
						{
							// OKか
							if (Regex.IsMatch(res, okJudge))
								return res.Replace(ReadEndStr, string.Empty);
							// OKでない場合はNGか
							else if (!string.IsNullOrEmpty(ngJudge) && Regex.IsMatch(res, ngJudge))
							{
								// An ngJudge match ends the read with a FormatException, which the
								// outer catch wraps with the read-error message.
								string fmr = "NG Judge match : " + res + " / judge string : " + okJudge;
								JigLogManager.Instance.SetErrorAsync(fmr);
								throw new FormatException(fmr);
							}
						}

						await Task.Delay(1);
					}
				}, cancelTokenSource.Token);
				// The task is registered with its token source and a flag for whether a system
				// timeout is set, then awaited. Timeouts and the NG FormatException surface as a
				// JigCustomException.
				await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, nameof(Read), sysTimeoutMs != 0);
				return await task;
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex)
			{
				var e = new JigCustomException(ex);
				e.AddMessage("WeightCg6000 Command Read Error.");
				throw e;
			}
		}

		/// <summary>対象シリアルデバイスから文字列コマンドを読み取ります</summary>
		public async Task<ReadFormat> Read(int nonResTimeoutMs = 1000, int sysTimeoutMs = 3000)
		{
			try
			{
				// ngJudge is null here, so a reply that never matches StrFormat can only end by
				// timeout or cancellation.
				var read = await Read(ReadFormat.StrFormat, null, nonResTimeoutMs, sysTimeoutMs);
				// JigStoreCmdResponseへ結果格納
				JigStoreCmdResponse.MeasureWeight.WeightCg6000.Data = read;
				return new ReadFormat(read);
			}
			catch (JigCustomException) { throw; }
			catch (Exception e) { throw new JigCustomException(e); }
		}

		#endregion 通信

		#region ReadFormatクラス

		public class ReadFormat
		{
			/// <summary>
			/// The pattern is a sign, eight digits or dots, a two-character unit and a
			/// two-character header, anchored at the start. E.g. "+0012.345" in groups 1 and 2
			/// gives Data 12.345.
			/// </summary>
			public const string StrFormat = @"^(\+|\-)([\.0-9]{8})(.{2})(.{2})";
			public enum HeaderType { S, U, E, None }
			public enum UnitType { Gram, None }

			public ReadFormat(string read)
			{
				ReadData = read;
				Match match = Regex.Match(read, StrFormat);
				// If the pattern does not match, every group is empty, so Data becomes null, Unit
				// None and Header None, each with a warning.
				if (decimal.TryParse(match.Groups[1].Value + match.Groups[2].Value, out decimal dec))
					Data = dec;
				else
				{
					Data = null;
					JigLogManager.Instance.SetWarnAsync($"Can not acceptable data. Data : {match.Groups[1].Value}{match.Groups[2].Value}");
				}
                switch (match.Groups[3].Value)
				{
					case " G": Unit = UnitType.Gram; break;
					default: Unit = UnitType.None; JigLogManager.Instance.SetWarnAsync("Can not acceptable unit. Unit : " + match.Groups[3].Value); break;
				}
				// The header is matched against the enum names ignoring case.
				if (Enum.TryParse(match.Groups[4].Value, true, out HeaderType head))
					Header = head;
				else
				{
					Header = HeaderType.None;
					JigLogManager.Instance.SetWarnAsync("Can not acceptable header. Header : " + match.Groups[4].Value);
				}
			}

			public string ReadData { get; private set; }
			public HeaderType Header { get; private set; }
			public decimal? Data { get; private set; }
			public UnitType Unit { get; private set; }
		}

		#endregion ReadFormatクラス
	}
}
