/*
 * Talks to a scale over a serial port configured from the factory ini settings, with seven data
 * bits, even parity and CRLF line ends. Connect opens the port via SerialBase, and Write sends a
 * CRLF-terminated command after checking the port is open. Read polls the port until the
 * accumulated text holds a CRLF and matches a pattern; no start character is awaited, so
 * everything received from the first poll on belongs to the reply. The parameterless Read stores
 * the raw reply in JigStoreCmdResponse and parses it into header, signed weight and unit.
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
	/// HV-60KGVコマンドクラス
	/// </summary>
	class WeightHv60KgvCommand : SerialBase
	{
		#region override

		protected override string KeyName => "WeightHv60Kgv";
		protected override string PortName => JigFactoryIni.SerialSettings.WeightHv60Kgv.PortName;
		private int DataBits => 7;
		private Parity Parity => Parity.Even;
		private string WriteEndStr { get; } = "\r\n";
		private string ReadEndStr { get; } = "\r\n";

		#endregion override

		#region 通信

		/// <summary>高精度秤と通信を開始します</summary>
		public override async Task Connect()
		{
			try
			{
				var SerialData = JigFactoryIni.SerialSettings.WeightHv60Kgv;
				string portName = SerialData.PortName;
				int baudRate = int.Parse(SerialData.BaudRate);
				int timeout = 3000;

				// Data bits and parity are given; stop bits and the remaining setting are passed
				// as null.
				await Open(portName, baudRate, DataBits, Parity, null, null, timeout);
				await Task.Delay(0);
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex)
			{
				var e = new JigCustomException(ex);
				e.AddMessage("WeightHv60Kgv Open Error.");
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
				e.AddMessage("WeightHv60Kgv Close Error.");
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
				JigLogManager.Instance.SetDebugAsync("WeightHv60Kgv Command Read.");

				var cancelTokenSource = new CancellationTokenSource();
				Task<string> task = Task.Run(async () =>
				{
					Stopwatch nonResTimer = new Stopwatch();
					// A timeout of 0 leaves its stopwatch unstarted, so elapsed time stays 0 and
					// that limit never fires.
					Stopwatch systemTimer = new Stopwatch();
					if (nonResTimeoutMs != 0)
						nonResTimer.Start();
					else
						JigLogManager.Instance.SetDebugAsync("Non Response Timeout Infinity.");
					if (sysTimeoutMs != 0)
						systemTimer.Start();
					else
						JigLogManager.Instance.SetDebugAsync("System Timeout Infinity.");

					// 受信データ待機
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

						// データ受信
						var getRes = SerialPort.ReadExisting();

						// 値が入ったかチェック
						if (getRes.Length > 0)
						{
							if (nonResTimeoutMs != 0)
								nonResTimer.Restart();
							// Every chunk is appended, and the patterns are tested against the
							// whole accumulated text, not just the latest chunk.
							res += getRes;

							// 終端文字が見つかった場合
							if (res.Contains(ReadEndStr))
							{
								// OKか
								if (Regex.IsMatch(res, okJudge))
									return res.Replace(ReadEndStr, string.Empty);
								// OKでない場合はNGか
								else if (!string.IsNullOrEmpty(ngJudge) && Regex.IsMatch(res, ngJudge))
								{
									// An ngJudge match throws FormatException. A CRLF-terminated
									// reply that matches neither pattern keeps the loop reading
									// until a match or a timeout.
									string errMsg = "NG Judge match : " + res + " / judge string : " + okJudge;
									JigLogManager.Instance.SetErrorAsync(errMsg);
									throw new FormatException(errMsg);
								}
							}
						}
						else
						{
							// 非応答タイムアウト判定
							if (nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
							{
								string stm = "Command non response timeout.";
								JigLogManager.Instance.SetErrorAsync(stm);
								throw new TimeoutException(stm);
							}
							// With no data, the non-response timer decides. E.g. with
							// nonResTimeoutMs 1000, the read ends once 1000 ms pass without any
							// chunk, since each chunk restarts the timer.
							await Task.Delay(1);
							continue;
						}

						await Task.Delay(1);
					}
				}, cancelTokenSource.Token);
				// The task is registered with the monitor, then awaited. Timeouts and the NG
				// FormatException reach the caller wrapped with the read-error message.
				await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, nameof(Read), sysTimeoutMs != 0);
				return await task;
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex)
			{
				var e = new JigCustomException(ex);
				e.AddMessage("WeightHv60Kgv Command Read Error.");
				throw e;
			}
		}
		
		/// <summary>対象シリアルデバイスから文字列コマンドを読み取ります</summary>
		public async Task<ReadFormat> Read(int nonResTimeoutMs = 1000, int sysTimeoutMs = 3000)
		{
			try
			{
				// ngJudge is null, so a CRLF-terminated reply that never fits StrFormat ends only
				// by timeout or cancellation.
				var read = await Read(ReadFormat.StrFormat, null, nonResTimeoutMs, sysTimeoutMs);
				// JigStoreCmdResponseへ結果格納
				JigStoreCmdResponse.MeasureWeight.WeightHv60Kgv.Data = read;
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
			/// The pattern is a header of one or two characters, a comma, a sign, eight digits or
			/// dots, and a three-character unit. E.g. "ST,+0012.345 kg" gives Header ST, Data
			/// 12.345 and Unit Kilogram.
			/// </summary>
			public const string StrFormat = @"^(.{1,2}),(\+|\-)([\.0-9]{8})(.{3})";
			public enum HeaderType { ST, QT, US, OL, None }
			public enum UnitType { Kilogram, Piece, Percent, None }

			public ReadFormat(string read)
			{
				ReadData = read;
				Match match = Regex.Match(read, StrFormat);
				// Header names are matched ignoring case. When the regex fails, all groups are
				// empty, giving Header None, Data null and Unit None with a warning each.
				if (Enum.TryParse(match.Groups[1].Value, true, out HeaderType head))
					Header = head;
				else
				{
					Header = HeaderType.None;
					JigLogManager.Instance.SetWarnAsync("Can not acceptable header. Header : " + match.Groups[1].Value);
				}
				if (decimal.TryParse(match.Groups[2].Value + match.Groups[3].Value, out decimal dec))
					Data = dec;
				else
				{
					Data = null;
					JigLogManager.Instance.SetWarnAsync($"Can not acceptable data. Data : {match.Groups[2].Value}{match.Groups[3].Value}");
				}
				switch (match.Groups[4].Value)
				{
					// Unit strings fill three characters, hence one leading space in " kg" and "
					// PC" and two in "  %".
					case " kg": Unit = UnitType.Kilogram; break;
					case " PC": Unit = UnitType.Piece; break;
					case "  %": Unit = UnitType.Percent; break;
					default: Unit = UnitType.None; JigLogManager.Instance.SetWarnAsync("Can not acceptable unit. Unit : " + match.Groups[4].Value); break;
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
