/*
 * Records 16-bit mono 44.1 kHz audio from an input device into a WAV file, measures the peak
 * spectral magnitude within a frequency band of a WAV file, and plays sound effects.
 * Recorder.Start opens a device and a writer, and each captured buffer is streamed to the file.
 * Recorder.Stop asks the device to stop, polls until the stopped handler clears IsRecording (for
 * up to 30 s), then releases both. Start refuses while a device or writer exists, so Start and
 * Stop must alternate. FFTAnalyzer reads all samples, transforms a 4096-sample window and keeps
 * the largest magnitude in the requested band. The playback methods take a path or map an SE value
 * to a file under JigCommon.ImagePathBase, replace the shared SePlayer, and log failures instead
 * of throwing them.
 */
using NAudio.Dsp;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;

namespace LanteVo.Common
{
    /// <summary>
    /// 音関連のクラスです
    /// </summary>
    public class JigSound
    {
        #region Member

        /// <summary>
        /// 再生と同調して動作する<br/>
        /// 高度な処理はNAudioをそのまま利用してください
        /// </summary>
        public class Recorder
        {
            /// <summary>
            /// デフォルトサンプリングレート[Hz]
            /// </summary>
            public const int SampleRate = 44100;
            /// <summary>
            /// 分解能
            /// </summary>
            private int BitsPerSample
            {
                // Fixed at 16 bits; with one channel, each captured frame is two bytes.
                get
                {
                    return 16;
                }
            }
            /// <summary>
            /// チャンネル
            /// </summary>
            private int Channel
            {
                get
                {
                    return 1;
                }
            }

            /// <summary>
            /// 録音モード
            /// </summary>
            private bool IsRecording { set; get; }
            /// <summary>
            /// PCの音入力デバイスの特定用
            /// </summary>
            private WaveInEvent Wave { set; get; }
            /// <summary>
            /// 収音したデータを書き込むwav
            /// </summary>
            private WaveFileWriter WaveWriter { set; get; }

            /// <summary>
            /// 録音を開始します。<br/>
            /// <br/>
            /// Wav出力 : Recorder.Start("C:/Temp/waveSample.wav");<br/>
            /// CaptureDevice : Recorder.Start(@"C:/Temp/waveSample.wav", "USB Microphone"); 
            /// </summary>
            /// <param name="filepath">開始するファイルパス</param>
            /// <param name="deviceName">カテゴリ.デバイスの名前が含まれていれば優先的にデバイスとして認識</param>
            /// <exception cref="ArgumentNullException"></exception>
            public void Start(string filepath, string deviceName = "")
            {
                try
                {
                    // A leftover device, writer or flag counts as an active recording, so a second
                    // Start before Stop only logs a warning and returns.
                    if (Wave != null ||
                        WaveWriter != null ||
                        IsRecording)
                    {
                        JigLogManager.Instance.SetWarnAsync("Recording has already started.");
                        return;
                    }

                    // Set before anything is opened; the general catch below clears it again on
                    // any failure.
                    IsRecording = true;

                    var format = new WaveFormat(SampleRate, BitsPerSample, Channel);

                    int? deviceNumber = null;
                    if (String.IsNullOrEmpty(deviceName))
                    {
                        // A null or empty name selects device number 0.
                        deviceNumber = 0;
                        JigLogManager.Instance.SetInfoAsync("Default Device.");
                    }
                    else
                    {
                        // The loop does not stop at a match, so when several product names contain
                        // the name in parentheses, the highest-numbered device is used. Example:
                        // "USB Microphone" matches the product name "Microphone (USB Microphone)"
                        // but not a plain "USB Microphone".
                        for (int i = 0; i < WaveIn.DeviceCount; i++)
                        {
                            var cap = WaveIn.GetCapabilities(i);
                            if (cap.ProductName.Contains("(" + deviceName + ")"))
                            {
                                deviceNumber = i;
                            }
                        }
                        var logStr = "DeviceName : " + deviceName;
                        if (!deviceNumber.HasValue)
                        {
                            logStr = "Can not found sound device. " + logStr;
                            JigLogManager.Instance.SetErrorAsync(logStr);
                            // Not caught as-is: the general catch below clears IsRecording and wraps
                            // it in JigCustomException; no device or writer has been created.
                            throw new ArgumentNullException(logStr);
                        }
                        else
                        {
                            JigLogManager.Instance.SetInfoAsync(logStr);
                        }
                    }

                    // deviceNumber has a value here: the empty-name branch sets it, and the other
                    // branch throws when it stays null.
                    Wave = new WaveInEvent
                    {
                        DeviceNumber = deviceNumber.Value,
                        WaveFormat = format
                    };

                    // The writer and the device share one format, so captured bytes are written
                    // unchanged.
                    WaveWriter = new WaveFileWriter(filepath, format);

                    // Flushing after each buffer keeps the data on disk current while capture
                    // continues.
                    Wave.DataAvailable += (sender, e) =>
                    {
                        WaveWriter.Write(e.Buffer, 0, e.BytesRecorded);
                        WaveWriter.Flush();
                    };

                    // This handler is the only place that clears IsRecording on a normal stop;
                    // Stop polls for it.
                    Wave.RecordingStopped += (sender, e) =>
                    {
                        IsRecording = false;
                    };

                    // Returns at once; capture and the handlers above keep running in the
                    // background until StopRecording.
                    Wave.StartRecording();
                }
                catch (JigCustomException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Undoes the partial start so that the guard above does not block the next
                    // Start.
                    IsRecording = false;
                    Wave?.Dispose();
                    Wave = null;
                    WaveWriter?.Dispose();
                    WaveWriter = null;
                    throw new JigCustomException(ex);
                }
            }

