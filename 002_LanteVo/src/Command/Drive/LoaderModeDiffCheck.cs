/*
 * Checks one bit of a single drive VEEPROM byte against a reference table and rewrites that bit
 * when they differ. RequestAndResponse reads the bit index and address from the first request
 * entry, picks the table file, and looks up the reference byte for that address; if none is found
 * it returns without touching the drive. Otherwise it polls TestUnitReady until the drive leaves
 * the becoming-ready state, ejects the disc, and reads the byte with a READ BUFFER CDB. It then
 * compares the chosen bit and, on a mismatch, writes the byte back with only that bit replaced. An
 * OK or NG record is stored in DriveDataLog on every exit, including the early returns.
 */
using LanteVo.Common;
using LanteVo.Common.Log;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Cdb;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// ローダーモードVEP異品比較を行う
    /// </summary>
    internal class LoaderModeDiffCheck : DriveBase
    {
        /// <summary>
        /// VEEPROM追加テーブル名
        /// </summary>
        private const string VeepromDataIndex = "BD_VEEPROM_DATA";

        /// <summary>
        /// VEPビット設定値
        /// </summary>
        private const int vepDataSetting = 0x1;

        /// <summary>
        /// VEEPROM Buffer ID
        /// </summary>
        private const byte veeprom = 128;

        /// <summary>
        /// データ長
        /// </summary>
        private byte[] dataLen = new byte[] { 0x00, 0x00, 0x01 };

        public LoaderModeDiffCheck(DiagCommand diagCommand)
            : base(diagCommand)
        {
        }

        /// <summary>
        /// CDBコマンド実行のタイムアウト値
        /// </summary>
        protected int ReadTimeout { get { return 60 * 1000; } }

        public async Task RequestAndResponse(Dictionary<string, RequestLoaderModeDiffCheck> reqData, Dictionary<string, ResponseData> resData)
        {
            // The record starts as OK and is turned to NG only in the catch. The finally stores it
            // whether the method returns early, completes, or throws.
            var dataLog = new DriveDataLog.StoreProcess
            {
                KeyName = nameof(LoaderModeDiffCheck)
                , KeyType = "[N/A]"
                , Value = "OK",
            };

            try
            {
                var reqDataVal = reqData.First();
                var reqDataValue = reqDataVal.Value;

                int bitShift;

                // The bit name is parsed by deleting the text "bit", so "bit3" gives a shift of 3.
                // Text that is still not an integer stops the check with a FormatException.
                if (!int.TryParse(reqDataValue.VepBit.Replace("bit", string.Empty), out bitShift))
                {
                    var msg = $"VEP bit data format is incorrect. [{reqDataValue.VepBit}]";
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new FormatException(msg);
                }

                var vepIniData = string.Empty;
                var vepIniAddr = string.Empty;

                var path = string.Empty;
                // With no VepData file named, the table is located from the BD_VEEPROM_DATA name
                // through FileExistenceCheck. Otherwise the named file is looked up under the
                // firmware folder and must exist.
                if (string.IsNullOrEmpty(reqDataValue.VepData))
                {
                    // Medium Type プロファイルデータをもとに生成したテーブルを検索
                    path = JigExtensions.FileExistenceCheck($"{VeepromDataIndex}");
                }
                else
                {
                    // FirmPath and VepData are joined by plain string concatenation, and the
                    // result is combined with the directory of the assembly that holds JigMain.
                    path = Path.Combine
                        (
                            Path.GetDirectoryName(typeof(JigMain).Assembly.Location)
                            , Settings.Default.FirmPath + reqDataValue.VepData
                        );
                    // 取りあえずファイル有無チェック
                    if (!File.Exists(path))
                    {
                        JigLogManager.Instance.SetErrorAsync($"{path} File not found.");
                        throw new FileNotFoundException($"{path} File not found.");
                    }
                }

                //探索したテーブル確認
                JigLogManager.Instance.SetInfoAsync($"Additional table is {path}.");

                StreamReader streamReader = new StreamReader(path);
                // Lines are read until Peek reports end of stream. Empty lines are skipped, and
                // each other line is split on tabs, with column 0 compared as text to the unpadded
                // address.
                while (streamReader.Peek() != -1)
                {
                    var line = streamReader.ReadLine();

                    if (line == string.Empty)
                    {
                        continue;
                    }

                    // The first non-empty line whose address column equals the address text is taken.
                    if (line.Split('\t')[0] == reqDataValue.VepAddress)
                    {
                        var dataLines = line.Split('\t');

                        // A matching line must have exactly two columns: "1A3\t5F" yields address
                        // "1A3" and data "5F". A three-column line for the same address throws
                        // instead of being skipped.
                        if (dataLines.Count() != 2)
                        {
                            //3カラムだとVEP特殊データのため対象外
                            var msg = $"VEEPROM additional table data format is incorrect. [{line}]";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new FormatException(msg);
                        }

                        //アドレス取得
                        vepIniAddr = dataLines[0];
                        vepIniData = dataLines[1];

                        break;
                    }
                }

                //INIデータがnullの場合処理完了
                if (string.IsNullOrEmpty(vepIniData))
                {
                    JigLogManager.Instance.SetInfoAsync($"VEP INI data is not matched in {path}. VEP setting address:[{reqDataValue.VepAddress}]");
                    return;
                }

                //INIデータ確認
                JigLogManager.Instance.SetInfoAsync($"VEP INI data: ADDR:[{vepIniAddr}] DATA:[{vepIniData}]");

                // Padding to six hex digits turns "1A3" into "0001A3", the three-byte offset used
                // for both the read and the write.
                byte[] vepAddress = JigExtensions.HexChange2Byte(reqDataValue.VepAddress.PadLeft(6, '0'));
                var stopwatch = new Stopwatch();  //経過時間計測用
                var elapsedTime = 0d;   //経過時間（ミリ）

                var cancelTokenSource = new CancellationTokenSource();
                var token = cancelTokenSource.Token;
                token.ThrowIfCancellationRequested();

                //ドライブが準備中の間、TestUnitReadyを発行する
                JigLogManager.Instance.SetInfoAsync("Test Unit Read Start");
                // This is the same readiness poll as in the other drive commands. It repeats
                // TestUnitReady once a second while the sense is 2/0x04/1, stops on any other
                // reply, and throws a tagged timeout once more than 60000 ms have passed.
                var task = Task.Run(async () =>
                {
                    //1秒ごとに発行する
                    while (true)
                    {
                        //経過時間を計測（開始）
                        if (!stopwatch.IsRunning) stopwatch.Start();

                        token.ThrowIfCancellationRequested();
                        var response = await this.TestUnitReady();
                        var responseVal = (response.SenseKey, response.Asc, response.Ascq);
                        var expectedVal = (2U, 0x04U, 1U);
                        if (responseVal != expectedVal)
                        {
                            break;
                        }

                        //経過時間の計算（終了）
                        elapsedTime = stopwatch.Elapsed.TotalMilliseconds;

                        //タイムアウトなので例外
                        if (elapsedTime > this.ReadTimeout)
                        {
                            try
                            {
                                throw new TimeoutException();
                            }
                            catch (Exception exception)
                            {
                                var customException = new JigCustomException(exception, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandRetryTimeoutNg);
                                customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                customException.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                var time = JigNgDialogMsgMaker.Common.Timeout.Milliseconds(this.ReadTimeout.ToString());
                                customException.AddNgDialogIndividualMessage(time.Item1, time.Item2, true);
                                var senseCode = JigNgDialogMsgMaker.Drive.SenseCode(responseVal, expectedVal);
                                customException.AddNgDialogIndividualMessage(senseCode.Item1, senseCode.Item2, true);
                                throw customException;
                            }
                        }

                        //ドライブ側が処理を完了できるように1秒待つ
                        await Task.Delay(1000);
                    }
                }, cancelTokenSource.Token);

                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, nameof(RequestAndResponse));

                await task;
                // The disc is ejected only after the drive has left the becoming-ready state, and
                // before the VEEPROM read.
                JigLogManager.Instance.SetInfoAsync("Test Unit Read End");
                // ドライブ トレイOUT
                await this.DiscEject();

                JigLogManager.Instance.SetInfoAsync("VEP Read Start");

                //GET VEPDATA
                var cdb = new ReadBuff();

                // Reads from buffer 128 at the padded address, with the three-byte allocation
                // length holding 1.
                var requestVep = new ReadBuff.RequestData()
                {
                    Mode = 2,
                    BufferId = veeprom,
                    BufferOffset = vepAddress,
                    AllocationLen = dataLen
                };

                requestVep = cdb.GetRequestCdbData(requestVep);

                var reqVep = CdbRequestToDiagRequest(requestVep);

                var resultVep = await DiagIf.TransportDriveAtapiCommand(reqVep);

                // Only the first returned byte is used. An empty transfer makes First throw, which
                // ends in the NG path.
                var readVepData = resultVep.TransferData.First();
                //VEEPROM DATA Check
                JigLogManager.Instance.SetInfoAsync($"VEP Read Data:ADDR[0x{reqDataValue.VepAddress}] DATA[0x{readVepData:X02}]");

                JigLogManager.Instance.SetInfoAsync("VEP Read End");

                // The chosen bit of the drive byte is compared with the same bit of the table byte
                // parsed as hex. For example, drive 0x5A and table "5F" at shift 0 give bits 0 and
                // 1, a mismatch. Table data that is not hex, or exceeds 0xFF such as "5FF", throws
                // here.
                JigLogManager.Instance.SetInfoAsync("VEP Bit Check Start");

                //ドライブのVEPデータを取得し、VEP INIデータとビット判定
                if (((readVepData >> bitShift) & 1)
                    == ((Convert.ToByte(vepIniData, 16) >> bitShift) & 1))
                {
                    // A match returns at once, so "VEP Bit Check End" is logged only after a
                    // write.
                    JigLogManager.Instance.SetInfoAsync($"VEP bit data is matched to VEP INI bit data. Bit Data is {reqDataValue.VepBit}");
                    return;
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync($"VEP bit data is not matched to VEP INI bit data. Bit Data is {reqDataValue.VepBit}");

                    // The mask 1 << shift is used through the first byte of its BitConverter form,
                    // which is its low byte on a little-endian machine. Clearing that bit in the
                    // drive byte and OR-ing in the table's bit keeps every other bit: (0x5A &
                    // ~0x01) | (0x5F & 0x01) = 0x5B.
                    var shift = vepDataSetting << bitShift;

                    //VEPデータ上書き
                    var vepData = new byte[]
                    {
                        (byte)((readVepData & ~BitConverter.GetBytes(shift).First()) | (Convert.ToByte(vepIniData, 16) & BitConverter.GetBytes(shift).First()))
                    };

                    var cdbWrite = new WriteBuffer();

                    // The merged byte is written back to the same buffer and offset, with the same
                    // length field used for the read.
                    var requestWrite = new WriteBuffer.RequestData()
                    {
                        Mode = 2,
                        BufferId = veeprom,
                        BufferOffset = vepAddress,
                        ParameterLen = dataLen,
                        TransferData = vepData
                    };

                    JigLogManager.Instance.SetInfoAsync($"Write Data:{BitConverter.ToString(vepData).Replace("-", string.Empty)}");

                    requestWrite = cdbWrite.GetRequestCdbData(requestWrite);
                    var reqData2 = CdbRequestToDiagRequest(requestWrite);

                    await DiagIf.TransportDriveAtapiCommand(reqData2);
                }

                JigLogManager.Instance.SetInfoAsync("VEP Bit Check End");
            }
            catch (Exception ex)
            {
                // Any failure, from parsing through the write, marks the record NG, calls
                // UpdateAllRetry on the retry holder, and rethrows wrapped in a
                // JigCustomException.
                dataLog.Value = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                DriveDataLog.Instance.Store(dataLog);
            }
        }
    }
}
