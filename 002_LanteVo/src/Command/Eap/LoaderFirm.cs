/*
 * Runs a loader-firmware session through one EapCommand: authentication requests, memory writes
 * from files, a SHA-1 request over the written range, and a diag run. Each request method calls
 * Bind, builds a request through EapCommand, exchanges it with WriteRead and then calls Close.
 * Failures are logged and rethrown as JigCustomException. The memory-write entry points choose a
 * file: a direct path, an image matched to the NAND ID in NANDINFO.txt, or a text command file
 * rewritten with JigFactoryIni network settings. They pass the bytes to WrMemRequest and then
 * GetSha1Request. Shared values such as the Auth1 challenge and the NAND info reading pass through
 * static JigStoreCmdResponse fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonEap;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Eap
{
    internal class LoaderFirm
    {
        /// <summary>
        /// Every request from this instance is built and sent through this one EapCommand, and each
        /// method runs its own Bind … Close sequence on it.
        /// </summary>
        private EapCommand eapCommand;

        public LoaderFirm(EapCommand eap)
        {
            this.eapCommand = eap;
            
        }

        /// <summary>
        /// Passed to WriteRead by DiagRun only. GetSha1Request computes its own timeout, which its
        /// log reports in milliseconds, and the other exchanges use WriteRead's own default.
        /// </summary>
        private static int EapDiagTimeout = 20000;

        public async Task Connect(RequestData req, ResponseData res)
        {
            // No log entry here, unlike the request methods; any failure is simply rewrapped as
            // JigCustomException.
            try { await eapCommand.Connect(); }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        /// <summary>
        /// 認証１リクエスト
        /// </summary>
        /// <param name="req">implicit param</param>
        /// <param name="res">implicit param</param>
        public async Task Auth1Request(RequestData req, ResponseData res)
        {
            string NameSpaceClassName = this.GetType().Name;
            JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".Auth1Request Call");

            try
            {
                //送信用ソケットの初期化
                this.eapCommand.Bind();

                //送信リクエストプロトコル作成
                EapCommand.SendProtocol c1 = eapCommand.Auth1Request();

                //送受信実行
                EapCommand.ReceiveProtocol sres = await eapCommand.WriteRead(c1);

                //ソケットのクローズ
                this.eapCommand.Close();

                // The raw reply is logged as dash-separated hex before it is split.
                JigLogManager.Instance.SetInfoAsync("Auth1 receive data : " + BitConverter.ToString(sres.Data));

                // [0-3] success and result, [4-...] 0x48 challenge
                List<byte[]> sres_parse = this.SplitData(sres.Data, 4, -1);
                // Only the part after the first four bytes is kept; the status bytes are not
                // checked here. For a 10-byte reply, SplitData(data, 4, -1) gives parts of 4 and 6
                // bytes. A reply shorter than 4 bytes gives an empty challenge rather than an
                // exception.
                JigStoreCmdResponse.Eap.ChallengeData.Data = sres_parse[1];

            }
            catch (Exception ex)
            {
                // The finally block below still logs the End line after this error path.
                JigLogManager.Instance.SetErrorAsync(ex + " / Auth1Request Command send error.");
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".Auth1Request End");
            }
        }

        /// <summary>
        /// 認証2リクエスト
        /// </summary>
        /// <param name="req">implicit param</param>
        /// <param name="res">implicit param</param>
        public async Task Auth2Request(RequestData req, ResponseData res)
        {
            string NameSpaceClassName = this.GetType().Name;
            JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".Auth2Request Call");

            try
            {
                // The payload comes from the shared store Picsy.EapLoaderFwAuth.Data as hex text.
                // The reply from WriteRead is not examined, so success here only means the
                // exchange finished without an exception.
                JigLogManager.Instance.SetInfoAsync("cmd[0] set now.");

                // change hex string => hex byte array
                byte[] auth2 = JigExtensions.HexChange2Byte(JigStoreCmdResponse.Picsy.EapLoaderFwAuth.Data);

                //送信用ソケットの初期化
                this.eapCommand.Bind();

                //送信リクエストプロトコル作成
                EapCommand.SendProtocol c2 = eapCommand.Auth2Request(auth2);

                //送受信実行
                EapCommand.ReceiveProtocol sres = await eapCommand.WriteRead(c2);

                //ソケットのクローズ
                this.eapCommand.Close();
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / Auth2Request Command send error.");
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".Auth2Request End");
            }
        }

        public async Task WrMemRequestByFile(WrMemRequestData req, ResponseData res)
        {
            string NameSpaceClassName = this.GetType().Name;
            JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".WrMemRequestByFile Call");

            try
            {
                // Address is hex text; the bytes it yields become the base for both the write and
                // the SHA-1 request.
                var writeBaseStr = req.Address;

                JigLogManager.Instance.SetInfoAsync("writeBaseStr Hex Change. cmd:" + req.Address);

                // change hex string => hex byte array
                byte[] writeBase = JigExtensions.HexChange2Byte(writeBaseStr);

                JigLogManager.Instance.SetInfoAsync("load file path : " + req.FileName);

                byte[] writeData;
                using (var fs = new FileStream(req.FileName, FileMode.Open, FileAccess.Read))
                {
                    // The whole file is loaded into one buffer sized to the file length before
                    // anything is sent.
                    writeData = new byte[fs.Length];
                    await fs.ReadAsync(writeData, 0, writeData.Length);
                    fs.Close();
                }

                JigLogManager.Instance.SetInfoAsync("writeData length : " + writeData.Length);

                // The write comes first and the SHA-1 request then covers the same base and byte
                // count, so the checksum spans exactly the bytes just written.
                await WrMemRequest(writeBase, writeData);
                await GetSha1Request(writeBase, writeData.Length);
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / WrMemRequestByFile Command send error.");
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".WrMemRequestByFile End");
            }
        }

        public async Task WrMemRequestByEfcManuFw1(WrMemRequestData req, ResponseData res)
        {
            var NameSpaceClassName = this.GetType().Name;
            JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".WrMemRequestByEfcManuFw1 Call");

            try
            {
                // The EFC_MANU_FW1 entry is extracted before the same request is delegated. If
                // req.FileName is empty, WrMemRequestByImageFile then picks the NAND-matched
                // image.
                JigExtensions.ExtractFileFromZip("EFC_MANU_FW1");
                await WrMemRequestByImageFile(req, res);
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / WrMemRequestByEfcManuFw1 Command send error.");
                throw new JigCustomException(ex);
            }
        }

        public async Task WrMemRequestByImageFile(WrMemRequestData req, ResponseData res)
        {
            string NameSpaceClassName = this.GetType().Name;
            JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".WrMemRequestByImageFile Call");

            try
            {
                // Only Address is copied into the new request; the file name is chosen below.
                WrMemRequestData req2 = new WrMemRequestData { Address = req.Address };
                // A null or empty name selects the image listed for the detected NAND device.
                // Otherwise the given name is resolved through FileExistenceCheck.
                if (String.IsNullOrEmpty(req.FileName))
                {
                    JigExtensions.ExtractFileFromZip("EFC_FW1_DATA");

                    req2.FileName = NandDeviceFileName();
                }
                else
                {
                    req2.FileName = JigExtensions.FileExistenceCheck(req.FileName);
                }
                await WrMemRequestByFile(req2, res);
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / WrMemRequestByImageFile Command send error.");
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".WrMemRequestByImageFile End");
            }
        }

        public async Task WrMemRequestByCmdFile(WrMemRequestData req, ResponseData res)
        {
            var NameSpaceClassName = this.GetType().Name;
            JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".WrMemRequestByCmdFile Call");

            try
            {
                var writeBaseStr = req.Address;
                
                // change hex string => hex byte array
                byte[] writeBase = JigExtensions.HexChange2Byte(writeBaseStr);

                JigLogManager.Instance.SetInfoAsync("writeBaseStr Hex Change. cmd:" + req.Address);
                
                // The command file is extracted from the COMMON2_CMD_DATA entry before its name is
                // resolved.
                JigExtensions.ExtractFileFromZip("COMMON2_CMD_DATA");
                var filename = JigExtensions.FileExistenceCheck(req.FileName);
                
                byte[] writeData;
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    writeData = new byte[fs.Length];
                    await fs.ReadAsync(writeData, 0, writeData.Length);
                    fs.Close();
                }

                // The file is decoded as ASCII so the text edits below can run. It is re-encoded
                // as UTF-8 afterwards, so the length sent is the length of the edited text, not of
                // the file.
                string readData = System.Text.Encoding.ASCII.GetString(writeData);
                string serverIp = "root=" + JigFactoryIni.NetworkSettings.NfsServer.Ip + ":" + JigFactoryIni.NetworkSettings.NfsServer.DiagRoot;
                // Matches "root=" followed by a dotted IPv4 address, a colon and the shortest run
                // up to a whitespace or comma. The lookahead leaves that delimiter in place. With
                // the first regex, "root=A.B.C.D:/x,opt rw" becomes serverIp followed by ",opt
                // rw".
                string prvRootStr = @"(root=(([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5]):.*?)(?=\s|,)";
                string serverIp1G = "ip=" + JigFactoryIni.NetworkSettings.Target.Ip + "::" + JigFactoryIni.NetworkSettings.Target.Gateway + ":" + LanteVo.Properties.Settings.Default.SetSubnet1G;
                // Matches "ip=" followed by a target IPv4 address, "::", a gateway address whose
                // last octet is optional, ":" and a third address, only where "::" follows. The
                // whole match is replaced with the target IP, gateway and SetSubnet1G.
                string prvIp1GStr = @"(ip=(([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])::(([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])?)(:)(([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([1-9]?[0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])(?=::)";

                readData = System.Text.RegularExpressions.Regex.Replace(readData, prvRootStr, serverIp);
                readData = System.Text.RegularExpressions.Regex.Replace(readData, prvIp1GStr, serverIp1G);

                // Replaces the placeholder pair "{ServerIp1G}:{NfsDiagRoot}", any ",option" groups
                // and the trailing whitespace with "{NfsDiagRoot} ". This must run before the line
                // below replaces {NfsDiagRoot}, or the pattern would no longer match.
                readData = System.Text.RegularExpressions.Regex.Replace(readData, "{ServerIp1G}:{NfsDiagRoot}(,\\S*)*\\s", "{NfsDiagRoot} ");
                // The remaining placeholders are filled in: {NfsDiagRoot} becomes "UUID=" plus the
                // NFS diag root, and the IP, gateway and subnet come from the same settings as
                // above.
                readData = readData.Replace("{NfsDiagRoot}", "UUID=" + JigFactoryIni.NetworkSettings.NfsServer.DiagRoot)
                                .Replace("{SetIp1G}", JigFactoryIni.NetworkSettings.Target.Ip)
                                .Replace("{SetGw}", JigFactoryIni.NetworkSettings.Target.Gateway)
                                .Replace("{SetSubnet1G}", LanteVo.Properties.Settings.Default.SetSubnet1G);
                
                JigLogManager.Instance.SetInfoAsync(readData);

                writeData = System.Text.Encoding.UTF8.GetBytes(readData);

                JigLogManager.Instance.SetInfoAsync("writeData length : " + writeData.Length);

                // The edited text, not the original file, is written and then checked with SHA-1
                // at the same base address.
                await WrMemRequest(writeBase, writeData);
                await GetSha1Request(writeBase, writeData.Length);
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / WrMemRequestByFile Command send error.");
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".WrMemRequestByFile End");
            }
        }

        /// <param name="req">implicit param</param>
        /// <param name="res">implicit param</param>
        public async Task DiagRun(RequestData req, ResponseData res)
        {
            // Follows the same Bind, request, WriteRead, Close sequence as the auth requests, but
            // waits up to EapDiagTimeout for the reply.
            string NameSpaceClassName = this.GetType().Name;
            JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".DiagRun Call");

            try
            {
                //送信用ソケットの初期化
                this.eapCommand.Bind();

                //送信リクエストプロトコル作成
                EapCommand.SendProtocol c2 = eapCommand.DiagRequest();

                //送受信実行
                EapCommand.ReceiveProtocol sres = await eapCommand.WriteRead(c2, EapDiagTimeout);

                //ソケットのクローズ
                this.eapCommand.Close();
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / DiagRun Command send error.");
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(NameSpaceClassName + ".DiagRun End");
            }
        }


        /// <param name="writeBase"></param>
        /// <param name="writeData"></param>
        private async Task WrMemRequest(byte[] writeBase, byte[] writeData)
        {
            // A single Bind and Close bracket all the chunk exchanges. Errors are wrapped but not
            // logged here, because the public callers log them.
            try
            {
                JigLogManager.Instance.SetInfoAsync("write data length : " + writeData.Length);

                int totalLength = writeData.Length;

                //送信用ソケットの初期化
                this.eapCommand.Bind();

                // Chunk size in bytes. For example, 20000 bytes are sent as chunks of 8136, 8136
                // and 3728.
                int MAX_BUFs = 8136;

                int pos = 0;
                // writeBase holds the address most significant byte first. Reversing it lets
                // BitConverter read it in the little-endian order most platforms use.
                var startAddress = BitConverter.ToInt32(writeBase.Reverse().ToArray(), 0);

                int i = 0;
                List<byte> tmp = new List<byte>();

                var sendDataArrayList = new List<byte[]>();

                foreach (var item in writeData)
                {
                    tmp.Add(item);
                    i++;

                    // A chunk is closed at every multiple of MAX_BUFs, or at the last byte
                    // otherwise. When the length is an exact multiple, the first branch closes the
                    // final chunk, so no empty chunk is added. Empty data yields no chunks, and
                    // only Bind and Close happen.
                    if (i % MAX_BUFs == 0)
                    {
                        sendDataArrayList.Add(tmp.ToArray());
                        tmp.Clear();
                    }
                    else if (i == totalLength)
                    {
                        sendDataArrayList.Add(tmp.ToArray());
                        tmp.Clear();
                    }
                }

                // Each chunk's target address is the start address plus the bytes already sent,
                // encoded by BitConverter in the machine's byte order. For 20000 bytes at base S,
                // the chunks go to S, S+8136 and S+16272.
                foreach (var senddata in sendDataArrayList)
                {
                    //データ送信
                    var wDbuf = BitConverter.GetBytes(pos + startAddress).ToArray();

                    //送信リクエストプロトコル作成
                    EapCommand.SendProtocol c2 = eapCommand.WrMemRequest(wDbuf, senddata);

                    //送受信実行
                    EapCommand.ReceiveProtocol sres = await eapCommand.WriteRead(c2);

                    pos += senddata.Length;
                }

                sendDataArrayList.Clear();

                //ソケットのクローズ
                eapCommand.Close();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Has no try/catch; the public callers wrap failures. The timeout is 300 ms per whole MiB,
        /// at least 1000 ms, using integer division: 5,242,880 bytes give 1500 ms, while 2.5 MiB
        /// gives 600 and is raised to 1000.
        /// </summary>
        private async Task GetSha1Request(byte[] writeBase, int writeLength)
        {
            // タイムアウト調整、1MBあたり300msかかるようにしてみる。
            var timeout = Math.Max(1000, writeLength / 1048576 * 300);

            JigLogManager.Instance.SetInfoAsync($"Sha1 Request Timeout Set : {timeout}ms");

            //送信用ソケットの初期化
            eapCommand.Bind();

            // The base is sent reversed, as WrMemRequest does with the address, and the length is
            // sent in the machine's byte order from BitConverter.
            var sha1_base = writeBase.Reverse().ToArray();
            var sha1_lng = BitConverter.GetBytes(writeLength);

            //送信リクエストプロトコル作成
            EapCommand.SendProtocol c4 = eapCommand.GetSha1Request(sha1_base, sha1_lng);

            //送受信実行
            EapCommand.ReceiveProtocol sres = await eapCommand.WriteRead(c4, timeout);

            //ソケットのクローズ
            eapCommand.Close();
        }

        /// <summary>
        /// Cuts data into consecutive parts whose lengths are given in args, where -1 takes
        /// everything that is left. Skip and Take do not throw when data runs short, so later parts
        /// come back shorter or empty.
        /// </summary>
        private List<byte[]> SplitData(byte[] data, params int[] args)
        {
            try
            {
                var temp = new List<byte[]>();
                var i = 0;
                foreach (var p in args)
                {
                    byte[] arg;
                    // -1の場合は最後まで全部取る
                    if (p == -1) { arg = data.Skip(i).ToArray(); }
                    else { arg = data.Skip(i).Take(p).ToArray(); }

                    temp.Add(arg);
                    // Advances by the actual part length, so a short part does not shift later
                    // offsets past the data.
                    i += arg.Length;
                }

                return temp;
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        /// <summary>
        /// Returns a new list in which every array is byte-reversed; the input arrays are left
        /// unchanged.
        /// </summary>
        private List<byte[]> ToLittleEndian(List<byte[]> list)
        {
            try
            {
                var temp = new List<byte[]>();

                foreach (var item in list)
                {
                    temp.Add(item.Reverse().ToArray());
                }
                return temp;
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        /// <summary>
        /// Loads NANDINFO.txt from the EFC_FW1_DATA entry. It returns the image path of the first
        /// listed device whose ID appears in the NAND info stored in
        /// JigStoreCmdResponse.Soc.NandInfo.Data.
        /// </summary>
        private string NandDeviceFileName()
        {
            try
            {
                JigExtensions.ExtractFileFromZip("EFC_FW1_DATA");
                
                var nandinfo = JigExtensions.FileExistenceCheck("NANDINFO.txt");

                // nand device info list
                var nandInfoList = new List<Tuple<string, string, string>>();

                // Load nand info list
                using (StreamReader sr = new StreamReader(nandinfo))
                {
                    while (sr.Peek() > -1)
                    {
                        string nandinfoline = sr.ReadLine();
                        // Each line must have at least three tab-separated fields: name, ID and
                        // path. A line with fewer fields, including a blank one, stops the load
                        // with FormatException.
                        string[] paramline = nandinfoline.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (paramline.Length > 2)
                        {
                            JigLogManager.Instance.SetInfoAsync("Load nand info. nand name : " + paramline[0] + " / nand id : " + paramline[1] + " / path : " + paramline[2]);
                            // Only the first 12 characters of the ID are kept. A shorter ID makes
                            // Substring throw, and the exception is wrapped below.
                            nandInfoList.Add(new Tuple<string, string, string>(paramline[0], paramline[1].Substring(0, 12), paramline[2]));
                        }
                        else
                        {
                            string errorInfo = "Can not split line. / " + nandinfoline;
                            JigLogManager.Instance.SetErrorAsync(errorInfo);
                            throw new FormatException(errorInfo);
                        }                    
                    }
                }
                var nandDeviceIdList = new List<string>();
                // The NAND info must already have been read and stored; otherwise no match is
                // attempted.
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Soc.NandInfo.Data))
                {
                    foreach (var info in nandInfoList)
                    {
                        // This is a substring test in file order, so the first listed ID found
                        // anywhere in the reading wins, even if a later line would also match.
                        if (JigStoreCmdResponse.Soc.NandInfo.Data.Contains(info.Item2))
                        {
                            JigLogManager.Instance.SetInfoAsync("nand info match name : " + info.Item1);
                            JigLogManager.Instance.SetInfoAsync("nand info match id : " + info.Item2);
                            return JigExtensions.FileExistenceCheck(info.Item3);
                        }
                        nandDeviceIdList.Add(info.Item2);
                    }
                }
                else
                {
                    string nullErrorMessage = "is not set nandInfo. execute after the get nand info.";
                    JigLogManager.Instance.SetErrorAsync(nullErrorMessage);
                    throw new ArgumentNullException(nullErrorMessage);
                }
                // Not found nand device id.
                string errorMessage = "can not found nand device id." + "\n";
                // The error lists every ID that was tried next to the NAND info that was read, to
                // show why no line matched.
                errorMessage += "set nand device config data : " + string.Join("\n", nandDeviceIdList) + "\n"; 
                errorMessage += "get nand device config data : " + JigStoreCmdResponse.Soc.NandInfo.Data;
                JigLogManager.Instance.SetErrorAsync(errorMessage);
                throw new ArgumentException(errorMessage);
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }
    }
}
