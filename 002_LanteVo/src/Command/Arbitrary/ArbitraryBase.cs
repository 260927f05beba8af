/*
 * Provides shared length constants for serial-number fields and yes/no checks on values that
 * another command has already stored in JigStoreCmdResponse. The derived lengths work out to
 * SiRasLen 11 (3 + 7 + 1) and ProductSerialLen 17 (1 + 1 + 1 + 1 + 2 + 3 + 1 + 7). The
 * process-flag data is a hex string with two characters per byte. The address-based checks
 * subtract a base address from a hex address, double the difference to get a character index, cut
 * out one byte and regex-match it against the caller's pattern. The SDK check compares the first
 * three digits of the stored version as integers, and every check throws when its stored value is
 * empty, with any failure other than JigCustomException wrapped in one.
 */
using LanteVo.Common;
using static LanteVo.Common.JigStoreCmdResponse;
using System;
using System.Text.RegularExpressions;

namespace LanteVo.Command.Arbitrary
{
    /// <summary>
    /// Arbitrary基底クラス
    /// </summary>
    abstract class ArbitraryBase
    {
        #region Property

        /// <summary>
        /// ArbitraryCommandクラスオブジェクト
        /// </summary>
        protected ArbitraryCommand ArbitraryCommand { get; set; }

        /// <summary>
        /// SIRAS番号ヘッダ長
        /// </summary>
        protected int SiRasHeaderLen { get { return 3; } }

        /// <summary>
        /// SERIAL番号長
        /// </summary>
        protected int SerialLen { get { return 7; } }

        /// <summary>
        /// SIRAS番号長
        /// </summary>
        protected int SiRasLen { get { return SiRasHeaderLen + SerialLen + SiRasCheckDigitLen; } }

        /// <summary>
        /// FACTORY長
        /// </summary>
        protected int FactoryLen { get { return 1; } }

        /// <summary>
        /// GENERATION長
        /// </summary>
        protected int GenerationLen { get { return 1; } }

        /// <summary>
        /// MANUYEAR長
        /// </summary>
        protected int ManuYearLen { get { return 1; } }

        /// <summary>
        /// MANUMONTH長
        /// </summary>
        protected int ManuMonthLen { get { return 1; } }

        /// <summary>
        /// COLOR長
        /// </summary>
        protected int ColorLen { get { return 2; } }

        /// <summary>
        /// PRODUCTTYPE長
        /// </summary>
        protected int ProductTypeLen { get { return 3; } }

        /// <summary>
        /// EVENTCODE長
        /// </summary>
        protected int EventCodeLen { get { return 1; } }

        /// <summary>
        /// 製品SERIAL番号長
        /// </summary>
        protected int ProductSerialLen { get { return FactoryLen + GenerationLen + ManuYearLen + ManuMonthLen + ColorLen + ProductTypeLen + EventCodeLen + SerialLen; } }

        /// <summary>
        /// チェックディジット長
        /// </summary>
        private int SiRasCheckDigitLen { get { return 1; } }

        #endregion

        #region constractor

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="arbitraryCommand"></param>
        public ArbitraryBase(ArbitraryCommand arbitraryCommand)
        {
            // The command object is only stored here for derived classes; nothing in this base
            // class reads it.
            this.ArbitraryCommand = arbitraryCommand;
        }

        #endregion

        #region function

