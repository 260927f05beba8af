/*
 * Drives the laser station's exchange with the robot PLC. It moves the product serial between the
 * shared JigStoreCmdResponse store and PLC word registers, and it sets or waits on named control
 * flags through the inherited Read, Write, ReadBit, WriteArrayOffset and Wait calls. The serial is
 * packed two bytes per 16-bit word with the first byte in the high half, and ReadProductSerial
 * unpacks it in that same order. A cycle is expected to run SetInProcess, then PassProcess or
 * FailProcess, then SetOutProcess. SetInProcess sets Plc.HasSetIn, and SetOutProcess only performs
 * its release handshake while that flag is true. Every public method rethrows failures wrapped in
 * JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;

using LanteVo.Common;
using static LanteVo.Common.JigJsonPlc;
using LanteVo.Common.Log;

namespace LanteVo.Command.Plc
{
    internal class RoboLaser : RoboBase
    {
        public RoboLaser(PlcCommand plc) : base(plc) { }

        /// <summary>
        ///     ロボットに製品シリアル書込
        /// </summary>
        public async Task WriteProductSerial(NonRequestData req, NonResponseData res)
        {
            try
            {
                // The serial must already be in the barcode store, for example placed there by
                // ReadProductSerial; a null or empty value is logged and rejected before anything
                // is written to the PLC.
                string pSerial = JigStoreCmdResponse.Barcode.ProductSerial.Data;

                if (string.IsNullOrEmpty(pSerial))
                {
                    string message = "Data is not set product serial.";

                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new ArgumentException(message);
                }

                // 20バイトに収まるように返還
                var plcDataList = new List<Int16>();
                // The zero-filled 20-byte buffer always yields exactly 10 words. A shorter serial
                // leaves trailing zero bytes, which ReadProductSerial trims as '\0'. A converted
                // serial longer than 20 bytes makes Array.Copy throw, and that exception is
                // wrapped below.
                var bytes = Enumerable.Repeat<byte>(0, 20).ToArray();
                byte[] convertPserialBytes = pSerial.BinaryChange();

                Array.Copy(convertPserialBytes, bytes, convertPserialBytes.Length);

                for (int i = 0; i < bytes.Length / 2; i++)
                {
                    // Packing puts the first byte in the high half, so bytes 0x41,0x42 ("AB")
                    // become (0x41 << 8) | 0x42 = 0x4142. A first byte of 0x80 or more wraps the
                    // cast into a negative Int16 that still carries the same 16 bits.
                    plcDataList.Add((Int16)((bytes[i * 2] << 8) | bytes[i * 2 + 1]));
                }

                // Sends all 10 packed words to the SetProductSerialForDevkit control in one write.
                await WriteArrayOffset(ControlName.SetProductSerialForDevkit.ToString(), plcDataList.ToArray(), 0, 0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        ///     ロボからシリアル読取
        /// </summary>
        public async Task ReadProductSerial(RequestRoboPlcControl req, NonResponseData res)
        {
            try
            {
                // Reads 10 words from the control named in the request. On a little-endian host
                // GetBytes gives the low byte first, so reversing puts the high byte first: word
                // 0x4142 yields 0x41,0x42, which is "AB". This undoes the packing in
                // WriteProductSerial.
                var serialList = new List<byte>();

                // PLC内の値を読み込む
                foreach (short data in await this.Read(req.Name.ToString(), 10))
                {
                    // バイト順を逆転
                    serialList.AddRange(BitConverter.GetBytes(data).Reverse().ToArray());
                }

                // 末尾の空値(\0)をトリム
                string serial = Encoding.ASCII.GetString(serialList.ToArray()).TrimEnd('\0');

                // Only 17- or 11-character serials are stored. Any other length, including an
                // all-zero read that trims to empty, is logged and thrown as FormatException, and
                // the stored serial is left unchanged.
                if (serial.Length == 17 || serial.Length == 11)
                {
                    JigStoreCmdResponse.Barcode.ProductSerial.Data = serial;
                    JigLogManager.Instance.SetInfoAsync("Product Serial: \"" + serial + "\"");
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Incorrect number of digits in product serial. \"" + serial + "\"");
                    throw new FormatException("Incorrect number of digits in product serial. \"" + serial + "\"");
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        ///     ロボに製品シリアル書込＆レーザシリアル照合完了待ち
        /// </summary>
        public async Task WriteProductSerialAndWaitVerify(NonRequestData req, NonResponseData res)
        {
            try
            {
                // The whole exchange is skipped unless the common state text contains "PASS", so
                // the serial is only written for a passing unit.
                if (JigStoreCmdResponse.Common.State.Data.ToString().Contains("PASS") == false)
                {
                    return;
                }

                // A separate PlcCommon on the same PlcCommand connects with retries before the
                // exchange and disconnects after the dialog closes.
                var plcCommon = new PlcCommon(this.PlcCommand);

                // PLCに接続
                await plcCommon.LoopConnect(new RequestRetry(), new NonResponseData());

                // ロボに製品シリアル書込
                await this.WriteProductSerial(req, res);

                // ロボにシリアルセットのフラグをON
                await Write(ControlName.SetSerial.ToString(), 1);

                // ON維持して 待機ダイアアログを表示
                JigForm.Instance.OpenAutoDialog("Waiting for product serial verification to finish.\nProduct Serial: " + JigStoreCmdResponse.Barcode.ProductSerial.Data);

                // Offを期待して待機 製品シリアル照合完了を受けて、待機ダイアログを抜ける
                await Wait(ControlName.SetSerial.ToString(), 0);
                // The robot clears SetSerial once its laser-serial verification finishes. The
                // dialog opened above stays on screen until that Wait returns.
                JigForm.Instance.CloseAutoDialog();

                // PLCから切断
                await plcCommon.Disconnect(new NonRequestData(), new NonResponseData());
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// レーザシリアル照合待ち
        /// </summary>
        public async Task VerificationProductSerial(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync($"Start verification laser serial.");

                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                // The polling runs on a thread-pool task. The token is checked before each read
                // and before each one-second delay, so cancelling cancelTokenSource ends the loop
                // within one pass.
                Task task = Task.Run(async () =>
                {
                    string message = "Product serial verification result:";

                    while (true)
                    {
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        // Both flags are read on every pass. When neither is set, the loop keeps
                        // waiting, and the loop itself sets no limit on how long it waits.
                        bool isOk = await ReadBit(ControlName.LaserSerialOk.ToString());
                        bool isNg = await ReadBit(ControlName.LaserSerialNg.ToString());

                        try
                        {
                            // Cases are tested in order: both flags on is an error, NG alone is an
                            // error that reports the serial, and OK alone logs success and leaves
                            // the loop. Testing both-on first keeps that state from being reported
                            // as a plain NG.
                            if ((isOk == true) && (isNg == true))
                            {
                                message += "\nboth OK and NG flag are on.";
                                throw new FormatException(message);
                            }
                            if (isNg == true)
                            {
                                message += " NG. Product Serial: " + JigStoreCmdResponse.Barcode.ProductSerial.Data;
                                throw new FormatException(message);
                            }
                            if (isOk == true)
                            {
                                JigLogManager.Instance.SetInfoAsync(message + " OK.");
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            // 画面にエラー表示
                            JigExtensions.SetErrorPrintDetail(string.Empty, message);

                            JigLogManager.Instance.SetErrorAsync(message);
                            // The exception is rethrown out of the task. The await below surfaces
                            // it, and the outer catch wraps it in JigCustomException.
                            throw;
                        }

                        cancelTokenSource.Token.ThrowIfCancellationRequested();
                        await Task.Delay(1000);
                    }
                }
                , cancelTokenSource.Token);

                // The task is registered with JigTaskMonitor together with its token source before
                // it is awaited.
                await LanteVo.Common.JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, "VerificationProductSerial", false);

                await task;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        ///     レーザ照合PASS時処理
        /// </summary>
        public async Task PassProcess(NonRequestData req, NonResponseData res)
        {
            try
            {
                // ChkLaser, which SetInProcess raised, is cleared before PassLaser is set.
                await Write(ControlName.ChkLaser.ToString(), 0);
                await Write(ControlName.PassLaser.ToString(), 1);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        ///     レーザ照合FAIL時処理
        /// </summary>
        public async Task FailProcess(NonRequestData req, NonResponseData res)
        {
            try
            {
                // As in PassProcess, ChkLaser is cleared first and then FailLaser is raised
                // instead of PassLaser.
                await Write(ControlName.ChkLaser.ToString(), 0);
                await Write(ControlName.FailLaser.ToString(), 1);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        ///     処理中に切替
        /// </summary>
        public async Task SetInProcess(NonRequestData req, NonResponseData res)
        {
            try
            {
                // Handshake order: report standby (StatusLaser 0, StandbyLaser 1), wait for the
                // robot's SetSerial and SetInLaser, then drop standby, raise ChkLaser and
                // acknowledge with AckLaser.
                await this.Write(ControlName.StatusLaser.ToString(), 0);
                await this.Write(ControlName.StandbyLaser.ToString(), 1);

                // SetSerial is the same flag that WriteProductSerialAndWaitVerify raises and then
                // waits to see cleared.
                await this.Wait(ControlName.SetSerial.ToString(), 1);     // 照合完了待ち
                await this.Wait(ControlName.SetInLaser.ToString(), 1);    // 取付可否判断待ち

                await this.Write(ControlName.StandbyLaser.ToString(), 0);
                await this.Write(ControlName.ChkLaser.ToString(), 1);

                await this.Write(ControlName.AckLaser.ToString(), 1);
                // AckLaser is held at 1 until the robot drops SetInLaser, and it is cleared
                // afterwards to end the handshake.
                await this.Wait(ControlName.SetInLaser.ToString(), 0, 15000);
                await this.Write(ControlName.AckLaser.ToString(), 0);

                // This flag is only set after every step above succeeds. SetOutProcess reads it to
                // decide whether there is anything to release.
                JigStoreCmdResponse.Plc.HasSetIn.Data = true;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        ///     待機中に切替
        /// </summary>
        public async Task SetOutProcess(NonRequestData req, NonResponseData res)
        {
            try
            {
                // Without a prior successful SetInProcess, the release handshake is skipped and
                // only logged.
                if (JigStoreCmdResponse.Plc.HasSetIn.Data == true)
                {
                    // Release order: wait for SetOutLaser, clear both result flags and SetSerial,
                    // acknowledge, then wait for the robot to drop SetOutLaser before clearing
                    // AckLaser.
                    await this.Wait(ControlName.SetOutLaser.ToString(), 1);
                    await this.Write(ControlName.PassLaser.ToString(), 0);
                    await this.Write(ControlName.FailLaser.ToString(), 0);
                    await this.Write(ControlName.AckLaser.ToString(), 1);
                    await this.Write(ControlName.SetSerial.ToString(), 0);

                    await this.Wait(ControlName.SetOutLaser.ToString(), 0, 15000);        // 外し可能になるのを待つ
                    await this.Write(ControlName.AckLaser.ToString(), 0);
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("Since \"SetIn\" has not been executed, \"SetOut\" processing is skipped.");
                }

                // The flag is cleared on both the handshake path and the skip path, so later
                // SetOutProcess calls skip until SetInProcess runs again. If a step above throws,
                // this line is not reached and the flag stays true.
                JigStoreCmdResponse.Plc.HasSetIn.Data = false;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
