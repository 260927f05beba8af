using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// Request-level PLC operations: each one takes a request/response pair, calls into the PlcBase
    /// helpers and rewraps any failure as JigCustomException.
    /// </summary>
    class Plc : PlcBase
    {
        /// <summary>
        /// Delay in milliseconds between reads while DetectSensorIsOff polls the sensor.
        /// </summary>
        private const int PlcReadPollingTime = 1000;

        public Plc(PlcCommand plc) : base(plc) { }

        /// <summary>
        /// Bit Device Data Read and Check
        /// </summary>
        /// <param name="req">
        ///     "Device"     = (string) PLC Devie.    eg:B0000
        ///     "Point"      = (Nullable[int]) null.
        ///     "Address"    = (int) Word PLC Device Address.   eg:10
        ///     "Bit"        = (Nullable[int]) null.
        ///     "Data"       = (short?[]) null.
        /// </param>
        /// <param name="res">
        ///     "Device"     = (string) PLC Devie.
        ///     "Point"      = (Nullable[int]) null.
        ///     "Address"    = (int) Word PLC Device Address.
        ///     "Bit"        = (Nullable[int]) null.
        ///     "Judgement"  = (short) Judge By Data Range.
        /// </param>
        /// <returns></returns>
        public async Task CheckBitData(JigJsonPlc.RequestRead req, JigJsonPlc.ResponseData res)
        {
            try
            {
                // The address is logged as at least three hex digits, for example 10 shows as
                // "00A".
                JigLogManager.Instance.SetInfoAsync($@"Read start ""{req.Device}{req.Address.ToString("X3")}"" Judgement Value: [{res.Judge}]");
                // Judge must parse as an integer, so "0" means false and any nonzero value means
                // true; "true" or an empty string throws a FormatException.
                bool judge = Convert.ToBoolean(Int32.Parse(res.Judge));
                // Without Bit the address is treated as a bit device; with Bit it picks one bit of
                // a word device.
                if (!req.Bit.HasValue)
                {
                    // Bit
                    bool result = await this.CheckBitDevice(req.Device, req.Address, judge);
                    if (!result)
                    {
                        ThrowException(judge, result);
                    }
                }
                else
                {
                    // Word Bit
                    if (!await this.CheckWordDeviceBitData(req.Device, req.Address, req.Bit.Value, judge))
                    {
                        ThrowException(judge, false);
                    }
                }
            }
            catch(Exception e)
            {
                // Every failure, including the ArgumentException from ThrowException, leaves here
                // as JigCustomException.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Word Device Bulk Read
        /// </summary>
        /// <param name="req">
        ///     "Device"     = (string) PLC Devie.
        ///     "Point"      = (Nullable[int]) Read Point.
        ///     "Address"    = (int) PLC Device Address.
        ///     "Bit"        = (Nullable[int]) null.
        ///     "Data"       = (short?[]) null.
        ///     "Timeout"    = (Nullable[int]) null
        /// </param>
        /// <param name="res">
        ///     "Device"     = (string) PLC Devie.   eg:W0000
        ///     "Point"      = (Nullable[int]) Read Value Length. eg:10
        ///     "Address"    = (int) PLC Device Address.
        ///     "Bit"        = (Nullable[int]) null.
        ///     "Judgement"  = (short) Judge By Data Range.
        /// </param>
        /// <returns>short[]</returns>
        public async Task<short[]> Read(JigJsonPlc.RequestRead req, JigJsonPlc.NonResponseData res)
        {
            try
            {
                // A null Point is passed as 0 words.
                return await this.PlcCommand.BulkReadWordUnit(req.Address, req.Device, req.Point ?? 0);
            }
            catch(Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Loop Check Plc Bit Device
        /// </summary>
        /// <param name="req">
        ///     "Device"     = (string) PLC Devie.
        ///     "Point"      = (Nullable[int]) null.
        ///     "Address"    = (int) PLC Device Address.
        ///     "Bit"        = (Nullable[int]) null.
        ///     "Data"       = (short?[]) null.
        ///     "Timeout"    = (Nullable[int]) Timeout Time. eg:3000
        /// </param>
        /// <param name="res">
        ///     "Device"     = (string) PLC Devie.
        ///     "Point"      = (Nullable[int]) null.
        ///     "Address"    = (int) PLC Device Address.
        ///     "Bit"        = (Nullable[int]) null.
        ///     "Judgement"  = (short) Judge By Data Range.
        /// </param>
        /// <returns></returns>
        public async Task Wait(JigJsonPlc.RequestRead req, JigJsonPlc.ResponseData res)
        {
            try
            {
                // The same integer-to-bool rule as CheckBitData applies, so "1" waits for ON and
                // "0" waits for OFF.
                bool judge = Convert.ToBoolean(Int32.Parse(res.Judge));

                // Timeout and Bit are passed through as given; how a null Timeout behaves is
                // decided in LoopCheckBitData.
                await this.LoopCheckBitData(req.Device, req.Address, req.Bit, judge, req.Timeout);

                JigLogManager.Instance.SetInfoAsync("Pass : " + judge.ToString());
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Like Wait, but shifts the address by the fixture number so each fixture uses its own
        /// device: JigNumber 1 keeps the address, and JigNumber 3 with Address 0x10 gives 0x12.
        /// </summary>
        public async Task WaitOffset(JigJsonPlc.RequestRead req, JigJsonPlc.ResponseData res)
        {
            try
            {
                // A new request is built so the caller's request object keeps its original
                // address.
                JigJsonPlc.RequestRead p_req = new JigJsonPlc.RequestRead()
                {
                    Device = req.Device,
                    Address = req.Address + (Convert.ToInt32(JigFactoryIni.LineSettings.JigNumber) - 1),
                    Bit = req.Bit, 
                    Point = req.Point,
                    Timeout = req.Timeout
                };

                await this.Wait(p_req, res);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Loop Check Word Data
        /// </summary>
        /// <param name="req">
        ///     "Device"     = (string) PLC Devie.
        ///     "Point"      = (Nullable[int]) null.
        ///     "Address"    = (int) PLC Device Address.
        ///     "Bit"        = (Nullable[int]) null.
        ///     "Data"       = (short?[]) null.
        ///     "Timeout"    = (Nullable[int]) Timeout Time. eg:3000
        /// </param>
        /// <param name="res">
        ///     "Device"     = (string) PLC Devie.
        ///     "Point"      = (Nullable[int]) null.
        ///     "Address"    = (int) PLC Device Address.
        ///     "Bit"        = (Nullable[int]) null.
        ///     "Judgement"  = (string) Judge By Data Range.
        /// </param>
        /// <returns></returns>
        public async Task WaitData(JigJsonPlc.RequestRead req, JigJsonPlc.ResponseData res)
        {
            try
            {
                // The address is logged as four hex digits here, for example 10 shows as "000A".
                JigLogManager.Instance.SetInfoAsync($@"Check start ""{req.Device}{req.Address.ToString("X4")}"" ""{res.Judge}""");

                // Judge lists the expected words separated by '|', for example "1|0|255" gives {1,
                // 0, 255}. Each value is cast to short, so 65535 becomes -1, and an empty entry
                // such as "1||2" throws.
                List<short> shortData = res.Judge.Split(new char[] { '|' }).Select(n => (short)Convert.ToInt32(n)).ToList();

                await this.LoopCheckData(req.Device, req.Address, shortData.ToArray(), req.Timeout);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Write Device
        /// </summary>
        /// <param name="req">
        ///     "Device"     = (string) PLC Devie.    eg:B0000
        ///     "Point"      = (Nullable[int]) null.
        ///     "Address"    = (int) Bit PLC Device Address.   eg:10
        ///     "Bit"        = (Nullable[int]) null or eg:0.
        ///     "Data"       = (string) Write Data  eg:true.
        /// </param>
        /// <param name="res">null</param>
        /// <returns></returns>
        public async Task Write(JigJsonPlc.RequestWrite req, JigJsonPlc.NonResponseData res)
        {
            try
            {
                // Data goes through Convert.ToBoolean, so it must read "true" or "false"
                // (case-insensitive); other text throws.
                if (!req.Bit.HasValue)
                {
                    // Bit
                    await this.WriteBitDeviceData(req.Device, req.Address, Convert.ToBoolean(req.Data));
                }
                else
                {
                    // Word Bit
                    await this.WriteWordDeviceBitData(req.Device, req.Address, req.Bit.Value, Convert.ToBoolean(req.Data));
                }

                JigLogManager.Instance.SetInfoAsync("Write success.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Shifts the address by JigNumber - 1 in the same way as WaitOffset, then writes through
        /// Write.
        /// </summary>
        public async Task WriteOffset(JigJsonPlc.RequestWrite req, JigJsonPlc.NonResponseData res)
        {
            try
            {
                JigJsonPlc.RequestWrite p_req = new JigJsonPlc.RequestWrite()
                {
                    Device = req.Device,
                    Address = req.Address + (Convert.ToInt32(JigFactoryIni.LineSettings.JigNumber) - 1),
                    Bit = req.Bit,
                    Data = req.Data
                };

                await this.Write(p_req, res);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Opens its own connection and polls B1101 every PlcReadPollingTime milliseconds until it
        /// reads OFF, then disconnects. There is no timeout, so the loop ends only on OFF, a read
        /// error or cancellation of cts.
        /// </summary>
        public async Task DetectSensorIsOff(JigJsonPlc.NonRequestData req, JigJsonPlc.NonResponseData res)
        {
            try
            {
                // The token is handed to JigTaskMonitor below so the poll can be cancelled from
                // outside this method.
                CancellationTokenSource cts = new CancellationTokenSource();
                var networkData = JigFactoryIni.NetworkSettings.Plc;
                string ip = networkData.Ip;
                int port = networkData.Port;
                await this.PlcCommand.Connect(ip, port);

                Task readTask = Task.Run(async () =>
                    {
                        int deviceNo = 0x1101;
                        string device = "B";
                        bool judge = false;

                        // The device number is logged in hex, so 0x1101 appears as "1101".
                        JigLogManager.Instance.SetInfoAsync($@"Read start: ""{device}{deviceNo.ToString("X3")}"" Judgement Value: [{judge}]");

                        bool result;
                        while (true)
                        {
                            // Cancellation is checked both before the read and before the delay,
                            // so a cancel is seen whether it arrives during a read or during a
                            // wait.
                            cts.Token.ThrowIfCancellationRequested();

                            result = await this.CheckBitDevice(device, deviceNo, judge);

                            if (result == true) break;
                            else
                            {
                                cts.Token.ThrowIfCancellationRequested();

                                await Task.Delay(PlcReadPollingTime);
                            }
                        }

                        JigLogManager.Instance.SetInfoAsync($@"Pass : Judge[{judge}] Response[{result.ToString()}]");

                        return;
                    }, cts.Token);

                // The task is registered before awaiting it so the monitor can cancel it while
                // this method is waiting.
                await JigTaskMonitor.AddTaskCancelToken(readTask, cts, this.GetType().FullName, nameof(DetectSensorIsOff), false);

                await readTask;

                // Reached only on success; every failure path disconnects in the catch block
                // instead.
                this.PlcCommand.Disconnect();
            }
            catch (Exception e)
            {
                // Disconnection is attempted on any failure, including cancellation. If the
                // disconnect itself throws, the first exception is wrapped and rethrown without
                // the added message.
                try
                {
                    JigLogManager.Instance.SetErrorAsync("Detect Sensor Is OFF Error. Try to disconnect.");
                    this.PlcCommand.Disconnect();
                }
                catch
                {
                    JigLogManager.Instance.SetErrorAsync("Detect Sensor Disconnect Error.");

                    throw new JigCustomException(e);
                }

                JigCustomException ex = new JigCustomException(e);
                ex.AddMessage("Detect sensor error.");
                throw ex;
            }
        }

        private void ThrowException(bool judge, bool result)
        {
            // Judge and response are logged as 0 or 1 rather than True or False.
            string mess = $@"Judgement Error : Judge[{Convert.ToInt16(judge)}] Response[{Convert.ToInt16(result)}]";
            JigLogManager.Instance.SetErrorAsync(mess);
            throw new ArgumentException(mess);
        }
    }
}
