using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using LanteVo.Common;


namespace LanteVo.Command.EapSoc
{
    #region Common Request
    /// <summary>
    /// Class for executing SOC common request.
    /// </summary>
    internal class SocCommon : EapSocBase
    {
        #region Constant
        /// <summary>
        /// Pattern character string to options in the DD6 command.
        /// </summary>
        /// <remarks>
        /// Character strings to be replaced to the values of "JigConfiguration.ini > [SECTION based on Picsy version]".
        /// </remarks>
        private const string ManuImagePattern = "{manuImage}";
        private const string SetIp10GPattern = "{SetIp10G}";
        private const string ServerIp10GPattern = "{ServerIp10G}";
        private const string SetSubnet10GPattern = "{SetSubnet10G}";
        private const string NfsPath10gbePattern = "{NfsPath10gbeTest}";
        #endregion Constant
        #region Declaration
        #endregion Declaration
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="SocCommon"/> class.
        /// </summary>
        /// <param name="eapSocCommand">The EapSocCommand.</param>
        public SocCommon(EapSocCommand eapSocCommand) : base(eapSocCommand) { }
        #endregion Constructor
        #region Property
        private int BaudRate { get => 230400; }
        #endregion Property
        #region Method
        #region Public Method
        /// <summary>
        /// Switched to SOC Mode.
        /// </summary>
        /// <param name="req">The non request data.<see cref="JigJsonEapSoc.NonRequestData"/></param>
        /// <param name="res">The non response data.<see cref="JigJsonEapSoc.NonResponseData"/></param>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task SocMode(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try {
                this.EapSocCommand.ModeSoc();
                // The serial link is switched to 230400 baud after entering SOC mode, so later
                // reads and writes run at that rate.
                await this.EapSocCommand.BaudrateChange(BaudRate);
                await Task.Delay(0);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Executes the request.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The non response data.<see cref="JigJsonEapSoc.NonResponseData"/></param>
        /// <remarks>
        /// See the file "JigConfiguration.ini".
        /// The "command", which is executed, is defined in the "JigTestItemConfiguration.ini". 
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task RequestOnly(JigJsonEapSoc.RequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try {
                string packet = this.CreateRequestPacket(req);
                await this.EapSocCommand.Write(packet);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Listens for the character string specified by the parameter.
        /// </summary>
        /// <param name="req">The non request data.<see cref="JigJsonEapSoc.NonRequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task ResponseOnly(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Executes the request and listens for the character string specified by the parameter.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <remarks>
        /// See the file "JigConfiguration.ini".
        /// The "command", which is executed, is defined in the "JigTestItemConfiguration.ini". 
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task RequestAndResponse(JigJsonEapSoc.RequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                string packet = this.CreateRequestPacket(req);
                await this.EapSocCommand.Write(packet);
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Executes the request from exec command and listens for the character string specified by the parameter.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <remarks>
        /// See the file "JigConfiguration.ini".
        /// The "command", which is executed, is defined in the exec command text(common2cmd.txt). 
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task RequestAndResponseFromExecCommand(JigJsonEapSoc.SsdDiagRequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                // Exactly one Args entry is required because it is used as the command type key
                // for the exec command lookup.
                if(req.Args.Count != 1) {
                    string errMsg = "Args is invalid.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }

                // Both timeouts must be given together or both left out; a single one is rejected
                // instead of being mixed with a default.
                if ((req.NoResponseTimeOut == null && req.SystemTimeOut !=null) || (req.NoResponseTimeOut != null && req.SystemTimeOut == null)) {
                    string errMsg = "Timeout setting is not set.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }

                JigJsonEapSoc.RequestData newReq = new JigJsonEapSoc.RequestData() { Command = GetExecCommand(req.Command, req.Args.First()) };
                var packet = this.CreateRequestPacket(newReq);
                await this.EapSocCommand.Write(packet);
                // With both timeouts null the defaults of 45000 and 260000 are used; the inner
                // null check cannot fail after the validation above.
                if(req.NoResponseTimeOut != null) {
                    if(req.SystemTimeOut != null) {
                        await this.EapSocCommand.Read(res.Judge, res.NgJudge, (int)req.NoResponseTimeOut, (int)req.SystemTimeOut);
                    }
                }
                else {
                    await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
                }
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        ///  writes the manufacturing image data to the path set in JigConfiguration.ini from exec command and listens for the character string specified by the parameter.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <remarks>
        /// See the file "JigConfiguration.ini".
        /// The "command", which is executed, is defined in the exec command text(common2cmd.txt). 
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task FirstImageWriteFromExecCommand(JigJsonEapSoc.RequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                // Exactly one Args entry is required; it selects the command type in the exec
                // command file.
                if(req.Args.Count != 1) {
                    string errMsg = "Args is invalid.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }
                // Only the file name of the manufacturing image path replaces {manuImage}, so the
                // directory part configured on the station is never sent to the device.
                string command = this.GetExecCommand(req.Command, req.Args.First()).Replace(ManuImagePattern, Path.GetFileName(JigStoreCmdResponse.Picsy.ManufacturingImage.Data));
                JigJsonEapSoc.RequestData newReq = new JigJsonEapSoc.RequestData() { Command = command };
                var packet = this.CreateRequestPacket(newReq);
                await this.EapSocCommand.Write(packet);
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Executes the request from exec command.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The non response data.<see cref="JigJsonEapSoc.NonResponseData"/></param>
        /// <remarks>
        /// See the file "JigConfiguration.ini".
        /// The "command", which is executed, is defined in the exec command text(common2cmd.txt). 
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task RequestOnlyFromExecCommand(JigJsonEapSoc.RequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try {
                // Exactly one Args entry is required; it is the command type key passed to
                // GetExecCommand.
                if (req.Args.Count != 1) {
                    string errMsg = "Args is invalid.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }
                JigJsonEapSoc.RequestData newReq = new JigJsonEapSoc.RequestData() { Command = GetExecCommand(req.Command, req.Args.First()) };
                await RequestOnly(newReq, res);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Executes the request and listens for the character string specified by the parameter.
        /// When a response judge error occurs, calls the dialog.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <remarks>
        /// See the file "JigConfiguration.ini".
        /// The "command", which is executed, is defined in the "JigTestItemConfiguration.ini". 
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task RequestAndResponseRetryDialog(JigJsonEapSoc.RequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                int retryCount = 0;
                while (true) {
                    try {
                        string packet = this.CreateRequestPacket(req);
                        await this.EapSocCommand.Write(packet);
                        await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
                        break;
                    }
                    catch (Exception ex) {
                        // One operator retry at most: after the first failure retryCount becomes
                        // 1, so a second failure skips the dialog and rethrows.
                        if (retryCount < 1) {
                            retryCount++;
                            var errMsg = "Soc Log Judge Error.";
                            var errDetailMsg = "[Push Retry] : Play Retry.\n[Push Cancel] : Sequence Fail.";
                            JigLogManager.Instance.SetErrorAsync(errMsg);
                            // The AppendMessage of a JigCustomException is shown above the retry
                            // prompt so the operator sees what the judge rejected.
                            if(ex is JigCustomException ) {
                                 errDetailMsg = ((JigCustomException)ex).AppendMessage + "\n\n" + errDetailMsg;
                            }
                            var dialog = JigForm.Instance.ModalDialog(errMsg + "\n\n" + errDetailMsg, "", MessageBoxButtons.RetryCancel, MessageBoxIcon.Hand);
                            if (dialog == DialogResult.Retry) {
                                JigLogManager.Instance.SetInfoAsync("Soc Log Judge Retry.");
                                continue;
                            }
                        }
                        // Reached on Cancel or on the second failure; the outer catch wraps it
                        // again, so callers always see a JigCustomException.
                        throw;
                    }
                }
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        #region SOC Pzma_agent_app(auto)
        /// <summary>
        /// Executes the request and listens for the character string specified by the parameter.
        /// SEQ_787.2_Dummy_Part1
        /// SEQ_768.2_pzma_agent_auto
        /// SEQ_788.2_Auto_download_control_agent
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RetryRequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <remarks>
        /// See the file "JigConfiguration.ini".
        /// The "command", which is executed, is defined in the "JigTestItemConfiguration.ini". 
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task RequestAndResponseRetryDialogAfterCmd(JigJsonEapSoc.RetryRequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                int retryCount = 0;
                while (true) {
                    try {
                        string packet = this.CreateRequestPacket(req);
                        await this.EapSocCommand.Write(packet);
                        await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
                        break;
                    }
                    catch (Exception ex) {
                        // Only one operator retry is offered: retryCount is already 1 on the
                        // second failure, so the exception is rethrown without showing the dialog
                        // again.
                        if (retryCount < 1) {
                            retryCount++;
                            var errMsg = "Soc Log Judge Error.";
                            var errDetailMsg = "[Push Retry] : Play Retry.\n[Push Cancel] : Sequence Fail.";
                            JigLogManager.Instance.SetErrorAsync(errMsg);
                            if (ex is JigCustomException) {
                                errDetailMsg = ((JigCustomException)ex).AppendMessage + "\n\n" + errDetailMsg;
                            }
                            var dialog = JigForm.Instance.ModalDialog(errMsg + "\n\n" + errDetailMsg, "", MessageBoxButtons.RetryCancel, MessageBoxIcon.Hand);

                            // Retryが押された場合はリトライ（もう1周まわる）します。
                            if (dialog == DialogResult.Retry) {
                                JigLogManager.Instance.SetInfoAsync("Soc Log Judge Retry And Write Retry Command.");

                                // リトライ用コマンドを送信してからリトライします。
                                JigJsonEapSoc.RequestData newReq = new JigJsonEapSoc.RequestData() { Command = req.RetryCommand };
                                var retryPacket = this.CreateRequestPacket(newReq);
                                await this.EapSocCommand.Write(retryPacket);
                                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
                                continue;
                            }
                        }

                        // Retryが押されなかった場合はここで例外を上げ、テストを終了させる
                        throw;
                    }
                }
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        #endregion SOC Pzma_agent_app(auto)
        #region SOC Diag_All_Run
        /// <summary>
        /// Executes the diag all run item request and listens for the character string specified by the parameter.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <remarks>
        /// See the file "JigConfiguration.ini".
        /// The "command", which is executed, is defined in the "JigTestItemConfiguration.ini". 
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task DiagAllRun(JigJsonEapSoc.RequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                // These placeholders are spelled "{SetIP10G}" and "{ServerIP10G}", which differ in
                // case from the constants, and string.Replace is case sensitive.
                var newReq = new JigJsonEapSoc.RequestData() { Command = req.Command.Replace("{SetIP10G}", JigFactoryIni.NetworkSettings.Target.Ip10g).Replace("{ServerIP10G}", JigFactoryIni.NetworkSettings.NfsServer.Ip10g) };
                // 追加引数を反映します
                if (req.Args != null && 0 < req.Args.Count) {
                    foreach (var arg in req.Args) {
                        // Only the first Args entry containing the barcode DiagAllRunArgs value
                        // followed by ":" is applied; the break below skips any later matching
                        // entries.
                        if(arg.Contains(JigStoreCmdResponse.Barcode.DiagAllRunArgs.Data + ":")) {

                            // ":"以降を"&"で分割
                            var args = arg.Substring(arg.IndexOf(':') + 1).Split('&');
                            for (int i = 0; i < args.Length; i++) {
                                // "スペース"で引数と値を分割
                                var targetCommand = args[i].Split(' ');
                                // ex)cmd m2(targetCommand[0]) 0(targetCommand[1]) , m2(targetCommand[0]) 0(targetCommand[1])
                                // ex)cmd m2(targetCommand[0])(0(targetCommand[1]) , m2(targetCommand[0]) 0(targetCommand[1]))
                                if(targetCommand.Length < 2) {
                                    // Entries with no space-separated value leave the command
                                    // unchanged.
                                    newReq.Command = newReq.Command;    // 未設定値なら変更しない
                                }
                                else if(newReq.Command.Contains(targetCommand[0])) {
                                    // The option name is used as a regex pattern, so regex
                                    // metacharacters in it change the match. Example: command "cmd
                                    // m2 0" with "m2 1" gives "cmd m2 0,1".
                                    newReq.Command = Regex.Replace(newReq.Command, targetCommand[0] + " ?[\\S]*", "$0," + targetCommand[1]); // 既に項目が含まれていれば文末に"カンマ"区切りで追加
                                }
                                else {
                                    // Example: command "cmd" with "m3 5" gives "cmd m3 5".
                                    newReq.Command = newReq.Command + " " + args[i]; // 既に項目が含まれていなければ文末に"空白"区切りで追加
                                }
                            }
                            break;
                        }
                    }
                }
                var packet = this.CreateRequestPacket(newReq);
                await this.EapSocCommand.Write(packet);
                // The no-response timeout is 2 minutes (120000 ms), and 0 is passed as the system
                // timeout instead of the usual 260000.
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 1000 * 60 * 2, 0);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Executes the diag all run item request from exec command and listens for the character string specified by the parameter.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <remarks>
        /// See the file "JigConfiguration.ini".
        /// The "command", which is executed, is defined in the exec command text(common2cmd.txt). 
        /// </remarks>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task DiagAllRunFromExecCommand(JigJsonEapSoc.RequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                // The barcode DiagAllRunArgs value is the exec command type, so it must be read
                // before this step.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.DiagAllRunArgs.Data)) {
                    var errMsg = "Args is not setting.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }
                // The 10G network placeholders are filled from the factory settings before
                // DiagAllRun, which then adds barcode options.
                var newReq = new JigJsonEapSoc.RequestData() { Command = GetExecCommand(req.Command, JigStoreCmdResponse.Barcode.DiagAllRunArgs.Data).Replace(SetIp10GPattern, JigFactoryIni.NetworkSettings.Target.Ip10g).Replace(ServerIp10GPattern, JigFactoryIni.NetworkSettings.NfsServer.Ip10g).Replace(SetSubnet10GPattern, JigFactoryIni.NetworkSettings.NfsServer.Subnet10G).Replace(NfsPath10gbePattern, JigFactoryIni.NetworkSettings.NfsServer.NfsPath10gbeTest) };
                await this.DiagAllRun(newReq, res);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        #endregion SOC Diag_All_Run
        #region SOC Temp
        /// <summary>
        /// Judges the SOC temperature.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.NonRequestData"/></param>
        /// <param name="res">The temperature response data.<see cref="JigJsonEapSoc.SocTempResponseData"/></param>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task JudgeSocTemp(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.SocTempResponseData res)
        {
            try {
                var responseText = await this.EapSocCommand.Read(res.Judge, null, 5000, 10000);
                // Captures the text after the first number and comma inside "SoC=(...)". Example:
                // "SoC=(45.2,67.8)" gives maxTemp "67.8".
                Regex regex = new Regex(@"(\SoC=\([0-9]*\.[0-9]*,)(?<maxTemp>.+?)(\))");
                string maxTemp = regex.Match(responseText).Groups["maxTemp"].Value;
                if (string.IsNullOrEmpty(maxTemp)) {
                    var errMsg = "The maximum temperature of SoC was not found.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }
                // float.Parse uses the current culture, so the decimal separator in the response
                // must match it. A value equal to res.Max still passes.
                if (res.Max < float.Parse(maxTemp)) {
                    var errMsg = string.Format("The maximum temperature of SoC has been exceeded. Spec: {0} Max Temp: {1}", res.Max, float.Parse(maxTemp));
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }

                JigLogManager.Instance.SetInfoAsync(string.Format("SoC Max Temp OK. Spec: {0} Max Temp: {1}", res.Max, float.Parse(maxTemp)));
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        #endregion SOC Temp
        #region NAND
        /// <summary>
        /// Get nand info.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task GetNandInfo(JigJsonEapSoc.RequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                var packet = this.CreateRequestPacket(req);
                await this.EapSocCommand.Write(packet);
                var responseText = await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
                JigStoreCmdResponse.Soc.NandInfo.Data = responseText;
                JigLogManager.Instance.SetInfoAsync("NAND Part Info:" + JigStoreCmdResponse.Soc.NandInfo.Data);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Compare the nand info.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.RequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <exception cref="ArgumentException">Thrown when there is an exception.</exception>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task GetNandInfoJudge(JigJsonEapSoc.RequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                var funcName = "GetNandInfoJudge";
                string packet = CreateRequestPacket(req);
                var resData = string.Empty;
                //
                // GetNandInfoのレスポンスの無応答タイムアウトを10秒にしています
                //
                int nonResTimeoutGetNandInfo = 1000 * 10;
                // Up to 2 attempts; only a JigCustomException wrapping a TimeoutException is
                // retried, and any other exception ends the step at once.
                await JigRetryExecutor.RetryCountDesignationErrorAsync(async () => {
                    await EapSocCommand.Write(packet);
                    resData = await EapSocCommand.Read(res.Judge, res.NgJudge, nonResTimeoutGetNandInfo, 260000);
                },
                ex => {
                    // リトライ上限回数を超えた時の例外処理
                    throw ex;
                },
                ex => {
                    // リトライ対象の例外
                    if (ex.GetType() == typeof(JigCustomException) && ((JigCustomException)ex).DepartureException is TimeoutException) {
                        JigLogManager.Instance.SetInfoAsync("Timeout exception for " + funcName + " has occurred.");
                        return true;
                    }
                    return false;
                }, 2);

                JigStoreCmdResponse.Soc.NandInfo.Data = resData;
                JigLogManager.Instance.SetInfoAsync("NAND Part Info:" + JigStoreCmdResponse.Soc.NandInfo.Data);

                JigExtensions.ExtractFileFromZip("EFC_FW1_DATA");
                string nandListFilePath = JigExtensions.FileExistenceCheck("NANDINFO.txt");
                var nandList = new List<Tuple<string, string, string>>();

                using (System.IO.StreamReader sr = new System.IO.StreamReader(nandListFilePath)) {
                    while (sr.Peek() > -1) {
                        string line = sr.ReadLine();
                        // Each line needs at least three tab-separated fields: name, id and path.
                        // A blank or short line stops the whole judge with a FormatException.
                        string[] splitted = line.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (splitted.Length > 2) {
                            JigLogManager.Instance.SetInfoAsync("Load nand info. nand name : " + splitted[0] + " / nand id : " + splitted[1] + " / path : " + splitted[2]);
                            // Only the first 12 characters of the id are compared, and an id
                            // shorter than 12 characters throws.
                            nandList.Add(new Tuple<string, string, string>(splitted[0], splitted[1].Substring(0, 12), splitted[2]));
                        }
                        else {
                            string errMsg = "Can not split line. / " + line;
                            JigLogManager.Instance.SetErrorAsync(errMsg);
                            throw new FormatException(errMsg);
                        }
                    }
                }

                var _tempNandIdInfoList = new List<String>();

                if (string.IsNullOrEmpty(JigStoreCmdResponse.Soc.NandInfo.Data)) {
                    string errMsg = "is not set nandInfo. execute after the get nand info.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentNullException(errMsg);
                }

                // The first list entry whose id appears in the response decides the result, so
                // file order matters when ids overlap.
                foreach (var n in nandList) {
                    if (JigStoreCmdResponse.Soc.NandInfo.Data.Contains(n.Item2)) {
                        JigLogManager.Instance.SetInfoAsync("nand info match name : " + n.Item1);
                        JigLogManager.Instance.SetInfoAsync("nand info match id : " + n.Item2);
                        // The ODP flag comes from the name suffix after the last "_", compared
                        // without regard to case; for "X_odp" the flag is set.
                        var tempCommands = n.Item1.Substring(n.Item1.LastIndexOf("_") + 1);
                        if (tempCommands.ToUpper() == "ODP") {
                            JigStoreCmdResponse.Soc.IsODP.Data = true;
                            JigLogManager.Instance.SetInfoAsync("Set ODP Flag. ");
                            return;
                        }
                        else {
                            JigStoreCmdResponse.Soc.IsODP.Data = false;
                            JigLogManager.Instance.SetInfoAsync("Reset ODP Flag. ");
                            return;
                        }
                    }
                    else {
                        _tempNandIdInfoList.Add(n.Item2);
                    }
                }
                
                // The error lists every configured id, since no entry matched before the loop
                // ended.
                var errMsg1 = "can not found nand device id.\nset nand device config data : " + string.Join("\n", _tempNandIdInfoList) + "\nget nand device config data : " + JigStoreCmdResponse.Soc.NandInfo.Data;
                JigLogManager.Instance.SetErrorAsync(errMsg1);
                throw new ArgumentException(errMsg1);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        #endregion
        #region GDDR6
        /// <summary>
        /// Get the GDDR6 vendor.
        /// </summary>
        /// <param name="req">The request data.<see cref="JigJsonEapSoc.NonRequestData"/></param>
        /// <param name="res">The response data.<see cref="JigJsonEapSoc.ResponseData"/></param>
        /// <exception cref="JigCustomException">Thrown when there is an exception.</exception>
        public async Task Gddr6VendorGet(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.ResponseData res)
        {
            try {
                var responseText = await this.EapSocCommand.Read(res.Judge, null, 45000, 260000);
                // res.Judge is used as a regex; the vendor is the first space-delimited word right
                // after its first match. Example: "...Vendor: ABC 8Gb" with Judge "Vendor: " gives
                // "ABC".
                var match = Regex.Matches(responseText, res.Judge);
                string vendor = responseText.Remove(0, match[0].Index + match[0].Length).Split(' ')[0];
                if (string.IsNullOrEmpty(vendor)) {
                    var errMsg = "Vendor was not found.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }
                JigStoreCmdResponse.Common.Gddr6Vendor.Data = vendor;
                JigLogManager.Instance.SetInfoAsync("Vendor: " + vendor);
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }
        #endregion GDDR6
        #endregion Public Method
        #endregion
    }
    #endregion Common Request
}
