/*
 * Builds binary MC protocol request frames for a PLC, sends them over the socket connection of the
 * base class and decodes the replies. Each public read or write method checks the device name
 * against a fixed table and fills nested request objects. It then lays the bytes out behind a
 * header from CreateHeaderPacket and hands the frame to WriteReadPacket, which reads a 9-byte
 * response header, then the number of bytes that header announces, and reconnects between retries.
 * A reply whose first two bytes are not the success end code is stored in ErrorInfo and raised as
 * an exception. Inside the try blocks, any exception that is not a JigCustomException is wrapped
 * in one.
 */
#region Using

using LanteVo;
using LanteVo.Common;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

#endregion

namespace LanteVo
{
    /// <summary>
    /// PLCコマンドクラス
    /// </summary>
    class PlcCommand : SocketClientBase
    {
        #region Define

        /// <summary>
        /// 終了コードエラー応答データ
        /// </summary>
        public PlcErrorResponse ErrorInfo { get; set; }

        #endregion

        #region Override

        /// <summary>
        /// TLSプロトコル
        /// </summary>
        protected override SslProtocols SslProtocols { get; } = SslProtocols.None;

        /// <summary>
        /// 送信タイムアウト時間
        /// </summary>
        protected override int WriteTimeout => 10000;

        /// <summary>
        /// 受信タイムアウト時間
        /// </summary>
        protected override int ReadTimeout => 10000;

        /// <summary>
        /// 証明書のデータパス
        /// </summary>
        protected override string CertificateDataPath { get { return string.Empty; } }

        /// <summary>
        /// バイナリ形式で送信
        /// </summary>
        protected override DataWriteDelegate DataWrite { get { return BinaryDataWrite; } }

        /// <summary>
        /// 送信終端文字(バイナリのパケットは受信サイズ指定で読むため、文字列送受信時のみ使用)
        /// </summary>
        protected override char WriteEndChar => (char)0x0A;

        /// <summary>
        /// 受信終端文字列
        /// </summary>
        protected override string ReadEndStr => "\n";

        /// <summary>
        /// 受信バッファサイズ
        /// </summary>
        protected override int ReadBufferSize => 512;

        /// <summary>
        /// 受信タイムアウト時間
        /// </summary>
        protected override int ReceiveTimeout => 5000;

        /// <summary>
        /// リトライ回数
        /// </summary>
        private uint RetryCount { get; } = 40u;

        /// <summary>
        /// リトライ間隔
        /// </summary>
        private int RetryInterval => 500;

        #endregion

        #region Plc

        #region BulkRead

