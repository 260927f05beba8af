/*
 * Three handler classes drive a PIC-based jig, and each turns failures into a JigCustomException
 * or a logged error. PicCommon passes connect and disconnect calls on to a shared PicCommand. Pum
 * reads the 16-bit GPIO word on the configured serial port through Library.Pum, changes one bit
 * and writes it back. Temperature sends two-byte commands to a temperature sensor through
 * PicCommand and runs a background polling loop, controlled by a run flag and a stored task.
 * Starting or initializing first stops any running loop, and stopping waits for the loop to
 * finish.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPic;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanteVo.Command.Pic
{
	internal class PicCommon
	{
		private PicCommand PicCommand { get; set; }

		public PicCommon(PicCommand picCommand)
		{
			PicCommand = picCommand;
		}

		public async Task Connect(NonRequestData req, NonResponseData res)
		{
			try
			{
				await PicCommand.Connect();
			}
			catch (Exception ex)
			{
				// The original exception is wrapped, so callers only ever see JigCustomException
				// from these handlers.
				throw new JigCustomException(ex);
			}
		}

		public async Task Disconnect(NonRequestData req, NonResponseData res)
		{
			try
			{
				await PicCommand.Disconnect();
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
		}
	}

	internal class Pum
	{
		private const string On = "1";

		/// <summary>
		/// Each name GPIO_n maps to the single-bit mask 1 &lt;&lt; n, so GPIO_0 is bit 0 and
		/// GPIO_15 is bit 15 of the 16-bit word.
		/// </summary>
		private readonly Dictionary<string, ushort> gpioPort = new Dictionary<string, ushort>()
		{
			{ "GPIO_0", 0x0001 },
			{ "GPIO_1", 0x0002 },
			{ "GPIO_2", 0x0004 },
			{ "GPIO_3", 0x0008 },
			{ "GPIO_4", 0x0010 },
			{ "GPIO_5", 0x0020 },
			{ "GPIO_6", 0x0040 },
			{ "GPIO_7", 0x0080 },
			{ "GPIO_8", 0x0100 },
			{ "GPIO_9", 0x0200 },
			{ "GPIO_10", 0x0400 },
			{ "GPIO_11", 0x0800 },
			{ "GPIO_12", 0x1000 },
			{ "GPIO_13", 0x2000 },
			{ "GPIO_14", 0x4000 },
			{ "GPIO_15", 0x8000 },
		};

		public Pum(PicCommand pic)
		{
		}

		public async Task ReadGpioStatus(NonRequestData req, NonResponseData res)
		{
			try
			{
				Library.Pum pum = new Library.Pum();
				var status = pum.ReadGpioStatus(JigFactoryIni.SerialSettings.Pic.PortName);
				await Task.Delay(0);
				return;
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
		}

		public async Task WriteGpio(RequestData req, NonResponseData res)
		{
			try
			{
				Library.Pum pum = new Library.Pum();
				var currentGPIO = pum.ReadGpioStatus(JigFactoryIni.SerialSettings.Pic.PortName);
				// The current word is read first so that only the requested bit changes. For
				// example, with current 0x0005, GPIO_1 and Bit "1", the result is 0x0007. GPIO_0
				// with Bit "0" gives 0x0004. Any Bit other than "1" clears the bit. An unknown
				// port name throws KeyNotFoundException, which is then wrapped.
				var newGpio = req.Bit.Equals("1") ? (ushort)(currentGPIO | gpioPort[req.Port]) : (ushort)(currentGPIO & ~gpioPort[req.Port]);
				JigLogManager.Instance.SetInfoAsync("Gpio Data:" + Convert.ToString(newGpio, 2));
				pum.WriteGpio(JigFactoryIni.SerialSettings.Pic.PortName, gpioPort[req.Port], newGpio);
				await Task.Delay(0);
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
		}

		public async Task Reset(NonRequestData req, NonResponseData res)
		{
			try
			{
				Library.Pum pum = new Library.Pum();
				var status = pum.ReadGpioStatus(JigFactoryIni.SerialSettings.Pic.PortName);
				const string On = "1";
				const string Off = "0";

				var reqData = new RequestData() { Port = "GPIO_0" };

				// GPIO_0 is driven low, held for one second, then driven high again; each
				// WriteGpio call rereads the word, so the other bits are kept.
				reqData.Bit = Off;
				await WriteGpio(reqData, res);
				await Task.Delay(1000);
				reqData.Bit = On;
				await WriteGpio(reqData, res);

				return;
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
		}
	}

	internal class Temperature
	{
		/// <summary>
		/// This byte comes first in every command written to the sensor.
		/// </summary>
		private const byte Calibration = 0x55;

		private PicCommand PicCommand { get; set; }
		private Task TempTask { get; set; }
		private bool IsStartTempTask { get; set; }

		public Temperature(PicCommand picCommand)
		{
			PicCommand = picCommand;
		}

		public async Task Initalize(NonRequestData req, NonResponseData res)
		{
			try
			{
				PicCommand.ThrowIfPicSerialNotOpened();

				// A loop that is still running is stopped first, so that its commands do not
				// interleave with the initialization sequence on the same port.
				if(TempTask != null || IsStartTempTask)
				{
					JigLogManager.Instance.SetWarnAsync("Temp loop task has already started. Force stop.");
					await GetTemperatureStop(req, res);
				}

				await JigRetryExecutor.RetryCountDesignationErrorExAsync(async () =>
				{
					const byte Sleep = 0x8C;
					const byte Assignment = 0x90;

					await PicCommand.TemperatureWrite(new byte[] { Calibration, Sleep });
					await PicCommand.TemperatureRead(2, 5000);

					await PicCommand.TemperatureWrite(new byte[] { Calibration, Assignment });
					await PicCommand.TemperatureRead(2, 5000);
					return;
				}, (ex) =>
				{
					throw ex;
				}, async (Exception ex) =>
				{
					JigLogManager.Instance.SetWarnAsync("Initalize Command Error. Initalize Command retry after SoftwareReset Command request.");

				const byte SwReset = 0xB4;
					await PicCommand.TemperatureWrite(new byte[] { Calibration, SwReset });
					await PicCommand.TemperatureRead(0, 5000);
					return true;
				}, 1);
			}
			catch
			{
				// All failures, including a closed serial port, are only logged here and not
				// rethrown, so the caller cannot tell whether initialization succeeded.
				JigLogManager.Instance.SetErrorAsync("Initalize Command Error.");
			}
		}

		public async Task GetTemperatureStart(TempRequestData req, NonResponseData res)
		{
			try
			{
				PicCommand.ThrowIfPicSerialNotOpened();

				if (TempTask != null || IsStartTempTask)
				{
					JigLogManager.Instance.SetWarnAsync("Temp loop task has already started. Force stop.");
					await GetTemperatureStop(new NonRequestData(), res);
				}

				JigLogManager.Instance.SetInfoAsync(string.Format("Temp offset : {0} / Loop Time : {1} ms", req.OffsetTemp.Value.ToString("00.0000"), req.LoopTime.Value));

				// The flag is set before the task starts, so the while condition is already true
				// on its first check.
				IsStartTempTask = true;

				var cts = new System.Threading.CancellationTokenSource();
				
				TempTask = Task.Run(async () =>
				{
					try
					{
						while (IsStartTempTask)
						{
							await JigRetryExecutor.RetryCountDesignationErrorExAsync(async () =>
							{
								const byte RequestMessage = 0x01;

								await PicCommand.TemperatureWrite(new byte[] { Calibration, RequestMessage });

								// The first two-byte read is discarded, and only the second is
								// decoded.
								await PicCommand.TemperatureRead(2, 5000);

								var tempValue = await PicCommand.TemperatureRead(2, 5000);
								// The sensor value is 12 bits long, left-aligned in a
								// little-endian word. For example, bytes [0x90, 0x19] give 0x1990,
								// then 0x199 = 409, and 409 × 0.0625 = 25.5625 degrees before the
								// offset is added.
								var temp = (ushort)(((tempValue[1] << 8 | tempValue[0]) & 0xFFF0) >> 4);

								float value = 0.0625f * temp + req.OffsetTemp.Value;

								JigLogManager.Instance.SetInfoAsync("[PUM TEMP] " + tempValue[1].ToString("X2") + " " + (tempValue[0] & 0xF0).ToString("X2") + 
									" (" + value.ToString("00.0000") + "deg.)");
								return;
							}, (ex) =>
							{
								throw ex;
							}, async (Exception ex) =>
							{
								JigLogManager.Instance.SetWarnAsync("Temperature Command Error. Temperature Command retry after SoftwareReset Command request.");
								const byte SwReset = 0xB4;
								await PicCommand.TemperatureWrite(new byte[] { Calibration, SwReset });
								await PicCommand.TemperatureRead(0, 5000);
								return true;
							}, 1);

							// After a stop request the loop only exits once this delay ends, so a
							// stop can take up to LoopTime milliseconds.
							await Task.Delay(req.LoopTime.Value, cts.Token);
						}

						JigLogManager.Instance.SetDebugAsync("Temperature task finished.");
					}
					catch
					{
						JigLogManager.Instance.SetErrorAsync("Temperature task error finished.");
					}
				}, cts.Token);

				await JigTaskMonitor.AddTaskCancelToken(TempTask, cts, GetType().FullName, nameof(GetTemperatureStart));
			}
			catch
			{
				JigLogManager.Instance.SetErrorAsync("Temperature Command Start Error.");
			}
		}

		public async Task GetTemperatureStop(NonRequestData req, NonResponseData res)
		{
			try
			{
				if(TempTask == null || !IsStartTempTask)
				{
					JigLogManager.Instance.SetWarnAsync("Temp loop task has not started.");
				}

				// The loop checks this flag on each pass, and the await below waits for that pass
				// to end.
				IsStartTempTask = false;

				if (TempTask != null)
				{
					await TempTask;
				}
			}
			catch
			{
				JigLogManager.Instance.SetErrorAsync("Temperature Command End Error.");
			}
			finally
			{
				// Clearing the task in finally means a later start or initialize sees no running
				// loop, even after an error.
				TempTask = null;
			}
		}
	}
}
