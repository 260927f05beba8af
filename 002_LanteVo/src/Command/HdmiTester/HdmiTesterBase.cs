/*
 * Drives an HDMI tester over a byte protocol handled as hex strings, two characters per byte, so
 * every byte length below is doubled when it is used as a string offset. Each command frame is
 * STX, command bytes, parameter, a terminator and a checksum, and it is sent through
 * HdmiTesterCommand. The tester answers with an ACK byte or with an error block. Type2SendCmd is
 * the core exchange; Type3, Type5 and Type6 call it first and then read data frames, acknowledging
 * each frame through ReadDataWriteAck. The first error carrying the reset-request code runs
 * TesterRecovery once and resends the command. Public and protected methods rethrow failures as
 * JigCustomException.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net.Sockets;

using LanteVo.Common;
using System.Threading;
using static LanteVo.Common.JigJsonHdmiTester;

namespace LanteVo.Command.HdmiTester
{
	abstract internal class HdmiTesterBase
	{
		/// <summary>
		/// Control codes are kept as hex strings because frames are built by string concatenation
		/// and turned into bytes only at write time; ack alone is a byte array since it is written
		/// to the tester directly.
		/// </summary>
		private readonly string stx = "02";
		private readonly string etx = "03";
		private readonly string trdt = "10";
		private readonly string etb = "17";
		private readonly byte[] ack = { 0x06 };
		/// <summary>
		/// Milliseconds; only MultipleReadData checks it, so a multi-frame read is abandoned after
		/// 60 s.
		/// </summary>
		private int timeOut = 60000;

		public HdmiTesterBase(HdmiTesterCommand hdmiTester)
		{
			this.HdmiTesterCommand = hdmiTester;
		}

		#region Protected Property
		/// <summary>
		/// Milliseconds waited after each failed attempt in the retry loops, and once more before a
		/// failure is propagated.
		/// </summary>
		protected int Interval => 1000;
		protected uint RetryCnt => 30;
		protected uint RecoveryRetryCnt => 15;
		/// <summary>
		/// Compared with Regex.IsMatch against the AckLen-byte response, which is two hex
		/// characters.
		/// </summary>
		protected string Ack => "06";
		protected int AckLen => 1;
		/// <summary>
		/// Lengths are in bytes. Example: the error block after a non-ACK byte is
		/// EstsLen+ErrCodeLen+EtxLen+BccLen = 4 bytes, and its error code sits at character offset
		/// 2 with length 2.
		/// </summary>
		protected int ErrCodeLen => 1;
		protected int StxLen => 1;
		protected int TrdtLen => 1;
		protected int EstsLen => 1;
		protected int EtxLen => 1;
		protected int BccLen => 1;
		protected int DataLengthLen => 2;
		protected int PacketNoLen => 1;
		/// <summary>
		/// The only error code that permits a recovery and a resend; any other code fails the
		/// command at once.
		/// </summary>
		protected string DevResetRequest => "16";
		protected HdmiTesterCommand HdmiTesterCommand { get; set; }
		#endregion

		#region Commmand
		/// <summary>Connect to HdmiTester.</summary>
		public async Task Connect(NonRequestData req, ResponseData res)
		{
			try
			{
				await HdmiTesterCommand.Connect();
			}
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}
		/// <summary>Retry once when connecting to HdmiTester.</summary>
		public async Task OnceRetryConnect(NonRequestData req, ResponseData res)
		{
			try
			{
				// Allows exactly one retry. If attempt 1 fails, retryCount is 0, so a dialog
				// appears; Retry sets it to 1. If attempt 2 fails, the count check throws before
				// any second dialog. Cancel throws immediately.
				int retryCount = 0;

				while (true)
				{
					try
					{
						await HdmiTesterCommand.Connect();
						break;
					}
					catch(JigCustomException)
					{}

					if (retryCount >= 1)
					{
						JigLogManager.Instance.SetErrorAsync("Connection retry upper has exceeded.");
						throw new ArgumentException("Connection retry upper has exceeded.");
					}

					string msg = "Please confirm connection for HDMI Tester." + "\n\n" + "[Push Retry] : Retry." + "\n" + "[Push Cancel] : Sequence Fail.";
					var dr = await JigForm.Instance.ModalDialogAsync(msg, string.Empty, System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Asterisk, default(System.Drawing.Color), 9);

					retryCount++;

					if (!dr.Equals(System.Windows.Forms.DialogResult.Retry))
					{
						JigLogManager.Instance.SetErrorAsync("Connection retry upper has exceeded.");
						throw new ArgumentException("Connection retry upper has exceeded.");
					}
					else
						JigLogManager.Instance.SetWarnAsync("Connection retry has occurred.");
				}
			}
			catch(JigCustomException)
			{
                // Already wrapped, so it is rethrown as is rather than nested inside another
                // JigCustomException.
                throw;
            }
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}

		/// <summary>ループ接続.</summary>
		public async Task LoopConnect(TimeoutRequestData req, ResponseData res)
		{
			try
			{
				// Connect does not read its request, so an empty one is enough.
				var dummy = new NonRequestData();
				// Connect attempts are handed to JigRetryExecutor with req.Timeout. Each failed
				// attempt waits 100 ms before rethrowing, so attempts are spaced out, and the
				// error handler rethrows the exception.
				await JigRetryExecutor.RetryTimeDesignationErrorAsync(
					async () =>
					{
						try
						{
							await Connect(dummy, res);
						}
						catch
						{
							await Task.Delay(100);
							throw;
						}
					},
					ex => { throw ex; },
					null, req.Timeout);
			}
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}

		/// <summary>Disconnect to HdmiTester.</summary>
		public async Task Disconnect(NonRequestData req, ResponseData res)
		{
			try
			{
				await HdmiTesterCommand.Disconnect();
			}
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}
		#endregion

		#region Protected Method
		/// <summary>Send command to HdmiTester.(Type2)</summary>
		/// <param name="req">Command part of Request.</param>
		/// <returns>Command part of Response.</returns>
		protected async Task<string> Type2SendCmd(RequestData req, ResponseData res)
		{
			try
			{
				// Limits each call to one recovery; a second error after a reset fails the command
				// even if it carries the reset-request code.
				bool retryFlag = false;
				string resStr;
				while (true)
				{
					JigLogManager.Instance.SetDebugAsync("Command:" + req.Command1 + req.Command2 + req.Parameter);
					// Only the ACK byte is read first. Reading more would block on a success,
					// because no further bytes follow an ACK.
					resStr = await WriteReadHex(req.Command1, req.Command2, req.Parameter, AckLen);
					if(Regex.IsMatch(resStr, Ack))
						break;

					// A non-ACK first byte means the error block follows, so its remaining bytes
					// are read to drain the stream and extract the error code.
					int readLen = EstsLen + ErrCodeLen + EtxLen + BccLen;
					string ansData = await HdmiTesterCommand.ReadHex(readLen);
					string errorCode = ansData.Substring(EstsLen * 2, ErrCodeLen * 2);
					JigLogManager.Instance.SetInfoAsync("HDMI Response(Error):" + resStr + ansData);
					JigLogManager.Instance.SetErrorAsync("HDMI Error Code: 0x" + errorCode);

					if (retryFlag == true || errorCode != DevResetRequest)
						throw new ArgumentException("res and judge is not match.");

					// After the reset the loop sends the same command again.
					await TesterRecovery(); // Tester Reset. 
					retryFlag = true;
				}

				// On success this holds only the hex of the ACK byte, not any data.
				return resStr;
			}
			catch(JigCustomException)
			{
                throw;
            }
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}
		
		/// <summary>Send command to HdmiTester.(Type3)</summary>
		/// <param name="req">Command part of Request.(Type2)</param>
		/// <param name="receiveParamSize">Result data size.</param>
		/// <returns>Data of Response.</returns>
		protected async Task<string> Type3SendCmd(RequestData req, ResponseData res, int receiveParamSize)
		{
			try
			{
				ResponseData dummyRes = new ResponseData();
				await Type2SendCmd(req, dummyRes);

				// Example: with receiveParamSize 2, readLen is 1+1+2+1+1 = 6 bytes, which is 12
				// hex characters. The parameter starts at character (1+1)*2 = 4 and is 4
				// characters long.
				int readLen = StxLen + TrdtLen + receiveParamSize + EtxLen + BccLen;
				string retResult = await ReadDataWriteAck(readLen);
				JigLogManager.Instance.SetInfoAsync("Receive Data:" + retResult);

				string recieveParam
						= retResult.Substring((StxLen + TrdtLen) * 2, receiveParamSize * 2);

				// Judge is a regex that may match anywhere in the data; an empty Judge skips the
				// check. Anchors are needed for an exact comparison.
				if (!string.IsNullOrEmpty(res.Judge) && !Regex.IsMatch(recieveParam, res.Judge))
				{
					string errMsg = "Result and judge is not match."
						+ "Result Data:" + recieveParam
						+ " / JudgeData : " + res.Judge;
					JigLogManager.Instance.SetErrorAsync(errMsg);
					throw new ArgumentException(errMsg);
				}

				return recieveParam;
			}
			catch(JigCustomException)
			{
                throw;
            }
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}
		/// <summary>Send command Retry to HdmiTester.(Type3)</summary>
		/// <param name="req">Command part of Request.(Type2)</param>
		/// <param name="receiveParamSize">Result data size.</param>
		/// <returns>Data of Response.</returns>
		protected async Task<string> Type3SendCmdRetry(RequestData req, ResponseData res, int receiveParamSize)
		{
			// Declared outside the lambda so the value from the last attempt is returned after the
			// executor finishes.
			string recieveParam = string.Empty;
			try
			{
				// The whole send, read and judge sequence is repeated, with RetryCnt (30) passed
				// as the count. A judge mismatch is logged only at debug level because a later
				// attempt may still pass.
				await JigRetryExecutor.RetryCountDesignationErrorAsync(
					async () =>
					{
						try
						{
							ResponseData dummyRes_st3 = new ResponseData();
							await Type2SendCmd(req, dummyRes_st3);

							int readLen = StxLen + TrdtLen + receiveParamSize + EtxLen + BccLen;
							string retResult = await ReadDataWriteAck(readLen);
							JigLogManager.Instance.SetInfoAsync("Receive Data:" + retResult);

							recieveParam
									= retResult.Substring((StxLen + TrdtLen) * 2, receiveParamSize * 2);

							if (!string.IsNullOrEmpty(res.Judge) && !Regex.IsMatch(recieveParam, res.Judge))
							{
								string errMsg = "Result and judge is not match."
									+ "Result Data:" + recieveParam
									+ " / JudgeData : " + res.Judge;
								JigLogManager.Instance.SetDebugAsync(errMsg);
								throw new ArgumentException(errMsg);
							}
						}
						catch(JigCustomException)
						{
							await Task.Delay(Interval);
							throw;
						}
						catch(Exception ex)
						{
							await Task.Delay(Interval);
							throw new JigCustomException(ex);
						}
					},
					ex => { },
					null, RetryCnt);
				return recieveParam;
			}
			catch(JigCustomException)
			{
				// Failures still wait Interval once more before propagating, on top of the wait
				// inside each attempt.
				await Task.Delay(Interval);
				throw;
			}
			catch(Exception ex)
			{
				await Task.Delay(Interval);
				throw new JigCustomException(ex);
			}
		}
		/// <summary>Send command to HdmiTester.(Type5)</summary>
		/// <param name="req">Command part of Request.(Type2)</param>
		/// <returns>Data of Response.</returns>
		protected async Task<string> Type5SendCmd(RequestData req, ResponseData res)
		{
			try
			{
				ResponseData dummyRes_st5 = new ResponseData();
				await Type2SendCmd(req, dummyRes_st5);

				// Collects data from consecutive frames until one ends with ETX.
				string recieveParam = await MultipleReadData();
				if(string.IsNullOrEmpty(recieveParam))
				{
					string logMsg = "Result data is empty.";
					JigLogManager.Instance.SetErrorAsync(logMsg);
					throw new ArgumentNullException(logMsg);
				}

				if(!string.IsNullOrEmpty(res.Judge) && !Regex.IsMatch(recieveParam, res.Judge))
				{
					string errMsg = "Result and judge is not match."
						+ "Result Data:" + recieveParam
						+ " / JudgeData : " + res.Judge;
					JigLogManager.Instance.SetErrorAsync(errMsg);
					throw new ArgumentException(errMsg);
				}

				// Reaching this point means Judge is either empty or matched, so this test only
				// chooses which log message is written.
				if(!string.IsNullOrEmpty(res.Judge) && Regex.IsMatch(recieveParam, res.Judge))
				{
					JigLogManager.Instance.SetInfoAsync(
						"Result and judge is match."
						+ " Result Data:" + recieveParam
						+ " / JudgeData : " + res.Judge
					);
				}
				else
				{
					JigLogManager.Instance.SetInfoAsync("Result data is " + recieveParam + ".");
				}

				return recieveParam;
			}
			catch(JigCustomException)
			{
                throw;
            }
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}
		/// <summary>Send command to HdmiTester.(Type6)</summary>
		/// <param name="req">Command part of Request.(Type6)</param>
		/// <param name="res">Data of Response.(Type2)</param>
		protected async Task<string> Type6SendCmd(Type6RequestData req, ResponseData res)
		{
			try
			{
				var commandReq = new RequestData
				{
					Command1 = req.Command1,
					Command2 = req.Command2,
					Parameter = req.Parameter
				};
				// The command is announced with a normal Type2 exchange before any data packets
				// are sent.
				await Type2SendCmd(commandReq, res);

				string resStr = string.Empty;
				string sendParam = string.Empty;
				string sendData = string.Empty;
				int packetNo = 0;
				int sendSize = req.SendSize.Value;
				int lastDataLength = 0;
				// Number of packets. Example: 20 hex characters are 10 bytes; with sendSize 4 this
				// gives ceil(10/4) = 3 packets, two sent inside the loop and the last sent after
				// it.
				int repeat = (int)Math.Ceiling((req.SendData.Length / 2) / (double)sendSize);
				// Every packet except the last is sent with an ETB terminator and must be ACKed.
				// The single-recovery rule from Type2SendCmd applies per packet, and recovery
				// resends the same packet.
				for (int i = 0; i < repeat - 1; i++)
				{
					bool retryFlag = false;
					while (true)
					{
						// Packet i starts at character i*sendSize*2; with sendSize 4, packet 1
						// starts at 8.
						sendParam = req.SendData.Substring(i * sendSize * 2, sendSize * 2);
						// Example: SendSize 4 gives length "0007". The packet number is one byte,
						// so past 255 packets it wraps to 00; packetNo itself keeps the offset.
						sendData = (sendSize + 3).ToString("X4") + (packetNo & 0xFF).ToString("X2") + sendParam;
						resStr = await DataWriteReadHex(sendData, AckLen);
						if(Regex.IsMatch(resStr, Ack))
							break;

						int readLen = EstsLen + ErrCodeLen + EtxLen + BccLen;
						string ansData = await HdmiTesterCommand.ReadHex(readLen);
						string errorCode = ansData.Substring(EstsLen * 2, ErrCodeLen * 2);
						JigLogManager.Instance.SetInfoAsync("HDMI Response(Error):" + resStr + ansData);
						JigLogManager.Instance.SetErrorAsync("HDMI Error Code: 0x" + errorCode);

						if (retryFlag == true || errorCode != DevResetRequest)
							throw new ArgumentException("res and judge is not match.");

						await TesterRecovery(); // Tester Reset. 
						retryFlag = true;
					}

					// packetNo is incremented only after an ACK, so after the loop it equals
					// repeat-1 and points past every packet already sent.
					packetNo++;
				}

				// Continuing the example, 20 % 8 = 4, so the last packet is 4 characters (2
				// bytes). An exact multiple gives a full chunk instead.
				lastDataLength = req.SendData.Length % (sendSize * 2) == 0 ? sendSize * 2 : req.SendData.Length % (sendSize * 2);
				sendParam = req.SendData.Substring(packetNo * sendSize * 2, lastDataLength);
				// The length field is the data bytes plus 3, for the packet number, terminator and
				// checksum bytes, matching how MultipleReadData strips dataSize-3. Two data bytes
				// give "0005".
				sendData = (sendParam.Length / 2 + 3).ToString("X4") + (packetNo & 0xFF).ToString("X2") + sendParam;

				// The last packet goes through Type2SendCmd with Command1 trdt and no Command2, so
				// it ends with ETX instead of ETB, marking the end of the data. It also gets the
				// recovery handling.
				var type2Req = new RequestData
				{
					Command1 = trdt,
					Parameter = sendData
				};
				resStr = await Type2SendCmd(type2Req, res);

				return resStr;
			}
			catch(JigCustomException)
			{
                throw;
            }
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}
		#endregion

		#region HDMI Tester Recovery Sequence 
		/// <summary>
		/// Tester Recovery Start.
		/// </summary>
		private async Task TesterRecovery()
		{
			try
			{
				//Send Reset Command.
				JigLogManager.Instance.SetInfoAsync("HDMI Tester Recovery Start.");
				// Reset command pair; SendRecoveryCommand sends it without any parameter.
				string cmd1 = "24";
				string cmd2 = "E0";
				await SendRecoveryCommand(cmd1, cmd2);

				// Check reset status.
				string resetStatusCmd1 = "34";
				string resetStatusCmd2 = "E0";
				int receiveParamSize = 1;
				string resetStatusResult = "00";
				string recieveParam = string.Empty;
				// Polls the reset status up to RecoveryRetryCnt (15) times, waiting Interval after
				// each failed poll, until the one-byte status equals "00".
				await JigRetryExecutor.RetryCountDesignationErrorAsync(
					async () =>
					{
						try
						{
							ResponseData dummyRes_st3 = new ResponseData();
							await SendRecoveryCommand(resetStatusCmd1, resetStatusCmd2);

							int readLen = StxLen + TrdtLen + receiveParamSize + EtxLen + BccLen;
							string retResult = await ReadDataWriteAck(readLen);
							JigLogManager.Instance.SetInfoAsync("Receive Data:" + retResult);

							recieveParam
									= retResult.Substring((StxLen + TrdtLen) * 2, receiveParamSize * 2);

							if (!Regex.IsMatch(recieveParam, resetStatusResult))
							{
								string errMsg = "Result and judge is not match."
									+ "Result Data:" + recieveParam
									+ " / JudgeData : " + resetStatusResult;
								JigLogManager.Instance.SetDebugAsync(errMsg);
								throw new ArgumentException(errMsg);
							}
						}
						catch(JigCustomException)
						{
							await Task.Delay(Interval);
							throw;
						}
						catch(Exception ex)
						{
							await Task.Delay(Interval);
							throw new JigCustomException(ex);
						}
					},
					ex => { },
					null, RecoveryRetryCnt);
				// The executor's error handler discards failures, so this comparison on the last
				// value read decides whether recovery succeeded.
				if(recieveParam != resetStatusResult)
				{
					string errMsg = "Result and judge is not match."
						+ "Result Data:" + recieveParam
						+ " / JudgeData : " + resetStatusResult;
					JigLogManager.Instance.SetErrorAsync(errMsg);
					throw new ArgumentException(errMsg);
				}
			}
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
			finally
			{
				// Runs on success and on failure, so every start log has a matching end log.
				JigLogManager.Instance.SetInfoAsync("HDMI Tester Recovery End.");
			}
		}

		/// <summary>Send command to HdmiTester.</summary>
		/// <param name="cmd1">Command.</param>
		/// <param name="cmd2">Command.</param>
		private async Task SendRecoveryCommand(string cmd1, string cmd2)
		{
			// Unlike Type2SendCmd, it never calls TesterRecovery, so a failing reset cannot
			// trigger a nested recovery; any non-ACK reply fails at once.
			string resStr = await WriteReadHex(cmd1, cmd2, null, AckLen);
			
			if (!Regex.IsMatch(resStr, Ack))
			{
				int readLen = EstsLen + ErrCodeLen + EtxLen + BccLen;
				string ansData = await HdmiTesterCommand.ReadHex(readLen);
				JigLogManager.Instance.SetInfoAsync("HDMI Response(Error):" + resStr + ansData);
				JigLogManager.Instance.SetErrorAsync("HDMI Error Code: 0x" + ansData.Substring(EstsLen * 2, ErrCodeLen * 2));
				throw new ArgumentException("res and judge is not match.");
			}
		}
		#endregion

		#region Private Method
		/// <summary>Read data(Type4)</summary>
		/// <returns>Data Type4</returns>
		private async Task<string> MultipleReadData()
		{
			try {
				// The token is registered with JigTaskMonitor and checked at the start of each
				// frame, so an outside cancel stops the loop between frames.
				var cancelToken = new CancellationTokenSource();

				string resultData = string.Empty;

				var task = Task.Run(async () =>
				{
					var systemTimer = new System.Diagnostics.Stopwatch();
					systemTimer.Start();

					try
					{
						int readLen;
						string readStr;
						int dataSize;
						do
						{
							cancelToken.Token.ThrowIfCancellationRequested();

							// Checked only between frames; the time spent inside a single read is
							// not interrupted by this check.
							if(systemTimer.ElapsedMilliseconds > timeOut)
							{
								string errMsg = string.Format("Test execute timeout.({0}ms)", timeOut);
								JigLogManager.Instance.SetErrorAsync(errMsg);
								throw new TimeoutException(errMsg);
							}

							// Header of 4 bytes: STX, the TRDT byte and a 2-byte length, which is
							// parsed as hex ("0007" gives 7).
							readLen = StxLen + TrdtLen + DataLengthLen;
							readStr = await HdmiTesterCommand.ReadHex(readLen);
							dataSize = int.Parse(readStr.Substring((StxLen + TrdtLen) * 2, DataLengthLen * 2), System.Globalization.NumberStyles.HexNumber);

							string tmpStr = readStr;
							// Reads the rest of the frame and ACKs it, which is needed before the
							// next frame is read.
							string tmpStr2 = await ReadDataWriteAck(dataSize);
							readStr = tmpStr + tmpStr2;
							JigLogManager.Instance.SetInfoAsync("Receive Data:" + readStr);
							// Data starts at character (1+1+2+1)*2 = 10. With dataSize 7 it is
							// (7-3)*2 = 8 characters, or 4 bytes.
							resultData += readStr.Substring((StxLen + TrdtLen + DataLengthLen + PacketNoLen) * 2, (dataSize - 3) * 2);
						} while (readStr.Substring((dataSize + StxLen + TrdtLen + DataLengthLen - EtxLen - BccLen) * 2, EtxLen * 2) != etx);

						return resultData;
					}
					catch
					{
						var logMsg = "Multiple read command has occurred error.";
						JigLogManager.Instance.SetErrorAsync(logMsg);
						throw new ArgumentException(logMsg);
					}
				}, cancelToken.Token);
				await JigTaskMonitor.AddTaskCancelToken(task, cancelToken, this.GetType().FullName, "MultipleReadData");

				await task;

				// resultData is the local that the task appended to, so it holds the full data
				// once the task has finished.
				JigLogManager.Instance.SetDebugAsync("Result Data:" + resultData);
				return resultData;
			}
			catch(JigCustomException)
			{ throw; }
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}

		/// <summary>コマンド送信および受信.</summary>
		/// <param name="cmd1">Command1.</param>
		/// <param name="cmd2">Command2.</param>
		/// <param name="parameter">Parameter.</param>
		/// <param name="dataSize">Receive data size.</param>
		/// <returns>Receive data.</returns>
		private async Task<string> WriteReadHex(string cmd1, string cmd2, string parameter, int dataSize)
		{
			try
			{
				// The checksum covers the command bytes, parameter and terminator, but not STX.
				string checkSum = HdmiTesterCommand.CheckSum(cmd1, cmd2, parameter, etx);
				// A null parameter or command concatenates as an empty string, so recovery
				// commands are sent without any parameter bytes.
				string writeStr = stx + cmd1 + cmd2 + parameter + etx + checkSum;
				await HdmiTesterCommand.Write(LanteVo.Common.JigExtensions.HexChange2Byte(writeStr));
				// Response part
				return BitConverter.ToString(await HdmiTesterCommand.Read(dataSize, 45000)).Replace("-", string.Empty);
			}
			catch(JigCustomException)
			{
                throw;
            }
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}
		/// <summary>コマンド送信および受信（格納部のみ）.</summary>
		/// <param name="parameter">Parameter.</param>
		/// <param name="dataSize">Receive data size.</param>
		/// <returns>Receive data.</returns>
		private async Task<string> DataWriteReadHex(string parameter, int dataSize)
		{
			try
			{
				// The same framing as WriteReadHex, but with trdt in place of the command bytes
				// and ETB as the terminator, marking that more packets follow.
				string checkSum = HdmiTesterCommand.CheckSum(trdt, string.Empty, parameter, etb);
				string writeStr = stx + trdt + parameter + etb + checkSum;
				await HdmiTesterCommand.Write(LanteVo.Common.JigExtensions.HexChange2Byte(writeStr));
				// Response part
				return BitConverter.ToString(await HdmiTesterCommand.Read(dataSize, 45000)).Replace("-", string.Empty);
			}
			catch(JigCustomException)
			{
                throw;
            }
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}
		/// <summary>Read data and send Ack(0x06)(Type3,4,5)</summary>
		/// <param name="dataSize">Receive data size.</param>
		private async Task<string> ReadDataWriteAck(int dataSize)
		{
			try
			{
				// Every data read used by Type3, Type5, Type6 and recovery passes through here, so
				// each received frame is acknowledged with a single 0x06 byte before the data is
				// returned.
				string recvByte = await HdmiTesterCommand.ReadHex(dataSize);
				JigLogManager.Instance.SetDebugAsync("Command Response: " + recvByte);
				// ACK
				await HdmiTesterCommand.Write(ack);
				return recvByte;
			}
			catch(JigCustomException)
			{
                throw;
            }
			catch(Exception ex)
			{
				throw new LanteVo.Common.JigCustomException(ex);
			}
		}
		#endregion
	}
}