            /// <summary>
            /// 録音を終了します。<br/>
            /// </summary>
            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
            public async Task Stop()
            {
                try
                {
                    // Wave is null when Start never succeeded; IsRecording is then false, and the
                    // wait below ends at once.
                    Wave?.StopRecording();
                    //録音終了まで待つ為、Whileで止めとく
                    var cts = new CancellationTokenSource();
                    var timer = Stopwatch.StartNew();
                    // Polls about every millisecond until the stopped handler clears IsRecording.
                    // After 30000 ms it throws TimeoutException, which the general catch wraps in
                    // JigCustomException.
                    var task = Task.Run(async () =>
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        while (IsRecording)
                        {
                            await Task.Delay(1);
                            cts.Token.ThrowIfCancellationRequested();
                            if (timer.ElapsedMilliseconds > 30000)
                            {
                                var errMsg = $"Can not stop recording. Timeout error : {timer.ElapsedMilliseconds}";
                                JigLogManager.Instance.SetErrorAsync(errMsg);
                                throw new TimeoutException(errMsg);
                            }
                        }
                    }, cts.Token);
                    // Registered before being awaited, as in JigRetryExecutor, but with the last
                    // argument set to true.
                    await JigTaskMonitor.AddTaskCancelToken(task, cts, GetType().FullName, nameof(Stop), true);
                    await task;
                }
                catch (JigCustomException)
                {
                    this.IsRecording = false;
                    throw;
                }
                catch (Exception ex)
                {
                    // Clearing the flag on failure lets the next Start pass its guard once finally
                    // has released the device and the writer.
                    this.IsRecording = false;
                    throw new JigCustomException(ex);
                }
                finally
                {
                    // Runs on success, timeout and failure alike. The writer is closed only after
                    // the device has stopped, so the WAV header records the final data length.
                    Wave?.Dispose();
                    Wave = null;
                    WaveWriter?.Close();
                    WaveWriter?.Dispose();
                    WaveWriter = null;
                }
            }
        }

        /// <summary>
        /// 解析クラス
        /// </summary>
        public class FFTAnalyzer
        {
            /// <summary>
            /// FFTを行うlength
            /// </summary>
            public int FFTLength
            {
                // 4096 is a power of two, which the exponent m passed to the transform requires.
                get
                {
                    return 4096;
                }
            }
            /// <summary>
            /// サンプリングレート
            /// </summary>
            public int SampleRate { private set; get; }
            /// <summary>
            /// 解析結果
            /// </summary>
            public Complex[] FFTComplex { private set; get; }
            /// <summary>
            /// 解析結果の複素数に対しての絶対値算出データ
            /// </summary>
            public float[] FFTDiagonals { private set; get; }

            /// <summary>
            /// Largest magnitude inside the requested band from the most recent FFTAnalyze call.
            /// </summary>
            public float FFTDiagonalMax { private set; get; }

