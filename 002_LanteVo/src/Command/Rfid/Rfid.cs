/*
 * Reads and writes card blocks through an RfidCommand by building hex command strings, each
 * prefixed with its payload byte length, and passing them to WriteReadHex. A block access first
 * turns sector and block numbers into a two-digit hex address, refusing the reserved block, then
 * authenticates that address, then sends the write or read. BoardIdWrite, SocIdWrite and
 * HeatSinkIdWrite take their data from JigStoreCmdResponse and go through DataWrite. A
 * JigCustomException passes through unchanged and other exceptions are wrapped in one, so each
 * error is wrapped only once.
 */
using LanteVo.Common;
using System;
using System.Text;
using System.Threading.Tasks;
using static LanteVo.Common.JigJsonRfid;

namespace LanteVo.Command.Rfid
{
    /// <summary>
    /// RFIDコマンドを記載したクラスです。
    /// </summary>
    class Rfid
    {
        #region メンバ変数
        /// <summary>
        /// Key appended as hex text to the end of every authentication command built by
        /// TypeAAuthCmd.
        /// </summary>
        private readonly string authKey = "FFFFFFFFFFFF";
        /// <summary>
        /// Blocks per sector. It is used to locate the reserved block and to turn a sector number
        /// into a block offset.
        /// </summary>
        private readonly int sectorSize = 4;
        /// <summary>
        /// Blocks whose number modulo sectorSize equals this value are refused by GetBlockAddress.
        /// </summary>
        private readonly int prohibitedArea = 3;             // セクタ書き込み禁止領域
        /// <summary>
        /// Size of one block in bytes. DataWrite pads its hex text to 32 characters (two per byte),
        /// and DataRead copies this many bytes out of the reply.
        /// </summary>
        private readonly int readByteSize = 16;              // 1ブロックあたりの書込み可能なバイト数
        #endregion

        #region プロパティ
        /// <summary>
        /// RFIDインスタンスを取得または設定します。
        /// </summary>
        private RfidCommand RfidCommand { get; set; }
        #endregion

        #region プライベートプロパティ
        /// <summary>
        /// ACK取得します。
        /// </summary>
        private string Ack { get { return "06"; } }
        /// <summary>
        /// ACKの長さを取得します。
        /// </summary>
        private int AckLen { get { return 1; } }
        /// <summary>
        /// エラーコードの長さを取得します。
        /// </summary>
        private int ErrCodeLen { get { return 1; } }
        /// <summary>
        /// STXの長さを取得します。
        /// </summary>
        private int StxLen { get { return 1; } }
        /// <summary>
        /// 送受信端末の長さを取得します。
        /// </summary>
        private int TrdtLen { get { return 1; } }
        /// <summary>
        /// ステータスの長さを取得します。
        /// </summary>
        private int EstsLen { get { return 1; } }
        /// <summary>
        /// ETXの長さを取得します。
        /// </summary>
        private int EtxLen { get { return 1; } }
        /// <summary>
        /// BCCの長さを取得します。
        /// </summary>
        private int BccLen { get { return 1; } }
        #endregion

        #region コンストラクタ        
        /// <summary>
        /// <see cref="Rfid"/>クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="rfid">RFIDインスタンス</param>
        public Rfid(RfidCommand rfid)
        {
            // The single channel for every command this class sends.
            RfidCommand = rfid;
        }
        #endregion

