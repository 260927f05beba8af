/*
 * Collects a Kiban ID and a TIM print time from the robot PLC, then clears the PLC's copy of the
 * ID through a flag handshake. A polling task waits until the 8 ID words at D16012 are non-zero
 * and decodes them into the shared store. It then reads 6 time words at D16028, raises bit 0 of
 * D16100, waits for the robot to zero the ID words and lowers the bit. ReadMultipleAddress joins
 * the words into one hex string with the highest address leftmost, and both the zero test and the
 * decoding work on that string. Once the task completes, the collected time is passed to
 * TimPrintLog.
 */
using System;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using LanteVo.Common;
using LanteVo.Common.Log;
using static LanteVo.Common.JigJsonPlc;

namespace LanteVo.Command.Plc
{
    internal class RoboTim : RoboBase
    {
        public RoboTim(PlcCommand plc) : base(plc) { }

        public async Task GetTimPrintInformation(NonRequestData req, NonResponseData res)
        {
            string className = this.GetType().Name;
            string funcName = "GetTimPrintInformation";

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            string kibanId = string.Empty;
            string timPrintTime = string.Empty;

            // 正規表現パターン => 任意文字が文字列の開始位置から終了位置まで連続して0であること
            string pattern = @"^0+$";
            // ^0+$ matches only when every hex digit is 0, meaning all eight ID words are zero. It
            // serves both to wait for an ID to appear and to confirm that the robot has cleared
            // it.
            string device = "D";
            int kibanIdAddress = 16012;
            int kibanIdSize = 8;
            int timPrintTimeAddress = 16028;
            int timPrintTimeSize = 6;
            int kibanIdFlagAddress = 16100;
            int kibanIdFlagBit = 0;
            bool on = true;
            bool off = false;

            try
            {
                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

                var task = Task.Run(async () =>
                {
                    RequestRead requestRoboRead = new RequestRead() { Device = device };
                    while (true)
                    {
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        // Polls every 500 ms, with no limit, until any ID word is non-zero; only
                        // cancellation or an exception stops the wait.
                        kibanId = await ReadMultipleAddress(requestRoboRead, kibanIdAddress, kibanIdSize);

                        if (Regex.IsMatch(kibanId, pattern) == false)
                        {
                            JigStoreCmdResponse.Common.KibanId.Data = Encoding.GetEncoding("utf-8").GetString(kibanId.EndianChange().HexChange2Byte());
                            JigLogManager.Instance.SetInfoAsync("Get KibanID:[" + JigStoreCmdResponse.Common.KibanId.Data + "]");
                            break;
                        }
                        await Task.Delay(500);
                    }

                    byte[] timPrintData = (await ReadMultipleAddress(requestRoboRead, timPrintTimeAddress, timPrintTimeSize)).HexChange2Byte();

                    // PLCから受信したbyte配列を2桁のstring型に変換
                    for (int i = 0; i < timPrintData.Length; i += 2)
                    {
                        // Each byte pair becomes one 16-bit value shown in decimal, padded to at
                        // least two digits, and prepended. Pairs giving 5 and then 12 build "05"
                        // and then "1205"; a value above 99 adds more digits.
                        ushort data = (ushort)((timPrintData[i] << 8) | timPrintData[(i + 1)]);
                        JigLogManager.Instance.SetDebugAsync(string.Format("Get PLC Time[{0}]:{1}",i,data.ToString().PadLeft(2, '0')));
                        timPrintTime = data.ToString().PadLeft(2, '0') + timPrintTime;
                    }

                    JigLogManager.Instance.SetInfoAsync("Get TIM Print Time:[" + timPrintTime + "]");

                    // KIBAN IDが読み込めたらPLCのKIBAN ID 取得済Flagを"On"にする
                    await WriteWordDeviceBitData(device, kibanIdFlagAddress, kibanIdFlagBit, on);

                    // KIBAN ID取得済FlagをOnにしたら、Plcのメモリをリセットする
                    while (true)
                    {
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        // After the flag is raised, the same ID words are polled until the robot
                        // zeroes them. The flag is only lowered after that, so it stays on for the
                        // whole reset.
                        kibanId = await ReadMultipleAddress(requestRoboRead, kibanIdAddress, kibanIdSize);

                        if (Regex.IsMatch(kibanId, pattern) == true)
                        {
                            JigLogManager.Instance.SetInfoAsync("Reset KibanID of PLC.");
                            break;
                        }
                        await Task.Delay(500);
                    }

                    // KIBAN ID取得済FlagをOnにしたら、Plcのメモリをリセットしたら、KIBAN ID 取得済Flagを"Off"にする
                    await WriteWordDeviceBitData(device, kibanIdFlagAddress, kibanIdFlagBit, off);
                }
                    , cancelTokenSource.Token);

                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, "GetTimPrintInformation");

                await task;

                TimPrintLog.Instance.Apply(timPrintTime);
            }
            catch (Exception ex)
            {
                // On any failure, including cancellation, IpTestkitRequest is cleared before the
                // wrapped exception is thrown. If that write itself throws, its exception
                // propagates instead of the original one.
                await this.Write(ControlName.IpTestkitRequest.ToString(), 0);
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// Reads point words starting at address, using the device, bit and timeout from req.
        /// </summary>
        private async Task<string> ReadMultipleAddress(RequestRead req, int address, int point)
        {
            string result = string.Empty;
            try
            {
                var plc = new Plc(this.PlcCommand);
                var res = new NonResponseData();

                short[] plcData = await plc.Read(new RequestRead() { Device = req.Device, Address = address, Bit = req.Bit, Point = point, Timeout = req.Timeout }, res);
                for (int i = 0; i < plcData.Length; i++)
                {
                    // Each word becomes four uppercase hex digits and is prepended, so words
                    // 0x3132 and 0x3334 give "33343132". A negative short shows its 16-bit two's
                    // complement, so -1 gives "FFFF".
                    result = plcData[i].ToString("X4").ToUpper() + result;
                }

                JigLogManager.Instance.SetDebugAsync("Result:" + result);
                return result;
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
    }
}
