using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiagAuth;

namespace LanteVo.Command.DiagAuth
{
    /// <summary>
    /// The console's auth exchange with the jig: the jig listens (DiagAuthCommand) on
    /// networkSettings.jig ip/portAuth, the console connects, and each request packet made from the
    /// definition (opeCode, version, data) is answered by one response packet.
    /// </summary>
    internal class DiagAuthCommon
    {
        private readonly DiagAuthCommand diagAuthCommand;

        public DiagAuthCommon(DiagAuthCommand diagAuth)
        {
            this.diagAuthCommand = diagAuth;
        }

        /// <summary>
        /// Listens and waits for the console to connect.
        /// </summary>
        public async Task Connect(NonRequestData req, NonResponseData res)
        {
            try
            {
                var jig = JigFactoryIni.NetworkSettings.Jig;
                await this.diagAuthCommand.Setup(jig.Ip, jig.PortAuth);
                await this.diagAuthCommand.Connect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        public async Task Disconnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                this.diagAuthCommand.Stop();
                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Sends the request and judges the command block (hex) of the answer: a result other than
        /// OK or an ngJudge match fails, a loopJudge match sends again after maxLoopMs (at most
        /// maxLoopNum times), otherwise judge must match.
        /// </summary>
        public async Task RequestAndResponse(RequestData req, ResponseData res)
        {
            try
            {
                var request = new DiagAuthCommand.RequestPacket(req);
                for (int loop = 0; ; loop++)
                {
                    JigLogManager.Instance.SetInfoAsync("DiagAuth send : " + request.Data.ToByteString());
                    await this.diagAuthCommand.DataWriteAsync(request.Data);
                    var received = await this.diagAuthCommand.DataReadAsync();
                    JigLogManager.Instance.SetInfoAsync("DiagAuth receive : " + received);
                    var response = new DiagAuthCommand.ResponsePacket(received);
                    response.IsPacket();
                    if (res.NgMatch != null && Regex.IsMatch(response.Command, res.NgMatch))
                    {
                        throw new ArgumentException($"NG judge matched. / res : {response.Command} / ngJudge : {res.NgMatch}");
                    }
                    if (res.LoopMatch != null && loop < res.MaxLoopNum && Regex.IsMatch(response.Command, res.LoopMatch))
                    {
                        await Task.Delay(res.MaxLoopMs);
                        continue;
                    }
                    if (!res.IsMatch(response.Command))
                    {
                        throw new ArgumentException($"Judgement is false. / res : {response.Command} / judge : {res.Judge}");
                    }
                    return;
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
    }
}