            /// <summary>
            /// startPos = 23284, startHz = 2900, endHz = 3100
            /// </summary>
            public void FFTAnalyze(string filepath, int startPos, float startHz, float endHz)
            {
                // Collects every sample of the file as floats, with channels interleaved, then
                // transforms FFTLength samples starting at index startPos.
                var wav = new List<float>();
                long wavLen = 0;

                using (var waveFileReader = new WaveFileReader(filepath))
                {
                    SampleRate = waveFileReader.WaveFormat.SampleRate;
                    // Total sample count over all channels, matching the list length. Example: one
                    // second of 44.1 kHz 16-bit mono is 88200 bytes / 2 per frame * 1 channel =
                    // 44100.
                    wavLen = waveFileReader.Length / waveFileReader.BlockAlign * waveFileReader.WaveFormat.Channels;

                    for (var i = 0; i < waveFileReader.Length / waveFileReader.BlockAlign; i++)
                    {
                        wav.AddRange(waveFileReader.ReadNextSampleFrame());
                    }
                }

                // The window must fit inside the file: with 44100 samples, the largest accepted
                // startPos is 40004.
                if (wavLen < startPos + FFTLength)
                {
                    var writeErr = $"Over the wav start pos. StartPos : {startPos} / Limit(wavLen - fftLen) : {wavLen - FFTLength}";
                    JigLogManager.Instance.SetWarnAsync(writeErr);
                    throw new ArgumentOutOfRangeException(writeErr);
                }

                FFTComplex = new Complex[FFTLength];

                for (int i = 0; i < FFTLength; i++)
                {
                    // The input is real, so each imaginary part is zero.
                    FFTComplex[i].X = wav[startPos + i];
                    FFTComplex[i].Y = 0;
                }

                // log2(4096) = 12, the exponent that FastFourierTransform.FFT takes in place of
                // the length.
                int m = (int)Math.Log(FFTLength, 2);

                // Forward transform in place; NAudio divides the forward result by the length, and
                // the log line below multiplies by it again.
                FastFourierTransform.FFT(true, m, FFTComplex);

                FFTDiagonals = new float[FFTLength];

                for (int i = 0; i < FFTLength; i++)
                {
                    var diagonal = Math.Sqrt((FFTComplex[i].X * FFTComplex[i].X) + (FFTComplex[i].Y * FFTComplex[i].Y));
                    FFTDiagonals[i] = (float)diagonal;
                }
                // Halving both the band edges and the bin width cancels out, so each index is Hz *
                // FFTLength / SampleRate, truncated. Example at 44100 Hz: 2900 Hz gives index 269
                // and 3100 Hz gives 287.
                var startFreqD = startHz / 2;
                var endFreqD = endHz / 2;
                var resolution = ((float)SampleRate / 2) / FFTLength;
                var startFreqIdx = (int)(startFreqD / resolution);
                var endFreqIdx = (int)(endFreqD / resolution);
                // Covers bins startFreqIdx through endFreqIdx - 1, which is 18 bins in the
                // example. If endHz maps to the same or a lower index, nothing is taken and Max
                // throws InvalidOperationException.
                this.FFTDiagonalMax = FFTDiagonals.Skip(startFreqIdx).Take(endFreqIdx - startFreqIdx).Max();
                // Logs the peak multiplied by FFTLength, and 10 * log10 of the peak.
                JigLogManager.Instance.SetInfoAsync($"#peek# freq {startHz} - {endHz} [Hz] @{(int)(FFTDiagonalMax * FFTLength)}@ / {10 * Math.Log10(FFTDiagonalMax)} [dB]");
            }
        }

        #endregion

        #region Project

        /// <summary>
        /// SE
        /// </summary>
        public enum SE
        {
            /// <summary>
            /// Pass
            /// </summary>
            PASS,
            /// <summary>
            /// Fail
            /// </summary>
            FAIL,
            /// <summary>
            /// Info
            /// </summary>
            INFO,
            /// <summary>
            /// Attention (PLC confirm request)
            /// </summary>
            ATTENTION_07
        }

