/*
 * Checks that the BU code read from the drive is on the allowed list for the BU model named in the
 * factory settings. SetupNDrive and SetupTDrive must run first. Each builds a model-to-code-list
 * table from its response data, and RequestAndResponse picks one table by IsNDrive. A mismatch
 * sets isAnkiError and throws. A later PasswordLock call then shows a password-locked dialog
 * listing every table entry beside the drive's code, and clears the flag. BuModelCodeCheck does
 * the same match against a table passed in directly, without touching the flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    internal class AnkiCheck : DriveBase
    {
        #region ### Private fields ###
        /// <summary>
        /// The N variable request is a collection of responses self characteristic.
        /// </summary>
        private Dictionary<string, List<string>> BuCodeDicNDrive { get; set; }

        /// <summary>
        /// The T variable request is a collection of responses self characteristic.
        /// </summary>
        private Dictionary<string, List<string>> BuCodeDicTDrive { get; set; }

        /// <summary>
        /// Gets the size of the buffer. Unit Byte
        /// </summary>
        /// <value>
        /// The size of the buffer.
        /// </value>
        private int OpSerialSize
        {
            get
            {
                // The value is fixed at 8 and does not depend on any instance state.
                return 0x08;
            }
        }

        /// <summary>
        /// This is set to true only when RequestAndResponse finds the code missing from the model's
        /// list. A missing model or an empty code leaves it false. PasswordLock reads it and resets
        /// it.
        /// </summary>
        private bool isAnkiError;

        #endregion ### Private fields ###

        #region ### Constructors ###

        public AnkiCheck(DiagCommand diagCommand) : base(diagCommand)
        {
            // Do nothing.
        }
        #endregion ### Constructors ###

        #region ### Public methods ###

        /// <summary>
        /// 「T」と「Ｎ」でResponseDataが違うので、特性として持たせます。
        /// </summary>
        public async Task SetupNDrive(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                // Each call replaces the whole table. Each model key maps to that model's Spec
                // list as the allowed BU codes.
                BuCodeDicNDrive = new Dictionary<string, List<string>>();
                foreach (string model in resData.Keys)
                {
                    BuCodeDicNDrive.Add(model, resData[model].Spec);
                }

                // This completes immediately and only keeps the method awaitable.
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 「T」と「Ｎ」でResponseDataが違うので、特性として持たせます。
        /// </summary>
        public async Task SetupTDrive(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                BuCodeDicTDrive = new Dictionary<string, List<string>>();
                foreach (string model in resData.Keys)
                {
                    BuCodeDicTDrive.Add(model, resData[model].Spec);
                }

                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public async Task PasswordLock(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                // Without a recorded mismatch this returns at once, so no dialog appears.
                if (isAnkiError == false) { return; }

                JigLogManager.Instance.SetInfoAsync($"$$$$$ Drive Type : {DriveTypeString}");
                // This picks the same table RequestAndResponse used. If the matching Setup never
                // ran, it is null and no dialog is shown, but the flag is still cleared.
                var buCodeDic = (IsNDrive) ? BuCodeDicNDrive : BuCodeDicTDrive;
                // Drive BuCode data At get date.
                var data = JigStoreCmdResponse.Drive.BuModelCode.Data;

                if (buCodeDic != null)
                {
                    List<String> list = new List<String>();
                    foreach (KeyValuePair<string, List<string>> entry in buCodeDic)
                    {
                        // For example, entry "X" with codes ["A","B"] and drive code "C" gives "BU
                        // Name: X, BU code(A, B) : C\n". Joining with "\n" then leaves a blank
                        // line between entries.
                        list.Add("BU Name: " + entry.Key + ", BU code(" + String.Join(", ", entry.Value) + ") : " + data + "\n");
                    }
                    JigForm.Instance.PasswordLock("BU Code is not match Error.\n" + String.Join("\n", list), "YOUR_UNLOCK_PASSWORD");
                    // Only the local variable is cleared. The stored table stays in place for
                    // later checks.
                    buCodeDic = null;
                }

                // Clearing the flag means the dialog appears once per detected mismatch.
                isAnkiError = false;

                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            var className = GetType().Name;
            var funcName = nameof(RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            await Task.Delay(0);

            try
            {
                JigLogManager.Instance.SetInfoAsync($"$$$$$ Drive Type : {DriveTypeString}");
                // If the matching Setup was not run, this is null and the ContainsKey call below
                // throws. The exception is wrapped by the catch.
                var buCodeDic = (IsNDrive) ? BuCodeDicNDrive : BuCodeDicTDrive;
                // The flag is reset first so a mismatch from an earlier call does not carry over
                // into PasswordLock.
                isAnkiError = false;

                var buModelName = JigFactoryIni.DriveSettings.BuModelName;
                var buCode = JigStoreCmdResponse.Drive.BuModelCode.Data;
                // A null or empty code fails before any table lookup and does not set the flag.
                if (string.IsNullOrEmpty(buCode))
                {
                    JigLogManager.Instance.SetErrorAsync("BU Code is not set.");
                    throw new ArgumentException("BU Code is not set.");
                }

                var safetyCheckProgress = $"Safety check. BuCode : {buCode}.";
                if (buCodeDic.ContainsKey(buModelName))
                {
                    // Codes are compared as whole strings with case-sensitive equality. For
                    // example, allowed ["A1","B2"] and drive code "a1" does not match.
                    if (!buCodeDic[buModelName].Contains(buCode))
                    {
                        isAnkiError = true;
                        var errText = $"BU Code is not match Error. BU code({string.Join(",", buCodeDic[buModelName])}) : {buCode}";
                        JigLogManager.Instance.SetErrorAsync(errText);
                        // This is the only path that leaves isAnkiError true when the exception
                        // reaches the caller.
                        throw new ArgumentOutOfRangeException(errText);
                    }
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync($"BU Model:\"{buModelName}\" is not found.");
                    throw new KeyNotFoundException($"BU Model:\"{buModelName}\" is not found.");
                }

                JigLogManager.Instance.SetInfoAsync($"OK {safetyCheckProgress}");
            }
            catch (Exception ex)
            {
                // Every failure path, including the mismatch, updates all retry state before
                // wrapping.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }
        #endregion ### Public methods ###

        /// <summary>
        /// Scans the keys for the configured BU model name and returns on the first exact match
        /// between one of that model's codes and the drive's code. For example, {"M1":["A","B"]}
        /// with model "M1" and code "B" logs pattern "A|B" and returns. If the model is found but
        /// no code matches, it throws. If no key equals the model name, it throws "different
        /// models".
        /// </summary>
        public void BuModelCodeCheck(Dictionary<string, List<string>> resData)
        {
            var className = GetType().Name;
            var funcName = nameof(BuModelCodeCheck);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // Drive BuCode data At get date.
                var buCode = JigStoreCmdResponse.Drive.BuModelCode.Data;

                foreach (var key in resData.Keys)
                {
                    if (key == JigFactoryIni.DriveSettings.BuModelName)
                    {
                        // The "|"-joined pattern is used only in the OK log line. Matching itself
                        // is exact string equality, not a regular expression.
                        var pattern = string.Join("|", resData[key]);
                        foreach (var model in resData[key])
                        {
                            if (model == buCode)
                            {
                                JigLogManager.Instance.SetInfoAsync($"OK BU Code verification. BU Name:\"{key}\", Code:\"{buCode}\", pattern:\"{pattern}\"");
                                return;
                            }
                        }

                        JigLogManager.Instance.SetErrorAsync($"NG BU Code verification. \"{key}\", Code:\"{buCode}\", pattern: {string.Join("/", resData[key])}.");
                        throw new ArgumentOutOfRangeException($"NG BU Code verification. \"{key}\", Code:\"{buCode}\", pattern:{string.Join("/", resData[key])}.");
                    }
                }

                // This is reached only when no key equals the configured model name.
                JigLogManager.Instance.SetErrorAsync("BU Code is different models.");
                throw new ArgumentOutOfRangeException("BU Code is different models. ");
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }
    }
}
