/*
 * Turns JSON-driven test steps into operations on the EMC link held in this.EmcCommand:
 * connecting, link settings, raw packet writes and reads, polling until a reply matches, XMODEM
 * file transfers, NVS file loading and dumping a 64-entry error log to a text file. Each public
 * method receives deserialized request and response data, builds packets with CreateRequestPacket
 * where it sends any, and hands the actual I/O to EmcCommand. Any exception raised inside a method
 * is rethrown as a JigCustomException that carries it. Several methods read or update the shared
 * JigStoreCmdResponse store, such as the barcode, diag and common values used to name and fill the
 * error log, and the SSD diag state.
 */
using System;
using LanteVo.Common;
using static LanteVo.Common.JigJsonEmc;
using System.Threading.Tasks;
using System.IO;
using LanteVo.Properties;
using LanteVo.Common.XMODEM_FullDotNET;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanteVo.Command.Emc
{
    /// <summary>
    /// 共通コマンド
    /// </summary>
    sealed class EmcCommon : EmcBase
    {
        // コンストラクタ
        public EmcCommon( EmcCommand emc ) : base( emc ) { }

        /// <summary>
        /// EMCに接続こマンド.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task Connect( NonRequestData req, NonResponseData res )
        {
            // Every command uses this same shape, so callers only ever see JigCustomException from
            // these methods, including for failures in argument handling.
            try
            {
                await this.EmcCommand.Connect();
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// EMCを切断こマンド.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task Disconnect( NonRequestData req, NonResponseData res )
        {
            try
            {
                await this.EmcCommand.Disconnect();
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// CheckSum True.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task CheckSumModeOn( NonRequestData req, NonResponseData res )
        {
            try
            {
                this.EmcCommand.CheckSumMode( true );
                // Task.Delay(0) gives an already finished task, so the synchronous setting still
                // runs inside an awaitable method with the same signature as the other commands.
                await Task.Delay( 0 );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// CheckSum False.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task CheckSumModeOff( NonRequestData req, NonResponseData res )
        {
            try
            {
                // The same call as CheckSumModeOn with false; the two commands differ only in this
                // flag.
                this.EmcCommand.CheckSumMode( false );
                await Task.Delay( 0 );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// ボーレート変更.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task BaudrateChange( BaudrateRequestData req, NonResponseData res )
        {
            try
            {
                // The new rate comes from req.Baudrate; any failure reading that value or
                // switching the rate ends up wrapped like every other error.
                await this.EmcCommand.BaudrateChange(req.Baudrate.Value);
                await Task.Delay( 0 );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }
        /// <summary>
        /// EMCにパケット飛ばすだけ(レスなし).
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task RequestOnly( RequestData req, NonResponseData res )
        {
            try
            {
                // The packet is only written and no Read follows; ResponseOnly is the counterpart
                // that reads without writing first.
                var packet = CreateRequestPacket( req );
                await this.EmcCommand.Write( packet );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// EMCからのレスポンスだけ.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task ResponseOnly( NonRequestData req, ResponseData res )
        {
            try
            {
                // A fixed 45000 is passed where RequestAndResponse passes res.NonResTimeoutMs; the
                // 45000 and 260000 pair is the same one RequestAndResponseLoop uses.
                await this.EmcCommand.Read( res.Judge, res.NgJudge, 45000, 260000 );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// EMCにパケット飛ばして、レスポンス受け取る.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ</param>
        public async Task RequestAndResponse( RequestData req, ResponseData res )
        {
            try
            {
                var packet = CreateRequestPacket( req );
                await this.EmcCommand.Write( packet );
                // Judge and NgJudge come from the response data and are handed to Read unchanged;
                // the string that Read returns is not used here.
                await this.EmcCommand.Read( res.Judge, res.NgJudge, res.NonResTimeoutMs.Value, 260000 );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// ログ取るやつ
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ</param>
        public async Task RequestAndResponseGetLogCs( RequestData req, ResponseData res )
        {
            try
            {
                // The local time in yyyyMMdd_HHmmss form goes into the file name, so runs started
                // in different seconds write to different files.
                var time = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                JigLogManager.Instance.SetInfoAsync($"ReferenceNumber for file name: {JigStoreCmdResponse.Barcode.ReferenceNumber.Data}");
                // Column header for the log table; it is logged here and written again as the last
                // header line of the file, and the spacing added to each entry below lines up with
                // it.
                var info = "# No Code     Rtc      PowState UpCause  SeqNo    DevPm    T(SoC)   T(Env)";
                JigLogManager.Instance.SetInfoAsync(info);
                // Fixed path to a config file whose first line is read as the path of a viewer
                // program for the finished log.
                var viewerCfg = "C:\\EmcLogTool\\viewer.cfg";
                var dirpath = $"{Settings.Default.LogPath}/Common/EmcLog/";
                // The log folder under Settings.Default.LogPath is created on first use, so the
                // StreamWriter calls below never target a missing directory.
                if (!Directory.Exists(dirpath))
                {
                    Directory.CreateDirectory(dirpath);
                }
                JigLogManager.Instance.SetInfoAsync($"ReferenceNumber for file name: {JigStoreCmdResponse.Barcode.ReferenceNumber.Data}");

                string fname = string.Empty;
                // With no barcode reference number the name is EmcErrorLog_{KibanId}_{time}.txt;
                // otherwise it is EmcErrorLog_{ReferenceNumber}_{KibanId}_{time}.txt.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ReferenceNumber.Data))
                {
                    fname = $"{dirpath}EmcErrorLog_{JigStoreCmdResponse.Common.KibanId.Data}_{time}.txt";
                }
                else
                {
                    fname = $"{dirpath}EmcErrorLog_{JigStoreCmdResponse.Barcode.ReferenceNumber.Data}_{JigStoreCmdResponse.Common.KibanId.Data}_{time}.txt";
                }

                string tmpConsoleReferenceNumber;
                // An empty or null console reference number from the diag store is shown as "No
                // data" in the file.
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Diag.ReferenceNumber.Data))
                {
                    tmpConsoleReferenceNumber = JigStoreCmdResponse.Diag.ReferenceNumber.Data;
                }
                else
                {
                    tmpConsoleReferenceNumber = "No data";
                }

                string tmpConsoleSymptomCode;
                // 0xff marks an invalid symptom code; any other value is looked up in reverse,
                // finding the first dictionary key whose value equals it.
                if (JigStoreCmdResponse.Diag.SymptomCode.Data != 0xff)
                {
                    var symptomCodeEntry = JigStoreCmdResponse.Common.SymptomCodeDic.Data
                    .FirstOrDefault( x => x.Value == JigStoreCmdResponse.Diag.SymptomCode.Data );

                    // If no entry has that value, FirstOrDefault yields the default pair, so the
                    // key, and with it the symptom code written to the file, is null.
                    var k = symptomCodeEntry.Key;
                    JigLogManager.Instance.SetInfoAsync($"SymptomCode(Key):{k}");
                    JigLogManager.Instance.SetInfoAsync($"SymptomCode(Value):{JigStoreCmdResponse.Diag.SymptomCode.Data}");
                    tmpConsoleSymptomCode = symptomCodeEntry.Key;
                    // The info-item symptom code is set only while it is empty, so a value stored
                    // earlier in the run is kept.
                    JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data = string.IsNullOrEmpty(JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data) ? k : JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data;
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync($"SymptomCode(Value) is invalid (0xff).");
                    tmpConsoleSymptomCode = "No data";
                }

                // The file is opened in append mode with Encoding.Default, and this block writes
                // the hardware header before any log entries.
                using ( StreamWriter sw = new StreamWriter(fname, true, Encoding.Default) )
                {
                    sw.WriteLine($"== Hardware Information ==");
                    sw.WriteLine($"Board Id                        : {JigStoreCmdResponse.Common.KibanId.Data}");
                    sw.WriteLine($"Current Reference Number(MCB)   : {JigStoreCmdResponse.Barcode.ReferenceNumber.Data}");
                    sw.WriteLine($"Previous Reference Number(MCB)  : {JigStoreCmdResponse.Diag.ReferenceNumberMcb.Data}");
                    sw.WriteLine($"Reference Number(Console)       : {tmpConsoleReferenceNumber}");
                    sw.WriteLine($"Symptom Code(Console)           : {tmpConsoleSymptomCode}");
                    sw.WriteLine(string.Empty);
                    sw.WriteLine($"== Emc Error Log ==");
                    sw.WriteLine( $"{ info }" );
                }

                // Requests log entries 0 through 63 in order, which is 64 write and read pairs in
                // all.
                int logNo = 0;
                while ( logNo < 64 )
                {
                    // Behavior holds the entry number as two uppercase hex digits (10 gives "0A",
                    // 63 gives "3F"), and a fresh packet is built from it on each pass; req is
                    // left holding "3F" afterwards.
                    req.Behavior = logNo.ToString("X2");
                    var packet = CreateRequestPacket( req );
                    await this.EmcCommand.Write( packet );
                    var ret = await this.EmcCommand.Read( res.Judge, res.NgJudge, res.NonResTimeoutMs.Value , 260000 );

                    // The first 12 characters of the reply are dropped; a reply shorter than that
                    // makes Substring throw and ends the whole dump.
                    var tmp = ret.Substring(12);
                    JigLogManager.Instance.SetInfoAsync($"Substring:{tmp}");

                    // The inserts run from the highest offset to the lowest, so each one shifts
                    // only text after it and the lower offsets still point into the original
                    // reply. This needs at least 50 characters left after the trim, otherwise
                    // Insert throws.
                    tmp = tmp.Insert(50,"    ");
                    tmp = tmp.Insert(45,"    ");
                    tmp = tmp.Insert(40,"    ");
                    // Each line is prefixed with the entry number, for example "# 0A ", to fill
                    // the No column of the header.
                    tmp = tmp.Insert(0, $"# {req.Behavior} ");

                    // The file is reopened for every entry, so lines already written stay in the
                    // file if a later read fails.
                    using( StreamWriter sw = new StreamWriter(fname, true, Encoding.Default) )
                    {
                        sw.WriteLine($"{tmp}");
                    }
                    ++logNo;
                }
                // The file is normally present at this point because the header was written above;
                // this branch only decides how the finished log is shown.
                if( File.Exists(fname))
                {
                    if( File.Exists(viewerCfg) )
                    {
                        using ( StreamReader sr = new StreamReader(viewerCfg) )
                        {
                            // Only the first line of viewer.cfg is used; for an empty file
                            // ReadLine returns null, File.Exists(null) is false, and control falls
                            // back to JigCommon.OpenFile.
                            var viewerExe = sr.ReadLine();
                            JigLogManager.Instance.SetInfoAsync($"viewer / {viewerExe}");

                            if( File.Exists(viewerExe) )
                            {
                                // The viewer gets the log path as its argument and is started
                                // without a shell or window; the method does not wait for it to
                                // exit.
                                System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo();
                                p.FileName = viewerExe;
                                p.Arguments = fname;
                                p.CreateNoWindow = true;
                                p.UseShellExecute = false;

                                System.Diagnostics.Process.Start(p);
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync("viewerExe is not found.");
                                // Without a usable viewer program, the log is opened through
                                // JigCommon.OpenFile instead.
                                JigCommon.OpenFile(fname);
                            }
                        }
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("viewerCfg is not found.");
                        JigCommon.OpenFile(fname);
                    }
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("There is no logfile.");
                }
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// 求めるデータが帰ってこないと、最大ループ数までパケットを飛ばし続ける.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ</param>
        public async Task RequestAndResponseLoop( RequestData req, LoopResponseData res )
        {
            try
            {
                // The packet is built once and the same string is resent on every attempt.
                string PreObj = CreateRequestPacket(req);
                int retryCount = 0;

                while( true )
                {
                    // Because the check is greater-than, up to MaxLoopNum + 1 writes are made;
                    // with MaxLoopNum 3, attempts run at retryCount 0 to 3 and the exception is
                    // thrown when it reaches 4.
                    if( retryCount > res.MaxLoopNum )
                    {
                        throw new InvalidOperationException($"Max Loop Over. RetryCount : {retryCount}");
                    }

                    await this.EmcCommand.Write(PreObj);
                    // Judge and LoopJudge are joined with "|" as a regex alternation, so Read
                    // accepts either the final answer or the "keep polling" answer.
                    var ret = await this.EmcCommand.Read( res.Judge + "|" + res.LoopJudge, res.NgJudge, 45000, 260000 );

                    // Only a match on Judge alone ends the loop; a reply that matched only
                    // LoopJudge leads to another attempt.
                    if( Regex.IsMatch(ret, res.Judge) )
                    {
                        break;
                    }

                    ++retryCount;
                    // The MaxLoopMs pause happens only between attempts, not after the final
                    // successful one.
                    await Task.Delay(res.MaxLoopMs.Value);
                }
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// SSDの診断が終わったかどうかを取得
        /// </summary>
        /// <returns>SSD IC&gt;_000000f501_01<br/>SSD診断完了判定値</returns>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ</param>
        public async Task GetSsdDiagDoneState( RequestData req, ResponseData res )
        {
            try
            {
                var request = CreateRequestPacket( req );
                await this.EmcCommand.Write( request );

                var ret = await this.EmcCommand.Read( res.Judge, res.NgJudge, res.NonResTimeoutMs.Value, 260000 );
                // The reply is split on both ASCII and full-width spaces with empty pieces
                // dropped, so runs of either kind of space act as one separator.
                string[] buf2 = ret.Split(new string[] { " ", "　" }, StringSplitOptions.RemoveEmptyEntries);
                // The first two characters of the last token become the stored state; an empty
                // split makes Last throw, and a token shorter than two characters makes Substring
                // throw.
                JigStoreCmdResponse.Emc.SsdDiagDoneState.Data = buf2.Last().Substring(0,2);
                JigLogManager.Instance.SetInfoAsync($"Read SSD Diag Done State NVS Data: { JigStoreCmdResponse.Emc.SsdDiagDoneState.Data }");
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// 指定したnvsファイルを読み込んでEMCに書き込む.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ</param>
        public async Task RequestAndResponseFileLoad( FileRequestData req, ResponseData res )
        {
            try
            {
                var zipName = "EMC_NVS_DATA" ;
                // When ZipFileJudge reports true for EMC_NVS_DATA, naming that archive itself as
                // the file is rejected, and it is extracted before the lookup below.
                if( JigExtensions.ZipFileJudge( zipName ) )
                {
                    if( req.FileName == zipName )
                    {
                        JigLogManager.Instance.SetErrorAsync($"{req.FileName} is zip file." );
                        throw new ArgumentException( message: $"{req.FileName} is zip file." );
                    }
                    JigExtensions.ExtractFileFromZip( zipName );
                }
                // FileExistenceCheck turns req.FileName into the path that the base class loads
                // and writes to the EMC, checking replies against Judge and NgJudge.
                var nvsFilePath = JigExtensions.FileExistenceCheck(req.FileName);
                await this.NvsFileLoadAndEmcWriteRead( nvsFilePath , res.Judge, res.NgJudge );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// ODPの場合のみ、FileRequestで指定したパスからnvsファイルを読み込んでEMCに書き込む
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task RequestAndResponseFileLoadODP( FileRequestData req, ResponseData res )
        {
            try
            {
                // If the store does not mark the SoC as ODP, the step is logged as skipped and
                // nothing is sent.
                if ( !JigStoreCmdResponse.Soc.IsODP.Data )
                {
                    JigLogManager.Instance.SetInfoAsync( $"Skip NVS Add Write. " );
                    return;
                }
                // On the ODP path the work is the same as RequestAndResponseFileLoad, whose
                // JigCustomException is wrapped once more by the catch below.
                await RequestAndResponseFileLoad( req, res );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// XmodemでEMCにファイルをローカルファイルから送信する.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task XmodemTransferForLocal( FileRequestData req, NonResponseData res )
        {
            try
            {
                // Works like XmodemTransfer but never extracts an archive first;
                // Variants.XModemChecksum picks the checksum form of XMODEM rather than the CRC
                // form.
                var FilePath = JigExtensions.FileExistenceCheck(req.FileName);
                await this.EmcCommand.XmodemTransfer( FilePath, Variants.XModemChecksum );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// XmodemでEMC.WriterにFWを送る
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ</param>
        public async Task XmodemTransferForEmcWriterFW( FileRequestData req, NonResponseData res )
        {
            try
            {
                // The EMC_WRITER_FW archive is extracted before the transfer, and req.FileName is
                // then resolved and sent by XmodemTransfer.
                JigExtensions.ExtractFileFromZip("EMC_WRITER_FW");
                await XmodemTransfer( req, res );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// XmodemでEMC.MAINにFWを送る
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ</param>
        public async Task XmodemTransferForEmcMainFW( FileRequestData req, NonResponseData res )
        {
            try
            {
                // Same sequence as the writer firmware command but extracts EMC_MAIN_FW before
                // delegating to XmodemTransfer.
                JigExtensions.ExtractFileFromZip("EMC_MAIN_FW");
                await XmodemTransfer( req, res );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// XmodemでEMCにデータを送る
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ</param>
        public async Task XmodemTransfer( FileRequestData req, NonResponseData res )
        {
            try
            {
                // The file is resolved with FileExistenceCheck and sent with the XMODEM checksum
                // variant; the firmware commands above reuse this method after extracting their
                // archives.
                var FilePath = JigExtensions.FileExistenceCheck(req.FileName);
                await this.EmcCommand.XmodemTransfer( FilePath, Variants.XModemChecksum );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// LineFeedCodeをCR+LFにする.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task LinefeedCodeCrLf( NonRequestData req, NonResponseData res )
        {
            try
            {
                // The three line-ending commands differ only in which EmcCommand setter they call,
                // each of which selects the end string used when writing.
                this.EmcCommand.SetWriteEndStrCrLf();
                await Task.Delay( 0 );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// LineFeedCodeをLFにする.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task LinefeedCodeLf( NonRequestData req, NonResponseData res )
        {
            try
            {
                // Selects LF as the end string for writes, in contrast to CR+LF and CR in the
                // neighbouring commands.
                this.EmcCommand.SetWriteEndStrLf();
                await Task.Delay( 0 );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }

        /// <summary>
        /// LineFeedCodeをCRにする.
        /// </summary>
        /// <param name="req">Jsonからデシリアライズした入力用のデータ.</param>
        /// <param name="res">Jsonからデシリアライズした出力用のデータ.</param>
        public async Task LinefeedCodeCr( NonRequestData req, NonResponseData res )
        {
            try
            {
                // Selects CR alone as the end string; Task.Delay(0) below serves only to keep the
                // method awaitable.
                this.EmcCommand.SetWriteEndStrCr();
                await Task.Delay( 0 );
            }
            catch ( Exception e )
            {
                throw new JigCustomException( e );
            }
        }
    }
}