        /// <summary>
        /// TestModeSE名
        /// </summary>
        private readonly System.Collections.Generic.IReadOnlyDictionary<SE, string> seDic =
            new System.Collections.Generic.Dictionary<SE, string>
            {
                { SE.PASS, "pass.wav" }
                , { SE.FAIL, "fail.wav" }
                , { SE.INFO, "se_info.wav" }
                , { SE.ATTENTION_07, "se_attention_07.wav" }
            };

        /// <summary>
        /// SePlayer
        /// </summary>
        private SoundPlayer SePlayer { set; get; }

        /// <summary>
        /// SEを再生する
        /// </summary>
        /// <param name="seType">SE種類</param>
        public void PlaySound(SE seType)
        {
            try
            {
                // File names are relative to JigCommon.ImagePathBase. An SE value that is not in
                // seDic throws KeyNotFoundException, which the catch below logs.
                var filePath = Path.Combine(JigCommon.ImagePathBase, seDic[seType]);
                // A missing file only logs a warning and leaves SePlayer unchanged.
                if (!File.Exists(filePath))
                {
                    JigLogManager.Instance.SetWarnAsync("Can not found sound effect.");
                    return;
                }
                // Each play replaces SePlayer, so StopSound acts on the most recently started
                // player; Play returns while the sound continues.
                SePlayer = new SoundPlayer(filePath);
                SePlayer.Play();
            }
            catch
            {
                // Failures are logged synchronously and swallowed, so callers never see an
                // exception from playback.
                JigLogManager.Instance.SetError("Sound effect play error.");
            }
        }

        /// <summary>
        /// SEを再生する
        /// </summary>
        /// <param name="filePath">Wavファイルのフルパス</param>
        public void PlaySound(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    JigLogManager.Instance.SetWarnAsync("Can not found sound.");
                    return;
                }
                SePlayer = new SoundPlayer(filePath);
                SePlayer.Play();
            }
            catch
            {
                JigLogManager.Instance.SetError("Sound Play Error");
            }
        }

        /// <summary>
        /// SEをループ再生する
        /// </summary>
        /// <param name="seType">SE種類</param>
        public void PlayLoopSound(SE seType)
        {
            try
            {
                var filePath = Path.Combine(JigCommon.ImagePathBase, seDic[seType]);
                if (!File.Exists(filePath))
                {
                    JigLogManager.Instance.SetWarnAsync("Can not found sound effect.");
                    return;
                }
                SePlayer = new SoundPlayer(filePath);
                // Repeats until StopSound stops this player.
                SePlayer.PlayLooping();
            }
            catch
            {
                JigLogManager.Instance.SetError("Sound effect play loop error.");
            }
        }

        /// <summary>
        /// SEを非同期再生する
        /// </summary>
        /// <param name="seType">SE種類</param>
        public async Task PlaySoundAsync(SE seType)
        {
            try
            {
                var filePath = Path.Combine(JigCommon.ImagePathBase, seDic[seType]);
                if (!File.Exists(filePath))
                {
                    JigLogManager.Instance.SetWarnAsync("Can not found sound effect.");
                    return;
                }
                SePlayer = new SoundPlayer(filePath);
                // PlaySync blocks until the sound ends, so it runs on the thread pool, and the
                // await completes when playback has finished.
                await Task.Run(() => { SePlayer.PlaySync(); });
            }
            catch
            {
                JigLogManager.Instance.SetError("Sound effect play error.");
            }
        }

        /// <summary>
        /// SEを非同期再生する
        /// </summary>
        /// <param name="filePath">Wavファイルのフルパス</param>
        public async Task PlaySoundAsync(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    JigLogManager.Instance.SetWarnAsync("Can not found sound.");
                    return;
                }
                SePlayer = new SoundPlayer(filePath);
                await Task.Run(() => { SePlayer.PlaySync(); });
            }
            catch
            {
                JigLogManager.Instance.SetError("Sound Play Error");
            }
        }

        /// <summary>
        /// SEを停止する
        /// </summary>
        public void StopSound()
        {
            // Clearing SePlayer after disposal makes repeated calls do nothing; if Stop or Dispose
            // fails, the reference stays set and the error is only logged.
            if (SePlayer != null)
            {
                try
                {
                    SePlayer.Stop();
                    SePlayer.Dispose();
                    SePlayer = null;
                }
                catch
                {
                    JigLogManager.Instance.SetError("Sound stop error.");
                }
            }
        }
        #endregion
    }
}
