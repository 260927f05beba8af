/*
 * Runs the final set-inspection command against the device over the diag link and turns its reply
 * into a pass or an NG result. StartSetInspectionRequestAndResponse connects and sends a
 * MessagePack command: the RSSI limits come from the request, and the Wi-Fi channels and SSIDs
 * come from the line settings. It then reads a length-prefixed reply and fetches the final result
 * again if the device reports that it is still running. The reply's measurements go to the logs
 * and the WLAN data log, and the status is judged. A non-empty RTC string is compared with server
 * time fetched through the Picsy interface. On failure, the error codes are logged and attached to
 * the exception as dialog messages, and they are matched against the caller's retry codes through
 * the shared existsRetryError flag, which decides ForceRetryDisable; once connecting has
 * succeeded, the link is disconnected whether the exchange passes or fails.
 */
using LanteVo.Common;
using LanteVo.Common.Log;
using MessagePack;
using MessagePack.Resolvers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// 最終調整設定検査(StartSetInspection)コマンド
    /// </summary>
    internal class StartSetInspection : DiagBase
    {
        /// <summary>
        /// MessagePackシリアライザ用 New Parameter部SubClass
        /// </summary>
        [MessagePackObject]
        public sealed class RequestParameter
        {
            /// <summary>
            /// 2.4GHz検出チャンネル
            /// </summary>
            [Key("wlan2.4gChannel")]
            public int Wlan24gChannel { get; set; }
            /// <summary>
            /// 2.4GHz検出SSID
            /// </summary>
            [Key("wlan2.4gTargetSsid")]
            public string Wlan24gTargetSsid { get; set; }
            /// <summary>
            /// 2.4GHz Aサンプル：RSSI下限値
            /// </summary>
            [Key("wlan2.4gaRssiSpecMin")]
            public int Wlan24gaRssiSpecMin { get; set; }
            /// <summary>
            /// 2.4GHz Aサンプル：RSSI上限値
            /// </summary>
            [Key("wlan2.4gaRssiSpecMax")]
            public int Wlan24gaRssiSpecMax { get; set; }
            /// <summary>
            /// 2.4GHz Bサンプル：RSSI下限値
            /// </summary>
            [Key("wlan2.4gbRssiSpecMin")]
            public int Wlan24gbRssiSpecMin { get; set; }
            /// <summary>
            /// 2.4GHz Bサンプル：RSSI上限値
            /// </summary>
            [Key("wlan2.4gbRssiSpecMax")]
            public int Wlan24gbRssiSpecMax { get; set; }
            /// <summary>
            /// 5GHz検出チャンネル
            /// </summary>
            [Key("wlan5gChannel")]
            public int Wlan5gChannel { get; set; }
            /// <summary>
            /// 5GHz検出SSID
            /// </summary>
            [Key("wlan5gTargetSsid")]
            public string Wlan5gTargetSsid { get; set; }
            /// <summary>
            /// 5GHz Aサンプル：RSSI下限値
            /// </summary>
            [Key("wlan5gaRssiSpecMin")]
            public int Wlan5gaRssiSpecMin { get; set; }
            /// <summary>
            /// 5GHz Aサンプル：RSSI上限値
            /// </summary>
            [Key("wlan5gaRssiSpecMax")]
            public int Wlan5gaRssiSpecMax { get; set; }
            /// <summary>
            /// 5GHz Bサンプル：RSSI下限値
            /// </summary>
            [Key("wlan5gbRssiSpecMin")]
            public int Wlan5gbRssiSpecMin { get; set; }
            /// <summary>
            /// 5GHz Bサンプル：RSSI上限値
            /// </summary>
            [Key("wlan5gbRssiSpecMax")]
            public int Wlan5gbRssiSpecMax { get; set; }
            /// <summary>
            /// BT検出RSSI下限値
            /// </summary>
            [Key("btRssiSpecMin")]
            public int BtRssiSpecMin { get; set; }
            /// <summary>
            /// BT検出RSSI上限値
            /// </summary>
            [Key("btRssiSpecMax")]
            public int BtRssiSpecMax { get; set; }
        }
        /// <summary>
        /// MessagePackシリアライザ用 CommandBlock部SubClass
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// MessagePackシリアライザ用 Commandパラメタ部の送信データ
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }
        /// <summary>
        /// MessagePackシリアライザ用 Parameter部SubClass
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// 2.4GHz Aサンプル：RSSI(-100を未検出とする)
            /// </summary>
            [Key("wlan2.4gaRssi")]
            public int? Wlan24gaRssi { get; set; }
            /// <summary>
            /// 2.4GHz Aサンプル：検出CH(-1を未検出、-2を他CHで検出とする)
            /// </summary>
            [Key("wlan2.4gaChannel")]
            public uint? Wlan24gaChannel { get; set; }
            /// <summary>
            /// 2.4GHz Aサンプル：非検出回数(ターゲットCHを検出出来なかった回数)
            /// </summary>
            [Key("wlan2.4gaNumOfTimesNotFound")]
            public uint? Wlan24gaNumOfTimesNotFound { get; set; }
            /// <summary>
            /// 2.4GHz Aサンプル：リトライ回数(ターゲットCH検出失敗時のリトライ回数)
            /// </summary>
            [Key("wlan2.4gaNumOfTimesRetry")]
            public uint? Wlan24gaNumOfTimesRetry { get; set; }
            /// <summary>
            /// 2.4GHz Bサンプル：RSSI(-100を未検出とする)
            /// </summary>
            [Key("wlan2.4gbRssi")]
            public int? Wlan24gbRssi { get; set; }
            /// <summary>
            /// 2.4GHz Bサンプル：検出CH(-1を未検出、-2を他CHで検出とする)
            /// </summary>
            [Key("wlan2.4gbChannel")]
            public uint? Wlan24gbChannel { get; set; }
            /// <summary>
            /// 2.4GHz Bサンプル：非検出回数(ターゲットCHを検出出来なかった回数)
            /// </summary>
            [Key("wlan2.4gbNumOfTimesNotFound")]
            public uint? Wlan24gbNumOfTimesNotFound { get; set; }
            /// <summary>
            /// 2.4GHz Bサンプル：リトライ回数(ターゲットCH検出失敗時のリトライ回数)
            /// </summary>
            [Key("wlan2.4gbNumOfTimesRetry")]
            public uint? Wlan24gbNumOfTimesRetry { get; set; }
            /// <summary>
            /// 5GHz Aサンプル：RSSI(-100を未検出とする)
            /// </summary>
            [Key("wlan5gaRssi")]
            public int? Wlan5gaRssi { get; set; }
            /// <summary>
            /// 5GHz Aサンプル：検出CH(-1を未検出、-2を他CHで検出とする)
            /// </summary>
            [Key("wlan5gaChannel")]
            public uint? Wlan5gaChannel { get; set; }
            /// <summary>
            /// 5GHz Aサンプル：非検出回数(ターゲットSSIDを検出出来なかった回数)
            /// </summary>
            [Key("wlan5gaNumOfTimesNotFound")]
            public uint? Wlan5gaNumOfTimesNotFound { get; set; }
            /// <summary>
            /// 5GHz Aサンプル：非検出回数(ターゲットSSIDを他CHで検出出来なかった回数)
            /// </summary>
            [Key("wlan5gaNumOfTimesNotFoundOtherCh")]
            public uint? Wlan5gaNumOfTimesNotFoundOtherCh { get; set; }
            /// <summary>
            /// 5GHz Aサンプル：リトライ回数(ターゲットSSID検出失敗時のリトライ回数)
            /// </summary>
            [Key("wlan5gaNumOfTimesRetry")]
            public uint? Wlan5gaNumOfTimesRetry { get; set; }
            /// <summary>
            /// 5GHz Bサンプル：RSSI(-100を未検出とする)
            /// </summary>
            [Key("wlan5gbRssi")]
            public int? Wlan5gbRssi { get; set; }
            /// <summary>
            /// 5GHz Bサンプル：検出CH(-1を未検出、-2を他CHで検出とする)
            /// </summary>
            [Key("wlan5gbChannel")]
            public uint? Wlan5gbChannel { get; set; }
            /// <summary>
            /// 5GHz Bサンプル：非検出回数(ターゲットSSIDを検出出来なかった回数)
            /// </summary>
            [Key("wlan5gbNumOfTimesNotFound")]
            public uint? Wlan5gbNumOfTimesNotFound { get; set; }
            /// <summary>
            /// 5GHz Bサンプル：非検出回数(ターゲットSSIDを他CHで検出出来なかった回数)
            /// </summary>
            [Key("wlan5gbNumOfTimesNotFoundOtherCh")]
            public uint? Wlan5gbNumOfTimesNotFoundOtherCh { get; set; }
            /// <summary>
            /// 5GHz Bサンプル：リトライ回数(ターゲットSSID検出失敗時のリトライ回数)
            /// </summary>
            [Key("wlan5gbNumOfTimesRetry")]
            public uint? Wlan5gbNumOfTimesRetry { get; set; }
            /// <summary>
            /// BT検出RSSI(-100を未検出とする)
            /// </summary>
            [Key("btRssi")]
            public int? BtRssi { get; set; }
            /// <summary>
            /// BT非検出回数(ターゲットアドレスを検出できなかった回数)
            /// </summary>
            [Key("btNumOfTimesNotFound")]
            public uint? BtNumOfTimesNotFound { get; set; }
            /// <summary>
            /// BTリトライ回数(ターゲットアドレス検出失敗時のリトライ回数)
            /// </summary>
            [Key("btNumOfTimesRetry")]
            public uint? BtNumOfTimesRetry { get; set; }
            /// <summary>
            /// BT他の機器検出回数(ターゲットMAC Address以外を検出した回数)
            /// </summary>
            [Key("btNumOfTimesFoundOther")]
            public uint? BtNumOfTimesFoundOther { get; set; }
            /// <summary>
            /// RTC(yyyy/mm/dd HH:MM:SS形式)
            /// </summary>
            [Key("rtc")]
            public string Rtc { get; set; }
            /// <summary>
            /// usbMassHs speed チェック用
            /// </summary>
            [Key("usbMassHsSpeed")]
            public string UsbMassHsSpeed { get; set; }
            /// <summary>
            /// Speed チェック用
            /// </summary>
            [Key("internalHub1Speed")]
            public string InternalHub1Speed { get; set; }
            /// <summary>
            /// Speed チェック用
            /// </summary>
            [Key("externalHub1Speed")]
            public string ExternalHub1Speed { get; set; }
            /// <summary>
            /// Speed チェック用
            /// </summary>
            [Key("externalHub2Speed")]
            public string ExternalHub2Speed { get; set; }
            /// <summary>
            /// Speed チェック用
            /// </summary>
            [Key("externalHub3Speed")]
            public string ExternalHub3Speed { get; set; }
            /// <summary>
            /// Speed チェック用
            /// </summary>
            [Key("externalHub4Speed")]
            public string ExternalHub4Speed { get; set; }
            /// <summary>
            /// Speed チェック用
            /// </summary>
            [Key("externalHub5Speed")]
            public string ExternalHub5Speed { get; set; }
            /// <summary>
            /// usbMassSpeed チェック用
            /// </summary>
            [Key("externalHub1UsbMassSpeed")]
            public string ExternalHub1UsbMassSpeed { get; set; }
            /// <summary>
            /// usbMassSpeed チェック用
            /// </summary>
            [Key("externalHub2UsbMassSpeed")]
            public string ExternalHub2UsbMassSpeed { get; set; }
            /// <summary>
            /// usbMassSpeed チェック用
            /// </summary>
            [Key("externalHub3UsbMassSpeed")]
            public string ExternalHub3UsbMassSpeed { get; set; }
            /// <summary>
            /// usbMassSpeed チェック用
            /// </summary>
            [Key("externalHub4UsbMassSpeed")]
            public string ExternalHub4UsbMassSpeed { get; set; }
            /// <summary>
            /// usbMassSpeed チェック用
            /// </summary>
            [Key("externalHub5UsbMassSpeed")]
            public string ExternalHub5UsbMassSpeed { get; set; }
            /// <summary>
            /// internalHub link error count チェック用
            /// </summary>
            [Key("internalHub1LinkErrorCount")]
            public uint? InternalHub1LinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub1LinkErrorCount")]
            public uint? ExternalHub1LinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub2LinkErrorCount")]
            public uint? ExternalHub2LinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub3LinkErrorCount")]
            public uint? ExternalHub3LinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub4LinkErrorCount")]
            public uint? ExternalHub4LinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub5LinkErrorCount")]
            public uint? ExternalHub5LinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub1UsbMassLinkErrorCount")]
            public uint? ExternalHub1UsbMassLinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub2UsbMassLinkErrorCount")]
            public uint? ExternalHub2UsbMassLinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub3UsbMassLinkErrorCount")]
            public uint? ExternalHub3UsbMassLinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub4UsbMassLinkErrorCount")]
            public uint? ExternalHub4UsbMassLinkErrorCount { get; set; }
            /// <summary>
            /// externalHub link error count チェック用
            /// </summary>
            [Key("externalHub5UsbMassLinkErrorCount")]
            public uint? ExternalHub5UsbMassLinkErrorCount { get; set; }
        }
        /// <summary>
        /// MessagePackシリアライザ用 DetailErrorCode部SubClass
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            /// <summary>
            /// リセットボタンチェックの失敗時エラーコード
            /// </summary>
            [Key("resetButton")]
            public int? ResetButton { get; set; }
            /// <summary>
            /// LEDハードウェア検査の失敗時エラーコード
            /// </summary>
            [Key("display")]
            public int? Display { get; set; }
            /// <summary>
            /// 音声ハードウェア検査の失敗時エラーコード
            /// </summary>
            [Key("audio")]
            public int? Audio { get; set; }
            /// <summary>
            /// 無線LAN 2.4GHz検査の失敗時エラーコード
            /// </summary>
            [Key("wlan2.4ga")]
            public int? Wlan24ga { get; set; }
            /// <summary>
            /// 無線LAN 2.4GHz検査の失敗時エラーコード
            /// </summary>
            [Key("wlan2.4gb")]
            public int? Wlan24gb { get; set; }
            /// <summary>
            /// 無線LAN 5GHz検査の失敗時エラーコード
            /// </summary>
            [Key("wlan5ga")]
            public int? Wlan5ga { get; set; }
            /// <summary>
            /// 無線LAN 5GHz検査の失敗時エラーコード
            /// </summary>
            [Key("wlan5gb")]
            public int? Wlan5gb { get; set; }
            /// <summary>
            /// 無線LAN DPD調整の失敗時エラーコード
            /// </summary>
            [Key("wlanDpd")]
            public int? WlanDpd { get; set; }
            /// <summary>
            /// Bluetooth検査の失敗時エラーコード
            /// </summary>
            [Key("bt")]
            public int? Bt { get; set; }
            /// <summary>
            /// 無線LAN MAC Addressチェックの失敗時エラーコード
            /// </summary>
            [Key("wlanMacAddress")]
            public int? WlanMacAddress { get; set; }
            /// <summary>
            /// Bluetooth MAC Addressチェックの失敗時エラーコード
            /// </summary>
            [Key("bdAddress")]
            public int? BdAddress { get; set; }
            /// <summary>
            /// RTC(リアルタイムクロック)チェックの失敗時エラーコード
            /// </summary>
            [Key("rtc")]
            public int? Rtc { get; set; }
            /// <summary>
            /// USB3.0 MassStorage検査のHigh Speedチェックの失敗時エラーコード
            /// </summary>
            [Key("usbMassHs")]
            public int? UsbMassHs { get; set; }
            /// <summary>
            /// InternalハブSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("internalHub1")]
            public int? InternalHub1 { get; set; }
            /// <summary>
            /// Exeternalハブ1端子目Speedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub1")]
            public int? ExternalHub1 { get; set; }
            /// <summary>
            /// Externalハブ2端子目Speedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub2")]
            public int? ExternalHub2 { get; set; }
            /// <summary>
            /// Externalハブ3端子目Speedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub3")]
            public int? ExternalHub3 { get; set; }
            /// <summary>
            /// Externalハブ4端子目Speedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub4")]
            public int? ExternalHub4 { get; set; }
            /// <summary>
            /// Externalハブ5端子目Speedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub5")]
            public int? ExternalHub5 { get; set; }
            /// <summary>
            /// Externalハブ1端子目usbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub1UsbMassSs")]
            public int? ExternalHub1UsbMassSs { get; set; }
            /// <summary>
            /// Externalハブ1端子目UsbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub1UsbMassHs")]
            public int? ExternalHub1UsbMassHs { get; set; }
            /// <summary>
            /// Externalハブ2端子目usbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub2UsbMassSs")]
            public int? ExternalHub2UsbMassSs { get; set; }
            /// <summary>
            /// Externalハブ2端子目UsbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub2UsbMassHs")]
            public int? ExternalHub2UsbMassHs { get; set; }
            /// <summary>
            /// Externalハブ3端子目usbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub3UsbMassSs")]
            public int? ExternalHub3UsbMassSs { get; set; }
            /// <summary>
            /// Externalハブ3端子目UsbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub3UsbMassHs")]
            public int? ExternalHub3UsbMassHs { get; set; }
            /// <summary>
            /// Externalハブ4端子目usbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub4UsbMassSs")]
            public int? ExternalHub4UsbMassSs { get; set; }
            /// <summary>
            /// Externalハブ4端子目UsbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub4UsbMassHs")]
            public int? ExternalHub4UsbMassHs { get; set; }
            /// <summary>
            /// Externalハブ5端子目usbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub5UsbMassSs")]
            public int? ExternalHub5UsbMassSs { get; set; }
            /// <summary>
            /// Externalハブ5端子目UsbMassSpeedチェックの失敗時エラーコード
            /// </summary>
            [Key("externalHub5UsbMassHs")]
            public int? ExternalHub5UsbMassHs { get; set; }
        }

        /// <summary>
        /// MessagePackシリアライザ用 CommandBlock部SubClass
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// MessagePackシリアライザ用 Commandパラメタ部の受信データ
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
            /// <summary>
            /// MessagePackシリアライザ用 Commandパラメタ部の受信データ
            /// </summary>
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }

        /// <summary>
        /// Diag通信リトライ判定用
        /// </summary>
        private bool existsRetryError;

        /// <summary>
        /// Picsy通信I/F用
        /// </summary>
        private Picsy.Interface.PicsyIf picsyif = new Picsy.Interface.PicsyIf();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand"></param>
        public StartSetInspection(DiagCommand diagCommand) : base(diagCommand)
        {

        }

        /// <summary>
        /// Reading this property always throws NotSupportedException. This command does not supply
        /// a request delegate; it builds and serializes its payload itself in
        /// RequestStartSetInspectionDataSet, which RequestAndResponse calls directly.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

        /// <summary>
        /// Likewise throws on every read. The reply is decoded, logged and judged in
        /// ResponseStartSetInspectionDataSet rather than through a response delegate, so changing
        /// the reply format means editing that method and the nested response classes.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();

        /// <summary>
        /// 最終調整設定検査(StartSetInspection)メソッド
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        public async Task StartSetInspectionRequestAndResponse(JigJsonDiag.StartSetInspectionRequestData reqData, JigJsonDiag.ResponseData resData)
        {
            // The public entry point. It forwards both objects unchanged, so resData is filled in
            // place (judge results, dialog messages through the exception), and any failure
            // surfaces as a JigCustomException from RequestAndResponse with ForceRetryDisable
            // already decided.
            await RequestAndResponse(reqData, resData);
        }

        /// <summary>
        /// 最終調整設定検査(StartSetInspection)メソッド
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        private async Task RequestAndResponse(JigJsonDiag.StartSetInspectionRequestData reqData, JigJsonDiag.ResponseData resData)
        {
            // The class and method names feed the Start and End log lines. The End line is written
            // from the finally block, so it appears after a passing or a failing exchange, but
            // only once connecting has succeeded.
            var className = GetType().Name;
            var funcName = nameof(RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            // Cleared at the start of each call because ErrorCodeOutput and DetailErrorCodeOutput
            // only OR into it. A true value left over from an earlier run on the same object would
            // otherwise keep ForceRetryDisable false for this run even when none of this run's
            // codes is a retry code.
            existsRetryError = false;

            // Connecting sits outside the main try/finally. If LoopConnect fails, the exception is
            // wrapped and thrown from here, ShutdownOnError is not called, and the Disconnect in
            // the finally below is never reached, so a failed connect is not followed by a
            // disconnect attempt.
            try
            {
                // 通信リトライ
                await LoopConnect();
            }
            catch (Exception e)
            {
                // Exception発生
                throw new JigCustomException(e);
            }

            // From sending the command through judging the reply, everything shares one catch and
            // one finally. Any failure in between, whether a bad header, a decode error, an NG
            // status or an RTC mismatch, therefore gets ShutdownOnError, the retry decision and a
            // disconnect.
            try
            {
                //=====================================
                // コマンド送信
                //=====================================
                var requestDataSet = RequestStartSetInspectionDataSet(reqData);
                // RequestStartSetInspectionDataSet returns only the serialized MessagePack body;
                // AddPacketLength adds the framing before the bytes are written. The reply read
                // next is parsed as PacketLength header bytes followed by PacketDataLength bytes
                // of body size, then the body itself.
                var reqData1 = AddPacketLength(requestDataSet);
                await DiagCommand.DataWriteAsync(reqData1);


                //=====================================
                // 応答
                //=====================================
                var resByte = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // The first read fetched exactly the header plus the size field. A reply whose
                // leading bytes differ from PacketLength is rejected with ArgumentException, which
                // the catch below turns into ShutdownOnError and a wrapped JigCustomException.
                var header = resByte.Take(PacketLength.Length);
                if (!PacketLength.SequenceEqual(header)) throw new ArgumentException("Response header data was wrong.");

                // Paketサイズ確認
                var AfterHeader = resByte.Skip(PacketLength.Length);
                // The size bytes are reversed because BitConverter.ToInt32 reads in the host's
                // byte order; on a little-endian host this decodes a big-endian length, so the
                // bytes 00 00 01 2C give 300. ToInt32 reads the first four bytes of the reversed
                // array and throws if fewer than four are present.
                var bodySize = AfterHeader.Take(PacketDataLength).Reverse();
                var size = BitConverter.ToInt32(bodySize.ToArray(), 0); //受信データ数を取得
                // The decoded size is logged at debug level and then used as the exact byte count
                // for the body read, so the body is read in one call of that length.
                JigLogManager.Instance.SetDebugAsync($"Receive MessagePacket Size:{size}");

                // サイズの通知と通信終了
                var resByte2 = await DiagCommand.DataReadBinaryAsync((int)size);

                // Commandの動作状態確認→終了した場合はresultを再取得
                var resMessagePack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resByte2, StandardResolverAllowPrivate.Instance);
                // The body is first decoded only as the generic ResponseCommandBlock, just to read
                // Status and Command. If the device reports RunningStatus, the final result is
                // fetched separately. Otherwise this first body is already the final reply, and it
                // is decoded again with the full StartSetInspection block and judged by
                // ResponseStartSetInspectionDataSet.
                if (resMessagePack.CommandBlock.Status.Equals(RunningStatus))
                {
                    // ResponseGetResult is keyed by the command name echoed in the reply, and its
                    // bytes overwrite resByte2. The judge step after this if therefore sees the
                    // final result rather than the running-status reply, and reqData goes with it
                    // for the RTC server-time request.
                    resByte2 = await ResponseGetResult(resMessagePack.CommandBlock.Command);
                }
                    // 各処理結果判定
                    await ResponseStartSetInspectionDataSet(resByte2, reqData, resData);
            }
            catch (Exception e)
            {
                // ShutdownOnError runs with resData before the exception leaves. By this point
                // ErrorCodeOutput may already have set existsRetryError while handling the reply,
                // and the next line depends on that value.
                await ShutdownOnError(resData);
                // ForceRetryDisable is true only when the caller supplied retry codes and none of
                // the reported codes matched them. Example: with RetryErrorCode holding
                // "00000005", a detail code 5 formats as "00000005", matches, and leaves the flag
                // false; a code 0x12 formats as "00000012", does not match, and sets it true. An
                // empty list always gives false.
                throw new JigCustomException(e) { ForceRetryDisable = resData.RetryErrorCode.Count > 0 && !existsRetryError };
            }
            finally
            {
                // Runs after both success and failure of the exchange, so each connected call
                // writes one End log line and makes one disconnect attempt.
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");

                // 切断処理
                try
                {
                    // If Disconnect throws, the wrapped exception leaves the finally block. As
                    // with any exception thrown in a C# finally, it replaces an exception already
                    // propagating from the catch above, including its ForceRetryDisable setting.
                    await Disconnect();
                }
                catch (Exception e)
                {
                    throw new JigCustomException(e);
                }
            }


        }

        /// <summary>
        /// 最終調整設定検査(StartSetInspection)要求データ作成処理
        /// </summary>
        /// <returns></returns>
        private byte[] RequestStartSetInspectionDataSet(JigJsonDiag.StartSetInspectionRequestData requestData)
        {
            // The command name sent to the device is the runtime class name, here
            // StartSetInspection, so renaming the class changes the command string the device
            // receives. Every RSSI limit is read with .Value from requestData, and each channel
            // with .Value from the JigFactoryIni line settings, so a null limit or channel throws
            // InvalidOperationException before anything is sent.
            string methodName = GetType().Name;

            // MessagePackのCommand部データを作成
            var msgPackCommand = new RequestMsgPackCmdBlock()
            {
                Command = methodName,                                   // Command名
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),   // CommandVersion

                Parameter = new RequestParameter
                {
                    //Wlan
                    Wlan24gChannel = JigFactoryIni.LineSettings.Wlan.Ch24g.Value,                               // 2.4GHz検出CH
                    Wlan24gTargetSsid = JigFactoryIni.LineSettings.Wlan.Ssid24g,                                // 2.4GHz検出SSID
                    Wlan24gaRssiSpecMin = requestData.Wlan24gaRssiSpecMin.Value,                  // 2.4GHz Aサンプル：RSSI下限値
                    Wlan24gaRssiSpecMax = requestData.Wlan24gaRssiSpecMax.Value,                  // 2.4GHz Aサンプル：RSSI上限値
                    Wlan24gbRssiSpecMin = requestData.Wlan24gbRssiSpecMin.Value,                  // 2.4GHz Bサンプル：RSSI下限値
                    Wlan24gbRssiSpecMax = requestData.Wlan24gbRssiSpecMax.Value,                  // 2.4GHz Bサンプル：RSSI上限値
                    Wlan5gChannel = JigFactoryIni.LineSettings.Wlan.Ch5g.Value,                                 // 5GHz検出CH
                    Wlan5gTargetSsid = JigFactoryIni.LineSettings.Wlan.Ssid5g,                                  // 5GHz検出SSID
                    Wlan5gaRssiSpecMin = requestData.Wlan5gaRssiSpecMin.Value,                    // 5GHz Aサンプル：RSSI下限値
                    Wlan5gaRssiSpecMax = requestData.Wlan5gaRssiSpecMax.Value,                    // 5GHz Aサンプル：RSSI上限値
                    Wlan5gbRssiSpecMin = requestData.Wlan5gbRssiSpecMin.Value,                    // 5GHz Bサンプル：RSSI下限値
                    Wlan5gbRssiSpecMax = requestData.Wlan5gbRssiSpecMax.Value,                    // 5GHz Bサンプル：RSSI上限値

                    // BT
                    BtRssiSpecMin = requestData.BtRssiSpecMin.Value,                              // BT検出RSSI下限値
                    BtRssiSpecMax = requestData.BtRssiSpecMax.Value,                              // BT検出RSSI上限値
                },
            };

            // CommandVersion goes through Convert.ToUInt32, which throws OverflowException for a
            // negative or too-large number. CreateMessagePack wraps the command block before
            // serialization. This method runs inside RequestAndResponse's main try, so a failure
            // here still leads to ShutdownOnError and a disconnect.
            var serializeData = MessagePackSerializer.Serialize(CreateMessagePack(msgPackCommand), ContractlessStandardResolverAllowPrivate.Instance);

            // The parameters are logged only after serialization succeeds, so a logged set is
            // exactly what was packed into serializeData. If building or serializing fails,
            // nothing is logged from here.
            ParameterLogOutput(msgPackCommand.Parameter);
            return serializeData;
        }

        /// <summary>
        /// 最終調整設定検査(StartSetInspection)結果判定処理
        /// </summary>
        /// <param name="msgPack"></param>
        private async Task ResponseStartSetInspectionDataSet(byte[] msgPack, JigJsonDiag.StartSetInspectionRequestData requestData, JigJsonDiag.ResponseData responseData)
        {
            // Starts as an empty instance so that both catch blocks can pass something to
            // ErrorCodeOutput even when deserialization fails. ErrorCodeOutput catches and logs
            // any exception it hits while reading this instance, so the original error is still
            // the one that leaves this method.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                // Decoded again, this time into ResponseMsgPackCmdBlock, which adds the
                // measurement map under "parameter" and the per-check codes under
                // "detailErrorCode". Key strings such as "wlan2.4gaRssi" must match the device's
                // keys exactly. A missing key leaves its nullable property null, which the logging
                // and error code code treat as not reported.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);

                // The measurements are logged before the status judgment, so the values of an NG
                // run still reach the info log and the WLAN data log for later analysis.
                ResultLogOutput(resultMsgPack);

                // コマンド受信ステータスでOK判定
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                //サーバ時刻との差分チェック
                if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.Rtc))
                {
                    // The RTC check runs only when the reply carried a non-empty rtc string, and
                    // only after the status judgment above has returned without throwing.
                    // RequestTime must complete first, because the server time is read from the
                    // shared JigStoreCmdResponse store right after it and converted with
                    // ChangePicsyTime.
                    await RequestTime(requestData);

                    //PicsyのDateTime型→LanteVoのDateTime型へ変更
                    var serverTime = JigStoreCmdResponse.Picsy.ServerTime.Data.ChangePicsyTime();
                    var rtc = resultMsgPack.CommandBlock.Parameter.Rtc;
                    // A missing AllowableTime becomes 0, which allows no drift: the RTC must equal
                    // the server time to the second to pass.
                    var allowableTime = responseData.AllowableTime ?? 0;
                    // CheckRtc throws a SpecNg JigCustomException when the RTC falls outside the
                    // window. If either string does not match the expected pattern, it throws a
                    // FormatException instead. The first reaches the JigCustomException catch
                    // below, the second the generic one.
                    CheckRtc(serverTime, rtc, allowableTime);
                }
            }
            catch (JigCustomException jex)
            {
                // ErrorCode解析
                ErrorCodeOutput(resultMsgPack, ref jex, responseData.RetryErrorCode);
                // A bare throw rethrows the same exception object. ErrorCodeOutput only adds
                // dialog messages to jex and does not reassign it, so those messages travel with
                // the rethrow. This path handles the JigCustomExceptions raised by
                // ResultLogOutput, RequestTime and CheckRtc.
                throw;
            }
            catch (Exception e)
            {
                // MessagePackのデシリアライズに失敗→Diag通信失敗
                var cex = new JigCustomException(e);
                // Any other exception, such as a MessagePack decode error or a FormatException
                // from CheckRtc, is wrapped first so that the top-level and detail error codes can
                // be attached to the new exception before it is thrown.
                ErrorCodeOutput(resultMsgPack, ref cex, responseData.RetryErrorCode);
                // The log line carries the full text of the original exception, including its
                // type, which the wrapped exception does not show in its own message.
                JigLogManager.Instance.SetErrorAsync($"{e} / Can not parse.");
                throw cex;
            }
        }

        /// <summary>
        /// 検査結果の出力
        /// </summary>
        /// <param name="resultMsgPack"></param>
        private void ResultLogOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // A local helper: each call hands one key/value pair to the WlanDataLog singleton.
            // Only the WLAN, BT and RTC values go through it, under their wire key names; the USB
            // speed and link-error fields further down are written to the error log only.
            void StoreDataLog(string keyName, string value)
            {
                var storeProcess = new WlanDataLog.StoreProcess { KeyName = keyName, Value = value };
                WlanDataLog.Instance.Store(storeProcess);
            }

            // Any exception while logging, such as a null CommandBlock on a malformed reply, is
            // logged and rethrown as a JigCustomException. The caller's JigCustomException catch
            // then tries to attach the error codes to it.
            try
            {
                // A reply without a parameter map skips all logging. Each field below is also
                // checked on its own, so the device may send any subset of keys, and only the
                // present ones are recorded.
                if (resultMsgPack.CommandBlock.Parameter != null)
                {
                    // RSSI is already int?, so it is logged and stored without conversion.
                    // Negative readings such as -60 keep their sign in both the log and the store.
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gaRssi != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gaRssi:" + resultMsgPack.CommandBlock.Parameter.Wlan24gaRssi.Value);
                        StoreDataLog("wlan2.4gaRssi", resultMsgPack.CommandBlock.Parameter.Wlan24gaRssi.Value.ToString());
                    }
                    // Channels arrive as uint? but are cast to int for both the log and the store.
                    // In the default unchecked context, a value with the top bit set becomes
                    // negative, so 4294967295 is recorded as -1 and 4294967294 as -2.
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gaChannel != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gaChannel:" + (int)resultMsgPack.CommandBlock.Parameter.Wlan24gaChannel.Value);
                        StoreDataLog("wlan2.4gaChannel", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gaChannel.Value).ToString());
                    }
                    // The count is logged as the unsigned value but stored after an int cast. The
                    // two differ only for counts of 2147483648 or more, which the store records as
                    // negative numbers.
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesNotFound != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gaNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesNotFound);
                        StoreDataLog("wlan2.4gaNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesRetry != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gaNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesRetry);
                        StoreDataLog("wlan2.4gaNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gaNumOfTimesRetry.Value).ToString());
                    }
                    // The B-sample 2.4GHz fields follow the A pattern: RSSI unchanged, and the
                    // channel and counts cast to int for the store.
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gbRssi != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gbRssi:" + resultMsgPack.CommandBlock.Parameter.Wlan24gbRssi.Value);
                        StoreDataLog("wlan2.4gbRssi", resultMsgPack.CommandBlock.Parameter.Wlan24gbRssi.Value.ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gbChannel != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gbChannel:" + (int)resultMsgPack.CommandBlock.Parameter.Wlan24gbChannel.Value);
                        StoreDataLog("wlan2.4gbChannel", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gbChannel.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesNotFound != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gbNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesNotFound);
                        StoreDataLog("wlan2.4gbNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesRetry != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan2.4gbNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesRetry);
                        StoreDataLog("wlan2.4gbNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.Wlan24gbNumOfTimesRetry.Value).ToString());
                    }
                    // The 5GHz fields add NumOfTimesNotFoundOtherCh on top of the 2.4GHz set. All
                    // four counts and the channel use the same int cast when stored, and the
                    // counts are logged unsigned.
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaRssi != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaRssi:" + resultMsgPack.CommandBlock.Parameter.Wlan5gaRssi.Value);
                        StoreDataLog("wlan5gaRssi", resultMsgPack.CommandBlock.Parameter.Wlan5gaRssi.Value.ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaChannel != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaChannel:" + (int)resultMsgPack.CommandBlock.Parameter.Wlan5gaChannel.Value);
                        StoreDataLog("wlan5gaChannel", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gaChannel.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFound != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFound);
                        StoreDataLog("wlan5gaNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFoundOtherCh != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaNumOfTimesNotFoundOtherCh:" + resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFoundOtherCh);
                        StoreDataLog("wlan5gaNumOfTimesNotFoundOtherCh", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesNotFoundOtherCh.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesRetry != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gaNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesRetry);
                        StoreDataLog("wlan5gaNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gaNumOfTimesRetry.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbRssi != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbRssi:" + resultMsgPack.CommandBlock.Parameter.Wlan5gbRssi.Value);
                        StoreDataLog("wlan5gbRssi", resultMsgPack.CommandBlock.Parameter.Wlan5gbRssi.Value.ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbChannel != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbChannel:" + (int)resultMsgPack.CommandBlock.Parameter.Wlan5gbChannel.Value);
                        StoreDataLog("wlan5gbChannel", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gbChannel.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFound != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFound);
                        StoreDataLog("wlan5gbNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFoundOtherCh != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbNumOfTimesNotFoundOtherCh:" + resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFoundOtherCh);
                        StoreDataLog("wlan5gbNumOfTimesNotFoundOtherCh", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesNotFoundOtherCh.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesRetry != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("wlan5gbNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesRetry);
                        StoreDataLog("wlan5gbNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.Wlan5gbNumOfTimesRetry.Value).ToString());
                    }
                    // BT has one RSSI and three counts, found-other among them, each stored under
                    // its wire key and logged only when present.
                    if (resultMsgPack.CommandBlock.Parameter.BtRssi != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("btRssi:" + resultMsgPack.CommandBlock.Parameter.BtRssi.Value);
                        StoreDataLog("btRssi", resultMsgPack.CommandBlock.Parameter.BtRssi.Value.ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.BtNumOfTimesNotFound != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("btNumOfTimesNotFound:" + resultMsgPack.CommandBlock.Parameter.BtNumOfTimesNotFound);
                        StoreDataLog("btNumOfTimesNotFound", ((int)resultMsgPack.CommandBlock.Parameter.BtNumOfTimesNotFound.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.BtNumOfTimesRetry != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("btNumOfTimesRetry:" + resultMsgPack.CommandBlock.Parameter.BtNumOfTimesRetry);
                        StoreDataLog("btNumOfTimesRetry", ((int)resultMsgPack.CommandBlock.Parameter.BtNumOfTimesRetry.Value).ToString());
                    }
                    if (resultMsgPack.CommandBlock.Parameter.BtNumOfTimesFoundOther != null)
                    {
                        JigLogManager.Instance.SetInfoAsync("btNumOfTimesFoundOther:" + resultMsgPack.CommandBlock.Parameter.BtNumOfTimesFoundOther);
                        StoreDataLog("btNumOfTimesFoundOther", ((int)resultMsgPack.CommandBlock.Parameter.BtNumOfTimesFoundOther.Value).ToString());
                    }
                    // rtc is tested with IsNullOrEmpty, as in the RTC judgment. An empty string is
                    // therefore not logged, not stored and not judged, while any non-empty value
                    // is stored even if it later fails to parse.
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.Rtc))
                    {
                        JigLogManager.Instance.SetInfoAsync("rtc:" + resultMsgPack.CommandBlock.Parameter.Rtc);
                        StoreDataLog("rtc", resultMsgPack.CommandBlock.Parameter.Rtc);
                    }
                    // The USB speed strings and link-error counts are written at error level under
                    // a Detail Info label whenever present, even in a passing run. They are not
                    // stored in the WLAN data log.
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.UsbMassHsSpeed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(UsbMassHsSpeed):" + resultMsgPack.CommandBlock.Parameter.UsbMassHsSpeed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.InternalHub1Speed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(InternalHub1Speed):" + resultMsgPack.CommandBlock.Parameter.InternalHub1Speed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub1Speed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub1Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub1Speed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub2Speed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub2Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub2Speed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub3Speed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub3Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub3Speed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub4Speed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub4Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub4Speed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub5Speed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub5Speed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub5Speed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassSpeed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub1UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassSpeed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub2UsbMassSpeed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub2UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub2UsbMassSpeed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub3UsbMassSpeed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub3UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub3UsbMassSpeed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub4UsbMassSpeed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub4UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub4UsbMassSpeed);
                    }
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub5UsbMassSpeed))
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub5UsbMassSpeed):" + resultMsgPack.CommandBlock.Parameter.ExternalHub5UsbMassSpeed);
                    }
                    // The link-error counts are logged as unsigned values. A null count is
                    // skipped, but a count of zero is present and is logged.
                    if (resultMsgPack.CommandBlock.Parameter.InternalHub1LinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(InternalHub1LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.InternalHub1LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub1LinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub1LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub1LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub2LinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub2LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub2LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub3LinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub3LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub3LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub4LinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub4LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub4LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub5LinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub5LinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub5LinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassLinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub1UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub1UsbMassLinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub2UsbMassLinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub2UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub2UsbMassLinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub3UsbMassLinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub3UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub3UsbMassLinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub4UsbMassLinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub4UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub4UsbMassLinkErrorCount);
                    }
                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub5UsbMassLinkErrorCount != null)
                    {
                        JigLogManager.Instance.SetErrorAsync("Detail Info(ExternalHub5UsbMassLinkErrorCount):" + resultMsgPack.CommandBlock.Parameter.ExternalHub5UsbMassLinkErrorCount);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception text is logged before wrapping. The resulting JigCustomException
                // is caught by ResponseStartSetInspectionDataSet's first catch, not its generic
                // one.
                JigLogManager.Instance.SetErrorAsync($"{e} / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// エラーコードの出力
        /// </summary>
        /// <param name="resultMsgPack"></param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex, IList<string> retryErrorCode)
        {
            // errorCode stays empty when the reply has no top-level code, and errorDetail stays
            // empty when no detail code is set. Both are still handed to SetErrorPrintDetail, so
            // the on-screen text is cleared or set on every call.
            var errorCode = string.Empty;
            var errorDetail = string.Empty;

            // Everything here is guarded: any exception is only logged. Annotating the error
            // therefore does not replace the exception the caller is about to throw, although the
            // codes after the failing point are then left unreported.
            try
            {
                // Error Code設定
                if (resultMsgPack.CommandBlock.ErrorCode != null)
                {
                    // Codes are matched as eight lowercase hex digits with no prefix, so retry
                    // list entries must use that form; code 0x1A is compared as "0000001a". The |=
                    // keeps the flag true once any code in this or an earlier check has matched.
                    existsRetryError |= retryErrorCode.Contains(resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
                    // The display form adds the 0x prefix, for example 0x0000001a, and is what
                    // SetErrorPrintDetail receives.
                    errorCode = $"0x{resultMsgPack.CommandBlock.ErrorCode.Value:x8}";

                    // The top-level code goes to the error log but, unlike the detail codes, is
                    // not added to cex as a dialog message.
                    JigLogManager.Instance.SetErrorAsync($"Diag Error Code:0x{resultMsgPack.CommandBlock.ErrorCode.Value:x8}");
                }

                // Detail Error Code設定
                if (resultMsgPack.CommandBlock.DetailErrorCode != null)
                {
                    // Each detail check is reported in this fixed order, which sets the order of
                    // the lines in errorDetail and of the dialog messages on cex; null fields are
                    // skipped. The key strings are display labels and some differ in case from the
                    // wire keys, such as "RTC" for "rtc".
                    DetailErrorCodeOutput("resetButton", resultMsgPack.CommandBlock.DetailErrorCode.ResetButton, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("display", resultMsgPack.CommandBlock.DetailErrorCode.Display, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("audio", resultMsgPack.CommandBlock.DetailErrorCode.Audio, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("wlan2.4ga", resultMsgPack.CommandBlock.DetailErrorCode.Wlan24ga, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("wlan2.4gb", resultMsgPack.CommandBlock.DetailErrorCode.Wlan24gb, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("wlan5ga", resultMsgPack.CommandBlock.DetailErrorCode.Wlan5ga, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("wlan5gb", resultMsgPack.CommandBlock.DetailErrorCode.Wlan5gb, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("wlanDpd", resultMsgPack.CommandBlock.DetailErrorCode.WlanDpd, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("bt", resultMsgPack.CommandBlock.DetailErrorCode.Bt, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("wlanMacAddress", resultMsgPack.CommandBlock.DetailErrorCode.WlanMacAddress, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("bdAddress", resultMsgPack.CommandBlock.DetailErrorCode.BdAddress, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("RTC", resultMsgPack.CommandBlock.DetailErrorCode.Rtc, ref cex, ref errorDetail, retryErrorCode);
                    // The USB and hub labels are capitalized, unlike their wire keys "usbMassHs"
                    // and "internalHub1".
                    DetailErrorCodeOutput("UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.UsbMassHs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("InternalHub1", resultMsgPack.CommandBlock.DetailErrorCode.InternalHub1, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub1", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub1, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub2", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub2, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub3", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub3, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub4", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub4, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub5", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub5, ref cex, ref errorDetail, retryErrorCode);
                    // The five hub speed checks come first, then each hub's SuperSpeed and
                    // High-Speed mass-storage checks in pairs, so a maintainer adding a port
                    // should keep both groups in step.
                    DetailErrorCodeOutput("ExternalHub1UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub1UsbMassSs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub1UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub1UsbMassHs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub2UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub2UsbMassSs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub2UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub2UsbMassHs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub3UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub3UsbMassSs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub3UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub3UsbMassHs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub4UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub4UsbMassSs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub4UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub4UsbMassHs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub5UsbMassSs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub5UsbMassSs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("ExternalHub5UsbMassHs", resultMsgPack.CommandBlock.DetailErrorCode.ExternalHub5UsbMassHs, ref cex, ref errorDetail, retryErrorCode);
                }

                // 画面表示用のエラーコード＋詳細コード
                errorCode.SetErrorPrintDetail(errorDetail);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, without a stack trace, and nothing is
                // rethrown.
                JigLogManager.Instance.SetErrorAsync(e.Message);
            }
        }

        /// <summary>
        /// PICSYから時刻の取得
        /// </summary>
        private async Task RequestTime(JigJsonDiag.StartSetInspectionRequestData requestData)
        {
            try
            {
                // The Picsy request carries only the factory code number from the inspection
                // request. Nothing is returned here; the caller reads the server time from
                // JigStoreCmdResponse after this completes.
                var requestDataSet = new Picsy.Interface.PicsyIf.RequestTimeRequestData()
                {
                    FactoryCodeNumber = requestData.FactoryCodeNumber,
                };
                //PICSYと通信して時刻を取得
                await picsyif.RequestTime(requestDataSet);
            }
            catch (Exception e)
            {
                // Picsy failures are wrapped, so they reach ResponseStartSetInspectionDataSet's
                // JigCustomException catch and get the diag error codes attached there.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Accepts an RTC within second seconds of the Picsy server time, inclusive at both ends. A
        /// pass returns normally; an out-of-window RTC throws a SpecNg JigCustomException, and an
        /// unparseable string throws FormatException.
        /// </summary>
        private void CheckRtc(string picsyDate, string rtc, uint second)
        {
            var className = GetType().Name;
            var funcName = nameof(CheckRtc);
            // The End line at the bottom is written only on a pass; an NG or a parse failure
            // leaves just this Start line in the log.
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            //判定用RTCを算出
            const string format = "yyyy/MM/dd HH:mm:ss";
            // Both strings must match the format exactly, or ParseExact throws FormatException. The
            // invariant culture keeps "/" and ":" literal whatever the station's culture is.
            var serverTime = DateTime.ParseExact(picsyDate, format, System.Globalization.CultureInfo.InvariantCulture);
            JigLogManager.Instance.SetDebugAsync($"ServerTime:{serverTime}");
            // The device string must follow the same exact pattern; for example, single-digit
            // hours without a leading zero would fail to parse.
            var judgeRTC = DateTime.ParseExact(rtc, format, System.Globalization.CultureInfo.InvariantCulture);
            JigLogManager.Instance.SetDebugAsync($"RTC:{judgeRTC}");
            // Casting to long before negating keeps the offset signed, since second is unsigned.
            // The window is serverTime ± second; for example, a server time of 12:00:00 with
            // second 5 gives 11:59:55 to 12:00:05.
            var beforeTime = serverTime.AddSeconds(-(long)second);
            JigLogManager.Instance.SetDebugAsync($"Allowable Time(Before):{beforeTime}");
            var afterTime = serverTime.AddSeconds(second);
            JigLogManager.Instance.SetDebugAsync($"Allowable Time(After):{afterTime}");

            // Both bounds are inclusive: in the example above, an RTC of exactly 11:59:55 or
            // 12:00:05 passes and 12:00:06 fails. Because second is unsigned, beforeTime cannot
            // exceed afterTime, so at most one of the two branches below adds a message.
            if ((beforeTime > judgeRTC) || (judgeRTC > afterTime))
            {
                try
                {
                    // The exception is thrown and caught at once so that it becomes the inner
                    // exception of the JigCustomException built in the catch.
                    throw new ArgumentException("RTC is not valid.");
                }
                catch (Exception ex)
                {
                    // The exception is typed as a MoseDiag command with SpecNg and tagged with
                    // this command's display name, so the NG dialog identifies StartSetInspection
                    // as the failing command.
                    var customExp = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                    customExp.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(StartSetInspection)));
                    // An early RTC: the dialog entry is labelled Allowable Time(Before) and built
                    // from the lower bound and the RTC.
                    if (beforeTime > judgeRTC)
                    {
                        var dialogMsg = JigNgDialogMsgMaker.Common.SpecJudge("Allowable Time(Before)", beforeTime.ToLongDateString(), judgeRTC.ToShortDateString());
                        customExp.AddNgDialogIndividualMessage(dialogMsg.Item1, dialogMsg.Item2, true);
                    }
                    // A late RTC: the dialog entry is labelled RTC and built from the RTC and the
                    // upper bound.
                    if (judgeRTC > afterTime)
                    {
                        var dialogMsg = JigNgDialogMsgMaker.Common.SpecJudge("RTC", judgeRTC.ToLongDateString(), afterTime.ToShortDateString());
                        customExp.AddNgDialogIndividualMessage(dialogMsg.Item1, dialogMsg.Item2, true);
                    }
                    // This throw leaves CheckRtc and goes up to
                    // ResponseStartSetInspectionDataSet's JigCustomException catch, where the diag
                    // error codes are added before the rethrow.
                    throw customExp;
                }
            }

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
        }
        
        /// <summary>
        /// Detail Error Codeの出力
        /// </summary>
        /// <param name="detailErrorCodeKey"></param>
        /// <param name="detailErrorCode"></param>
        /// <param name="ex"></param>
        /// <param name="errorDetail"></param>
        /// <param name="retryErrorCode"></param>
        private void DetailErrorCodeOutput(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errorDetail, IList<string> retryErrorCode)
        {
            // Null means the device reported no error for that check, and nothing is recorded. For
            // example, key wlan2.4ga with code 5 appends "Detail Error(wlan2.4ga):0x00000005" and
            // a newline to errorDetail, logs the same text, and compares "00000005" against the
            // retry list.
            if (detailErrorCode != null)
            {
                // Negative codes format as two's complement, so -1 is matched as "ffffffff", and a
                // retry entry must use that form to match it.
                existsRetryError |= retryErrorCode.Contains(detailErrorCode.Value.ToString("x8"));
                var errorCode = $"0x{detailErrorCode.Value:x8}";
                // errorDetail is a ref string that ErrorCodeOutput passes through every call, so
                // the lines accumulate in call order, each ending with a newline.
                errorDetail = errorDetail + ("Detail Error(" + detailErrorCodeKey + "):" + errorCode) + "\n";
                JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{errorCode}");

                var dialogMsg = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, errorCode);
                // ex is passed by ref but only added to, never reassigned, so the caller's
                // exception object gets one dialog message for each non-null code.
                ex.AddNgDialogIndividualMessage(dialogMsg.Item1, dialogMsg.Item2, true);
            }
        }
    }
}