        #region Publicメソッド
        /// <summary>
        /// RFIDとの接続を行います。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task Connect(JigJsonRfid.NonRequestData req, JigJsonRfid.ResponseData res)
        {
            // Failures are wrapped in a JigCustomException, as in every public method here.
            try
            {
                await RfidCommand.Connect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// RFIDとの切断を行います。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task Disconnect(JigJsonRfid.NonRequestData req, JigJsonRfid.ResponseData res)
        {
            try
            {
                await RfidCommand.Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// RFIDにマルチターゲット通信を行います。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task MultiTagertPolling(JigJsonRfid.NonRequestData req, JigJsonRfid.ResponseData res)
        {
            // Sends the multi-target polling command with the RfidCommand's option, IC type,
            // system code and AFI values. The call succeeds whenever WriteReadHex returns without
            // throwing.
            try
            {
                var result =
                    await MultiTargetRwCmd(
                        RfidCommand.MultiTagertPolling,
                        RfidCommand.OptionUid,
                        RfidCommand.TypeAIc,
                        RfidCommand.FeliCaSystemCode,
                        RfidCommand.AfiCode);
            }
            catch (JigCustomException)
            {
                // A JigCustomException is rethrown as is, so it is not wrapped a second time; any
                // other exception is wrapped below.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }        

        /// <summary>
        /// 基板IDを書き込みます。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task BoardIdWrite(JigJsonRfid.RequestData req, JigJsonRfid.ResponseData res)
        {

            try
            {
                // The board ID comes from JigStoreCmdResponse.Common.KibanId. A null or empty
                // value stops the call with an ArgumentException before any card command is sent.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set in kiban id.");
                    throw new ArgumentException("Data is not set in kiban id.");
                }

                // Sector and block come from the caller's request; the data is the stored ID.
                var request = new WriteRequestData
                {
                    Sector = req.Sector,
                    Block = req.Block,
                    Data = JigStoreCmdResponse.Common.KibanId.Data,
                };

                await DataWrite(request, res);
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

        /// <summary>
        /// Soc IDを書き込みます。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task SocIdWrite(JigJsonRfid.RequestData req, JigJsonRfid.ResponseData res)
        {

            try
            {
                // A null or empty stored SoC ID stops the call before any card command is sent.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.SocId.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set in soc id.");
                    throw new ArgumentException("Data is not set in soc id.");
                }

                var request = new WriteRequestData
                {
                    Sector = req.Sector,
                    Block = req.Block,
                    Data = JigStoreCmdResponse.Barcode.SocId.Data,
                };

                await DataWrite(request, res);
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

        /// <summary>
        /// 放熱板IDを書き込みます。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task HeatSinkIdWrite(JigJsonRfid.RequestData req, JigJsonRfid.ResponseData res)
        {

            try
            {
                // A null or empty stored heat sink ID stops the call before any card command is
                // sent.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.HeatSinkId.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set in heat sink id.");
                    throw new ArgumentException("Data is not set in heat sink id.");
                }

                var request = new WriteRequestData
                {
                    Sector = req.Sector,
                    Block = req.Block,
                    Data = JigStoreCmdResponse.Barcode.HeatSinkId.Data,
                };

                await DataWrite(request, res);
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
        
        /// <summary>
        /// RFIDにデータベースを書き込みます。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task DataWrite(JigJsonRfid.WriteRequestData req, JigJsonRfid.ResponseData res)
        {
            // Address validation and authentication come first. An exception from either stops the
            // method before the write command is sent.
            try
            {
                // ブロックアドレスを取得
                var blockAddress = GetBlockAddress(req.Sector, req.Block);

                // MIFARE認証
                await TypeAAuthCmd(blockAddress);

                // 書き込み用にデータを連結
                var binaryStr = BitConverter.ToString(JigExtensions.BinaryChange(req.Data)).Replace("-", string.Empty).PadRight(this.readByteSize * 2, '0');
                // The data bytes become uppercase hex without dashes, right-padded with '0' to 32
                // characters; bytes 0x41 0x42 give "4142" followed by 28 zeros. Data longer than
                // 16 bytes is neither padded nor cut. TypeACmd then adds its prefix and the
                // length.
                var data = RfidCommand.TypeAWrite + blockAddress + binaryStr;

                // タイプAの書き込みコマンド送信
                await TypeACmd(data);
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
        
        /// <summary>
        /// RFIDにGETコマンド送信し、Logを出力します。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task DataRead(JigJsonRfid.RequestData req, JigJsonRfid.ResponseData res)
        {
            // Uses the same address and authentication steps as DataWrite, then sends TypeARead
            // with OptionUid and the address. The block content only goes to the log.
            try
            {
                // ブロックアドレスを取得
                var blockAddress = GetBlockAddress(req.Sector, req.Block);

                // MIFARE認証
                await TypeAAuthCmd(blockAddress);

                // タイプAでマルチターゲット通信を行う
                var data = RfidCommand.TypeARead + RfidCommand.OptionUid + blockAddress;

                // コマンド書き込み
                byte[] resStxData = await TypeACmd(data);

                // 取得したデータの値を抽出 6byte以降に格納されている 今回はレスポンスの4byteと設定データ2byte
                var tempByteArray = new byte[readByteSize];
                // Copies the 16 block bytes starting at offset 6 of the reply. A reply shorter
                // than 22 bytes makes BlockCopy throw an ArgumentException, which is wrapped
                // below.
                Buffer.BlockCopy(resStxData, 6, tempByteArray, 0, tempByteArray.Length);
                
                // The bytes are decoded as UTF-8 for the log, and zero bytes appear as NUL
                // characters.
                JigLogManager.Instance.SetInfoAsync("Read Data:" + Encoding.GetEncoding("utf-8").GetString(tempByteArray));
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
        #endregion

        #region Privateメソッド                
        /// <summary>
        /// RFIDにマルチターゲット通信を行います。
        /// </summary>
        /// <param name="detailCmd">:</param>
        /// <param name="option">オプション</param>
        /// <param name="ic">ターゲットタイプ</param>
        /// <param name="systemCode">システムコード</param>
        /// <param name="afiCode">AFIコード</param>
        /// <returns></returns>
        private async Task<byte[]> MultiTargetRwCmd(string detailCmd, string option, string ic, string systemCode, string afiCode)
        {
            // The length counts the payload only: hex characters divided by 2, written as two
            // uppercase hex digits. For example, 10 characters give "05", and a payload of 256
            // bytes or more gives three digits.
            try
            {
                // データ長取得
                var length = ((detailCmd + option + ic + systemCode + afiCode).Length / 2).ToString("X2");

                // 送信する文字データを連結する
                return await RfidCommand.WriteReadHex(RfidCommand.MultiTagertRwCmd + length + detailCmd + option + ic + systemCode + afiCode);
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

        /// <summary>
        /// RFIDにTYPE Aのコマンドを送信します。
        /// </summary>
        /// <param name="blockAddress">ブロックAddress</param>
        /// <returns></returns>
        private async Task TypeAAuthCmd(string blockAddress)
        {
            // The authentication payload is TypeAAuth, KeyA, the block address and authKey, sent
            // through TypeACmd like any other Type A command.
            try
            {
                // タイプAの認証コマンドに文字を連結する
                string authCmd = RfidCommand.TypeAAuth + RfidCommand.KeyA + blockAddress + authKey;

                await TypeACmd(authCmd);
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

        /// <summary>
        /// RFIDにタイプA通信を行います。
        /// </summary>
        /// <param name="data">データ</param>
        /// <returns></returns>
        private async Task<byte[]> TypeACmd(string data)
        {
            // Sends TypeACmd, the byte length and the data, and returns the raw reply bytes from
            // WriteReadHex. Integer division counts an odd-length string down, so 7 characters
            // give "03".
            try
            {
                // データ長取得
                var length = (data.Length / 2).ToString("X2");

                // 送信する文字データを連結する
                return await RfidCommand.WriteReadHex(RfidCommand.TypeACmd + length + data);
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

        /// <summary>
        /// ブロックアドレスを取得するメソッドです。
        /// </summary>
        /// <param name="sector">セクタ番号</param>
        /// <param name="block">ブロック番号</param>
        /// <returns>ブロックアドレス</returns>
        private string GetBlockAddress(string sector, string block)
        {
            // Sector "1" and block "2" give 1 × 4 + 2 = 6, returned as "06". The check uses the
            // block number alone, so blocks 3, 7, 11 and so on are refused in any sector.
            // Non-numeric text makes int.Parse throw, and every error, including the refusal,
            // leaves wrapped in a JigCustomException.
            try
            {
                var sectorNo = int.Parse(sector);
                var blockNo = int.Parse(block);

                // 書き込んではいけないアドレスか
                if (blockNo % this.sectorSize == this.prohibitedArea)
                {
                    var message = "Set Block is prohabit area.";
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new ArgumentException(message);
                }

                // ブロックアドレス取得
                var convBlockAddress = (sectorNo * this.sectorSize) + blockNo;

                // Formatted as two uppercase hex digits; an address of 256 or more gives three
                // digits.
                return convBlockAddress.ToString("X2");
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion
    }
}
