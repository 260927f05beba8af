/*
 * Drives the noise tester through PLC handshake signals and controls the disc tray during sound
 * recording. NoiseTest raises NoisePlayReady and waits for NoisePlayReq. A background task then
 * plays the disc and fan sounds through ArbitraryIf, raises NoisePlayFin and polls the robot's
 * pass, fail and retry bits, replaying the sounds on retry. The disc handlers pair a DiscIn or
 * DiscOut write with waits on a disc sensor, and in the eject handlers a timeout leads to
 * ConfirmProcessForceTerminate and possibly a retry. On failure each handler lowers the signals it
 * raised and rethrows as JigCustomException.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPlc;
using LanteVo.Common.Log;
using System;
using System.Threading;
using System.Threading.Tasks;
using StoreCmdResponse = LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// 家電検査対応。
    /// 騒音試験機からのリクエストを処理する。
    /// </summary>
    internal class RoboNoise : RoboBase
    {
        #region constructor

        public RoboNoise(PlcCommand plc) : base(plc)
        {
        }

        #endregion

        #region NoiseTest

        /// <summary>
        /// 騒音試験機からのリクエスト処理。
        /// ディスク挿入排出、ファンの動作音を再生、判定があればその結果を返す。
        /// </summary>
        /// <param name="req">空のリクエストデータ。</param>
        /// <param name="res">空のレスポンスデータ。</param>
        /// <returns>処理結果</returns>
        public async Task NoiseTest(NonRequestData req, NonResponseData res)
        {
            // The ready flag is raised and then lowered once NoisePlayReq arrives, so it only
            // marks the wait for the tester's play request. The outer catch also lowers it if that
            // wait fails.
            try
            {
                //アーム退避が終了しアーカイの準備ができたのでフラグをオン
                await Write(ControlName.NoisePlayReady.ToString(), 1);
                //アーカイの再生開始待ち
                await Wait(ControlName.NoisePlayReq.ToString(), 1, 0);
                //再生開始待ちフラグをオフ
                await Write(ControlName.NoisePlayReady.ToString(), 0);

                // This method never cancels the token source itself. The source is handed to
                // JigTaskMonitor.AddTaskCancelToken below, and the task checks its token between
                // polls.
                var cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                var task = Task.Run(async () =>
                {
                    // pass and fail are declared outside the replay loop because the check after
                    // the loop judges the outcome from the last poll's values.
                    bool pass = false;
                    bool fail = false;
                    while (true)
                    {
                        try
                        {
                            // A new ArbitraryIf is created each round. The disc load and eject
                            // sounds play only when the stored IsDriveExist result is true, while
                            // the fan sound plays every round.
                            var arbitraryIf = new Arbitrary.Interface.ArbitraryIf(new ArbitraryCommand());

                            //ドライブ搭載の確認結果をチェック
                            if (StoreCmdResponse.Common.IsDriveExist.Data)
                            {
                                //ディスク有りの場合
                                await arbitraryIf.ArbitraryNoiseSoundPlay("DiscLoad");
                                await arbitraryIf.ArbitraryNoiseSoundPlay("DiscEject");
                            }

                            //ファンの動作音
                            await arbitraryIf.ArbitraryNoiseSoundPlay("Fan");
                        }
                        catch
                        {
                            //再生エラー時はエラーフラグをオンにする。
                            await Write(ControlName.NoisePlayError.ToString(), 1);
                            //アーカイからの応答は現状タイムアウト非推奨なので、保険で15s待っておく。
                            await Wait(ControlName.NoiseFail.ToString(), 1, 15000);
                            // The error flag is lowered only after the wait on NoiseFail. The
                            // rethrow then ends the task, and the outer catch clears all three
                            // play flags.
                            await Write(ControlName.NoisePlayError.ToString(), 0);
                            throw;
                        }

                        //再生終了を通知
                        await Write(ControlName.NoisePlayFin.ToString(), 1);

                        //初期化
                        pass = false;
                        fail = false;
                        // retry belongs to one round, while pass and fail are kept for the final
                        // check.
                        bool retry = false;

                        //ロボットからの応答待ち
                        while (true)
                        {
                            // The three result bits are polled once a second with no time limit.
                            // The poll ends only when one bit is on or the token is cancelled.
                            pass = await ReadBit(ControlName.NoisePass.ToString());
                            fail = await ReadBit(ControlName.NoiseFail.ToString());
                            retry = await ReadBit(ControlName.NoiseRetry.ToString());
                            JigLogManager.Instance.SetInfoAsync("Test result : pass:[" + Convert.ToInt16(pass) + "] --- fail:[" + Convert.ToInt16(fail) + "] --- retry:[" + Convert.ToInt16(retry) + "].");
                            if (pass || fail || retry)
                            {
                                //応答があった場合は通知をオフし、ロボットの処理待ちに遷移
                                await Write(ControlName.NoisePlayFin.ToString(), 0);
                                // NoisePlayFin is lowered as soon as any result bit is seen,
                                // before the result is judged.
                                break;
                            }

                            // The token is checked before and after the one-second delay, so a
                            // stop ends the poll without reading the bits again.
                            cancelTokenSource.Token.ThrowIfCancellationRequested();
                            //処理完了待ち間隔
                            await Task.Delay(1000);
                            cancelTokenSource.Token.ThrowIfCancellationRequested();
                        }

                        // The order of the checks decides overlapping answers: pass wins over
                        // everything, then retry wins over fail. For example, pass 0, fail 1,
                        // retry 1 replays the sounds, while pass 0, fail 1, retry 0 leaves the
                        // loop and fails.
                        if (pass)
                        {
                            //良品
                            JigLogManager.Instance.SetInfoAsync("Noise test pass.");
                            break;
                        }
                        if (retry)
                        {
                            //不完全な判定
                            JigLogManager.Instance.SetWarnAsync("Re-Play noise sound.");
                        }
                        else
                        {
                            //不良品
                            break;
                        }
                    }

                    //良品ではない場合
                    if (!pass && fail)
                    {
                        // Reached only with pass off and fail on. The stored ErrorFile value is
                        // appended to the message.
                        var errInfo = "Noise test fail : " + StoreCmdResponse.Error.ErrorFile.Data;
                        JigLogManager.Instance.SetErrorAsync(errInfo);
                        throw new System.FormatException(errInfo);
                    }

                    cancelTokenSource.Token.ThrowIfCancellationRequested();
                }, cancelTokenSource.Token);

                // The task and its token source are registered with JigTaskMonitor before the
                // await, while the poll may still be running with no time limit.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, nameof(NoiseTest), false);
                await task;
            }
            catch (System.Exception ex)
            {
                // Any failure, cancellation included, lowers the ready, error and finish flags.
                await Write(ControlName.NoisePlayReady.ToString(), 0);
                await Write(ControlName.NoisePlayError.ToString(), 0);
                await Write(ControlName.NoisePlayFin.ToString(), 0);
                throw new JigCustomException(ex);
            }
        }

        #endregion

        #region RecordDiscNoise

        /// <summary>
        /// 記録終了フラグがオンになるまで音声を記録し続ける。
        /// </summary>
        /// <param name="req">記録開始から記録終了のボタンを押すまでの処理を実施するまでの時間、記録終了の信号が出てから記録終了処理を実施するまでの時間を保持したオブジェクト</param>
        /// <param name="res">空のレスポンスデータ。</param>
        /// <returns>処理結果</returns>
        public async Task RecordDiscLoadNoise(RequestRoboPlcSoundRecord req, NonResponseData res)
        {
            // Keeping the Disc1In and Disc1DetectSens names in locals lets the catch lower the
            // same control.
            var discIn = ControlName.Disc1In.ToString();
            var discSens = ControlName.Disc1DetectSens.ToString();

            try
            {
                JigLogManager.Instance.SetInfoAsync("Start " + discIn + " control \"on\"");
                //ディスクのセンサー完了待機
                await WaitOffset(discSens, 1, 15000, 4, 0);
                // The sensor must first read 1, and only then is DiscIn raised. The sensor
                // dropping to 0 within 15000 is taken as the end of the insert, after which DiscIn
                // is lowered.
                await WriteOffset(discIn, 1, 4, 0);

                //ディスク挿入されてセンサーがオンになったのを検知したら、コントロールをオフにします。
                await WaitOffset(discSens, 0, 15000, 4, 0);
                await WriteOffset(discIn, 0, 4, 0);

                JigLogManager.Instance.SetInfoAsync("Start Record Disc Load Noise.");
                //処理開始
                SoundRecorderLog.Instance.ClearDiscLoad();
                // Recording starts only after the insert handshake. StopMs is passed before
                // StartMs, and a missing value in either makes .Value throw, which the catch
                // wraps.
                await SoundRecorderLog.Instance.RecordDiscLoad(req.StopMs.Value, req.StartMs.Value);
            }
            catch (System.Exception ex)
            {
                //強制解除
                await WriteOffset(discIn, 0, 4, 0);
                throw new JigCustomException(ex);
            }
        }


        /// <summary>
        /// 記録終了フラグがオンになるまで音声を記録し続ける。
        /// </summary>
        /// <param name="req">記録開始から記録終了のボタンを押すまでの処理を実施するまでの時間、記録終了の信号が出てから記録終了処理を実施するまでの時間を保持したオブジェクト</param>
        /// <param name="res">空のレスポンスデータ。</param>
        /// <returns>処理結果</returns>
        public async Task RecordDiscEjectNoise(RequestRoboPlcSoundRecord req, NonResponseData res)
        {
            try
            {
                // Only a timeout gives a retry; any other JigCustomException is rethrown to
                // the outer catch.
                while (true)
                {
                    // isRetry is reset each round and is set only by a timeout in the block below.
                    bool isRetry = false;

                    try
                    {
                        //ディスクのセンサー完了待機
                        await WaitOffset(ControlName.DiscDetectSens.ToString(), 0, 15000, 4, 0);

                        //処理開始
                        await WriteOffset(ControlName.DiscOut.ToString(), 1, 4, 0);

                        // Recording starts after DiscOut is raised with the sensor at 0. Each
                        // round clears the earlier eject recording first, and the sensor must then
                        // reach 1 within 15000.
                        JigLogManager.Instance.SetInfoAsync("Start Record Disc Eject Noise.");
                        //処理開始
                        SoundRecorderLog.Instance.ClearDiscEject();
                        await SoundRecorderLog.Instance.RecordDiscEject(req.StopMs.Value, req.StartMs.Value);

                        //ディスクのセンサー完了待機
                        await WaitOffset(ControlName.DiscDetectSens.ToString(), 1, 15000, 4, 0);

                        //終了処理
                        await WriteOffset(ControlName.DiscOut.ToString(), 0, 4, 0);
                    }
                    catch (JigCustomException ex)
                    {
                        //タイムアウトの場合、リトライや終了を確認を行う
                        if (ex.DepartureException is System.TimeoutException)
                        {
                            isRetry = true;
                        }
                        else
                        {
                            throw;
                        }
                    }

                    if (!isRetry)
                    {
                        break;
                    }

                    //ロード処理が終了していない段階で、センサーオンにならなかった場合
                    if (!await ConfirmProcessForceTerminate(ControlName.DiscOut.ToString(), ControlName.Disc1Check.ToString(), "Check \"" + ControlName.DiscDetectSens.ToString() + "\" is \"on\""))
                    {
                        // A false answer ends the loop, and the method returns without an
                        // exception. A true answer lowers DiscOut and repeats the whole round,
                        // recording included.
                        break;
                    }

                    //リトライを行う
                    await WriteOffset(ControlName.DiscOut.ToString(), 0, 4, 0);
                    JigLogManager.Instance.SetInfoAsync("Retry Record Disc Eject Noise.");
                }
            }
            catch (System.Exception ex)
            {
                //強制解除
                await WriteOffset(ControlName.DiscOut.ToString(), 0, 4, 0);
                // Any other failure lowers DiscOut before it is wrapped.
                throw new JigCustomException(ex);
            }
        }


        /// <summary>
        /// ディスク排出を行う
        /// </summary>
        /// <param name="req">空のリクエストデータ。</param>
        /// <param name="res">空のレスポンスデータ。</param>
        /// <returns>処理結果</returns>
        public async Task DiscEject(NonRequestData req, NonResponseData res)
        {
            try
            {
                //ディスクのセンサー確認
                if (await ReadBitOffset(ControlName.DiscDetectSens.ToString(), true, 4, 0))
                {
                    // A sensor already at 1 counts as the disc being out, so the method returns
                    // without touching DiscOut.
                    JigLogManager.Instance.SetInfoAsync("Disc has been ejected.");
                    return;
                }

                while (true)
                {
                    bool isRetry = false;

                    try
                    {
                        //処理開始
                        await WriteOffset(ControlName.DiscOut.ToString(), 1, 4, 0);

                        //ディスクのセンサー完了待機
                        await WaitOffset(ControlName.DiscDetectSens.ToString(), 1, 15000, 4, 0);

                        //終了処理
                        await WriteOffset(ControlName.DiscOut.ToString(), 0, 4, 0);
                    }
                    catch (JigCustomException ex)
                    {
                        //タイムアウトの場合、リトライや終了を確認を行う
                        if (ex.DepartureException is System.TimeoutException)
                        {
                            isRetry = true;
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // Unlike RecordDiscEjectNoise, this loop makes no recording and lowers DiscOut
                    // before asking whether to retry. In each round the sensor only has to reach 1
                    // within 15000.
                    if (!isRetry)
                    {
                        break;
                    }

                    //終了処理
                    await WriteOffset(ControlName.DiscOut.ToString(), 0, 4, 0);

                    //センサーオンにならなかった場合、リトライするかを確認する
                    if (!await ConfirmProcessForceTerminate(ControlName.DiscOut.ToString(), ControlName.Disc1Check.ToString(), "Check \"" + ControlName.DiscDetectSens.ToString() + "\" is \"on\""))
                    {
                        // A false answer ends the method without an exception. A true answer
                        // raises DiscOut again at the top of the loop.
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                //強制解除
                await WriteOffset(ControlName.DiscOut.ToString(), 0, 4, 0);
                // The catch lowers DiscOut on any failure before wrapping.
                throw new JigCustomException(ex);
            }
        }

        #endregion

    }
}
