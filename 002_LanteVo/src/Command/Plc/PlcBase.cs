/*
 * Wraps a PlcCommand instance to read, compare, poll and write PLC bit devices, word devices and
 * single bits inside words. The check methods compare one read against an expected value. The loop
 * methods repeat those reads on a background task at a fixed interval until a match, a timeout or
 * a cancellation through the token source handed to JigTaskMonitor. Writes are sent as bit
 * random-write or word bulk-write requests, and setting one bit of a word is done by reading the
 * word, changing that bit and writing the word back. Each method passes a JigCustomException
 * through unchanged and wraps any other exception in one.
 */
using LanteVo.Common;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// Abstract base for PLC command classes; derived classes reach the shared PlcCommand and
    /// ReadPollingTime through the protected members.
    /// </summary>
    internal abstract class PlcBase
    {
        #region 定数

        /// <summary>Plc読込ポーリング周期</summary>
        private const int PlcReadPollingTime = 300;

        #endregion

        /// <summary>Plcインスタンス</summary>
        protected PlcCommand PlcCommand { get; set; }

        /// <summary>Plc読込ポーリング周期</summary>
        protected int ReadPollingTime
        {
            // Returns the 300 ms constant, which is also the default pollingTime of both loop
            // methods.
            get { return PlcReadPollingTime; }
        }

        #region コンストラクタ

        /// <summary>コンストラクタ</summary>
        /// <param name="plc">PlcCommandインスタンス</param>
        public PlcBase(PlcCommand plc)
        {
            // Every read and write below goes through this instance, and derived classes may
            // replace it through the protected setter.
            this.PlcCommand = plc;
        }

        #endregion

        #region 公開メソッド

        /// <summary>
        /// Plcワードデバイスビットデータ照合
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="bit">比較ビット位置</param>
        /// <param name="judge">比較値</param>
        /// <param name="writeLog">ログ出力切替</param>
        /// <returns>読込結果</returns>
        public async Task<bool> CheckWordDeviceBitData(string device, int deviceNo, int bit, bool judge, bool writeLog = true)
        {
            try
            {
                var judgeData = judge;
                // The result is true only when the read bit equals judge, so judge false with the
                // bit clear also returns true.
                var readData = await this.ReadWordDeviceBitData(device, deviceNo, bit, writeLog);

                if (judgeData == readData)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (JigCustomException)
            {
                // A JigCustomException is rethrown as is so it is not wrapped twice; every other
                // exception is wrapped below, and each public method here follows the same
                // pattern.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Plcビットデバイスデータ照合
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="judge">比較値</param>
        /// <param name="writeLog">ログ出力切替</param>
        /// <returns>読込結果</returns>
        public async Task<bool> CheckBitDevice(string device, int deviceNo, bool judge, bool writeLog = true)
        {
            try
            {
                var judgeData = judge;
                // Same comparison as CheckWordDeviceBitData, but against a whole bit device read
                // through ReadBitDeviceData.
                var readData = await this.ReadBitDeviceData(device, deviceNo, writeLog);

                if (judgeData == readData)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Plcワードデバイスビットデータ読込
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="bit">比較ビット位置</param>
        /// <param name="writeLog">ログ出力切替</param>
        /// <returns>読込結果</returns>
        public async Task<bool> ReadWordDeviceBitData(string device, int deviceNo, int bit, bool writeLog = true)
        {
            try
            {
                // A word holds bit positions 0 to 15, and a position above 15 is logged and
                // rejected; the ArgumentException is then wrapped in JigCustomException by the
                // catch below.
                if (bit > 15)
                {
                    var logStr = string.Format("Bit position:{0} out of range.", bit);

                    JigLogManager.Instance.SetErrorAsync(logStr);

                    throw new ArgumentException(logStr);
                }

                // Reads one word at deviceNo, shifts it right by bit and masks the lowest bit (the
                // shift binds tighter than the mask), e.g. word 0x0024 with bit 2 gives 0x0009 & 1
                // = 1, which is true, and with bit 3 gives 0x0004 & 1 = 0, which is false; a
                // negative short such as 0x8000 still yields 1 for bit 15 after sign extension.
                return Convert.ToBoolean(((await this.PlcCommand.BulkReadWordUnit(deviceNo, device, 1, writeLog)).First() >> bit & 1));
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Plcビットデバイスデータ取得
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="writeLog">ログ出力切替</param>
        /// <returns>読込結果</returns>
        public async Task<bool> ReadBitDeviceData(string device, int deviceNo, bool writeLog = true)
        {
            try
            {
                // Reads one unit from the bit device and treats the lowest bit of the first
                // element as the ON/OFF state.
                return Convert.ToBoolean((await this.PlcCommand.BulkReadBitUnit(deviceNo, device, 1, writeLog)).First() & 1);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Plcワードデータ読込
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="length">データ長</param>
        /// <returns></returns>
        public async Task<short[]> ReadWordData(string device, int deviceNo, int length)
        {
            try
            {
                // The device number is logged as four uppercase hex digits, so device "D" with
                // number 16 appears as "D0010".
                JigLogManager.Instance.SetDebugAsync("Read start \"" + device + deviceNo.ToString("X4") + "\"");

                // PLCからのデータ取得
                return await this.PlcCommand.BulkReadWordUnit(deviceNo, device, length, true);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Plcビットデバイス照合
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="bit">比較ビット</param>
        /// <param name="judge">比較値:ON(true) OFF(false)</param>
        /// <param name="timeout">タイムアウト(ms)</param>
        /// <param name="pollingTime">ポーリング周期(ms)</param>
        /// <returns>読込結果</returns>
        public async Task LoopCheckBitData(string device, int deviceNo, int? bit, bool judge, uint? timeout, int pollingTime = PlcReadPollingTime)
        {
            try
            {
                // Started before the task is launched, so the timeout counts from the call, not
                // from the first read.
                var stopwatch = Stopwatch.StartNew();
                // A fresh token source is used for each call, and it is only reachable from
                // outside through JigTaskMonitor.
                var cancelTokenSource = new CancellationTokenSource();

                // 処理前に中断要求処理を行う
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                var onoff = judge ? "On" : "Off";
                // The bit label appears only for word-bit checks, e.g. bit 3 gives "[b3] : ".
                var bitno = bit.HasValue ? string.Format("[b{0}] : ", bit) : string.Empty;
                // Only the first read is logged; after the first miss this is cleared so later
                // polls do not log each read.
                var writeLog = true;

                JigLogManager.Instance.SetInfoAsync("Check start \"" + device + deviceNo.ToString("X4") + "\" " + bitno + "\"" + onoff + "\"");

                // The task is registered with JigTaskMonitor together with its token source before
                // it is awaited, and it runs until a read matches or an exception ends it.
                var task = Task.Run(async () =>
                {
                    while (true)
                    {
                        // Checked once per iteration, so a cancellation ends the loop between
                        // polls; Task.Delay does not get the token, so a cancellation during a
                        // delay takes effect only after that delay.
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        // A null timeout means wait without limit. The check runs before each
                        // read, so with timeout 1000 and polling 300 the reads happen at about 0,
                        // 300, 600 and 900 ms, and the throw comes at about 1200 ms; a timeout of
                        // 0 throws before any read.
                        if (timeout.HasValue && (stopwatch.ElapsedMilliseconds >= timeout))
                        {
                            JigLogManager.Instance.SetErrorAsync("Plc data check timeout: \"" + device + deviceNo.ToString("X4") + "\" " + bitno + "\"" + onoff + "\"");

                            // This escapes through await task and is wrapped in JigCustomException
                            // by the outer catch.
                            throw new TimeoutException("Plc data check timeout: \"" + device + deviceNo.ToString("X4") + "\" " + bitno + "\"" + onoff + "\".");
                        }

                        // With no bit given, the whole bit device is compared; otherwise the given
                        // bit of the word device is compared.
                        if (!bit.HasValue)
                        {
                            if (await this.CheckBitDevice(device, deviceNo, judge, writeLog))
                            {
                                break;
                            }

                            await Task.Delay(pollingTime);
                            writeLog = false;
                        }
                        else
                        {
                            if (await this.CheckWordDeviceBitData(device, deviceNo, bit.Value, judge, writeLog))
                            {
                                break;
                            }

                            await Task.Delay(pollingTime);
                            writeLog = false;
                        }
                    }
                }, cancelTokenSource.Token);

                // 処理中の中断要求処理対応のため、ToString不要
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, nameof(this.LoopCheckBitData), false);

                // 処理の完了を待つ
                await task;

                // Reached only when the loop broke on a match, because a timeout or cancellation
                // throws instead.
                JigLogManager.Instance.SetInfoAsync("Data matched.");
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Plcワードデータ照合
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="judge">比較値</param>
        /// <param name="timeout">タイムアウト(ms)</param>
        /// <param name="pollingTime">ポーリング周期(ms)</param>
        /// <returns>読込結果</returns>
        public async Task LoopCheckData(string device, int deviceNo, short[] judge, uint? timeout, int pollingTime = PlcReadPollingTime)
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                var cancelTokenSource = new CancellationTokenSource();

                // 処理前に中断要求処理を行う
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                var task = Task.Run(async () =>
                {
                    // Declared outside the loop so the value that ended it is still available for
                    // the log after the break.
                    short hitdata;

                    while (true)
                    {
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        if (timeout.HasValue && (stopwatch.ElapsedMilliseconds >= timeout))
                        {
                            // The expected values are listed comma-separated in both the log and
                            // the exception message.
                            JigLogManager.Instance.SetErrorAsync("Plc data check timeout: \"" + device + deviceNo.ToString("X4") + "\" \"" + string.Join(",", judge) + "\"");

                            throw new TimeoutException("Plc data check timeout: \"" + device + deviceNo.ToString("X4") + "\" \"" + string.Join(",", judge) + "\".");
                        }

                        // PLCからのデータ取得
                        var readData = await this.ReadWordData(device, deviceNo, 1);

                        // ReadWordData writes its debug "Read start" log on every poll, unlike the
                        // bit loop, which logs only its first read.
                        hitdata = readData.First();

                        // judge is a set of accepted values, and any one of them ends the wait,
                        // e.g. judge {1, 2} and a read of 2 match; an empty judge never matches,
                        // so only a timeout or cancellation ends the loop.
                        if (judge.Contains(hitdata))
                        {
                            break;
                        }

                        await Task.Delay(pollingTime);
                    }

                    // Logged inside the task, so the message names which accepted value was
                    // actually read.
                    JigLogManager.Instance.SetInfoAsync(string.Format("Data matched. {0}", hitdata));

                }, cancelTokenSource.Token);

                // 処理中の中断要求処理対応のため、ToString不要
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, nameof(this.LoopCheckData), false);

                // 処理の完了を待つ
                await task;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Plcビットデバイスデータ書込
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="data">書込データ</param>
        public async Task WriteBitDeviceData(string device, int deviceNo, bool data)
        {
            try
            {
                // RandomWriteBitUnits takes a list, so the single bit write is wrapped in a
                // one-element list.
                var bitRandomWriteRequest = new PlcCommand.BitRandomWriteRequest()
                {
                    Device = device,
                    DeviceNo = deviceNo,
                    Data = data
                };

                var bitRandomWriteRequestList = new System.Collections.Generic.List<PlcCommand.BitRandomWriteRequest>
                {
                    bitRandomWriteRequest
                };

                await this.PlcCommand.RandomWriteBitUnits(bitRandomWriteRequestList, true);

                // Logged only after the write call returned without throwing.
                JigLogManager.Instance.SetInfoAsync("Write success.");
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Plcワードデバイスビットデータ書込
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="bitNo">ビット位置</param>
        /// <param name="data">書込データ</param>
        public async Task WriteWordDeviceBitData(string device, int deviceNo, int bitNo, bool data)
        {
            try
            {
                // The current word is read first so the other 15 bits can be written back
                // unchanged.
                var readData = (await this.ReadWordData(device, deviceNo, 1)).First();

                // The word is shown as 16 binary digits, padded with leading zeros.
                JigLogManager.Instance.SetInfoAsync("Current data \"" + device + deviceNo.ToString("X4") + "\" " + "[B" + Convert.ToString(readData, 2).PadLeft(16, '0') + "]");

                // The mask (1 << bitNo) ^ 0xFFFF clears the target bit, and the OR sets it from
                // data, e.g. 0x00F0 with bitNo 4 and false gives 0x00F0 & 0xFFEF = 0x00E0, and
                // with bitNo 0 and true gives 0x00F0 | 0x0001 = 0x00F1.
                var writeData = (short)((readData & (1 << bitNo ^ 0xFFFF)) | (Convert.ToInt16(data) << bitNo));

                JigLogManager.Instance.SetInfoAsync("Write data \"" + device + deviceNo.ToString("X4") + "\" " + "[B" + Convert.ToString(writeData, 2).PadLeft(16, '0') + "]");

                var request = new PlcCommand.BulkWriteRequest()
                {
                    Device = device,
                    DeviceNo = deviceNo,
                    Data = new short[] { writeData }
                };

                // The whole changed word is written back as a single-element bulk write at the
                // same device number.
                await this.PlcCommand.BulkWriteWordDevice(request, true);

                JigLogManager.Instance.SetInfoAsync("Write success.");
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Plcワードデータ書込
        /// </summary>
        /// <param name="device">デバイス</param>
        /// <param name="deviceNo">デバイス番号</param>
        /// <param name="data">書込データ</param>
        /// <returns></returns>
        public async Task WriteWordData(string device, int deviceNo, short[] data)
        {
            try
            {
                // The whole data array goes into one bulk write request that starts at deviceNo.
                var request = new PlcCommand.BulkWriteRequest()
                {
                    DeviceNo = deviceNo,
                    Device = device,
                    Data = data
                };

                await this.PlcCommand.BulkWriteWordDevice(request, true);

                JigLogManager.Instance.SetInfoAsync("Write success.");
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion

        #region プロテクトメソッド

        /// <summary>
        /// PlcのShort配列データをString型に変換して返す
        /// </summary>
        /// <param name="shortArray">Short配列データ</param>
        /// <returns></returns>
        protected string PlcShortArrayToString(short[] shortArray)
        {
            try
            {
                // An empty array returns this empty string.
                var ret = string.Empty;

                for (int i = 0; i < shortArray.Length; i++)
                {
                    // Each word is prepended as four hex digits, so the last element ends up
                    // first, e.g. {0x1234, 0x00AB} gives "00AB1234".
                    ret = shortArray[i].ToString("X4").ToUpper() + ret;
                }

                return ret;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A null array fails on Length, and that exception is wrapped here like any other.
                throw new JigCustomException(ex);
            }
        }

        #endregion
    }
}
