/*
 * Reads barcodes from a scanner behind IBarcodeCommand, validates each read by length and
 * regular-expression rules, and stores the accepted value in static fields of JigStoreCmdResponse
 * or in traceability data. Most public commands come in pairs: one-shot variants read through Scan
 * and IdScan, and the Infinity variants read through ReadOneLine and IdScanInfinity, which hands a
 * rejected read to JigRetryExecutor. Traceability commands go through TraceabilityScanInfinity.
 * That path also reacts to the admin password by opening a settings dialog, and to reset codes by
 * reverting temporary settings and throwing JigReloadRequiredException. Every public method wraps
 * failures in JigCustomException, and some private Store methods upper-case, pad or split values
 * before logging them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using LanteVo.Common;
using LanteVo.Common.Log;
using static LanteVo.Common.JigJsonBarcode;
using static LanteVo.Common.JigStoreCmdResponse;
using LanteVo.Forms.Traceability;
using LanteVo.Command.StarChart.Interface;
using LanteVo.Command.Arbitrary.Interface;
using System.Windows.Forms;
using static LanteVo.Common.JigSound;
using System.IO;
using System.Windows;
using System.Text;

namespace LanteVo.Command.Barcode
{
    /// <summary>
    /// Holds only the scanner command object and the page set for the traceability settings dialog.
    /// Scanned values are written to static JigStoreCmdResponse fields and traceability singletons,
    /// so they are shared with every other user of those objects.
    /// </summary>
    internal class Barcode
    {
        /// <summary>
        /// Accepted KibanID lengths are 14 and 16. StoreKibanId appends KibanIdAddInfo to a
        /// 14-character read, so a stored KibanID is 16 characters either way (14 + 2 = 16).
        /// </summary>
        private static readonly int KibanIdLen                  = 14;
        private static readonly string KibanIdAddInfo           = "00";
        private static readonly int KibanIdLen2                 = 16;
        /// <summary>
        /// The SubKibanID lengths follow the same 14/16 scheme, with the padding done in
        /// StoreSubKibanId.
        /// </summary>
        private static readonly int SubKibanIdLen               = 14;
        private static readonly string SubKibanIdAddInfo        = "00";
        private static readonly int SubKibanIdLen2              = 16;
        private static readonly int CpboxKibanIdLen             = 16;
        private static readonly int CpboxSerialLen              = 17;
        /// <summary>
        /// StoreTrayId splits a 22-character tray barcode into three parts. The 13-character string
        /// part starts at index 0. The character at index 13 is skipped. The 8-character binary
        /// part covers indices 14 to 21, so 13 + 1 + 8 = 22.
        /// </summary>
        private static readonly int TrayIdStrLen                = 13;
        private static readonly int TrayIdBarcodeLen            = 22;
        private static readonly int TrayIdBinaryLen             = 8;
        /// <summary>
        /// These lengths equal the lengths of the literal strings below.
        /// TrayIdScanInfinityForReInput can therefore accept a mode barcode in place of a tray ID,
        /// and SetReInputMode tells the two modes apart by length before comparing the text.
        /// </summary>
        private static readonly int TraceabilityReInputLen      = 8;            //RE INPUT
        private static readonly int TraceabilityNormalLen       = 6;            //NORMAL
        private static readonly string TraceabilityReInputString = "RE INPUT";  //RE INPUT文言固定
        private static readonly string TraceabilityNormalString = "NORMAL";     //NORMAL文言固定
        /// <summary>
        /// KIT RESET and its length are added to the accepted prefixes and lengths in
        /// TargetScanInfinity, but only when CountReset is set.
        /// </summary>
        private static readonly string TraceabilityKitReset     = "KIT RESET";  //KIT RESET文言固定

        private static readonly int SerialLen                   = 7;
        private static readonly int ProductCodeLen              = 8;
        private static readonly int ProductNameLen              = 16;
        private static readonly int ProductNameConsoleLen       = 13;
        private static readonly int OpDataLen                   = 84;
        private static readonly int FactoryLen                  = 1;
        private static readonly int GenerationLen               = 1;
        private static readonly int ManuYearLen                 = 1;
        private static readonly int ManuMonthLen                = 1;
        private static readonly int ColorLen                    = 2;
        private static readonly int ProductTypeLen              = 3;
        private static readonly int EventCodeLen                = 1;
        /// <summary>
        /// Sums to 1+1+1+1+2+3+1+7 = 17. The serial digits are the last SerialLen characters,
        /// starting at offset 10, and the serial check in ProductSerialScanInfinityForSerialCheck
        /// relies on this layout.
        /// </summary>
        private static readonly int ProductSerialLen            = FactoryLen + GenerationLen + ManuYearLen + ManuMonthLen + ColorLen + ProductTypeLen + EventCodeLen + SerialLen;
        private static readonly int ReferenceNumberLen          = 20;
        private static readonly int SymptomCodeLen              = 4;
        private static readonly int SiRasHeaderLen              = 3; //SIRASヘッダサイズ
        private static readonly int SiRasCheckDigitLen          = 1; //SIRAS チェックデジットサイズ
        /// <summary>
        /// Sums to 3 + 7 + 1 = 11. The serial digits sit at offset 3, after the header and before
        /// the single check-digit character.
        /// </summary>
        private static readonly int SiRasLen                    = SiRasHeaderLen + SerialLen + SiRasCheckDigitLen;
        /// <summary>
        /// DriveSerial reads accept any of the three lengths 20, 16 or 10.
        /// </summary>
        private static readonly int DriveSerialLen              = 20; // NX2, NX1
        private static readonly int DriveSerialLenProto1        = 16; // P1
        private static readonly int DriveSerialLenProto2        = 10; // P2
        /// <summary>
        /// Passed to JigRetryExecutor as the retry count for IdScanInfinity.
        /// </summary>
        private const int ScanRetryNum                          = 1;  // スキャン失敗時のリトライ回数
        /// <summary>
        /// The serial check loop uses this for both its scan counter and its check counter. With 3,
        /// the fourth failure of either kind throws, because the pre-incremented count 4 is no
        /// longer &lt;= 3.
        /// </summary>
        private const int SerialCheckRetryNum                   = 3;  // シリアルチェック失敗時のリトライ回数

        /// <summary>
        /// Every settings page starts visible in the admin dialog, until TraceabilityMenuSetup
        /// narrows the set.
        /// </summary>
        public Barcode(IBarcodeCommand barcode) {
            this.BarcodeCommand = barcode;
            this.TraceabilityMenuPage = JigSettingForm.Page.All;
        }

        private IBarcodeCommand BarcodeCommand { get; set; }
        /// <summary>
        /// Flag set of pages passed to OpenTraceabilityDialogAsync whenever the admin password is
        /// scanned.
        /// </summary>
        private JigSettingForm.Page TraceabilityMenuPage { get; set; }

        #region Public Method
        /// <summary>
        /// The request and response arguments are not used by the connection commands; they only
        /// keep the common (request, response) signature.
        /// </summary>
        public async Task Connect(NonRequestData req, ResponseData res) {
            try {
                await this.BarcodeCommand.Connect();
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Disconnect runs before Connect, so the scanner is released from its current port before
        /// the port from the request is opened. If Disconnect throws, Connect is skipped and the
        /// error is wrapped.
        /// </summary>
        public async Task ConnectChangePort(PortRequestData req, ResponseData res) {
            try {
                await this.BarcodeCommand.Disconnect();
                await this.BarcodeCommand.Connect(req.Port);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task Disconnect(NonRequestData req, ResponseData res) {
            try {
                await this.BarcodeCommand.Disconnect();
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Rebuilds the page set starting from None, so a page whose flag is false is removed even
        /// if it was visible before. For example, with only Model and SetSerial true, the result is
        /// Model | SetSerial.
        /// </summary>
        public async Task TraceabilityMenuSetup(TraceabilityMenuSetupRequestData req, ResponseData res) {
            try {
                this.TraceabilityMenuPage = JigSettingForm.Page.None;
                if (req.ModelChangeView.Value) {
                    this.TraceabilityMenuPage |= JigSettingForm.Page.Model;
                }
                if (req.IndividualSerialChangeView.Value) {
                    this.TraceabilityMenuPage |= JigSettingForm.Page.IndiviSerial;
                }
                if (req.MasterSerialChangeView.Value) {
                    this.TraceabilityMenuPage |= JigSettingForm.Page.MasterSerial;
                }
                if (req.WeightLimitChangeView.Value) {
                    this.TraceabilityMenuPage |= JigSettingForm.Page.WeightLimit;
                }
                if (req.Weight2LimitChangeView.Value) {
                    this.TraceabilityMenuPage |= JigSettingForm.Page.Weight2Limit;
                }
                if (req.SetSerialChangeView.Value) {
                    this.TraceabilityMenuPage |= JigSettingForm.Page.SetSerial;
                }
                // All the work above is synchronous; this await only gives the async method
                // something to await.
                await Task.Delay(0);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Adds each requested key to the form's traceability list with an empty value, so the keys
        /// are listed before any data is scanned.
        /// </summary>
        public async Task TraceabilityViewSetup(TraceabilityViewSetupRequestData req, ResponseData res) {
            try {
                foreach (string k in req.Keys) {
                    JigForm.Instance.TraceabilityAdd(k, string.Empty);
                }
                await Task.Delay(0);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Only shows the expected next serial for the key; no barcode is read.
        /// </summary>
        public async Task TraceabilitySerialNoDisplay(TraceabilityDataBarcodeRequestData req, ResponseData res) {
            try {
                await NextSeralNoDisplay(req);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// One-shot read. A value whose length is not 14 or 16, or that breaks the response's regex
        /// rules, makes IdJudge throw, and the step fails without a second read.
        /// </summary>
        public async Task KibanIdScan(NonRequestData req, ResponseData res) {
            try {
                StoreKibanId(await IdScan("KibanID", res, KibanIdLen, KibanIdLen2));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Same checks as KibanIdScan, but a rejected read shows a confirmation dialog and is
        /// handed to JigRetryExecutor.
        /// </summary>
        public async Task KibanIdScanInfinity(RequestData req, ResponseData res) {
            try {
                StoreKibanId(await IdScanInfinity("KibanID", res, KibanIdLen, KibanIdLen2));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// OP Data must be exactly 84 characters and is stored upper-cased.
        /// </summary>
        public async Task OpDataScanInfinity(RequestData req, ResponseData res) {
            try {
                StoreOpData(await IdScanInfinity("OP Data", res, OpDataLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Builds a separate ResponseData with copies of the rules, so the extra prefixes appended
        /// below never change the caller's response object.
        /// </summary>
        public async Task TargetScanInfinity(RequestData req, ResponseData res) {
            try {
                // Lengths accepted by IdJudge. The special codes' lengths are appended below so
                // those codes also pass the length check.
                List<int> lenCheck = new List<int>();
                lenCheck.Add(KibanIdLen);
                lenCheck.Add(KibanIdLen2);

                string id;
                ResponseData idJudge = new ResponseData();
                idJudge.Judge = res.Judge;
                idJudge.NgJudge = res.NgJudge;
                idJudge.IdCheck = res.IdCheck;
                if (req.CountReset.Value) {
                    // IdJudge applies IdCheck as a prefix alternation "^(...)", so each "|" adds
                    // another accepted prefix. If res.IdCheck was empty, the pattern starts with
                    // an empty alternative, which matches any id.
                    idJudge.IdCheck += "|" + TraceabilityKitReset + "|" + JigCommon.AdminPassword;
                    lenCheck.Add(TraceabilityKitReset.Length);
                    lenCheck.Add(JigCommon.AdminPassword.Length);
                }
                // Each reset code is added both as an accepted prefix and as an accepted length.
                IList<string> resetCodes = JigTraceabilitySafety.ResetCodes();
                foreach (string s in resetCodes) {
                    idJudge.IdCheck += "|" + s;
                    lenCheck.Add(s.Length);
                }
                while (true) {
                    id = await IdScanInfinity("KibanID", idJudge, lenCheck.ToArray());

                    // A non-null result means a reset code was scanned. Settings are reverted,
                    // each returned key is reset, and the result is applied, all before the reload
                    // exception leaves the loop.
                    var resetResults = JigTraceabilitySafety.ResetJsonKey(id);
                    if (resetResults != null) {
                        // traceability設定を前回のデータに戻す
                        JigTraceabilityTempSetting.Revert();

                        foreach (var resetResult in resetResults) {
                            JigTraceabilityTempSetting.ScanReset(resetResult);
                        }
                        JigTraceabilityTempSetting.Apply();
                        // リセットしたのでテストを再実施させるため、リロードを必須とする
                        throw new JigReloadRequiredException(id + ".");
                    }

                    // The admin password opens the settings dialog. An OK result forces a reload;
                    // any other result returns to scanning.
                    if (id == JigCommon.AdminPassword) {
                        if (await JigForm.Instance.OpenTraceabilityDialogAsync(this.BarcodeCommand, this.TraceabilityMenuPage) == DialogResult.OK) {
                            throw new JigReloadRequiredException("ADMIN Change Setting.");
                        }
                        continue;
                    }

                    // If the traceability data has no "target" key, the board ID is not stored at
                    // all: the form shows SKIP and the method returns.
                    if (!TraceabilityDataJson.Instance.KeyExistCheck("target")) {
                        JigLogManager.Instance.SetInfoAsync("Skipped request traceability key is unknown : target");
                        JigForm.Instance.TraceabilityAdd("target", "SKIP");
                        JigForm.Instance.TraceabilityNext("target");
                        return;
                    }

                    // Only a value that passes DataCheck leaves the loop. A failing value is shown
                    // as an error on the form, and another read follows.
                    if (TraceabilityDataJson.Instance.DataCheck("target", id)) {
                        break;
                    }
                    {
                        JigLogManager.Instance.SetErrorAsync("Traceability data digits check & anki check error");
                        JigForm.Instance.TraceabilityAdd("target", id);
                        JigForm.Instance.TraceabilityError("target");
                    }
                }
                // StoreKibanId upper-cases the value and pads a 14-character read to 16 before it
                // becomes the shared KibanID.
                this.StoreKibanId(id);
                if (req.TraceabilityAdd.Value) {
                    JigForm.Instance.TraceabilityAdd("target", id);
                    JigForm.Instance.TraceabilityNext("target");
                }
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Same flow as TargetScanInfinity, but it reads raw lines without IdJudge. No length,
        /// Judge, NgJudge or IdCheck rule applies, so DataCheck is the only content check.
        /// </summary>
        public async Task TargetScanInfinityTraceabilitySafety(RequestData req, ResponseData res) {
            try {
                string id;
                while (true) {
                    id = await BarcodeCommand.ReadOneLine();
                    // Each raw line is logged before any special-code handling, so reset codes and
                    // the admin password also appear in the log.
                    JigLogManager.Instance.SetInfoAsync("##### Barcode Scan Data: " + id);
                    var resetResults = JigTraceabilitySafety.ResetJsonKey(id);
                    if (resetResults != null) {
                        // traceability設定を前回のデータに戻す
                        JigTraceabilityTempSetting.Revert();

                        foreach (var resetResult in resetResults) {
                            JigTraceabilityTempSetting.ScanReset(resetResult);
                        }
                        JigTraceabilityTempSetting.Apply();
                        // リセットしたのでテストを再実施させるため、リロードを必須とする
                        throw new JigReloadRequiredException(id + ".");
                    }

                    if (id == JigCommon.AdminPassword) {
                        if (await JigForm.Instance.OpenTraceabilityDialogAsync(this.BarcodeCommand, this.TraceabilityMenuPage) == DialogResult.OK) {
                            throw new JigReloadRequiredException("ADMIN Change Setting.");
                        }
                        continue;
                    }

                    if (!TraceabilityDataJson.Instance.KeyExistCheck("target")) {
                        JigLogManager.Instance.SetInfoAsync("Skipped request traceability key is unknown : target");
                        JigForm.Instance.TraceabilityAdd("target", "SKIP");
                        JigForm.Instance.TraceabilityNext("target");
                        return;
                    }

                    if (TraceabilityDataJson.Instance.DataCheck("target", id)) {
                        break;
                    }
                    {
                        JigLogManager.Instance.SetErrorAsync("Traceability data digits check & anki check error");
                        JigForm.Instance.TraceabilityAdd("target", id);
                        JigForm.Instance.TraceabilityError("target");
                    }
                }

                this.StoreKibanId(id);
                if (req.TraceabilityAdd.Value) {
                    JigForm.Instance.TraceabilityAdd("target", id);
                    JigForm.Instance.TraceabilityNext("target");
                }
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Outside re-input mode no barcode is read. The board ID comes from
        /// StarChartIf.GetBoardId, and whatever Common.KibanId holds afterwards is added to the
        /// traceability display.
        /// </summary>
        public async Task TargetScanInfinityForReInput(RequestData req, ResponseData res) {
            try {
                if (!JigTraceabilityTempSetting.IsReInputMode()) {
                    JigLogManager.Instance.SetInfoAsync("Skipped KibanIdScanInfinity.");
                    var starChart = new StarChartIf();
                    await starChart.GetBoardId();
                    if (req.TraceabilityAdd.Value) {
                        JigForm.Instance.TraceabilityAdd("target", JigStoreCmdResponse.Common.KibanId.Data);
                        JigForm.Instance.TraceabilityNext("target");
                    }
                    return;
                }
                // In re-input mode the board ID is scanned and stored first, so BindId runs only
                // after KibanID has been updated.
                string id = await IdScanInfinity("KibanID", res, KibanIdLen, KibanIdLen2);
                this.StoreKibanId(id);
                if (req.TraceabilityAdd.Value) {
                    JigForm.Instance.TraceabilityAdd("target", id);
                    JigForm.Instance.TraceabilityNext("target");
                }
                var starChartIf = new StarChartIf();
                await starChartIf.BindId();
            }
            catch (Exception ex) {
                throw new JigCustomException(ex);
            }
        }

        public async Task SubKibanIdScan(NonRequestData req, ResponseData res) {
            try {
                StoreSubKibanId(await IdScan("SubKibanID", res, SubKibanIdLen, SubKibanIdLen2));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task SubKibanIdScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreSubKibanId(await IdScanInfinity("SubKibanID", res, SubKibanIdLen, SubKibanIdLen2));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Uses the SubKibanID lengths but stores through StoreKibanId, so the value becomes the
        /// shared KibanID. The raw scan, not the padded upper-case form, goes to the "carlo_board"
        /// traceability key.
        /// </summary>
        public async Task CarloKibanIdScanInfinity(RequestData req, ResponseData res) {
            try {
                string id = await IdScanInfinity("SubKibanID", res, SubKibanIdLen, SubKibanIdLen2);
                this.StoreKibanId(id);
                if (req.TraceabilityAdd.Value) {
                    // A false result from Store is treated as the key already holding a value, and
                    // the step fails.
                    if (!TraceabilityDataJson.Instance.Store("carlo_board", id)) {
                        throw new ArgumentException("Traceability key is already registered : carlo_board");
                    }
                }
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Only a 16-character read is accepted, and it is stored upper-cased without padding.
        /// </summary>
        public async Task CpboxKibanIdScan(NonRequestData req, ResponseData res) {
            try {
                string id = await IdScan("CpboxKibanID", res, CpboxKibanIdLen);
                JigStoreCmdResponse.Common.CpboxKibanId.Data = id.ToUpper();
                JigLogManager.Instance.SetInfoAsync("CpboxKibanID: " + JigStoreCmdResponse.Common.CpboxKibanId.Data);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task CpboxKibanIdScanInfinity(NonRequestData req, ResponseData res) {
            try {
                string id = await IdScanInfinity("CpboxKibanID", res, CpboxKibanIdLen);
                JigStoreCmdResponse.Common.CpboxKibanId.Data = id.ToUpper();
                JigLogManager.Instance.SetInfoAsync("CpboxKibanID: " + JigStoreCmdResponse.Common.CpboxKibanId.Data);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task CpboxSerialScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreCpBoxSerial(await IdScanInfinity("CpboxSerial", res, CpboxSerialLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// The value returned by the scan is not used. The stored CP box serial is the value held
        /// under the "cp_box" key after the scan, which may be a different key from req.Key.
        /// </summary>
        public async Task CpboxSerialScanInfinityTraceabilitySafety(TraceabilityDataBarcodeRequestData req, ResponseData res) {
            try {
                string id = await TraceabilityScanInfinity(req.Key, req.FacilityAdd);
                JigForm.Instance.TraceabilityNext(req.Key);
                // traceabilityのログ出力結果を、CP BOXログへ格納するために再取得
                string cpBoxSerialData = TraceabilityDataJson.Instance.Load("cp_box");
                this.StoreCpBoxSerial(cpBoxSerialData);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Tray IDs must be 22 characters. StoreTrayId splits the value before the optional
        /// traceability display.
        /// </summary>
        public async Task TrayIdScanInfinity(RequestData req, ResponseData res) {
            try {
                string id = await IdScanInfinity("Tray ID", res, TrayIdBarcodeLen);
                this.StoreTrayId(id);
                if (req.TraceabilityAdd.Value) {
                    JigForm.Instance.TraceabilityAdd("trayId", id);
                    JigForm.Instance.TraceabilityNext("trayId");
                }
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Accepts a 22-character tray ID or one of the 8- or 6-character mode barcodes. A mode
        /// barcode switches re-input mode, and a second read then follows that accepts only a tray
        /// ID.
        /// </summary>
        public async Task TrayIdScanInfinityForReInput(RequestData req, ResponseData res) {
            try {
                string id = await IdScanInfinity("Tray ID", res, TrayIdBarcodeLen, TraceabilityReInputLen, TraceabilityNormalLen);
                if (id.Length == TrayIdBarcodeLen) {
                    this.StoreTrayId(id);
                    if (req.TraceabilityAdd.Value) {
                        JigForm.Instance.TraceabilityAdd("trayId", id);
                        JigForm.Instance.TraceabilityNext("trayId");
                    }
                    // In this branch the logged flag shows whatever mode was set before this scan.
                    JigLogManager.Instance.SetInfoAsync(string.Format("ReInputMode : {0}", JigTraceabilityTempSetting.IsReInputMode()));
                    return;
                }
                // Logged before SetReInputMode runs, so this line shows the mode as it was before
                // the scanned mode barcode takes effect.
                JigLogManager.Instance.SetInfoAsync(string.Format("ReInputMode : {0}", JigTraceabilityTempSetting.IsReInputMode()));
                SetReInputMode(id);
                // The nested call receives the same request, so the tray ID after a mode barcode
                // is stored and displayed the same way. A second mode barcode at this point fails
                // the 22-character length check.
                await TrayIdScanInfinity(req, res);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Accepts a 17-character product serial or an 11-character SiRas serial. The value is
        /// stored exactly as read, without a case change.
        /// </summary>
        public async Task ProductSerialScan(ProductSerialBarcodeRequestData req, ResponseData res) {
            try {
                StoreProductSerial(await IdScan("ProductSerial", res, ProductSerialLen, SiRasLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task ProductSerialScanInfinity(ProductSerialBarcodeRequestData req, ResponseData res) {
            try {
                StoreProductSerial(await IdScanInfinity("ProductSerial", res, ProductSerialLen, SiRasLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Reads a product serial. When the check file exists, the serial must be exactly one
        /// greater than the serial in the file's first line. Scan failures and sequence failures
        /// use separate retry counters.
        /// </summary>
        public async Task ProductSerialScanInfinityForSerialCheck(ProductSerialBarcodeRequestData req, ResponseData res) {
            try {
                var filePath            = Properties.Settings.Default.SerialCheckConf;
                string productSerial    = string.Empty;
                uint scanRetryCount     = 0;
                uint checkRetryCount    = 0;
                var lenCheck            = new List<int>() { ProductSerialLen, SiRasLen };


               while(true) {
                    try {
                        // バーコードをスキャンする
                        productSerial = await BarcodeCommand.ReadOneLine();
                        JigLogManager.Instance.SetInfoAsync("##### Barcode Scan Data: " + productSerial);

                        // Product Serial No. が 補正用のAdmin Passwdの場合、PGを抜ける
                        if (productSerial == JigCommon.AdminPassword) {
                            // Deleting the file turns off the sequence check below, so the next
                            // valid scan is stored without comparison. Whether or not the file
                            // existed, the loop reads again.
                            if (File.Exists(filePath)) {
                                JigLogManager.Instance.SetInfoAsync("Delete serial check file " + filePath + ".");
                                File.Delete(filePath);
                                continue;
                            }

                            JigLogManager.Instance.SetInfoAsync("Skip delete serial check file.");
                            continue;
                        }

                        // IdJudge throws on a wrong length or a regex mismatch, and the catch
                        // below counts that against scanRetryCount.
                        IdJudge(productSerial, "ProductSerial", res, lenCheck.ToArray());

                    } catch {
                        // Catches any exception from the read or from IdJudge. The first three
                        // failures each show a dialog and trigger a new read; the fourth throws.
                        if (++scanRetryCount <= SerialCheckRetryNum) {
                            // スキャンしたバーコードが規格外だった場合、再スキャンダイアログを表示する
                            await JigForm.Instance.ModalDialogAsync("The wrong ProductSerial was read: " + productSerial + ".\nCould you please confirm to read the barcode?.");
                            JigLogManager.Instance.SetInfoAsync($"Scan retry count : {scanRetryCount} / Max retry count : {SerialCheckRetryNum}");
                            continue;

                        } else {
                            var message = $"Retry over. / Max retry count : {SerialCheckRetryNum}";
                            JigLogManager.Instance.SetErrorAsync(message);
                            throw new ArgumentException(message);
                        }
                    }

                    // シリアルチェックファイルがあればシリアルチェックを行う
                    if (File.Exists(filePath)) {
                        // Only the first line of the file is used as the previous serial.
                        var firstProdSerial = File.ReadLines(filePath).First();

                        // シリアルを取得
                        uint prevSerialNum  = 0;
                        int serialNum       = 0;
                        // For a 17-character entry the offset is 1+1+1+1+2+3+1 = 10, and
                        // Substring(10) yields the 7 serial digits.
                        if (firstProdSerial.Length == ProductSerialLen) {
                            serialNum = FactoryLen + GenerationLen + ManuYearLen + ManuMonthLen + ColorLen + ProductTypeLen + EventCodeLen;
                            // uint.Parse throws on non-digit characters. That exception is outside
                            // the inner try, so it is wrapped and ends the step without a retry.
                            prevSerialNum = uint.Parse(firstProdSerial.Substring(serialNum));

                        } else if (firstProdSerial.Length == SiRasLen) {
                           // For an 11-character entry the digits start after the 3-character
                           // header, and SerialLen limits the read to 7 characters so the check
                           // digit is left out.
                           serialNum = SiRasHeaderLen;
                           prevSerialNum = uint.Parse(firstProdSerial.Substring(serialNum, SerialLen));

                        } else {
                            var message = "Read product serial from file is wrong. Product Serial:[" + firstProdSerial + "]";
                            JigLogManager.Instance.SetErrorAsync(message);
                            throw new ArgumentException(message);
                        }

                        JigLogManager.Instance.SetDebugAsync("Serial No is " + prevSerialNum.ToString());

                        // シリアルをインクリメント
                        StringBuilder nextSerial = new StringBuilder(firstProdSerial);
                        // Replaces the 7 serial characters with the incremented number,
                        // zero-padded to 7, and keeps the rest of the entry. For example, digits
                        // 0001234 become 0001235. The check digit of an 11-character entry is
                        // copied unchanged.
                        nextSerial.Remove(serialNum, SerialLen);
                        nextSerial.Insert(serialNum, (++prevSerialNum).ToString().PadLeft(SerialLen, '0'));

                        var nextProdSerial = nextSerial.ToString();
                        JigLogManager.Instance.SetInfoAsync("Next Serial No is " + nextProdSerial);

                        // Pass/Fail確認
                        if (nextProdSerial != productSerial) {
                            if (++checkRetryCount <= SerialCheckRetryNum) {
                                var message = "Serial Number Check error. Result:[" + productSerial + "] / Expect:[" + nextProdSerial + "]";
                                JigLogManager.Instance.SetErrorAsync(message);
                                await JigForm.Instance.ModalDialogAsync(message);

                                nextProdSerial = string.Empty;
                                JigLogManager.Instance.SetInfoAsync($"Check retry count : {checkRetryCount} / Max retry count : {SerialCheckRetryNum}");
                                continue;

                            } else {
                                var message = $"Retry over. / Max retry count : {SerialCheckRetryNum}";
                                JigLogManager.Instance.SetErrorAsync(message);
                                throw new ArgumentException(message);
                            }
                        }
                    }
                    // Reached after a valid scan when there is no check file or the serial
                    // matched.
                    break;
                }

                // Stored exactly as scanned; the check above only compares and never rewrites the
                // value.
                StoreProductSerial(productSerial);
            } catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task ReferenceNumberScanInfinity(ReferenceNumberBarcodeRequestData req, ResponseData res) {
            try {
                // Lengths 0 through 20 inclusive (21 values), so any reference number of up to 20
                // characters passes the length check.
                int[] lenAry = Enumerable.Range(0, ReferenceNumberLen + 1).ToArray();
                string id;
                // An empty read passes the length check as length 0, so this loop reads again
                // until a non-empty value arrives.
                do {
                    id = await IdScanInfinity("ReferenceNumber", res, lenAry);
                } while (string.IsNullOrEmpty(id));

                StoreReferenceNumber(id);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task SymptomCodeScanInfinity(ReferenceNumberBarcodeRequestData req, ResponseData res) {
            try {
                string id;
                do {
                    // Length 0 is listed so that IdJudge does not reject an empty read; the
                    // surrounding loop then reads again.
                    id = await IdScanInfinity("SymptomCode", res, 0, SymptomCodeLen);
                } while (string.IsNullOrEmpty(id));

                JigLogManager.Instance.SetInfoAsync("SymptomCode(Key):" + id);

                // The scanned code is only a key. The byte stored for the barcode is looked up in
                // SymptomCodeDic, and an unknown code fails the step.
                if (JigStoreCmdResponse.Common.SymptomCodeDic.Data.ContainsKey(id)) {
                    StoreSymptomCode(id, JigStoreCmdResponse.Common.SymptomCodeDic.Data[id]);
                } else {
                    throw new ArgumentException("Symptom Code is not valid");
                }
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Product codes must be exactly 8 characters.
        /// </summary>
        public async Task ProductCodeScan(NonRequestData req, ResponseData res) {
            try {
                StoreProductCode(await IdScan("ProductCode", res, ProductCodeLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task ProductCodeScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreProductCode(await IdScanInfinity("ProductCode", res, ProductCodeLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// DevKit product names are 16 characters and console names are 13; both variants store
        /// into Common.ModelName.
        /// </summary>
        public async Task ProductNameDevKitScan(NonRequestData req, ResponseData res) {
            try {
                StoreProductName(await IdScan("ProductName", res, ProductNameLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task ProductNameDevKitScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreProductName(await IdScanInfinity("ProductName", res, ProductNameLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task ProductNameConsoleScan(NonRequestData req, ResponseData res) {
            try {
                StoreProductName(await IdScan("ProductName", res, ProductNameConsoleLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task ProductNameConsoleScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreProductName(await IdScanInfinity("ProductName", res, ProductNameConsoleLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Serial numbers must be exactly SerialLen (7) characters.
        /// </summary>
        public async Task SerialNoScan(NonRequestData req, ResponseData res) {
            try {
                StoreSerialNo(await IdScan("SerialNo", res, SerialLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task SerialNoScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreSerialNo(await IdScanInfinity("SerialNo", res, SerialLen));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Accepts 20, 16 or 10 characters; all three lengths are stored the same way.
        /// </summary>
        public async Task DriveSerialScan(NonRequestData req, ResponseData res) {
            try {
                StoreDriveSerial(await IdScan("DriveSerial", res, DriveSerialLen, DriveSerialLenProto1, DriveSerialLenProto2));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task DriveSerialScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreDriveSerial(await IdScanInfinity("DriveSerial", res, DriveSerialLen, DriveSerialLenProto1, DriveSerialLenProto2));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Reads through TraceabilityScanInfinity, which also handles skipping, the admin password
        /// and reset codes, then advances the form to the next key.
        /// </summary>
        public async Task TraceabilityDataScanInfinity(TraceabilityDataBarcodeRequestData req, ResponseData res) {
            try {
                await TraceabilityScanInfinity(req.Key, req.FacilityAdd);
                JigForm.Instance.TraceabilityNext(req.Key);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Compares the scanned value with the value under CompareSourceKey. A failed comparison
        /// removes the new value and rescans, up to RetryCount retries after the first attempt; for
        /// example, RetryCount 2 allows three scans.
        /// </summary>
        public async Task TraceabilityDataScanInfinityAndCompare(TraceabilityDataBarcodeAndCompareRequestData req, ResponseData res) {
            try {
                var retryCount = 0;
                while (true) {
                    // This call sits outside the inner try, so a reload exception or other failure
                    // from scanning is not retried here and goes straight to the outer wrapper.
                    await TraceabilityScanInfinity(req.Key, req.FacilityAdd);
                    try {
                        var arbitrary = new ArbitraryIf(new ArbitraryCommand());

                        await arbitrary.ArbitraryTraceabilityDataCompare(req.CompareSourceKey, req.Key, req.FirstTimeOnly);
                        JigForm.Instance.TraceabilityNext(req.Key);
                        break;
                    }
                    catch (Exception) {
                        {
                            // The rejected value is removed from the traceability data, the key is
                            // marked as an error, and ScanOnceReset is applied to the key before
                            // the next attempt.
                            TraceabilityDataJson.Instance.Remove(req.Key);
                            JigForm.Instance.TraceabilityError(req.Key);

                            JigTraceabilityTempSetting.ScanOnceReset(req.Key);
                        }

                        if (++retryCount <= req.RetryCount) {
                            JigLogManager.Instance.SetInfoAsync(string.Format("Retry count : {0} / Max retry count : {1}", retryCount, req.RetryCount));
                            continue;
                        }
                        {
                            // Once the retries run out, if IsScanFirst holds for the scanned key,
                            // ScanOnceReset is also applied to the comparison source key before
                            // the step fails.
                            if (JigTraceabilityTempSetting.IsScanFirst(req.Key)) {
                                JigTraceabilityTempSetting.ScanOnceReset(req.CompareSourceKey);
                            }
                        }
                        JigLogManager.Instance.SetErrorAsync(string.Format("Retry over. / Max retry count : {0}", req.RetryCount));
                        throw new ArgumentException(string.Format("Retry over. / Max retry count : {0}", req.RetryCount));
                    }
                }
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// トレーサビリティデータ比較ステップとモデル取り違い検出ステップを兼ねる
        /// 以下の引数をテストプラン側で設定してください
        /// req.CompareSourceKey:モデル設定が保存されているトレーサビリティのキー名
        /// req.key:モデルのスキャン値を保存するトレーサビリティのキー名
        /// req.RetryCount:スキャンしたモデル名と設定が異なった時のリスキャン回数
        /// req.FacilityAdd:工場ログにモデルのスキャン値を保存するかどうか 典型的にはtrue
        /// 
        /// 本メソッドはTraceabilityDataScanInfinityAndCompareの成功時にカスタムステップ内のJigLib.Traceability.Apply()を追加で呼ぶ
        /// モデル取り違い検出ステップはMasterモデルのスキャン値であるTraceabilityDataJson.json内key_name:mview_sn_01~03のうちのmview_sn_01、01が入っている物に対してApplyを行う必要があるので
        /// カスタムステップでは無くC#レベルで行うことにした
        /// </summary>
        public async Task TraceabilityMasterModelScanInfinityAndModelCompare(TraceabilityDataBarcodeAndCompareRequestData req, ResponseData res) {
            try {
                // Apply and Setup run only when the compare step returns normally; any failure
                // there skips both.
                await TraceabilityDataScanInfinityAndCompare(req, res);
                JigTraceabilityTempSetting.Apply();
                JigTraceabilityTempSetting.Setup();
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Same retry scheme as the compare variant, but the check is
        /// ArbitraryTraceabilitySerialNoConsecutive with ConsecutiveNum. A failure removes the
        /// value and marks the key as an error, without calling ScanOnceReset.
        /// </summary>
        public async Task TraceabilityDataScanInfinityAndSerialNoConsecutive(TraceabilityDataBarcodeAndSerialConsecutiveRequestData req, ResponseData res) {
            try {
                var retryCount = 0;
                while (true) {
                    await this.TraceabilityScanInfinity(req.Key, req.FacilityAdd);
                    try {
                        var arbitrary = new ArbitraryIf(new ArbitraryCommand());
                        await arbitrary.ArbitraryTraceabilitySerialNoConsecutive(req.Key, req.ConsecutiveNum);
                        JigForm.Instance.TraceabilityNext(req.Key);
                        break;
                    }
                    catch (Exception) {
                        TraceabilityDataJson.Instance.Remove(req.Key);
                        JigForm.Instance.TraceabilityError(req.Key);

                        if (++retryCount <= req.RetryCount) {
                            JigLogManager.Instance.SetInfoAsync(string.Format("Retry count : {0} / Max retry count : {1}", retryCount, req.RetryCount));
                            continue;
                        } else {
                            JigLogManager.Instance.SetErrorAsync(string.Format("Retry over. / Max retry count : {0}", req.RetryCount));
                            throw new ArgumentException(string.Format("Retry over. / Max retry count : {0}", req.RetryCount));
                        }
                    }
                }
            } catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Same retry scheme, with the check done by ArbitraryTraceabilitySerialNoCompare against
        /// CompareSourceKey using DiffNum.
        /// </summary>
        public async Task TraceabilityDataScanInfinityAndSerialNoCompare(TraceabilityDataBarcodeAndSerialCompareRequestData req, ResponseData res) {
            try {
                int retryCount = 0;
                while (true) {
                    await TraceabilityScanInfinity(req.Key, req.FacilityAdd);
                    try {
                        var arbitrary = new ArbitraryIf(new ArbitraryCommand());
                        await arbitrary.ArbitraryTraceabilitySerialNoCompare(req.CompareSourceKey, req.Key, req.DiffNum);
                        JigForm.Instance.TraceabilityNext(req.Key);
                        break;
                    }
                    catch (Exception) {
                        TraceabilityDataJson.Instance.Remove(req.Key);
                        JigForm.Instance.TraceabilityError(req.Key);

                        if (++retryCount <= req.RetryCount) {
                            JigLogManager.Instance.SetInfoAsync(string.Format("Retry count : {0} / Max retry count : {1}", retryCount, req.RetryCount));
                            continue;
                        } else {
                            JigLogManager.Instance.SetErrorAsync(string.Format("Retry over. / Max retry count : {0}", req.RetryCount));
                            throw new ArgumentException(string.Format("Retry over. / Max retry count : {0}", req.RetryCount));
                        }
                    }
                }
            } catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task TraceabilityProductSerialDataScanInfinityAndSerialNoCompare(TraceabilityDataBarcodeAndSerialCompareRequestData req, ResponseData res) {
            try {
                await TraceabilityDataScanInfinityAndSerialNoCompare(req, res);
                // The product serial is read back from the "serial_label" traceability key rather
                // than from req.Key. It is assigned directly, so no ProductSerial log line is
                // written.
                JigStoreCmdResponse.Barcode.ProductSerial.Data = TraceabilityDataJson.Instance.Load("serial_label");
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task TraceabilityProductSerialDataScanInfinity(TraceabilityDataBarcodeRequestData req, ResponseData res) {
            try {
                // On the skip paths TraceabilityScanInfinity returns an empty string, which then
                // becomes the stored product serial. After a real scan, this variant does not
                // advance the form itself.
                JigStoreCmdResponse.Barcode.ProductSerial.Data = await TraceabilityScanInfinity(req.Key, req.FacilityAdd);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task TraceabilityLogisticsScanInfinity(TraceabilityDataBarcodeRequestData req, ResponseData res) {
            try {
                // The expected next serial is displayed before the read, so it is visible while
                // the operator scans.
                await NextSeralNoDisplay(req);
                await TraceabilityScanInfinity(req.Key, req.FacilityAdd);
                JigForm.Instance.TraceabilityNext(req.Key);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task TraceabilityLogisticsScanInfinityAndSerialNoConsecutive(TraceabilityDataBarcodeAndSerialConsecutiveRequestData req, ResponseData res) {
            try {
                // Displays the expected serial, then runs the consecutive-number scan with its
                // retries.
                await NextSeralNoDisplay(req);
                await TraceabilityDataScanInfinityAndSerialNoConsecutive(req, res);
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }
        /// <summary>
        /// Same as the previous method, then copies the "serial_label" traceability value into the
        /// product serial.
        /// </summary>
        public async Task TraceabilityProductSerialLogisticsScanInfinityAndSerialNoConsecutive(TraceabilityDataBarcodeAndSerialConsecutiveRequestData req, ResponseData res) {
            try {
                await NextSeralNoDisplay(req);
                await TraceabilityDataScanInfinityAndSerialNoConsecutive(req, res);
                JigStoreCmdResponse.Barcode.ProductSerial.Data = TraceabilityDataJson.Instance.Load("serial_label");
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// No lengths are passed, so IdJudge applies only the response's regex rules.
        /// </summary>
        public async Task DiagAllRunArgsScan(NonRequestData req, ResponseData res) {
            try {
                StoreDiagAllRunArgs(await IdScan("DiagAllRun Args", res));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task DiagAllRunArgsScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreDiagAllRunArgs(await IdScanInfinity("DiagAllRun Args", res));
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Stored exactly as read. No IdJudge check applies to this read, nor to the SocId and
        /// HeatSinkId reads below.
        /// </summary>
        public async Task EmcArgsScan(NonRequestData req, ResponseData res) {
            try {
                StoreEmcArgs(await this.BarcodeCommand.Scan());
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task EmcArgsScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreEmcArgs(await this.BarcodeCommand.ReadOneLine());
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task SocIdScan(NonRequestData req, ResponseData res) {
            try {
                StoreSocId(await this.BarcodeCommand.Scan());
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task SocIdScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreSocId(await this.BarcodeCommand.ReadOneLine());
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task HeatSinkIdScan(NonRequestData req, ResponseData res) {
            try {
                StoreHeatSinkId(await this.BarcodeCommand.Scan());
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        public async Task HeatSinkIdScanInfinity(NonRequestData req, ResponseData res) {
            try {
                StoreHeatSinkId(await this.BarcodeCommand.ReadOneLine());
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Shows a dialog and waits for one of two codes. Pass returns normally and Fail throws
        /// OperationCanceledException. Any other code counts as a retry, and the fourth wrong code
        /// throws FormatException because countRetry 4 exceeds retryMax 3.
        /// </summary>
        public async Task InputDialog(DialogInputRequestData req, ResponseData res) {
            var retryMax = 3;
            var countRetry = 0;
            var dialogMessage = "Scan barcode: [" + req.Pass + "] or [" + req.Fail + "]";

            try {
                JigForm.Instance.OpenAutoDialog(req.Message + "\n" + dialogMessage);
                while (true) {
                    try {
                        var received = await this.BarcodeCommand.ReadOneLine();
                        if (received == req.Pass) {
                            JigLogManager.Instance.SetInfoAsync("scan data: " + received);
                            return;
                        }

                        if (received == req.Fail) {
                            JigLogManager.Instance.SetErrorAsync("Failed to check Ether LED. scanned \"" + received + "\".");
                            throw new OperationCanceledException("Failed to check Ether LED. scanned \"" + received + "\".");
                        }

                        var message = "The wrong code was read. : \"" + received + "\"";
                        if (++countRetry > retryMax) {
                            JigLogManager.Instance.SetErrorAsync(message);
                            throw new FormatException(message);
                        }

                        // The dialog is closed and reopened to show the new retry text, for
                        // example "retry[2/3]".
                        JigForm.Instance.CloseAutoDialog();
                        JigForm.Instance.OpenAutoDialog(string.Format("{0}\n{1}: retry[{2}/{3}]", message, dialogMessage, countRetry, retryMax));
                    }
                    catch {
                        // Rethrows the original exception unchanged, and the outer catch then
                        // wraps it.
                        throw;
                    }
                }
            } catch (Exception e) {
                throw new JigCustomException(e);
            } finally {
                // Runs on every exit, including success and both failure kinds, so the dialog is
                // always closed.
                JigForm.Instance.CloseAutoDialog();
            }
        }

        #endregion

        #region Private Method(Store)
        /// <summary>
        /// The Common and Barcode copies both receive the same upper-case value. A 14-character
        /// read gets KibanIdAddInfo appended; a 16-character read keeps its length.
        /// </summary>
        private void StoreKibanId(string kibanId) {
            JigStoreCmdResponse.Common.KibanId.Data = kibanId.ToUpper();
            if (JigStoreCmdResponse.Common.KibanId.Data.Length == KibanIdLen) {
                JigStoreCmdResponse.Common.KibanId.Data += KibanIdAddInfo;
            }
            JigStoreCmdResponse.Barcode.KibanId.Data = JigStoreCmdResponse.Common.KibanId.Data;

            JigLogManager.Instance.SetInfoAsync("KibanID: " + JigStoreCmdResponse.Common.KibanId.Data);
        }

        /// <summary>
        /// Unlike StoreKibanId, only the Common copy is written.
        /// </summary>
        private void StoreSubKibanId(string subKibanId) {
            JigStoreCmdResponse.Common.SubKibanId.Data = subKibanId.ToUpper();
            if (JigStoreCmdResponse.Common.SubKibanId.Data.Length == SubKibanIdLen) {
                JigStoreCmdResponse.Common.SubKibanId.Data += SubKibanIdAddInfo;
            }
            JigLogManager.Instance.SetInfoAsync("SubKibanID: " + JigStoreCmdResponse.Common.SubKibanId.Data);
        }

        /// <summary>
        /// Expects a 22-character value. A shorter value makes Substring throw, and that exception
        /// is wrapped into JigCustomException.
        /// </summary>
        private void StoreTrayId(string trayId) {
            try {
                JigStoreCmdResponse.Common.TrayId.Data = trayId.ToUpper();
                JigLogManager.Instance.SetInfoAsync("Tray ID(Barcode): " + JigStoreCmdResponse.Common.TrayId.Data);

                // Takes characters 0 to 12.
                JigStoreCmdResponse.Common.TrayIdStr.Data = trayId.Substring(0, TrayIdStrLen);
                JigLogManager.Instance.SetInfoAsync("Tray ID(String) : " + JigStoreCmdResponse.Common.TrayIdStr.Data);

                // Starts at TrayIdStrLen + 1 = 14, skipping index 13, and takes the 8 characters
                // at indices 14 to 21.
                JigStoreCmdResponse.Common.TrayIdBin.Data = trayId.Substring(TrayIdStrLen + 1, TrayIdBinaryLen);
                JigLogManager.Instance.SetInfoAsync("Tray ID(Binary) : " + JigStoreCmdResponse.Common.TrayIdBin.Data);
            } catch(JigCustomException) {
                throw;
            } catch(Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// OP Data is written only to the Barcode copy, in upper case.
        /// </summary>
        private void StoreOpData(string opData) {
            JigStoreCmdResponse.Barcode.OpData.Data = opData.ToUpper();
            JigLogManager.Instance.SetInfoAsync("OP Data: " + JigStoreCmdResponse.Barcode.OpData.Data);
        }

        /// <summary>
        /// Checks a mode barcode by length first, then by exact text. Six characters must be NORMAL
        /// and turn re-input mode off; eight must be RE INPUT and turn it on. Anything else throws
        /// ArgumentException, which is wrapped below.
        /// </summary>
        private void SetReInputMode(string data) {
            try {
                if(data.Length == TraceabilityNormalLen) {
                    if (data.Equals(TraceabilityNormalString)) {
                        JigTraceabilityTempSetting.SetReInputMode(false);
                    } else {
                        JigLogManager.Instance.SetErrorAsync("NORMAL barcode is wrong. : " + data);
                        throw new ArgumentException("NORMAL barcode is wrong. : " + data);
                    }
                } else if(data.Length == TraceabilityReInputLen) {
                    if (data.Equals(TraceabilityReInputString)) {
                        JigTraceabilityTempSetting.SetReInputMode(true);
                    } else {
                        JigLogManager.Instance.SetErrorAsync("RE INPUT barcode is wrong. : " + data);
                        throw new ArgumentException("RE INPUT barcode is wrong. : " + data);
                    }
                } else {
                    JigLogManager.Instance.SetErrorAsync("Barcode length is wrong. : " + data);
                    throw new ArgumentException("Barcode length is wrong. : " + data);
                }
            } catch(JigCustomException) {
                throw;
            } catch(Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Stored without a case change, unlike the ID Store methods above.
        /// </summary>
        private void StoreProductSerial(string productSerial) {
            JigStoreCmdResponse.Barcode.ProductSerial.Data = productSerial;
            JigLogManager.Instance.SetInfoAsync("ProductSerial: " + JigStoreCmdResponse.Barcode.ProductSerial.Data);
        }

        /// <summary>
        /// The same value is also kept in ReferenceNumberForFileName.
        /// </summary>
        private void StoreReferenceNumber(string referenceNumber) {
            JigStoreCmdResponse.Barcode.ReferenceNumber.Data = referenceNumber;
            JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data = referenceNumber;
            JigLogManager.Instance.SetInfoAsync("ReferenceNumber: " + JigStoreCmdResponse.Barcode.ReferenceNumber.Data);
        }

        /// <summary>
        /// Keeps the scanned code text for info items and the looked-up byte for the barcode
        /// response.
        /// </summary>
        private void StoreSymptomCode(string symptomCode, byte symptomCodeValue) {
            JigStoreCmdResponse.Common.SymptomCodeForInfoItem.Data = symptomCode;
            JigStoreCmdResponse.Barcode.SymptomCode.Data = symptomCodeValue;

            JigLogManager.Instance.SetInfoAsync("SymptomCode(Value): " + JigStoreCmdResponse.Barcode.SymptomCode.Data);
        }

        private void StoreProductCode(string productCode) {
            JigStoreCmdResponse.Barcode.ProductCode.Data = productCode;
            JigLogManager.Instance.SetInfoAsync("ProductCode: " + JigStoreCmdResponse.Barcode.ProductCode.Data);
        }

        private void StoreProductName(string productName) {
            JigStoreCmdResponse.Common.ModelName.Data = productName;
            JigLogManager.Instance.SetInfoAsync("ProductName: " + JigStoreCmdResponse.Common.ModelName.Data);
        }

        private void StoreSerialNo(string serialNo) {
            JigStoreCmdResponse.Barcode.SerialNo.Data = serialNo;
            JigLogManager.Instance.SetInfoAsync("SerialNo: " + JigStoreCmdResponse.Barcode.SerialNo.Data);
        }

        private void StoreDriveSerial(string driveSerial) {
            JigStoreCmdResponse.Common.DriveSerial.Data = driveSerial;
            JigLogManager.Instance.SetInfoAsync("DriveSerial: " + JigStoreCmdResponse.Common.DriveSerial.Data);
        }

        private void StoreDiagAllRunArgs(string diagAllRunArgs) {
            JigStoreCmdResponse.Barcode.DiagAllRunArgs.Data = diagAllRunArgs;
            JigLogManager.Instance.SetInfoAsync("DiagAllRunArgs: " + JigStoreCmdResponse.Barcode.DiagAllRunArgs.Data);
        }

        private void StoreEmcArgs(string emcArgs) {
            JigStoreCmdResponse.Barcode.EmcArgs.Data = emcArgs;
            JigLogManager.Instance.SetInfoAsync("EmcArgs: " + JigStoreCmdResponse.Barcode.EmcArgs.Data);
        }

        private void StoreSocId(string socId) {
            JigStoreCmdResponse.Barcode.SocId.Data = socId;
            JigLogManager.Instance.SetInfoAsync("SocID: " + JigStoreCmdResponse.Barcode.SocId.Data);
        }

        /// <summary>
        /// Removes carriage returns and line feeds anywhere in the value, not only at its end.
        /// </summary>
        private void StoreHeatSinkId(string resStr) {
            JigStoreCmdResponse.Barcode.HeatSinkId.Data = resStr.Replace("\r", string.Empty).Replace("\n", string.Empty);
            JigLogManager.Instance.SetInfoAsync("HeatSinkID: " + JigStoreCmdResponse.Barcode.HeatSinkId.Data);
        }

        private void StoreCpBoxSerial(string cpBoxSerial) {
            JigStoreCmdResponse.Barcode.CpBoxSerial.Data = cpBoxSerial;
            JigLogManager.Instance.SetInfoAsync("CP Box Serial: " + JigStoreCmdResponse.Barcode.CpBoxSerial.Data);
        }
        #endregion

        #region Private Method(Common)
        /// <summary>
        /// A single read through Scan with no retry; a rejected value throws at once.
        /// </summary>
        private async Task<string> IdScan(string name, ResponseData response, params int[] len) {
            try {
                var id = await this.BarcodeCommand.Scan();
                JigLogManager.Instance.SetInfoAsync("##### Barcode Scan Data: " + id);

                // IdJudge throws FormatException on failure, and the catch below wraps it.
                this.IdJudge(id, name, response, len);
                return id;

            }
            catch (JigCustomException) {
                throw;
            }
            catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// The id variable is shared with the lambdas below, so the value returned is the last line
        /// read.
        /// </summary>
        private async Task<string> IdScanInfinity(string name, ResponseData response, params int[] len) {
            try {
                var id = string.Empty;

                // The first lambda reads and validates. On failure it shows a confirmation dialog
                // only when something was actually read, then rethrows so the executor sees the
                // error.
                await JigRetryExecutor.RetryCountDesignationErrorAsync(async () => {
                    try {
                        id = await this.BarcodeCommand.ReadOneLine();
                        JigLogManager.Instance.SetInfoAsync("##### Barcode Scan Data: " + id);

                        this.IdJudge(id, name, response, len);
                    } catch {
                        if (!string.IsNullOrEmpty(id)) {
                            await JigForm.Instance.ModalDialogAsync("The wrong " + name + " was read: " + id + ".\nCould you please confirm to read the barcode?.");
                        }
                        throw;
                    }

                }, ex => {
                    // The error handler rethrows whatever exception it receives.
                    throw ex;

                }, ex => {
                    // Returns true only when a non-empty line was read. The executor receives this
                    // together with ScanRetryNum.
                    if (!string.IsNullOrEmpty(id)) {
                        return true;
                    }

                    return false;

                }, ScanRetryNum);

                return id;

            }catch (JigCustomException) {
                throw;
            }catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Returns the accepted traceability value, or an empty string when the key is skipped. An
        /// empty or invalid scan also makes the inner reader return empty, and the outer loop then
        /// marks an error and reads again.
        /// </summary>
        private async Task<string> TraceabilityScanInfinity(string key, bool? facilityAdd) {
            Func<Task<string>> scanTraceabilityData = async () => {
                while (true) {
                    string scanned = await this.BarcodeCommand.ReadOneLine();
                    JigLogManager.Instance.SetInfoAsync("Scanned traceability data : " + scanned);
                    // An empty read marks the key as an error and returns empty, so the caller's
                    // loop tries again.
                    if (scanned == string.Empty) {
                        JigLogManager.Instance.SetInfoAsync("Scanned traceability data is empty.");
                        JigForm.Instance.TraceabilityError(key);
                        return string.Empty;
                    }

                    // Here the admin password is checked before reset codes, the reverse of the
                    // order in TargetScanInfinity.
                    if (scanned == JigCommon.AdminPassword) {
                        if (await JigForm.Instance.OpenTraceabilityDialogAsync(this.BarcodeCommand, this.TraceabilityMenuPage) == DialogResult.OK) {
                            throw new JigReloadRequiredException("ADMIN Change Setting.");
                        }
                        continue;
                    }

                    var resetResults = JigTraceabilitySafety.ResetJsonKey(scanned);
                    if (resetResults != null) {
                        // traceability設定を前回のデータに戻す
                        JigTraceabilityTempSetting.Revert();

                        foreach (var resetResult in resetResults) {
                            JigTraceabilityTempSetting.ScanReset(resetResult);
                        }
                        JigTraceabilityTempSetting.Apply();
                        // リセットしたのでテストを再実施させるため、リロードを必須とする
                        throw new JigReloadRequiredException(scanned + ".");
                    }

                    // A value that fails DataCheck is still shown on the form, but it is returned
                    // as empty so it is never stored.
                    if (!TraceabilityDataJson.Instance.DataCheck(key, scanned)) {
                        JigLogManager.Instance.SetErrorAsync("Traceability data digits check & anki check error");
                        JigForm.Instance.TraceabilityAdd(key, scanned);
                        return string.Empty;
                    }
                    return scanned;
                }
            };

            try {
                // In re-input mode no scan happens at all: the key is shown as SKIP, the form
                // advances, and an empty string is returned.
                if (JigTraceabilityTempSetting.IsReInputMode()) {
                    JigLogManager.Instance.SetInfoAsync("Skipped TraceabilityDataScanInfinity.");
                    JigForm.Instance.TraceabilityAdd(key, "SKIP");
                    JigForm.Instance.TraceabilityNext(key);
                    return string.Empty;
                }

                // A key that the traceability data does not define is also skipped, in the same
                // way as re-input mode.
                if (!TraceabilityDataJson.Instance.KeyExistCheck(key)) {
                    JigLogManager.Instance.SetInfoAsync("Skipped request traceability key is unknown : " + key);
                    JigForm.Instance.TraceabilityAdd(key, "SKIP");
                    JigForm.Instance.TraceabilityNext(key);
                    return string.Empty;
                }

                JigLogManager.Instance.SetInfoAsync("Request traceability key : " + key);

                // A set-cycle key gets a fresh scan only after it has been reset. Otherwise the
                // value kept in JigTraceabilityTempSetting is reused without reading the scanner.
                bool isSetCycle = TraceabilityDataJson.Instance.IsSetCycle(key);
                // 今回1度も保管値の更新がされていないもの対象に

                bool isScanReset = isSetCycle ? JigTraceabilityTempSetting.IsScanReset(key) : false;
                string id;
                do {
                    if (isSetCycle) {
                        if (isScanReset) {
                            id = await scanTraceabilityData();
                        } else {
                            id = JigTraceabilityTempSetting.ScanData(key);
                            JigLogManager.Instance.SetInfoAsync("Temp traceability data : " + id);
                        }
                    } else {
                        id = await scanTraceabilityData();
                    }
                    // Both failure branches repeat the loop. For a set-cycle key that has not been
                    // reset, the next pass takes the kept value again instead of scanning.
                    if (string.IsNullOrEmpty(id)) {
                        // 空の場合はリトライする
                        JigForm.Instance.TraceabilityError(key);
                    } else if (TraceabilityDataJson.Instance.Store(key, id)) {
                        // 値が返ってきてもNGの場合はリトライ
                        break;
                    } else {
                        JigForm.Instance.TraceabilityError(key);
                    }
                } while (true);

                // Reached only after Store has accepted the value, so the form shows what was
                // stored.
                JigForm.Instance.TraceabilityAdd(key, id);

                // Only a value freshly scanned for a reset set-cycle key is written back into the
                // temporary settings.
                if (isSetCycle && isScanReset) {
                    JigTraceabilityTempSetting.ScanReset(key, id);
                }

                // A null facilityAdd counts as false.
                if (facilityAdd.HasValue && facilityAdd.Value) {
                    JigLogManager.Instance.SetInfoAsync("Facility Log Store : (Key:" + key + ", Value:" + id + ")");
                    FacilityDataJson.Instance.Store(key, id);
                }
                return id;

            } catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Runs its checks in a fixed order, and the first failure throws FormatException. The
        /// length check is skipped when no lengths are given; then Judge must match, NgJudge must
        /// not match, and IdCheck must match as a prefix. Judge and NgJudge are unanchored, so they
        /// can match anywhere in the id.
        /// </summary>
        private void IdJudge(string id, string name, ResponseData response, params int[] len) {
            if (len.Length != 0 && !len.Contains(id.Length)) {
                var message = "The wrong " + name + " was read. ID: " + id;
                JigLogManager.Instance.SetErrorAsync(message);
                throw new FormatException(message);
            }
            if (!string.IsNullOrEmpty(response.Judge) && !Regex.IsMatch(id, response.Judge)) {
                var message = "The wrong " + name + " was read. ID: " + id + " / Judge:" + response.Judge;
                JigLogManager.Instance.SetErrorAsync(message);
                throw new FormatException(message);
            }
            if (!string.IsNullOrEmpty(response.NgJudge) && Regex.IsMatch(id, response.NgJudge)) {
                var message = "NG Judge match ID: " + id + " / NG Judge:" + response.NgJudge;
                JigLogManager.Instance.SetErrorAsync(message);
                throw new FormatException(message);
            }
            //NOTE: 先頭一致しないパターンを弾くために多分先頭（^）が入っているのだと思うが、いい書き方では無い。
            //ただここまで先頭のマッチングを導入することが重要であるかという議論も必要だと思うので、
            //パターン変更で先頭のマッチングが必要になる時点までこのまま放置する
            if (!string.IsNullOrEmpty(response.IdCheck) && !Regex.IsMatch(id, "^(" + response.IdCheck + ").*")) {
                var message = "The wrong " + name + " was read. ID:" + id + " / ID Check:" + response.IdCheck;
                JigLogManager.Instance.SetErrorAsync(message);
                throw new FormatException(message);
            }
        }

        /// <summary>
        /// Looks up the expected next serial for the key and shows it on the form as "&lt;key&gt;
        /// exp:&lt;value&gt;". The value is only displayed and logged, not checked here.
        /// </summary>
        private async Task NextSeralNoDisplay(TraceabilityDataBarcodeRequestData req) {
            try {
                string nextSerial = JigTraceabilityTempSetting.ScanSerial(req.Key);
                JigLogManager.Instance.SetInfoAsync("Next SerialNo:[" + nextSerial + "]");
                string serial = req.Key + " exp:" + nextSerial;

                JigForm.Instance.DisplaySerialExp(serial);
                await Task.Delay(0);
            } catch (JigCustomException) {
                throw;
            } catch (Exception e) {
                throw new JigCustomException(e);
            }
        }

        #endregion
    }
}
