using LanteVo.Common;
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static LanteVo.Common.JigJsonRaspberryPi;

namespace LanteVo.Command.RaspberryPi
{
    /// <summary>
    /// Raspberry PiCommand command class
    /// </summary>
    class RaspberryPi
    {
        #region Property

        /// <summary>
        /// Gets or sets the RaspberryPi instance.
        /// </summary>
        private RaspberryPiCommand RaspberryPiCommand { get; set; }

        #endregion

        #region Constructor        

        /// <summary>
        /// Initializes a new instance of the <see cref="RaspberryPi"/> class.
        /// </summary>
        /// <param name="raspberryPi">RaspberryPi instance.</param>
        public RaspberryPi(RaspberryPiCommand raspberryPi)
        {
            RaspberryPiCommand = raspberryPi;
        }

        #endregion


        #region Public method

        /// <summary>
        /// Performs a process that causes RaspberryPi to connect.
        /// </summary>
        /// <param name="req">request parameter.</param>
        /// <param name="res">response parameter.</param>
        /// <returns>Task.</returns>
        public async Task Connect(JigJsonRaspberryPi.NonRequestData req, JigJsonRaspberryPi.NonResponseData res)
        {
            try
            {
                // RaspberryPi connect
                await RaspberryPiCommand.Connect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        
        /// <summary>
        /// Performs a process that causes RaspberryPi to Disconnect.
        /// </summary>
        /// <param name="req">request parameter.</param>
        /// <param name="res">response parameter.</param>
        /// <returns>Task.</returns>
        public async Task Disconnect(JigJsonRaspberryPi.NonRequestData req, JigJsonRaspberryPi.NonResponseData res)
        {
            try
            {
                // RaspberryPi disconnect
                await RaspberryPiCommand.Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Performs the process that causes RaspberryPi to execute the command and wait for the response.
        /// </summary>
        /// <param name="req">request parameter.</param>
        /// <param name="res">response parameter.</param>
        /// <returns>Task.</returns>
        public async Task RequestAndResponse(JigJsonRaspberryPi.RequestData req, JigJsonRaspberryPi.ResponseData res)
        {
            try
            {
                // Command execute
                await RaspberryPiCommand.WriteCommandExecute(req.Command);
                
                // Response wait
                var nonResTimeoutMs = res.NonResTimeoutMs ?? 60000;           // Default 60 sec
                // Falls back to a 60 s idle timeout when the response does not give one; the total
                // response wait is fixed at 260 s.
                var result = await RaspberryPiCommand.ReadCommandExecute(res.Judge, res.NgJudge, nonResTimeoutMs: nonResTimeoutMs, sysTimeoutMs: 260000);
                
                JigLogManager.Instance.SetInfoAsync("Result:" + result);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Performs a process that causes RaspberryPi to execute a command and not wait for a response.
        /// </summary>
        /// <param name="req">Request parameter.</param>
        /// <param name="res">Response parameter.</param>
        /// <returns>Task.</returns>
        public async Task Request(JigJsonRaspberryPi.RequestData req, JigJsonRaspberryPi.NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("Command:" + req.Command);

                // Request                
                await RaspberryPiCommand.WriteCommandExecute(req.Command);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Performs the process that causes RaspberryPi to wait for the response.
        /// </summary>
        /// <param name="req">request parameter.</param>
        /// <param name="res">response parameter.</param>
        /// <returns>Task.</returns>
        public async Task Response(JigJsonRaspberryPi.NonRequestData req, JigJsonRaspberryPi.ResponseData res)
        {
            try
            {
                // Response wait
                var nonResTimeoutMs = res.NonResTimeoutMs ?? 60000;           // Default 60 sec
                var result = await RaspberryPiCommand.ReadCommandExecute(res.Judge, res.NgJudge, nonResTimeoutMs: nonResTimeoutMs, sysTimeoutMs: 260000);

                JigLogManager.Instance.SetInfoAsync("Result:" + result);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Performs the process of core PCB MAC address write.
        /// </summary>
        /// <param name="req">request parameter.</param>
        /// <param name="res">response parameter.</param>
        /// <returns>Task.</returns>
        public async Task CpBoxMacAddressWrite(JigJsonRaspberryPi.NonRequestData req, JigJsonRaspberryPi.ResponseData res)
        {
            try
            {
                // Check MAC Address
                if (JigStoreCmdResponse.Picsy.MacAddressList.Data == null)
                {
                    JigLogManager.Instance.SetErrorAsync("There is no MAC address.");
                    throw new ArgumentException("There is no MAC address.");
                }

                // Command set
                var macAddress = JigStoreCmdResponse.Picsy.MacAddressList.Data[0];
                // Uses only the first stored MAC address. A null list is rejected above, but an
                // empty list would throw here.
                var commad = "sudo ./rtunicpg/rtunicpg-arm-cortex /efuse /barmac " + macAddress;
                var request = new RequestData()
                {
                    Command = commad
                };

                await this.RequestAndResponse(request, res);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        
        /// <summary>
        /// Core PCBのMacAddress比較処理を実行します。
        /// </summary>
        /// <param name="req">Request情報.</param>
        /// <param name="res">Response情報.</param>
        /// <returns>Task.</returns>
        public async Task CpBoxMacAddressMatchCheck(JigJsonRaspberryPi.RequestData req, JigJsonRaspberryPi.NonResponseData res)
        {
            try
            {
                if (JigStoreCmdResponse.Picsy.MacAddressList.Data == null)
                {
                    JigLogManager.Instance.SetErrorAsync("There is no MAC address.");
                    throw new ArgumentException("There is no MAC address.");
                }

                var macAddress = JigStoreCmdResponse.Picsy.MacAddressList.Data[0];

                // Turns a bare hex MAC into colon form. Example: "001122334455" becomes
                // "00:11:22:33:44:55". Each inserted colon shifts the text, so the step of 3 lands
                // between byte pairs.
                for (var index = 2; index < macAddress.Length; index += 3)
                {
                    macAddress = macAddress.Insert(index, ":");
                }

                var resJudge = new ResponseData()
                {
                    Judge = macAddress
                };

                await this.RequestAndResponse(req, resJudge);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        
        /// <summary>
        /// Core PCB内のUSBデバイス情報を確認する.
        /// </summary>
        /// <param name="req">Request情報.</param>
        /// <param name="res">Response情報.</param>
        /// <returns>Task.</returns>
        public async Task CpBoxUsbEtherDeviceInfoCheck(JigJsonRaspberryPi.RequestData req, JigJsonRaspberryPi.NonResponseData res)
        {
            try
            {
                // USBデバイスの判断キー
                string judgeRealtek = "0bda:8153";      // REALTEK
                string judgeSony = "054c:0d7f";         // SONY

                // レスポンスの判断用文字列連結
                var resJudge = judgeRealtek + "|" + judgeSony;
                var resData = new ResponseData()
                {
                    Judge = resJudge
                };

                // ラズパイにコマンドを送信し、USBデバイスの判断（デバイスだけ特定すれば良いので、"wait_prompt"で応答を待たない）
                await RaspberryPiCommand.WriteCommandExecute(req.Command);

                // Shorter 20 s default idle timeout than the 60 s used elsewhere, for the device
                // listing.
                var nonResTimeoutMs = resData.NonResTimeoutMs ?? 20000;
                var result = await RaspberryPiCommand.ReadCommandExecute(resData.Judge, resData.NgJudge, nonResTimeoutMs: nonResTimeoutMs, sysTimeoutMs: 260000);
                JigLogManager.Instance.SetInfoAsync("Result:" + result);

                if (Regex.IsMatch(result, judgeRealtek))
                {
                    JigLogManager.Instance.SetInfoAsync("USB-Ether Device Info. : Realtek");
                    // USBデバイスがRealtek製の場合、コマンド実行しない
                    return;
                }
                else if (Regex.IsMatch(result, judgeSony))
                {
                    JigLogManager.Instance.SetInfoAsync("USB-Ether Device Info. : Sony");

                    // USBデバイスがSony製の場合、デフォルトのMACアドレスを参照して再設定
                    // Check MAC Address
                    if (JigStoreCmdResponse.Picsy.MacAddressList.Data == null)
                    {
                        JigLogManager.Instance.SetErrorAsync("There is no MAC address.");
                        throw new ArgumentException("There is no MAC address.");
                    }
                    // macAddressを比較用の文字に変換
                    var macAddress = JigStoreCmdResponse.Picsy.MacAddressList.Data[0];
                    // Lower-cased here, unlike the MAC match check, so the judge matches the
                    // lower-case address read back from sysfs.
                    macAddress = macAddress.ToLower();
                    for (var index = 2; index < macAddress.Length; index += 3)
                    {
                        macAddress = macAddress.Insert(index, ":");
                    }
                    var commad = "cat `find /sys/devices/ -name eth1`/address";
                    var reqPickDefMac = new RequestData()
                    {
                        Command = commad
                    };
                    resData = new ResponseData()
                    {
                        Judge = macAddress
                    };
                    // コマンド送信（sshpで"ci_promit"をキーに待たないとlog取れないので一緒のコマンドとする）
                    await RequestAndResponse(reqPickDefMac, resData);

                    // Marks the sequence to skip its following steps once the Sony device's
                    // address has been verified.
                    JigStoreCmdResponse.Common.IsSeqSkip.Data = true;
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
