/*
 * Drives an electrical safety analyzer through an ElectricalSafetyMultiAnalyzerCommand.
 * RequestData nodes are turned into colon-separated text commands, which are written, and replies
 * are read back and matched against judge patterns. Every operation goes through the one command
 * instance passed to the constructor. SetRemoteMode and ExecuteTest send fixed command sequences
 * with short delays between them, and each allows one retry before failing. ExecuteTest polls a
 * numeric status until one of four bits appears, then calls GetResult, which splits the
 * comma-separated measurement reply into the HvtDataLog. Any failure leaves a public method as a
 * JigCustomException.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Command.ElectricalSafetyMultiAnalyzer
{
    /// <summary>
    /// 耐電機器コマンドを記載したクラスです。
    /// </summary>
    class ElectricalSafetyMultiAnalyzer
    {
        #region メンバ変数

        /// <summary>
        /// Bit masks tested against the integer status that ExecuteTest reads back. pass, lFail,
        /// uFail and ready are 1, 2, 4 and 256, so each occupies its own bit; a status of 6, for
        /// example, carries both lFail and uFail.
        /// </summary>
        int pass = 1;
        int lFail = 2;
        int uFail = 4;
        int ready = 256;
        /// <summary>
        /// Limit in milliseconds for the status polling loop in ExecuteTest. The stopwatch is
        /// compared with it before each poll, so a poll that starts just under 60000 ms still runs
        /// to completion.
        /// </summary>
        const int timeOut = 60000;

        #endregion

        #region プロパティ

        /// <summary>
        /// 耐電機器インスタンスを取得または設定します。
        /// </summary>
        private ElectricalSafetyMultiAnalyzerCommand ElectricalSafetyMultiAnalyzerCommand { get; set; }

        #endregion

        #region コンストラクタ        

        /// <summary>
        /// <see cref="ElectricalSafetyMultiAnalyzer"/>クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="electricalSafetyMultiAnalyzer">耐電機器インスタンス</param>
        public ElectricalSafetyMultiAnalyzer(ElectricalSafetyMultiAnalyzerCommand electricalSafetyMultiAnalyzer)
        {
            // Stored for the lifetime of the instance; every method connects, writes and reads
            // through it.
            ElectricalSafetyMultiAnalyzerCommand = electricalSafetyMultiAnalyzer;
        }

        #endregion

        #region Publicメソッド
        /// <summary>
        /// 耐電機器と接続を行います。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task Connect(JigJsonElectricalSafetyMultiAnalyzer.NonRequestData req, JigJsonElectricalSafetyMultiAnalyzer.ResponseData res)
        {
            // Any failure from the command object is wrapped in a JigCustomException, the
            // exception type each public method here throws.
            try
            {
                await ElectricalSafetyMultiAnalyzerCommand.Connect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 耐電機器と切断を行います。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task Disconnect(JigJsonElectricalSafetyMultiAnalyzer.NonRequestData req, JigJsonElectricalSafetyMultiAnalyzer.ResponseData res)
        {
            try
            {
                await ElectricalSafetyMultiAnalyzerCommand.Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// コマンドの送受信を行います。
        /// </summary>
        /// <param name="req">リクエストパラメータ</param>
        /// <param name="res">レスポンスパラメータ</param>
        /// <returns></returns>
        public async Task RequestAndResponse(JigJsonElectricalSafetyMultiAnalyzer.RequestData req, JigJsonElectricalSafetyMultiAnalyzer.ResponseData res)
        {
            // Sends one built command and reads one reply. Read receives res.Judge and res.NgJudge
            // as its patterns, 45000 ms as the no-response timeout and 60000 ms as the overall
            // timeout.
            try
            {
                // Request
                var request = CreateRequestPacket(req);

                // CommandWrite
                await ElectricalSafetyMultiAnalyzerCommand.Write(request);

                // CommandRead
                var result = await ElectricalSafetyMultiAnalyzerCommand.Read(res.Judge, res.NgJudge, nonResTimeoutMs: 45000, sysTimeoutMs: 60000);

                // The reply text is only logged; nothing is written back into res.
                JigLogManager.Instance.SetInfoAsync("Result:" + result);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// コマンドの送信を行います。
        /// </summary>
        /// <param name="req">リクエストパラメータ</param>
        /// <param name="res">レスポンスパラメータ</param>
        /// <returns></returns>
        public async Task Request(JigJsonElectricalSafetyMultiAnalyzer.RequestData req, JigJsonElectricalSafetyMultiAnalyzer.ResponseData res)
        {
            // Write-only counterpart of RequestAndResponse: the command is built and sent, and no
            // reply is read.
            try
            {
                // Request
                var request = CreateRequestPacket(req);

                // CommandWrite
                await ElectricalSafetyMultiAnalyzerCommand.Write(request);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Remote Modeに切り替えます。
        /// </summary>
        /// <param name="req">リクエストパラメータ</param>
        /// <param name="res">レスポンスパラメータ</param>
        /// <returns></returns>
        public async Task SetRemoteMode(JigJsonElectricalSafetyMultiAnalyzer.NonRequestData req, JigJsonElectricalSafetyMultiAnalyzer.ResponseData res)
        {
            try
            {
                // retryflg starts true and is cleared after the first failed check, which limits
                // the loop to two attempts.
                bool retryflg = true;
                string remReplyResponse;

                // Each pass sets remote mode with "SYST:COMM:RLST REM", waits 300 ms, then queries
                // "SYST:COMM:RLST?" and reads the reply with the catch-all pattern ".*".
                while (true)
                {
                    // Request Remote Mode
                    var remReqData = new JigJsonElectricalSafetyMultiAnalyzer.RequestData
                    {
                        Node1 = "SYST",
                        Node2 = "COMM",
                        Node3 = "RLST",
                        Parameter = "REM"
                    };

                    // Request Remote Mode Remote Requesstパケット作成
                    var remReqPacket = CreateRequestPacket(remReqData);

                    // Request Remote Mode Remote Requesst書き込み
                    await ElectricalSafetyMultiAnalyzerCommand.Write(remReqPacket);
                    // Pause between the mode change and the query that checks it.
                    await Task.Delay(300);

                    // Reply Remote Mode
                    var remReplyData = new JigJsonElectricalSafetyMultiAnalyzer.RequestData
                    {
                        Node1 = "SYST",
                        Node2 = "COMM",
                        Node3 = "RLST?",                       
                    };

                    // Reply Remote Mode Remote Requesstパケット作成
                    var remReplyPacket = CreateRequestPacket(remReplyData);

                    // Reply Remote Mode Remote Requesst書き込み
                    await ElectricalSafetyMultiAnalyzerCommand.Write(remReplyPacket);

                    // レスポンス読み込み
                    // ※ Remote切替時は、ステータス表示がフルスクリーン表示になる為一文字ずつしか受け取れない応答となる。
                    // 応答データの中にREMが含まれている事を確認出来るまでリトライ
                    remReplyResponse = await ElectricalSafetyMultiAnalyzerCommand.Read(".*", null, nonResTimeoutMs: 45000, sysTimeoutMs: 60000);
                    // Leaves the loop when the reply contains "REM" or when this was already the
                    // second attempt. The pattern ".*REM.*" matches any reply containing that
                    // substring.
                    if (retryflg == false || Regex.IsMatch(remReplyResponse, @".*REM.*")) break;

                    // The first attempt failed: mark the retry as used, log it, and wait 100 ms
                    // before sending both commands again.
                    retryflg = false;
                    JigLogManager.Instance.SetInfoAsync("Set Remote Mode Retry.");
                    await Task.Delay(100);    // WaitTimeを入れないとread未達による応答失敗する
                }
                
                // Only true after a second attempt whose reply still lacks "REM". The
                // ArgumentException raised here is wrapped by the catch below. A success on the
                // first attempt leaves retryflg true and skips this check.
                if (retryflg == false && !Regex.IsMatch(remReplyResponse, @".*REM.*"))
                {
                    var result = "Set Remote Mode Error.";
                    JigLogManager.Instance.SetErrorAsync(result);
                    throw new ArgumentException(result);
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }


        /// <summary>
        /// 耐電器にテスト要求を出し、終了を取得します。（リトライ有り）
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task ExecuteTest(JigJsonElectricalSafetyMultiAnalyzer.NonRequestData req, JigJsonElectricalSafetyMultiAnalyzer.ResponseData res)
        {
            
            try
            {
                // retryflg allows one repeat of the whole trigger, start and poll sequence when
                // the final status carries the ready bit.
                bool retryflg = true;
                string stateCondResult;

                while (true)
                {
                    // The three requests are rebuilt on each pass. In send order they become
                    // "TRIG:TEST:SOUR IMM", "INIT:TEST" and "STAT:OPER:TEST:COND?", with 300 ms
                    // between the writes.
                    var testStateReqData = new JigJsonElectricalSafetyMultiAnalyzer.RequestData
                    {
                        Node1 = "STAT",
                        Node2 = "OPER",
                        Node3 = "TEST",
                        Node4 = "COND?"
                    };

                    
                    var testStartReqData = new JigJsonElectricalSafetyMultiAnalyzer.RequestData
                    {
                        Node1 = "INIT",
                        Node2 = "TEST"
                    };

                    var executeTestReqData = new JigJsonElectricalSafetyMultiAnalyzer.RequestData
                    {
                        Node1 = "TRIG",
                        Node2 = "TEST",
                        Node3 = "SOUR",
                        Parameter = "IMM",
                    };

                    var trigPacket = CreateRequestPacket(executeTestReqData);
                    await ElectricalSafetyMultiAnalyzerCommand.Write(trigPacket);

                    await Task.Delay(300);
                    var startPacket = CreateRequestPacket(testStartReqData);
                    await ElectricalSafetyMultiAnalyzerCommand.Write(startPacket);

                    await Task.Delay(300);
                    var stateCondPacket = CreateRequestPacket(testStateReqData);
                    // Seeds the status with "0" so the polling loop below runs at least once,
                    // because 0 masked with any bit is 0.
                    stateCondResult = "0";

                    // The token is passed to Task.Run and registered with JigTaskMonitor together
                    // with the task. The loop checks it before each poll, so a cancellation ends
                    // polling with an OperationCanceledException.
                    var cancelTokenSource = new System.Threading.CancellationTokenSource();
                    // Polling runs on a pool thread and assigns the captured stateCondResult. The
                    // code after await task therefore reads the last status the loop received.
                    var task = Task.Run(async () =>
                    {
                        var systemTimer = new Stopwatch();
                        systemTimer.Start();

                        // Keeps polling while the status has none of the pass, lFail, uFail or
                        // ready bits. A reply of "0" keeps the loop going, while "256" (256 & 263
                        // = 256) or "2" ends it. A reply that is not a plain integer makes
                        // int.Parse throw a FormatException.
                        while ((int.Parse(stateCondResult) & (pass | lFail | uFail | ready)) <= 0) 
                        {
                            cancelTokenSource.Token.ThrowIfCancellationRequested();
                            // After 60000 ms the loop fails with a TimeoutException, which reaches
                            // the outer catch through await task.
                            if (systemTimer.ElapsedMilliseconds > timeOut)
                            {
                                var result = $"Test execute timeout.({timeOut}ms)";
                                JigLogManager.Instance.SetErrorAsync(result);
                                throw new TimeoutException(result);
                            }
                            // Query, wait 300 ms, read with the catch-all pattern, then wait
                            // another 300 ms before the next check.
                            await ElectricalSafetyMultiAnalyzerCommand.Write(stateCondPacket);
                            await Task.Delay(300);
                            stateCondResult = await ElectricalSafetyMultiAnalyzerCommand.Read(".*", null, nonResTimeoutMs: 45000, sysTimeoutMs: 60000);
                            JigLogManager.Instance.SetInfoAsync("Result :" + stateCondResult);                            
                            await Task.Delay(300);
                        }
                        
                        return;
                    }, cancelTokenSource.Token);
                    // The task and its cancellation source are handed to JigTaskMonitor before the
                    // task is awaited here.
                    await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, nameof(ExecuteTest), true);
                    await task;
                    
                    // A final status with the ready bit set (value & 256 gives 256) repeats the
                    // full sequence, but only on the first pass. On the second pass retryflg is
                    // false, so the loop breaks.
                    if (((int.Parse(stateCondResult) & ready) > 1) & retryflg) 
                    {
                        var result = "Test retry is executed.";
                        JigLogManager.Instance.SetWarnAsync(result);
                        retryflg = false;
                        
                        continue; 
                    }
                    // Any other status, or a ready status after the retry, leaves the loop.
                    break; 
                }
                
                // The ready bit is still set after the retry, so the run fails before any results
                // are read.
                if (((int.Parse(stateCondResult) & ready) > 1) && (retryflg == false))
                {
                    var result = "Test retry is failed.";
                    JigLogManager.Instance.SetErrorAsync(result);
                    throw new ArgumentException(result);
                }

                // Results are fetched and logged before the pass/fail judgement, so the data log
                // also holds the measurements of failed runs.
                var getResultRequest = new JigJsonElectricalSafetyMultiAnalyzer.NonRequestData();
                var getResultResponse = new JigJsonElectricalSafetyMultiAnalyzer.ResponseData();
                await GetResult(getResultRequest, getResultResponse);

                // Fails when lFail (2) or uFail (4) is set. A status of 1 gives 1 & 6 = 0 and
                // passes; 3 gives 3 & 6 = 2 and throws.
                if ((int.Parse(stateCondResult) & (lFail | uFail)) > 1)
                {
                    var result = "Result is error.";
                    JigLogManager.Instance.SetErrorAsync(result);
                    throw new ArgumentException(result);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from every step, including those rethrown from the polling task by
                // await, end up wrapped here.
                throw new JigCustomException(ex);
            }

        }

        #endregion

        #region Privateメソッド

        /// <summary>
        /// 結果取得コマンドを送信し、Log出力します。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        private async Task GetResult(JigJsonElectricalSafetyMultiAnalyzer.NonRequestData req, JigJsonElectricalSafetyMultiAnalyzer.ResponseData res)
        {
            // Sets the measurement format first, then requests the result. Each field of the reply
            // is stored in HvtDataLog under its item name.
            try
            {
                // Sent as the RES:FORM parameter and reused below as the log keys. Keys are paired
                // with reply fields by position, so reordering this list changes which value each
                // key receives.
                string resultMeasItems = "STEP,FUNCtion,DATE,JUDGment,VOLTage,CURRent,RESistance,CREal,CIMaginary,ETIMe";

                var resultMeasReqData = new JigJsonElectricalSafetyMultiAnalyzer.RequestData
                {
                    Node1 = "RES",
                    Node2 = "FORM",
                    Parameter = resultMeasItems
                };

                var getResultRequest = new JigJsonElectricalSafetyMultiAnalyzer.RequestData
                {
                    Node1 = "RES?",
                };

                // Set packet Measure Items
                var resultMeasPacket = CreateRequestPacket(resultMeasReqData);
                // Writes "RES:FORM" plus a space and the item list. Then "RES?" is written and a
                // single reply is read with the catch-all pattern.
                await ElectricalSafetyMultiAnalyzerCommand.Write(resultMeasPacket);

                // request Packet and send
                var resPacket = CreateRequestPacket(getResultRequest);
                await ElectricalSafetyMultiAnalyzerCommand.Write(resPacket);

                // Read
                var measResult = await ElectricalSafetyMultiAnalyzerCommand.Read(".*", null, nonResTimeoutMs: 45000, sysTimeoutMs: 60000);

                // Header i is paired with reply field i. A reply with fewer than ten
                // comma-separated fields makes the index run out of range and throw; extra fields
                // are ignored.
                var logHeaderList = resultMeasItems.Split(',');
                var logResultList = measResult.Split(',');

                var count = 0;
                var dataValue = string.Empty;

                // Clear data log
                HvtDataLog.Instance.Clear();

                // Generate log
                foreach (var key in logHeaderList)
                {
                    // Double quotes are removed from the DATE field before ChangeDateType parses
                    // it. Every other field is stored exactly as received.
                    if (key == "DATE")
                    {
                        var value = logResultList[count];
                        dataValue = ChangeDateType(value.Replace("\"", string.Empty));
                    }
                    else
                    {
                        dataValue = logResultList[count];
                    }

                    StoreDataLog(key, dataValue);
                    count++;
                }

                // Called once after all ten Store calls, which all follow the Clear above.
                HvtDataLog.Instance.Apply();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// RequestをASCIIフォーマットに変換します。
        /// </summary>
        /// <param name="request">リクエストパラメータ</param>
        /// <returns>変換したリクエスト</returns>
        private string CreateRequestPacket(JigJsonElectricalSafetyMultiAnalyzer.RequestData request)
        {
            // RootNode and Node1 are concatenated directly, Node2 to Node6 are joined with colons,
            // and Parameter follows one space. Null or empty parts are skipped. For example, Node1
            // "SYST", Node2 "COMM", Node3 "RLST" and Parameter "REM" give "SYST:COMM:RLST REM".
            var newRequest = string.Empty;

            // No separator is added after RootNode, so any colon between it and Node1 has to be
            // part of RootNode itself.
            if (!string.IsNullOrEmpty(request.RootNode)) newRequest += request.RootNode;
            if (!string.IsNullOrEmpty(request.Node1)) newRequest += request.Node1;
            if (!string.IsNullOrEmpty(request.Node2)) newRequest += ":" + request.Node2;
            if (!string.IsNullOrEmpty(request.Node3)) newRequest += ":" + request.Node3;
            if (!string.IsNullOrEmpty(request.Node4)) newRequest += ":" + request.Node4;
            if (!string.IsNullOrEmpty(request.Node5)) newRequest += ":" + request.Node5;
            if (!string.IsNullOrEmpty(request.Node6)) newRequest += ":" + request.Node6;
            
            if (!string.IsNullOrEmpty(request.Parameter))
            {
                newRequest += " " + request.Parameter;
            }
            // Returns an empty string when every field is null or empty.
            return newRequest;
        }

        /// <summary>
        /// データログを格納します。
        /// </summary>
        /// <param name="keyName">キーネーム</param>
        /// <param name="value">データ</param>
        private void StoreDataLog(string keyName, string value)
        {
            // Wraps one key and value in a StoreProcess and hands it to the HvtDataLog singleton.
            var storingProcess = new HvtDataLog.StoreProcess
            {
                KeyName = keyName,
                Value = value
            };

            HvtDataLog.Instance.Store(storingProcess);

        }

        /// <summary>
        /// 日付をlogフォーマットに変換します。
        /// </summary>
        /// <param name="date">日付</param>
        /// <returns>ログフォーマットされた日付</returns>
        private string ChangeDateType(string date)
        {
            // Parses text shaped as day, abbreviated month name, four-digit year, colon-separated
            // time and UTC offset, using invariant culture names. Any other shape throws a
            // FormatException. The result is formatted with the parameterless ToString, so its
            // form follows the current culture.
            return DateTime.ParseExact(
                                date,
                                "d MMM yyyy HH':'mm':'ss zzz",
                                System.Globalization.DateTimeFormatInfo.InvariantInfo,
                                System.Globalization.DateTimeStyles.None).ToString();
        }

        #endregion
    }
}