        /// <summary>
        /// 工程フラグ判定
        /// </summary>
        /// <param name="address">アドレス</param>
        /// <param name="judge">判定値</param>
        /// <returns></returns>
        protected bool JudgeKouteiFlag(String address, String judge)
        {
            // Needs KouteiFlag.Data to have been filled earlier, for example by the CS
            // process-flag command, which stores it as uppercase hex text.
            try
            {
                // 保存されているかチェック
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KouteiFlag.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("KouteiFlag is not set.");
                    // Thrown inside the try, so the catch for Exception below wraps it in
                    // JigCustomException after the error log entry has been written.
                    throw new ArgumentException("KouteiFlag is not set.");
                }

                // 工程フラグを取得
                JigLogManager.Instance.SetInfoAsync("KouteiFlag :" + JigStoreCmdResponse.Common.KouteiFlag.Data);

                // The flag string begins at address 0x01F0 (496), so address "01F3" (499) gives
                // offset 3. The address must be plain hex digits with no 0x prefix, or int.Parse
                // throws.
                decimal start = int.Parse("01F0", System.Globalization.NumberStyles.AllowHexSpecifier);           // アドレス開始
                decimal offset = int.Parse(address, System.Globalization.NumberStyles.AllowHexSpecifier) - start; // オフセットアドレスに変換
                // Two hex characters per byte, so byte offset 3 becomes character index 6. An
                // address below the base gives a negative index, and Substring then throws.
                int offsetHex = Convert.ToInt32(offset * 2);
                int length = 2;
                // Takes exactly one byte, two characters, of the flag string; an index past the
                // end makes Substring throw, which is wrapped below.
                string byteFlag = JigStoreCmdResponse.Common.KouteiFlag.Data.Substring(offsetHex, length);

                JigLogManager.Instance.SetInfoAsync("KouteiFlag :" + byteFlag);

                // 判定
                if (Regex.IsMatch(byteFlag, judge))
                {
                    // judge is used as a regular expression. Without anchors it matches anywhere
                    // in the two characters, so pattern "2" matches both "02" and "20".
                    return true;
                }

                return false;
            }
            catch (JigCustomException jex)
            {
                // Rethrown as is, so the original JigCustomException and its stack trace reach the
                // caller.
                throw;
            }
            catch (Exception ex)
            {
                // Wraps everything else: the ArgumentException above, hex parse errors and
                // out-of-range substrings.
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// 工程フラグ判定
        /// </summary>
        /// <param name="address">アドレス</param>
        /// <param name="judge">判定値</param>
        /// <returns></returns>
        protected bool JudgeKouteiFlagCS(String address, String judge)
        {
            // Same steps as JudgeKouteiFlag but with base address 0x0180 instead of 0x01F0, so the
            // same address string selects a different byte in the two methods.
            try
            {
                // 保存されているかチェック
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KouteiFlag.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("KouteiFlag is not set.");
                    throw new ArgumentException("KouteiFlag is not set.");
                }

                // 工程フラグを取得
                JigLogManager.Instance.SetInfoAsync("KouteiFlag :" + JigStoreCmdResponse.Common.KouteiFlag.Data);

                // Example: address "018D" (397) minus 384 gives 13, so the character index is 26.
                // That is the byte GetCsRepairInformation also reads for its file-name choice.
                decimal start = int.Parse("0180", System.Globalization.NumberStyles.AllowHexSpecifier);           // アドレス開始
                decimal offset = int.Parse(address, System.Globalization.NumberStyles.AllowHexSpecifier) - start; // オフセットアドレスに変換
                int offsetHex = Convert.ToInt32(offset * 2);
                int length = 2;
                string byteFlag = JigStoreCmdResponse.Common.KouteiFlag.Data.Substring(offsetHex, length);

                JigLogManager.Instance.SetInfoAsync("KouteiFlag :" + byteFlag);

                // 判定
                if (Regex.IsMatch(byteFlag, judge))
                {
                    return true;
                }

                return false;
            }
            catch (JigCustomException jex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// SDKバージョン判定CS
        /// </summary>
        /// <param name="judge">判定値</param>
        /// <returns></returns>
        protected bool JudgeSdkVerCS(String judge)
        {
            // Needs SdkVersion.Data to have been stored by an earlier diagnostic read.
            try
            {
                // 保存されているかチェック
                if(string.IsNullOrEmpty(JigStoreCmdResponse.Diag.SdkVersion.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("SDK Version is not set.");
                    throw new ArgumentException("SDK Version is not set.");
                }

                // SDKバージョンを取得
                JigLogManager.Instance.SetInfoAsync("SDK Version:" + JigStoreCmdResponse.Diag.SdkVersion.Data);
                // Spaces and dots are stripped and the first three characters kept: "1.2.3"
                // becomes "123", "10.50" becomes "105". Fewer than three remaining characters
                // makes Substring throw, which is wrapped.
                var sdkVer = JigStoreCmdResponse.Diag.SdkVersion.Data.Replace(" ", string.Empty).Replace(".", string.Empty).Substring(0,3); // SDKバージョンを変換
                JigLogManager.Instance.SetInfoAsync("SDK Version String:" + sdkVer);

                // 判定
                if (int.Parse(sdkVer) < int.Parse(judge))
                {
                    // True means the stored version is lower than judge. With sdkVer 123 and judge
                    // "130" the result is true, and equal values give false. Both values must
                    // parse as integers.
                    return true;
                }

                return false;
            }
            catch (JigCustomException jex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// 工程フラグ判定CS：猫PI2の初期検査(ASCII)
        /// </summary>
        /// <param name="address">アドレス</param>
        /// <param name="judge">判定値</param>
        /// <returns></returns>
        protected bool JudgeKouteiFlagCSPI2First(String address, String judge)
        {
            // Looks at the whole flag string instead of one addressed byte.
            try
            {
                // 保存されているかチェック
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KouteiFlag.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("KouteiFlag is not set.");
                    throw new ArgumentException("KouteiFlag is not set.");
                }

                // 工程フラグを取得
                string byteFlag = JigStoreCmdResponse.Common.KouteiFlag.Data;

                JigLogManager.Instance.SetInfoAsync("KouteiFlag First:" + byteFlag);

                // 判定(1B「0」+Chassis FACTORY「C」)0x0180
                if (Regex.IsMatch(byteFlag, @"^[0-9a-fA-F]{28}4353$") && !Regex.IsMatch(byteFlag, @"^01"))
                {
                    // The only false case is a string of exactly 32 hex characters that ends in
                    // the literal 4353 and does not start with 01. Any other length or ending, or
                    // a 01 start, gives true.
                    return false;
                }

                return true;
            }
            catch (JigCustomException jex)
            {
                // Rethrown unchanged, as in the other checks.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