        /// <summary>
        /// 連続してビット単位でデバイスのデータを読み出します
        /// </summary>
        /// <param name="deviceNo">読み出し開始デバイスの番号</param>
        /// <param name="device">読み出すデバイス</param>
        /// <param name="devicePoints">デバイスの読み出す点数</param>
        /// <param name="writeLog">ログ記録有無</param>
        /// <returns>デバイス個数のデータ</returns>
        public async Task<short[]> BulkReadBitUnit(int deviceNo, string device, int devicePoints, bool writeLog = true)
        {
            // Reads devicePoints consecutive points starting at deviceNo and returns one short per
            // point, each taken from a half byte of the reply. Only bit devices are accepted. A
            // word device or a name missing from McProtocol's table ends in an ArgumentException,
            // which the catch below turns into a JigCustomException. The start message is logged
            // before the try block, so it is written even when validation fails.
            Message.Info.StartReadBitUnit(writeLog);

            try
            {
                // ビットデバイスか否か
                if (McProtocol.CheckBitDevice(device))
                {
                    // ビット読み込み
                    return (await BulkReadBitBinary(deviceNo, device, devicePoints, writeLog)).Data;
                }
                else if (McProtocol.CheckWordDevice(device))
                {
                    // ワードデバイスは取得できない
                    JigLogManager.Instance.SetErrorAsync("Word devices cannot be read in bit units.");
                    // Word devices are refused here; BulkReadWordUnit accepts them.
                    throw new ArgumentException("Word devices cannot be read in bit units.");
                }

                // デバイスが存在しない
                PlcLog.Instance.Error($"Unknown device :{device}.");
                // Reaching this point means the name matched neither kind. The table lookup is
                // case-sensitive, so a lower-case "m" ends here too.
                JigLogManager.Instance.SetErrorAsync($"Unknown device :{device}.");
                throw new ArgumentException($"Unknown device :{device}.");
            }
            catch (JigCustomException)
            {
                // A JigCustomException from the nested calls is rethrown as it is, so the general
                // catch below does not wrap it a second time.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped, so it reaches the caller as a
                // JigCustomException. This covers the ArgumentException thrown above and the
                // InvalidDataException from ThrowEndCodeErrorException.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 連続してワード単位でデバイスのデータを読み出します
        /// </summary>
        /// <param name="deviceNo">読み出し開始デバイスの番号</param>
        /// <param name="device">読み出すデバイス</param>
        /// <param name="devicePoints">デバイスの読み出す点数</param>
        /// <param name="writeLog">ログ記録有無</param>
        /// <returns>デバイス個数のデータ</returns>
        public async Task<short[]> BulkReadWordUnit(int deviceNo, string device, int devicePoints, bool writeLog = true)
        {
            // Reads devicePoints word points starting at deviceNo, for bit and word devices alike.
            // The length of the returned array follows the reply size, not devicePoints. A bit
            // device gives 8 entries per received byte, one per bit. A word device gives one entry
            // per two bytes. The result is null only when BulkReadWordBinary returns null.
            Message.Info.StartReadWordUnit(writeLog);

            try
            {
                // ビットデバイスまたはワードデバイスか否か
                if (McProtocol.CheckBitDevice(device) || McProtocol.CheckWordDevice(device))
                {
                    // ワード単位読み込み
                    return await BulkReadWordBinary(deviceNo, device, devicePoints, writeLog);
                }

                // デバイスが存在しない
                PlcLog.Instance.Error($"Unknown device :{device}.");
                JigLogManager.Instance.SetErrorAsync($"Unknown device :{device}.");
                // Only names missing from the device table reach this throw; both known kinds
                // returned above.
                throw new ArgumentException($"Unknown device :{device}.");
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

        #region BulkWrite

        /// <summary>
        /// 連続してワード単位でデバイスのデータを書き出します
        /// </summary>
        /// <param name="req">一括書き込みリクエストデータ</param>
        /// <param name="writeLog">ログ記録有無</param>
        public async Task BulkWriteWordDevice(BulkWriteRequest req, bool writeLog = true)
        {
            // Writes req.Data to consecutive word points starting at req.DeviceNo. Only word
            // devices are accepted; a bit device or an unknown name ends in an ArgumentException
            // that the catch below wraps. The reply must begin with the success end code.
            // Otherwise ThrowEndCodeErrorException records the code in ErrorInfo and throws.
            Message.Info.StartWriteWordUnit(writeLog);

            try
            {
                // ワードデバイスか否か
                if (McProtocol.CheckWordDevice(req.Device))
                {
                    // 変数宣言
                    byte[] dataStorage = new byte[0];

                    // Each short becomes two bytes in BitConverter's machine order, low byte first
                    // on a little-endian machine. For example, { 1, -1 } gives 01 00 FF FF. A null
                    // Data array ends in a NullReferenceException here, which the catch wraps.
                    foreach (var d in req.Data)
                    {
                        // Concat builds a new array on each pass, so dataStorage always holds
                        // every value written so far, in array order.
                        dataStorage = dataStorage.Concat(BitConverter.GetBytes(d)).ToArray();
                    }

                    // Shifting by zero leaves the enum value unchanged, and Take(2) keeps its two
                    // low bytes. On a little-endian machine BulkWrite 0x1401 goes out as 01 14 and
                    // the Word subcommand 0 as 00 00. The points field is the array length cast to
                    // short, so it is two bytes and limits one call to 32767 values.
                    var sendData = new BulkWriteSendProtocol()
                    {
                        // 送信プロトコル設定(バイナリ送信)
                        RequestData =
                        new BulkWriteSendProtocol.BulkWriteRequest
                        {
                            Command = new McProtocol.CommandBlock()
                            {
                                Command = BitConverter.GetBytes((((int)McProtocol.CommandEnum.BulkWrite) << 0)).Take(2).ToArray(),
                                SubCommand = BitConverter.GetBytes((((int)McProtocol.SubCommandEnum.Word) << 0)).Take(2).ToArray()
                            },
                            Device = new BulkWriteSendProtocol.Device()
                            {
                                DeviceNo = BitConverter.GetBytes(req.DeviceNo).Take(3).ToArray(),
                                DeviceCode = McProtocol.GetDeviceCode(req.Device),
                                DevicePoints = BitConverter.GetBytes((short)req.Data.Length),
                                Data = dataStorage
                            }
                        }
                    };

                    // データ長算出
                    var apCommonLen = McProtocol.ApplicationDataCommonDataLength;
                    // BulkWrite with Word maps to a 2-byte points field in devicePointsTable,
                    // matching the two bytes DevicePoints holds.
                    var apAddrLen = McProtocol.GetDevicePointLength(McProtocol.CommandEnum.BulkWrite, McProtocol.SubCommandEnum.Word);
                    // This 4 covers the 3-byte device number plus the 1-byte device code.
                    var apDataLen = McProtocol.ApplicationDeviceDataLengh;
                    // The data size is counted in bytes, two per written value.
                    var apDataSize = dataStorage.Length;

                    // The length counts every byte after the length field itself. That is timer,
                    // command and subcommand (6), the data bytes, device number and code (4), and
                    // the points field (2). Writing three words gives 6 + 6 + 4 + 2 = 18, stored
                    // as 12 00.
                    sendData.RequestData.DataLength = BitConverter.GetBytes(apCommonLen + apDataSize + apDataLen + apAddrLen).Take(2).ToArray();

                    // 送信パケット作成
                    var packets = new List<byte>();
                    // Frame order is the header from CreateHeaderPacket, which ends with timer,
                    // command and subcommand, then device number, device code, points and data.
                    // This order must match the sum placed in DataLength above.
                    packets.AddRange(CreateHeaderPacket(sendData.RequestData));
                    packets.AddRange(sendData.RequestData.Device.DeviceNo);
                    // The device code is one byte, wrapped in an array so AddRange can append it.
                    packets.AddRange(new[] { sendData.RequestData.Device.DeviceCode });
                    packets.AddRange(sendData.RequestData.Device.DevicePoints);
                    // The data bytes are appended from dataStorage, the same array stored in the
                    // request object.
                    packets.AddRange(dataStorage);

                    // 送受信
                    var resData = await WriteReadPacket(packets.ToArray(), writeLog);

                    // 正常でない場合は例外
                    if (BitConverter.ToUInt16(resData.Take(2).ToArray(), 0) != (int)EndCodeEnum.Success)
                    {
                        // The first two bytes of the body are the end code, read low byte first.
                        // ThrowEndCodeErrorException always throws, so execution never passes this
                        // call.
                        ThrowEndCodeErrorException(resData);
                    }
                    // Success ends the method here, so the checks for bit and unknown devices
                    // below run only for non-word names.
                    return;
                }
                else if (McProtocol.CheckBitDevice(req.Device))
                {
                    // ビットデバイスは書き込めない
                    JigLogManager.Instance.SetErrorAsync("Bit devices cannot be write in bulk word units.");
                    // Bit devices are refused for consecutive word writes; RandomWriteBitUnits
                    // writes bit devices point by point instead.
                    throw new ArgumentException("Bit devices cannot be read in bulk word units.");
                }

                // デバイスが存在しない
                PlcLog.Instance.Error($"Unknown device :{req.Device}.");
                JigLogManager.Instance.SetErrorAsync($"Unknown device :{req.Device}.");
                // Only names missing from the table reach this point.
                throw new ArgumentException($"Unknown device :{req.Device}.");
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

        #region RandomWrite

        /// <summary>
        /// ランダムに複数のビットデバイスにデータを書き出します
        /// </summary>
        /// <param name="deviceData">ビットデバイス番号とデータ</param>
        /// <param name="writeLog">ログ記録有無</param>
        public async Task RandomWriteBitUnits(List<BitRandomWriteRequest> deviceData, bool writeLog = true)
        {
            // Writes each entry of deviceData to its own bit point in one request. Every entry
            // must name a bit device, and the first that does not stops the call with an
            // ArgumentException before anything is sent. An empty list still sends a request with
            // a point count of 0. A null list throws in the foreach, and the catch wraps it.
            Message.Info.StartRandomWriteBitUnit(writeLog);

            try
            {
                // 変数宣言
                var devices = new List<RandomWriteBitSendProtocol.Device>();
                var device = new RandomWriteBitSendProtocol.Device();

                foreach (var data in deviceData)
                {
                    if (!McProtocol.CheckBitDevice(data.Device))
                    {
                        // The same text goes to both logs before the throw, so the name that
                        // failed is recorded even if the caller discards the exception.
                        JigLogManager.Instance.SetErrorAsync(data.Device + " is not a bit device.");
                        PlcLog.Instance.Error(data.Device + " is not a bit device.");
                        throw new ArgumentException(data.Device + " is not a bit device.");
                    }

                    // A fresh Device for each entry keeps the list items separate, each with its
                    // own number, code and data.
                    device = new RandomWriteBitSendProtocol.Device();
                    // Only three bytes of the device number are kept, so it must lie in 0 to
                    // 16777215. On a little-endian machine 100 becomes 64 00 00, and a negative
                    // number keeps its low bytes, so -1 becomes FF FF FF.
                    device.DeviceNo = BitConverter.GetBytes(data.DeviceNo).Take(3).ToArray();
                    // Names are already checked above, so GetDeviceCode finds a real code here
                    // rather than the Unknown fallback of 0.
                    device.DeviceCode = McProtocol.GetDeviceCode(data.Device);
                    // A set bit is sent as 0x01 and a cleared bit as 0x00, one byte per device, as
                    // the byte cast in the packet loop below shows.
                    device.Data = data.Data ? (short)0x01 : (short)0x00;
                    devices.Add(device);
                }

                // The subcommand here is Bit (1), sent as 01 00. DevicePoints keeps only the low
                // byte of the list count, so the list must hold fewer than 256 entries; 256
                // entries would be sent as a count of 0.
                var sendData = new RandomWriteBitSendProtocol()
                {
                    // 送信プロトコル設定(バイナリ送信)
                    RequestData =
                    new RandomWriteBitSendProtocol.RandomWriteBitRequest
                    {
                        Command = new McProtocol.CommandBlock()
                        {
                            Command = BitConverter.GetBytes((((int)McProtocol.CommandEnum.RandomWrite) << 0)).Take(2).ToArray(),
                            SubCommand = BitConverter.GetBytes((((int)McProtocol.SubCommandEnum.Bit) << 0)).Take(2).ToArray(),
                        },
                        DevicePoints = BitConverter.GetBytes(deviceData.Count).First(),
                        Device = devices
                    }
                };

                // データ長算出
                var apCommonLen = McProtocol.ApplicationDataCommonDataLength;
                // RandomWrite with Bit maps to a 1-byte points field, matching the single count
                // byte added right after the header.
                var apAddrLen = McProtocol.GetDevicePointLength(McProtocol.CommandEnum.RandomWrite, McProtocol.SubCommandEnum.Bit);
                // Each entry takes five bytes: device number 3, device code 1 and one data byte.
                // Two entries give 6 + 10 + 1 = 17 as the data length.
                var apDataLen = deviceData.Count * McProtocol.ApplicationDeviceBitWriteDataLengh;

                sendData.RequestData.DataLength = BitConverter.GetBytes(apCommonLen + apDataLen + apAddrLen).Take(2).ToArray();

                // 送信パケット作成
                var packets = new List<byte>();
                // After the header comes the count byte. Then each entry follows in list order as
                // device number, code and data byte, the same five bytes counted above.
                packets.AddRange(CreateHeaderPacket(sendData.RequestData));
                packets.AddRange(new[] { sendData.RequestData.DevicePoints });

                foreach (var d in sendData.RequestData.Device)
                {
                    packets.AddRange(d.DeviceNo);
                    packets.AddRange(new[] { d.DeviceCode });
                    // Casting the short to byte keeps only the low byte, which is 0x01 or 0x00.
                    packets.AddRange(new[] { ((byte)d.Data) });
                }

                // 送受信
                var resData = await WriteReadPacket(packets.ToArray(), writeLog);

                // 正常でない場合は例外
                if (BitConverter.ToUInt16(resData.Take(2).ToArray(), 0) != (int)EndCodeEnum.Success)
                {
                    ThrowEndCodeErrorException(resData);
                    return;
                }
            }
            catch (JigCustomException)
            {
                // JigCustomException passes through unchanged; the general catch below wraps
                // everything else.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ランダムに複数のワード/2ワード単位デバイスにデータを書き出します
        /// </summary>
        /// <param name="wordData">ワードデバイス番号とデータ</param>
        /// <param name="dWordData">2ワードデバイス番号とデータ</param>
        /// <param name="writeLog">ログ記録有無</param>
        public async Task RandomWriteWordUnits(List<WordRamdonWriteRequest> wordData, List<DWordRamdonWriteRequest> dWordData, bool writeLog = true)
        {
            // Writes single-word and double-word values to arbitrary points in one request.
            // Entries in either list may name bit or word devices. The first unknown name raises
            // an ArgumentException before anything is sent. Either list may be empty, giving a
            // count of 0, but a null list throws in its foreach and the catch wraps that.
            Message.Info.StartRandomWriteWordUnit(writeLog);

            try
            {
                // 変数宣言
                var wDevices = new List<RandomWriteWordSendProtocol.WordDevice>();
                var dwDevices = new List<RandomWriteWordSendProtocol.DWordDevice>();
                // These initial instances are replaced for every entry below, so no two list items
                // share an object.
                var wDevice = new RandomWriteWordSendProtocol.WordDevice();
                var dwDevice = new RandomWriteWordSendProtocol.DWordDevice();

                foreach (var data in wordData)
                {
                    // Bit and word devices are both accepted; only the kind lookup has to succeed.
                    if (McProtocol.CheckBitDevice(data.Device) || McProtocol.CheckWordDevice(data.Device))
                    {
                        wDevice = new RandomWriteWordSendProtocol.WordDevice();
                        // As in the other write methods, only three bytes of the device number are
                        // kept.
                        wDevice.DeviceNo = BitConverter.GetBytes(data.DeviceNo).Take(3).ToArray();
                        wDevice.DeviceCode = McProtocol.GetDeviceCode(data.Device);
                        wDevice.WordData = data.Data;
                        wDevices.Add(wDevice);
                    }
                    else
                    {
                        // デバイスが存在しない
                        PlcLog.Instance.Error($"Unknown device :{data.Device}.");
                        JigLogManager.Instance.SetErrorAsync($"Unknown device :{data.Device}.");
                        throw new ArgumentException($"Unknown device :{data.Device}.");
                    }
                }

                // Double-word entries get the same check and the same encoding of number and code,
                // but hold an int value.
                foreach (var data in dWordData)
                {
                    if (McProtocol.CheckBitDevice(data.Device) || McProtocol.CheckWordDevice(data.Device))
                    {
                        dwDevice = new RandomWriteWordSendProtocol.DWordDevice();
                        dwDevice.DeviceNo = BitConverter.GetBytes(data.DeviceNo).Take(3).ToArray();
                        dwDevice.DeviceCode = McProtocol.GetDeviceCode(data.Device);
                        dwDevice.DWordData = data.Data;
                        dwDevices.Add(dwDevice);
                    }
                    else
                    {
                        // デバイスが存在しない
                        PlcLog.Instance.Error($"Unknown device :{data.Device}.");
                        JigLogManager.Instance.SetErrorAsync($"Unknown device :{data.Device}.");
                        throw new ArgumentException($"Unknown device :{data.Device}.");
                    }
                }

                // WordPoints and DWordPoints each keep only the low byte of their list count, so
                // each list must hold fewer than 256 entries. The subcommand is Word (0).
                var sendData = new RandomWriteWordSendProtocol()
                {
                    // 送信プロトコル設定(バイナリ送信)
                    RequestData =
                    new RandomWriteWordSendProtocol.RandomWriteWordRequest
                    {
                        Command = new McProtocol.CommandBlock()
                        {
                            Command = BitConverter.GetBytes((((int)McProtocol.CommandEnum.RandomWrite) << 0)).Take(2).ToArray(),
                            SubCommand = BitConverter.GetBytes((((int)McProtocol.SubCommandEnum.Word) << 0)).Take(2).ToArray(),
                        },
                        WordPoints = BitConverter.GetBytes(wDevices.Count).First(),
                        DWordPoints = BitConverter.GetBytes(dwDevices.Count).First(),
                        WDevice = wDevices,
                        DWDevice = dwDevices
                    }
                };

                // データ長算出
                var apCommonLen = McProtocol.ApplicationDataCommonDataLength;
                // RandomWrite with Word maps to 2 in devicePointsTable, covering the two one-byte
                // counts WordPoints and DWordPoints.
                var apAddrLen = McProtocol.GetDevicePointLength(McProtocol.CommandEnum.RandomWrite, McProtocol.SubCommandEnum.Word);
                // A word entry is device number 3, code 1 and 2 data bytes, 6 in all; a
                // double-word entry has 4 data bytes, 8 in all.
                var apWordDataLen = wDevices.Count * McProtocol.ApplicationDeviceWordWriteDataLengh;
                var apDWordDataLen = dwDevices.Count * McProtocol.ApplicationDeviceDWordWriteDataLengh;

                // One word and one double word give 6 + 6 + 8 + 2 = 22 bytes after the length
                // field.
                sendData.RequestData.DataLength = BitConverter.GetBytes(apCommonLen + apWordDataLen + apDWordDataLen + apAddrLen).Take(2).ToArray();

                // 送信パケット作成
                var packets = new List<byte>();
                // Both counts go right after the header, then all word entries, then all
                // double-word entries, each group in the caller's list order. The receiver splits
                // the entries by these two counts, so the counts must describe the groups that
                // follow.
                packets.AddRange(CreateHeaderPacket(sendData.RequestData));
                packets.AddRange(new[] { sendData.RequestData.WordPoints });
                packets.AddRange(new[] { sendData.RequestData.DWordPoints });

                foreach (var d in sendData.RequestData.WDevice)
                {
                    packets.AddRange(d.DeviceNo);
                    packets.AddRange(new[] { d.DeviceCode });
                    // The short value becomes two bytes, low byte first on a little-endian
                    // machine.
                    packets.AddRange(BitConverter.GetBytes(d.WordData).ToArray());
                }

                foreach (var d in sendData.RequestData.DWDevice)
                {
                    packets.AddRange(d.DeviceNo);
                    packets.AddRange(new[] { d.DeviceCode });
                    // The int value becomes four bytes; on a little-endian machine 0x00012345 goes
                    // out as 45 23 01 00.
                    packets.AddRange(BitConverter.GetBytes(d.DWordData).ToArray());
                }

                // 送受信
                var resData = await WriteReadPacket(packets.ToArray(), writeLog);

                // 正常でない場合は例外
                if (BitConverter.ToUInt16(resData.Take(2).ToArray(), 0) != (int)EndCodeEnum.Success)
                {
                    // A failing end code is stored in ErrorInfo and thrown here, exactly as in the
                    // other write methods.
                    ThrowEndCodeErrorException(resData);
                    return;
                }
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

        #endregion

        #region BulkRead

        /// <summary>
        /// 続けて指定デバイスの値を読み込む
        /// </summary>
        /// <param name="device">デバイス情報</param>
        /// <param name="devicePoints">デバイスポイント</param>
        /// <param name="writeLog">ログ記録有無</param>
        /// <returns>読み込みデータ</returns>
        private async Task<PlcCommandResponse> BulkReadBitBinary(int deviceNo, string device, int devicePoints, bool writeLog = true)
        {
            // Reads bit points with the Bit subcommand and unpacks the reply, which carries two
            // points per byte. When the reply holds data, Data has exactly devicePoints entries,
            // and any point past the received half bytes stays 0. EndCode is set only in that
            // case.
            Message.Info.StartBulkReadBit(writeLog);

            try
            {
                // ビットデバイス以外は失敗
                if (!McProtocol.CheckBitDevice(device))
                {
                    // Only bit devices are read with the Bit subcommand here; anything else is
                    // refused before a frame is built.
                    PlcLog.Instance.Error(device + " is not a bit device.");
                    throw new ArgumentException(device + " is not a bit device.");
                }

                // Binary読み込み
                var resData = await BulkReadBinary(deviceNo, device, devicePoints, McProtocol.SubCommandEnum.Bit, writeLog);

                // A new response object starts with Data null and EndCode 0. That is what is
                // returned if no data came back.
                PlcCommandResponse res = new PlcCommandResponse();

                if (resData.Data != null)
                {
                    // Two slots per received byte: a reply of 2 data bytes yields 4 slots.
                    int[] tmpData = new int[resData.Data.Length * 2];
                    int count = 0;

                    foreach (var b in resData.Data)
                    {
                        // ビット情報は1バイトで2bit分のデータが含まれている
                        tmpData[count++] = (b >> 4) & 0x0F;
                        // The high half byte is taken first: byte 0x10 gives 1 then 0, and byte
                        // 0x01 gives 0 then 1.
                        tmpData[count++] = (b >> 0) & 0x0F;
                    }

                    // The result is trimmed to devicePoints. Reading 3 points returns 2 bytes,
                    // which make 4 half bytes, and only the first 3 are copied.
                    res.Data = new short[devicePoints];
                    for (int i = 0; i < devicePoints && i < tmpData.Length; i++)
                    {
                        res.Data[i] = (short)tmpData[i];
                    }

                    // 正常終了判定
                    res.EndCode = BitConverter.ToUInt16(resData.EndCode, 0);
                }

                // EndCode was read from the two end code bytes kept by BulkReadBinary, low byte
                // first. It is always the success value here, because failures throw earlier.
                return res;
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
        /// 続けて指定デバイスの値を読み込む
        /// </summary>
        /// <param name="device">デバイス情報</param>
        /// <param name="devicePoints">デバイスポイント</param>
        /// <param name="writeLog">ログ記録有無</param>
        /// <returns>読み込みデータ</returns>
        private async Task<short[]> BulkReadWordBinary(int deviceNo, string device, int devicePoints, bool writeLog = true)
        {
            // Reads word points with the Word subcommand and converts the raw reply to shorts
            // according to the device kind. A name that is neither kind gives an empty array,
            // since neither branch runs.
            Message.Info.StartBulkReadWord(writeLog);

            try
            {
                // Binary読み込み
                var resData = await BulkReadBinary(deviceNo, device, devicePoints, McProtocol.SubCommandEnum.Word, writeLog);

                // 受信データがあるか否か
                if (resData.Data != null)
                {
                    // 戻り値をshortに変換
                    var ret = new List<short>();

                    // For a bit device each byte is spread into 8 points, lowest bit first: 0x05
                    // gives 1, 0, 1, 0, 0, 0, 0, 0.
                    if (McProtocol.CheckBitDevice(device))
                    {
                        foreach (var d in resData.Data)
                        {
                            for (int i = 0; i < 8; i++)
                            {
                                ret.Add((short)((d >> i) & 1));
                            }
                        }
                    }
                    else if (McProtocol.CheckWordDevice(device))
                    {
                        // For a word device each pair of bytes forms one value, low byte first, so
                        // 34 12 gives 0x1234. The loop expects an even byte count. With an odd
                        // count the read past the end throws, and the catch wraps it.
                        for (int i = 0; i < resData.Data.Length; i += 2)
                        {
                            // Values of 0x8000 and above become negative after the cast to short;
                            // FF FF gives -1.
                            ret.Add((short)(resData.Data[i] | (resData.Data[i + 1] << 8)));
                        }
                    }

                    return ret.ToArray();
                }

                // Null is returned when no data came back, and BulkReadWordUnit passes it on
                // unchanged.
                return null;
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
        /// 続けて指定デバイスの値を読み込む
        /// </summary>
        /// <param name="device">デバイス情報</param>
        /// <param name="devicePoints">デバイスポイント</param>
        /// <param name="subCommand">デバイス指定子</param>
        /// <returns>読み込みデータ</returns>
        private async Task<BulkReadRecieveProtocol> BulkReadBinary(int devieNo, string device, int devicePoints, McProtocol.SubCommandEnum subCommand, bool writeLog = true)
        {
            // Sends one bulk read request and splits the reply into the 2-byte end code and the
            // data behind it. A success end code with no data after it is treated as an error. A
            // failing end code goes to ThrowEndCodeErrorException.
            try
            {
                // 送信プロトコル設定
                var sendData = CreateBulkReadBinary(devieNo, device, devicePoints, subCommand);

                // 送信パケット作成
                var packets = new List<byte>();
                // Unlike the write frames, a read frame ends after the points field; no data bytes
                // follow.
                packets.AddRange(CreateHeaderPacket(sendData.RequestData));
                packets.AddRange(sendData.RequestData.Device.DeviceNo);
                packets.AddRange(new[] { sendData.RequestData.Device.DeviceCode });
                packets.AddRange(sendData.RequestData.Device.DevicePoints);

                // 送受信
                var resData = await WriteReadPacket(packets.ToArray(), writeLog);

                // 正常か否か
                if (BitConverter.ToUInt16(resData.Take(2).ToArray(), 0) == (int)EndCodeEnum.Success)
                {
                    // 不正なデータを受信したか否か
                    int resDataSize = resData.Length - 2;

                    // resData excludes the 9-byte header, so its first two bytes are the end code.
                    // A reply of just those two bytes gives a size of 0 and is refused.
                    if (resDataSize <= 0)
                    {
                        // 変数宣言
                        string exceptionMsg = "There is no read data.";
                        // The message goes to both logs before the exception, which the catch
                        // below wraps.
                        JigLogManager.Instance.SetErrorAsync(exceptionMsg);
                        PlcLog.Instance.Error(exceptionMsg);
                        throw new ArgumentException(exceptionMsg);
                    }

                    // 終了コードは解析不要
                    var data = new BulkReadRecieveProtocol()
                    {
                        EndCode = resData.Take(2).ToArray(),
                        Data = new byte[resDataSize]
                    };

                    // 受信データ
                    Buffer.BlockCopy(resData, 2, data.Data, 0, resDataSize);

                    // Data holds only the bytes after the end code, copied from offset 2, so
                    // callers index it from 0.
                    return data;
                }

                // ThrowEndCodeErrorException always throws, so the null below is never returned
                // after it.
                ThrowEndCodeErrorException(resData);

                return null;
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
        /// 一括読み込み送信データを作成する
        /// </summary>
        /// <param name="devieNo">読み込み開始デバイス番号</param>
        /// <param name="device">デバイス</param>
        /// <param name="devicePoints">読み込み点数</param>
        /// <param name="subCommand">サブコマンド</param>
        /// <returns>一括読み込み送信データ</returns>
        private BulkReadSendProtocol CreateBulkReadBinary(int devieNo, string device, int devicePoints, McProtocol.SubCommandEnum subCommand)
        {
            // Builds the bulk read request object without sending it. The points field size comes
            // from devicePointsTable, which gives 2 for both subcommands. The same value sets how
            // many bytes of devicePoints are kept and is added to DataLength, so the two stay in
            // step.
            try
            {
                // サブコマンドによって返却値が異なる
                int devicePointDataSize = McProtocol.GetDevicePointLength(McProtocol.CommandEnum.BulkRead, subCommand);

                // With a 2-byte points field, only the low two bytes of devicePoints are kept, so
                // counts above 65535 cannot be expressed.
                var sendData = new BulkReadSendProtocol();

                // 送信プロトコル設定
                sendData.RequestData = new BulkReadSendProtocol.BuldReadRequest
                {
                    Command = new McProtocol.CommandBlock()
                    {
                        // 送信方法指定(Binary)
                        Command = BitConverter.GetBytes((((int)McProtocol.CommandEnum.BulkRead) << 0)).Take(2).ToArray(),
                        // サブコマンド(Bit/Word指定)
                        SubCommand = BitConverter.GetBytes((((int)subCommand) << 0)).Take(2).ToArray()
                    },
                    Device = new BulkReadSendProtocol.Device()
                    {
                        // デバイスNo
                        DeviceNo = BitConverter.GetBytes(devieNo).Take(3).ToArray(),
                        // デバイスコード
                        DeviceCode = McProtocol.GetDeviceCode(device),
                        // 読み込みデータ数
                        DevicePoints = BitConverter.GetBytes(devicePoints).Take(devicePointDataSize).ToArray()
                    }
                };

                // データ長算出
                var addrLen = McProtocol.ApplicationDataCommonDataLength;
                // Device number plus device code, 4 bytes; the points field is added separately
                // below.
                var dataLen = McProtocol.ApplicationDeviceDataLengh;

                // For a read this is 6 + 4 + 2 = 12 bytes, stored as 0C 00.
                sendData.RequestData.DataLength = BitConverter.GetBytes(addrLen + dataLen + devicePointDataSize).Take(2).ToArray();

                return sendData;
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
        /// 送信パケットを作成する
        /// </summary>
        /// <param name="header">アプリケーション要求ヘッダー</param>
        /// <returns>アプリケーションヘッダーのバイト配列</returns>
        private byte[] CreateHeaderPacket(McProtocol.ApplicationRequest header)
        {
            // Lays out the request header fields in a fixed order. The order is subheader, network
            // number, PC number, unit I/O number, station number, data length, timer, command and
            // subcommand. DataLength must be set before this call. A null array there makes
            // AddRange throw, and the catch wraps it.
            var packets = new List<byte>();

            try
            {
                // アプリケーションヘッダー作成
                packets.AddRange(header.SubHeader);
                packets.AddRange(new[] { header.NetworkNo });
                packets.AddRange(new[] { header.PcNo });
                // UnitIoNo is the reversed byte form of its hex text, so its bytes go out in the
                // opposite order from how the text reads.
                packets.AddRange(header.UnitIoNo);
                packets.AddRange(new[] { header.UnitStationNo });
                // The two length bytes computed by the caller sit here, just before the timer, and
                // count everything that follows them.
                packets.AddRange(header.DataLength);
                // The timer is 0x000C as two bytes, 0C 00 on a little-endian machine. Timer,
                // command and subcommand are the 6 bytes counted by
                // ApplicationDataCommonDataLength.
                packets.AddRange(header.Command.Timer);
                packets.AddRange(header.Command.Command);
                packets.AddRange(header.Command.SubCommand);

                return packets.ToArray();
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
        /// 送受信処理
        /// </summary>
        /// <param name="sendPacket">送信パケット</param>
        /// <returns>受信データ</returns>
        private async Task<byte[]> WriteReadPacket(byte[] sendPacket, bool writeLog = true)
        {
            // Assigned inside the retry delegate, so the caller gets the body from the latest
            // attempt that reached the data read.
            byte[] resData = null;

            try
            {
                // Runs send and receive inside JigRetryExecutor with RetryCount, which is 40, as
                // the count. Inside the delegate the frame is logged and written, the 9-byte
                // response header is read, and its last two bytes give the body length. The final
                // delegate logs a retry, reconnects through PlcReconnect and returns true.
                await JigRetryExecutor.RetryCountDesignationErrorExAsync(async () =>
                {
                    // 送信パケット出力　
                    Message.Info.SendPacket(sendPacket, writeLog);

                    // パケットデータ送信
                    await DataWriteAsync(sendPacket);

                    // 受信ヘッダデータを読み込みデータを分解
                    var resHeader = await DataReadBinaryAsync(McProtocol.ApplicationHeaderLen);

                    // レスポンスのデータ長を取得
                    var resDataLength = BitConverter.ToInt16(resHeader.Skip(McProtocol.ApplicationHeaderLen - 2).ToArray(), 0);

                    // 受信ヘッダ出力　
                    Message.Info.ReceiveHeader(resHeader, writeLog);

                    // 受信デバイス点数出力　
                    Message.Info.ReceiveDataLength(resDataLength, writeLog);

                    // 受信デバイス点数エラーチェック
                    if (resDataLength < (int)McProtocol.ApplicationDataCommonDataLength - 4)
                    {
                        // 変数宣言
                        string exceptionMsg = "Response data length error.";
                        // The announced length must be at least 6 - 4 = 2, room for the end code.
                        // A smaller value throws here, inside the retried delegate.
                        JigLogManager.Instance.SetErrorAsync(exceptionMsg);
                        PlcLog.Instance.Error(exceptionMsg);
                        throw new ArgumentException(exceptionMsg);
                    }

                    // デバイスデータを読み込み
                    var data = await DataReadBinaryAsync(resDataLength);

                    // The body read here, end code included, is what callers receive; the header
                    // is not part of it.
                    resData = data;

                    // 受信データ
                    Message.Info.ReceiveData(resData, writeLog);

                    // 受信データ数が違う
                    if (resData.Length != resDataLength)
                    {
                        // 変数宣言
                        string exceptionMsg = "Response data length error. Response data length : " + resDataLength + ", data length : " + resData.Length;
                        // The read returned a different number of bytes than the header announced,
                        // for example 10 bytes when 12 were expected.
                        JigLogManager.Instance.SetErrorAsync(exceptionMsg);
                        PlcLog.Instance.Error(exceptionMsg);
                        throw new ArgumentException(exceptionMsg);
                    }

                    return;
                }, (ex) =>
                {
                    throw ex;
                },
                async (ex) =>
                {
                    JigLogManager.Instance.SetInfoAsync($"Write/Read Retry");
                    // PlcReconnect catches every exception from its own steps and logs it as a
                    // warning, so a failed reconnect does not throw out of this delegate.
                    await PlcReconnect();
                    return true;
                }, RetryCount);

                // The header is not returned; callers start reading at the end code.
                return resData;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Anything that leaves the retry executor as a non-JigCustomException is wrapped
                // here, like every other method in this class.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// PLCを再接続する
        /// </summary>
        private async Task PlcReconnect()
        {
            // Drops the connection, waits RetryInterval (500 ms), then connects again to the
            // address and port from JigFactoryIni.NetworkSettings.Plc. Any exception from these
            // steps is logged as a warning and not rethrown. The next attempt then runs on
            // whatever connection state is left.
            try
            {
                // 切断処理
                JigLogManager.Instance.SetInfoAsync($"Retry Reconnect Start.");
                // Disconnecting first means Connect below starts from a closed connection rather
                // than the one whose exchange just failed.
                Disconnect();

                // 一定時間待機
                JigLogManager.Instance.SetDebugAsync($"Wait Retry Interval {RetryInterval}msec.");
                await Task.Delay(RetryInterval);

                // 再接続処理
                var plc = JigFactoryIni.NetworkSettings.Plc;

                // The address and port are read from the settings at reconnect time rather than
                // kept in this class.
                var ip = plc.Ip;
                var port = plc.Port;
                await Connect(ip, port, true);

                // This info line is written only when every step above succeeded; otherwise the
                // warning in the catch is written instead.
                JigLogManager.Instance.SetInfoAsync($"Retry Reconnect End.");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetWarnAsync($"Retry Connect Error occurs. Detail:{ex.Message}");
            }
        }

        /// <summary>
        /// パケットエラーレスポンスを返却
        /// </summary>
        /// <param name="resData">受信データ</param>
        private void ThrowEndCodeErrorException(byte[] resData)
        {
            // 終了コードの異常処理
            ErrorInfo = new PlcErrorResponse()
            {
                EndCode = BitConverter.ToUInt16(resData.Take(2).ToArray(), 0),
                ErrorInfo = resData.Skip(2).ToArray()
            };

            // 変数宣言
            var exceptionMsg = $"End code error. [{ErrorInfo.EndCode.ToString("X4").ToUpper()}]";
            // ErrorInfo above keeps the end code and the bytes after it, so a caller that catches
            // the exception can read the detail. Each failing call overwrites it, and nothing in
            // this class clears it. The message shows the code as four hex digits, for example
            // 0x1234 as [1234].
            JigLogManager.Instance.SetErrorAsync(exceptionMsg);
            // InvalidDataException is not a JigCustomException, so the calling method's general
            // catch wraps it.
            throw new InvalidDataException(exceptionMsg);
        }

        #endregion Private Method

        #region define

        #region Response

        /// <summary>
        /// 一括書き込みリクエストデータ
        /// </summary>
        public class BulkWriteRequest
        {
            /// <summary>
            /// 開始デバイス番号
            /// </summary>
            public int DeviceNo { get; set; }
            /// <summary>
            /// デバイス
            /// </summary>
            public string Device { get; set; }
            /// <summary>
            /// 書き込みデータ
            /// </summary>
            public short[] Data { get; set; }
        }

        /// <summary>
        /// ビットランダム書き込み用デバイス情報
        /// </summary>
        public class BitRandomWriteRequest
        {
            /// <summary>
            /// 開始デバイス番号
            /// </summary>
            public int DeviceNo { get; set; }
            /// <summary>
            /// デバイス
            /// </summary>
            public string Device { get; set; }
            /// <summary>
            /// 書き込みデータ
            /// </summary>
            public bool Data { get; set; }
        }

        /// <summary>
        /// ワードランダム書き込み用デバイス情報
        /// </summary>
        public class WordRamdonWriteRequest
        {
            /// <summary>
            /// 開始デバイス番号
            /// </summary>
            public int DeviceNo { get; set; }
            /// <summary>
            /// デバイス
            /// </summary>
            public string Device { get; set; }
            /// <summary>
            /// 書き込みデータ
            /// </summary>
            public short Data { get; set; }
        }

        /// <summary>
        /// ダブルワードランダム書き込み用デバイス情報
        /// </summary>
        public class DWordRamdonWriteRequest
        {
            /// <summary>
            /// 開始デバイス番号
            /// </summary>
            public int DeviceNo { get; set; }
            /// <summary>
            /// デバイス
            /// </summary>
            public string Device { get; set; }
            /// <summary>
            /// 書き込みデータ
            /// </summary>
            public int Data { get; set; }
        }

        /// <summary>
        /// PLCレスポンス
        /// </summary>
        public class PlcCommandResponse
        {
            /// <summary>
            /// 終了コード
            /// </summary>
            public int EndCode { get; set; }

            /// <summary>
            /// レスポンスデータ
            /// </summary>
            public short[] Data { get; set; }
        }

        /// <summary>
        /// PLCエラーレスポンス
        /// </summary>
        public class PlcErrorResponse
        {
            /// <summary>
            /// 終了コード
            /// </summary>
            public int EndCode { get; set; }

            /// <summary>
            /// エラー情報
            /// </summary>
            public byte[] ErrorInfo { get; set; }
        }

        /// <summary>
        /// 終了コード
        /// </summary>
        public enum EndCodeEnum
        {
            /// <summary>正常終了</summary>
            Success = 0x00,
            /// <summary>ヘッダエラー</summary>
            HeaderError = 0x50,
            /// <summary>ネットワーク番号エラー</summary>
            NetworkNoError = 0x4A00,
            /// <summary>PC番号エラー</summary>
            PcIoNoError = 0x4B00,
            /// <summary>デバイスコード不正(ASCIIコード)</summary>
            UnknownDeviceCodeAsc = 0xC050,
            /// <summary>データ長エラー(ASCIIコード)</summary>
            DataLengthErrorAsc = 0xC058,
            /// <summary>コマンドエラー</summary>
            CommandError = 0xC059,
            /// <summary>デバイスコード不正(バイナリコード)</summary>
            UnknownDeviceCodeBin = 0xC05B,
            /// <summary>データ長エラー(バイナリコード)</summary>
            DataLengthErrorBin = 0xC061,
            /// <summary>デバイス番号範囲外エラー</summary>
            DeivceNoOutOfRange = 0xC056,
            /// <summary>デバイス点数範囲内/外指定エラー</summary>
            DevicePointsOutOfRange = 0xC051,
            /// <summary>デバイス種類相違エラー</summary>
            DeviceKindMismatchError = 0xC05C,
            /// <summary>デバイス点数の過小指定による通信エラー</summary>
            DeivicePonitsNoneError = 0x4080
        }

        #endregion

        #region McProtocol

        /// <summary>
        /// MCプロトコル
        /// </summary>
        protected class McProtocol
        {
            /// <summary>
            /// アプリケーション共通ヘッダーバイト数
            /// </summary>
            public static int ApplicationHeaderLen => 9;
            /// <summary>
            /// 共通データ長
            /// </summary>
            public static int ApplicationDataCommonDataLength => 6;
            /// <summary>
            /// デバイスデータ長
            /// </summary>
            public static int ApplicationDeviceDataLengh => 4;
            /// <summary>
            /// デバイスデータ長(ビット1点書き込み時のみ利用)
            /// </summary>
            public static int ApplicationDeviceBitWriteDataLengh => ApplicationDeviceDataLengh + 1;
            /// <summary>
            /// デバイスデータ長(ワード1点書き込み時のみ利用)
            /// </summary>
            public static int ApplicationDeviceWordWriteDataLengh => ApplicationDeviceDataLengh + 2;
            /// <summary>
            /// デバイスデータ長(ダブルワード1点書き込み時のみ利用)
            /// </summary>
            public static int ApplicationDeviceDWordWriteDataLengh => ApplicationDeviceDataLengh + 4;
            /// <summary>
            /// サブコマンド
            /// </summary>
            public enum SubCommandEnum
            {
                /// <summary>
                /// Without explicit values Word is 0 and Bit is 1. These numbers go out as the two
                /// subcommand bytes, 00 00 or 01 00.
                /// </summary>
                Word,
                Bit
            }

            /// <summary>
            /// コマンド
            /// </summary>
            public enum CommandEnum
            {
                /// <summary>
                /// Each command value is sent as two bytes, low byte first on a little-endian
                /// machine, so BulkRead 0x0401 goes out as 01 04.
                /// </summary>
                BulkRead = 0x0401,
                RandomRead = 0x0403,
                BulkWrite = 0x1401,
                RandomWrite = 0x1402
            }
            /// <summary>
            /// デバイスコード
            /// </summary>
            public enum DeviceCodeEnum
            {
                /// <summary>
                /// GetDeviceCode sends the low byte of these values. Unknown (0) is what an
                /// unlisted name yields.
                /// </summary>
                Unknown = 0x00,
                Relay = 0x9C,
                LinkRelay = 0xA0,
                InternalRelay = 0x90,
                LatchRelay = 0x92,
                ControlRelay = 0x91,
                ControlMemory = 0xA9,
                DataMemory = 0xA8,
                LinkRegister = 0xB4,
                LinkSpecialRegister = 0xB5,
                Timer = 0xC2,
                ContactTimer = 0xC1,
                Counter = 0xC5,
                ContactCounter = 0xC4,
            }
            /// <summary>
            /// コマンドブロック
            /// </summary>
            public class CommandBlock
            {
                /// <summary>
                /// タイマ
                /// </summary>
                public byte[] Timer => BitConverter.GetBytes((int)0x000C).Take(2).ToArray();
                /// <summary>
                /// コマンド
                /// </summary>
                public byte[] Command { get; set; }
                /// <summary>
                /// サブコマンド
                /// </summary>
                public byte[] SubCommand { get; set; }
            }

            /// <summary>
            /// Size in bytes of the points field for each command and subcommand pair. Every pair
            /// of the two enums has an entry. Only the bit random write uses a single byte,
            /// matching its one count byte in the frame. The word random write's 2 covers its two
            /// one-byte counts.
            /// </summary>
            static Dictionary<Tuple<CommandEnum, SubCommandEnum>, int> devicePointsTable = new Dictionary<Tuple<CommandEnum, SubCommandEnum>, int>
            {
                {Tuple.Create(CommandEnum.BulkRead,     SubCommandEnum.Word),   2},
                {Tuple.Create(CommandEnum.BulkRead,     SubCommandEnum.Bit),    2},
                {Tuple.Create(CommandEnum.RandomRead,   SubCommandEnum.Word),   2},
                {Tuple.Create(CommandEnum.RandomRead,   SubCommandEnum.Bit),    2},
                {Tuple.Create(CommandEnum.BulkWrite,    SubCommandEnum.Word),   2},
                {Tuple.Create(CommandEnum.BulkWrite,    SubCommandEnum.Bit),    2},
                {Tuple.Create(CommandEnum.RandomWrite,  SubCommandEnum.Word),   2},
                {Tuple.Create(CommandEnum.RandomWrite,  SubCommandEnum.Bit),    1}
            };


            /// <summary>
            /// アプリケーション共通ヘッダー
            /// </summary>
            public class ApplicationBase
            {
                /// <summary>
                /// 固定サブヘッダ
                /// </summary>
                public byte[] SubHeader => JigExtensions.HexChange2Byte("5000");
                /// <summary>
                /// ネットワーク番号
                /// </summary>
                public byte NetworkNo => 0x00;
                /// <summary>
                /// PC IO番号
                /// </summary>
                public byte PcNo => 0xFF;
                /// <summary>
                /// 要求先ユニットI/O	
                /// 03FF:マルチCPUシステムの自局CPU
                /// </summary>
                public byte[] UnitIoNo => JigExtensions.HexChange2Byte("03FF").Reverse().ToArray();
                /// <summary>
                /// マルチドロップ局番	
                /// 00:自局へのアクセス 00:上位リンクの場合
                /// </summary>
                public byte UnitStationNo => 0x00;
                /// <summary>
                /// 要求データ長
                /// </summary>
                public byte[] DataLength { get; set; }
            }
            /// <summary>
            /// アプリケーション要求ヘッダー
            /// </summary>
            public class ApplicationRequest : ApplicationBase
            {
                /// <summary>
                /// コマンドブロック
                /// </summary>
                public CommandBlock Command { get; set; }
            }
            /// <summary>
            /// アプリケーション応答ヘッダー
            /// </summary>
            public class ApplicationResponse : ApplicationBase
            {
                /// <summary>
                /// コンストラクタ
                /// </summary>
                public ApplicationResponse()
                {
                    // 意味のない情報なので初期化しておく
                    this.EndCode = new byte[2];
                }

                /// <summary>
                /// 終了コード
                /// </summary>
                public byte[] EndCode { get; set; }
            }
            /// <summary>
            /// アプリケーションデバイス情報
            /// </summary>
            public class DeviceBase
            {
                /// <summary>
                /// 読み込み(書き込み)開始デバイス番号
                /// </summary>
                public byte[] DeviceNo { get; set; }
                /// <summary>
                /// デバイスコード
                /// </summary>
                public byte DeviceCode { get; set; }
            }

            /// <summary>
            /// デバイスコードを取得する
            /// </summary>
            /// <param name="device">デバイス(X,Y,M,D等)</param>
            /// <returns>デバイスコード</returns>
            public static byte GetDeviceCode(string device)
            {
                // Maps a device name such as "D" to its one-byte code by taking the low byte of
                // the enum value, so DataMemory 0xA8 gives 0xA8. An unlisted name returns 0
                // instead of throwing, and the public methods here check names with CheckBitDevice
                // or CheckWordDevice first. A null name makes ContainsKey throw, and the catch
                // wraps it.
                try
                {
                    if (deviceTable.ContainsKey(device))
                    {
                        return BitConverter.GetBytes((int)deviceTable[device].Item1).First();
                    }

                    return BitConverter.GetBytes((int)DeviceCodeEnum.Unknown).First();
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
            /// コマンドごとのデバイスデータ長を取得する
            /// </summary>
            /// <param name="command">コマンド</param>
            /// <param name="subCommand">サブコマンド</param>
            /// <returns>デバイスデータ長</returns>
            public static int GetDevicePointLength(CommandEnum command, SubCommandEnum subCommand)
            {
                // Looks up the points field size in devicePointsTable, or returns 0 for a pair not
                // in it. Tuple keys compare by both items, so a freshly created Tuple finds the
                // stored entry.
                try
                {
                    var key = Tuple.Create(command, subCommand);

                    if (devicePointsTable.ContainsKey(key))
                    {
                        return devicePointsTable[key];
                    }

                    return 0;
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
            /// ビットデバイスであるかの判定
            /// </summary>
            /// <param name="device">判定デバイス</param>
            public static bool CheckBitDevice(string device)
            {
                // True only for names listed with the exact kind string "bit". The lookup is
                // case-sensitive, so "m" returns false.
                try
                {
                    if (deviceTable.ContainsKey(device) && deviceTable[device].Item2 == "bit")
                    {
                        return true;
                    }

                    return false;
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
            /// ワードデバイスであるかの判定
            /// </summary>
            /// <param name="device">判定デバイス</param>
            public static bool CheckWordDevice(string device)
            {
                // Mirrors CheckBitDevice with the kind string "word". Each table entry has a
                // single kind, so no name passes both checks.
                try
                {
                    if (deviceTable.ContainsKey(device) && deviceTable[device].Item2 == "word")
                    {
                        return true;
                    }

                    return false;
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
            /// Each name maps to its device code and a kind string that CheckBitDevice and
            /// CheckWordDevice compare. TS and CS are listed as bit devices and TN and CN as word
            /// devices. The trailing comments give each code in hex.
            /// </summary>
            static Dictionary<string, Tuple<DeviceCodeEnum, string>> deviceTable = new Dictionary<string, Tuple<DeviceCodeEnum, string>>
            {
                {"R",   Tuple.Create(DeviceCodeEnum.Relay,                "bit")},            //9C
                {"B",   Tuple.Create(DeviceCodeEnum.LinkRelay,            "bit")},            //A0
                {"M",   Tuple.Create(DeviceCodeEnum.InternalRelay,        "bit")},            //90
                {"L",   Tuple.Create(DeviceCodeEnum.LatchRelay,           "bit")},            //92
                {"SM",  Tuple.Create(DeviceCodeEnum.ControlRelay,         "bit")},            //91

                {"SD",  Tuple.Create(DeviceCodeEnum.ControlMemory,        "word")},           //A9
                {"D",   Tuple.Create(DeviceCodeEnum.DataMemory,           "word")},           //A8
                {"W",   Tuple.Create(DeviceCodeEnum.LinkRegister,         "word")},           //B4
                {"SW",  Tuple.Create(DeviceCodeEnum.LinkSpecialRegister,  "word")},           //B5
                {"TN",  Tuple.Create(DeviceCodeEnum.Timer,                "word")},           //C2
                {"TS",  Tuple.Create(DeviceCodeEnum.ContactTimer,         "bit")},            //C1
                {"CN",  Tuple.Create(DeviceCodeEnum.Counter,              "word")},           //C5
                {"CS",  Tuple.Create(DeviceCodeEnum.ContactCounter,       "bit")}             //C4
            };
        }

        /// <summary>
        /// 一括読み込み送信プロトコル
        /// </summary>
        protected class BulkReadSendProtocol : McProtocol
        {
            /// <summary>
            /// 送信プロトコルリスト
            /// リモートI/Oが送信先の場合
            /// </summary>
            public BuldReadRequest RequestData { get; set; }

            /// <summary>
            /// 一括読み込み要求データ
            /// </summary>
            public class BuldReadRequest : ApplicationRequest
            {
                /// <summary>
                /// デバイス情報
                /// </summary>
                public Device Device { get; set; }
            }

            /// <summary>
            /// デバイス情報
            /// </summary>
            public class Device : DeviceBase
            {
                /// <summary>
                /// 読み込み要求点数
                /// </summary>
                public byte[] DevicePoints { get; set; }
            }
        }

        /// <summary>
        /// 読み込み受信プロトコルリスト
        /// </summary>
        protected class BulkReadRecieveProtocol : McProtocol.ApplicationResponse
        {
            /// <summary>
            /// データ
            /// </summary>
            public byte[] Data { get; set; }
        }

        /// <summary>
        /// 一括書き込み送信プロトコル
        /// </summary>
        protected class BulkWriteSendProtocol : McProtocol
        {
            /// <summary>
            /// 送信プロトコルリスト
            /// リモートI/Oが送信先の場合
            /// </summary>
            public BulkWriteRequest RequestData { get; set; }

            /// <summary>
            /// 要求項目
            /// </summary>
            public class BulkWriteRequest : ApplicationRequest
            {
                /// <summary>
                /// デバイス情報
                /// </summary>
                public Device Device { get; set; }
            }

            /// <summary>
            /// デバイス情報
            /// </summary>
            public class Device : DeviceBase
            {
                /// <summary>
                /// 書き込み要求点数
                /// </summary>
                public byte[] DevicePoints { get; set; }
                /// <summary>
                /// 書き込みデータ
                /// </summary>
                public byte[] Data { get; set; }
            }
        }

        /// <summary>
        /// ランダム書き込み送信プロトコル
        /// </summary>
        protected class RandomWriteBitSendProtocol : McProtocol
        {
            /// <summary>
            /// 送信プロトコルリスト
            /// リモートI/Oが送信先の場合
            /// </summary>
            public RandomWriteBitRequest RequestData { get; set; }

            /// <summary>
            /// 要求項目
            /// </summary>
            public class RandomWriteBitRequest : ApplicationRequest
            {
                /// <summary>
                /// 書込み要求点数
                /// </summary>
                public byte DevicePoints { get; set; }
                /// <summary>
                /// デバイス情報
                /// </summary>
                public List<Device> Device { get; set; }
            }

            /// <summary>
            /// デバイス情報
            /// </summary>
            public class Device : DeviceBase
            {
                /// <summary>
                /// 書込みデータ
                /// </summary>
                public short Data { get; set; }
            }
        }

        /// <summary>
        /// ランダム書き込み送信プロトコル
        /// </summary>
        protected class RandomWriteWordSendProtocol : McProtocol
        {
            /// <summary>
            /// 送信プロトコルリスト
            /// リモートI/Oが送信先の場合
            /// </summary>
            public RandomWriteWordRequest RequestData { get; set; }

            /// <summary>
            /// 要求項目
            /// </summary>
            public class RandomWriteWordRequest : ApplicationRequest
            {
                /// <summary>
                /// 書込み先Word単位要求点数
                /// </summary>
                public byte WordPoints { get; set; }
                /// <summary>
                /// 書込み先DWord単位要求点数
                /// </summary>
                public byte DWordPoints { get; set; }
                /// <summary>
                /// Wordデバイス情報
                /// </summary>
                public List<WordDevice> WDevice { get; set; }
                /// <summary>
                /// DWordデバイス情報
                /// </summary>
                public List<DWordDevice> DWDevice { get; set; }
            }

            /// <summary>
            /// Wordデバイス情報
            /// </summary>
            public class WordDevice : DeviceBase
            {
                /// <summary>
                /// 書込みデータ
                /// </summary>
                public short WordData { get; set; }
            }
            /// <summary>
            /// DWordデバイス情報
            /// </summary>
            public class DWordDevice : DeviceBase
            {
                /// <summary>
                /// 書込みデータ
                /// </summary>
                public int DWordData { get; set; }
            }
        }

        #endregion McProtocol

        #region Define

        /// <summary>
        /// メッセージ通知クラス
        /// </summary>
        private class Message
        {
            /// <summary>
            /// Each method writes to PlcLog only when writeLog is true, so callers passing false
            /// get no trace of a normal exchange. The error paths elsewhere in this class log
            /// regardless of the flag.
            /// </summary>
            public class Info
            {
                /// <summary>
                /// 開始メッセージ通知(応答、ビット単位/データ読み出し)
                /// </summary>
                public static void StartReadBitUnit(bool writeLog = true)
                {
                    if (writeLog) PlcLog.Instance.Info("Start read plc data in bit units. (only bit device)");
                }

                /// <summary>
                /// 開始メッセージ通知(応答、ワード単位/データ読み出し)
                /// </summary>
                public static void StartReadWordUnit(bool writeLog = true)
                {
                    if (writeLog) PlcLog.Instance.Info("Start read plc data in word units.");
                }

                /// <summary>
                /// 開始メッセージ通知(応答、ワード単位/データ書き込み)
                /// </summary>
                public static void StartWriteWordUnit(bool writeLog = true)
                {
                    if (writeLog) PlcLog.Instance.Info("Start write plc data in word units.");
                }

                /// <summary>
                /// 開始メッセージ通知(応答、ビット単位/データランダム書き込み)
                /// </summary>
                public static void StartRandomWriteBitUnit(bool writeLog = true)
                {
                    if (writeLog) PlcLog.Instance.Info("Start random write plc data in bit units.");
                }

                /// <summary>
                /// 開始メッセージ通知(応答、ワード/ダブルワード単位/データランダム書き込み)
                /// </summary>
                public static void StartRandomWriteWordUnit(bool writeLog = true)
                {
                    if (writeLog) PlcLog.Instance.Info("Start random write plc data in word units.");
                }

                /// <summary>
                /// 開始メッセージ通知(バイナリ、ビット単位/データ読み出し)
                /// </summary>
                public static void StartBulkReadBit(bool writeLog = true)
                {
                    if (writeLog) PlcLog.Instance.Info("PLC Device Data Bulk Read(Bit) Command(Binary) Start.");
                }

                /// <summary>
                /// 開始メッセージ通知(バイナリ、ワード単位/データ読み出し)
                /// </summary>
                public static void StartBulkReadWord(bool writeLog = true)
                {
                    if (writeLog) PlcLog.Instance.Info("PLC Device Data Bulk Read(Word) Command(Binary) Start.");
                }

                /// <summary>
                /// 送信パケット通知
                /// </summary>
                /// <param name="sendPacket">送信パケット</param>
                public static void SendPacket(byte[] sendPacket, bool writeLog = true)
                {
                    // Bytes are printed as hex with the dashes from BitConverter.ToString removed,
                    // so { 0x01, 0xAB } prints as 01AB.
                    if (writeLog) PlcLog.Instance.Info("Send packet: " + BitConverter.ToString(sendPacket).Replace("-", string.Empty));
                }

                /// <summary>
                /// 受信ヘッダー通知
                /// </summary>
                /// <param name="applicationHeader">受信ヘッダー</param>
                public static void ReceiveHeader(byte[] applicationHeader, bool writeLog = true)
                {
                    // The header dump holds the 9 bytes read before the body, including the two
                    // length bytes.
                    if (writeLog) PlcLog.Instance.Info("Received header: " + BitConverter.ToString(applicationHeader).Replace("-", string.Empty));
                }

                /// <summary>
                /// 受信データ長通知
                /// </summary>
                /// <param name="resDataLength">受信データ長</param>
                public static void ReceiveDataLength(int resDataLength, bool writeLog = true)
                {
                    // The length logged here is the value announced in the header, before the body
                    // is read and compared with it.
                    if (writeLog) PlcLog.Instance.Info("Received data length: " + resDataLength);
                }

                /// <summary>
                /// 受信データ通知
                /// </summary>
                /// <param name="resultData">受信データ</param>
                public static void ReceiveData(byte[] resultData, bool writeLog = true)
                {
                    // The body dump starts with the two end code bytes, low byte first, followed
                    // by any data.
                    if (writeLog) PlcLog.Instance.Info("Received data: " + BitConverter.ToString(resultData).Replace("-", string.Empty));
                }
            }
        }

        #endregion Define

        #endregion define
    }
}
