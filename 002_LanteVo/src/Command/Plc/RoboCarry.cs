/*
 * Drives a PLC-linked carrier robot through an inspection cycle. It reads tray IDs and product
 * serials, reports pass, fail and retry results, runs the set-in and set-out handshakes, and reads
 * facility error, maintenance and usage codes. Each public method sends signal names built from
 * ControlName (shifted by SignalOs), writes its results into the shared JigStoreCmdResponse
 * stores, and wraps any exception in JigCustomException. WaitSetIn sets HasSetIn, and
 * SetOutProcess runs its handshake only while that flag is set, then clears it. The three retry
 * fields carry state across FailProcess, RetryProcess, PassProcess and RestartProcess calls on the
 * same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Plc {
    internal class RoboCarry : RoboBase {
        /// <summary>
        /// Offset used both when reading the nine serial words from GetProductSerial and when
        /// writing them back to SetProductSerial, so the two stay aligned.
        /// </summary>
        private const int SerialDataAddressOs = 16;
        /// <summary>
        /// Retry limit read from the PLC's RetryInspection signal on the first failure of a cycle;
        /// null means no retry cycle is in progress and the next failure re-reads it.
        /// </summary>
        private int? retryMax;
        /// <summary>
        /// Failures counted in the current FailProcess retry cycle, compared against retryMax.
        /// </summary>
        private int? retryCount;
        /// <summary>
        /// Remaining retries from a caller-supplied RetryMax in RetryProcess; null means no budget
        /// has been set yet.
        /// </summary>
        private int? userRetryMax;
        /// <summary>
        /// Offset passed only when reading the plain TrayId signal; the other two tray-ID signals
        /// are read without it.
        /// </summary>
        private readonly int trayIdAddressOs = 2;
        /// <summary>
        /// Maintenance code that, besides the normal message lookup, also sets the pass message in
        /// GetFacilityMaintenanceCode.
        /// </summary>
        private readonly int maintenancePassCode = 2;

        public RoboCarry (PlcCommand plc) : base (plc) {
            // With testkit IP inspection on, every checker signal name is shifted by 0x1000 within
            // ControlName. The shifted enum value must exist for ToString to give a name rather
            // than a number.
            SignalOs = LanteVo.Common.JigConfigSetting.IsTestkitIpInspection
                ? 0x1000
                : 0;
        }
        /// <summary>
        /// Added to every handshake ControlName value before ToString; zero leaves the signal names
        /// unchanged.
        /// </summary>
        private int SignalOs { get; set; }

        /// <summary>
        /// Chooses which of three tray-ID signals to read by matching req.Name against the enum
        /// names. It reads two words and hands them to StoreTrayId, which stores the hex text.
        /// </summary>
        public async Task GetTrayId (LanteVo.Common.JigJsonPlc.RequestRoboPlcControl req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                short[] trayIdArray;
                if (req.Name == ControlName.TrayIdForNoisePlay.ToString ()) {
                    trayIdArray = await Read (ControlName.TrayIdForNoisePlay.ToString (), 2);
                } else if (req.Name == ControlName.TrayIdForTestkitIP.ToString ()) {
                    trayIdArray = await Read (ControlName.TrayIdForTestkitIP.ToString (), 2);
                } else if (req.Name == ControlName.TrayId.ToString ()) {
                    trayIdArray = await ReadOffset (ControlName.TrayId.ToString (), 2, trayIdAddressOs, 0);
                } else {
                    // Any other name is logged and rejected; the catch below rewraps the
                    // ArgumentException as JigCustomException.
                    var message = string.Format ("Set it to \"{0}\" or \"{1}\" or \"{2}\".", ControlName.TrayId.ToString (), ControlName.TrayIdForNoisePlay.ToString (), ControlName.TrayIdForTestkitIP.ToString ());
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync (message);
                    throw new ArgumentException (message);
                }
                var trayId = StoreTrayId (trayIdArray);
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        /// <summary>
        /// Reads the tray ID from the device and address given in the request, through a Plc
        /// wrapper over the same PlcCommand, instead of a named signal.
        /// </summary>
        public async Task GetTrayIdAddr (LanteVo.Common.JigJsonPlc.RequestRead req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                var plc = new Plc (this.PlcCommand);
                LanteVo.Common.JigLogManager.Instance.SetInfoAsync (string.Format ("Read Tray ID. \"{0}{1}\"", req.Device, req.Address));
                var trayIdArray = await plc.Read (req, res);
                // StoreTrayId indexes element 1, so the read must return at least two words.
                var trayId = StoreTrayId (trayIdArray);
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        /// <summary>
        /// Raises SerialRequest, polls nine words until the PLC fills them, copies them to
        /// SetProductSerial, lowers the request, and then decodes the words as ASCII. Only an 11-
        /// or 17-character result is accepted and stored as the barcode serial.
        /// </summary>
        public async Task GetProductSerial (LanteVo.Common.JigJsonPlc.NonRequestData req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                var serialList = new List<byte> ();
                // Nine words give 18 bytes, room for a 17-character serial plus NUL padding.
                var readData = new short[9];

                // The request bit goes high first so the PLC has a reason to populate the serial
                // words being polled.
                await WriteOffset (ControlName.SerialRequest.ToString (), 1, 4, 0);
                Func<Task> func = async () => {
                    try {
                        readData = await ReadOffset (ControlName.GetProductSerial.ToString (), 9, SerialDataAddressOs, 0);
                        // An all-zero block counts as not yet stored; the throw marks this attempt
                        // as failed to the retry executor.
                        if (readData.All (value => value == 0)) {
                            LanteVo.Common.JigLogManager.Instance.SetWarnAsync ("Product Serial not yet stored.");
                            throw new ArgumentNullException ("Product Serial not yet stored.");
                        }
                    } catch {
                        // The one-second pause before rethrowing spaces consecutive polling
                        // attempts.
                        await Task.Delay (1000);
                        throw;
                    }
                };
                // Rethrows whatever exception it is handed, so a failure reported to it escapes to
                // the outer catch.
                Action<Exception> action = (ex) => {
                    throw ex;
                };
                await LanteVo.Common.JigRetryExecutor.RetryCountDesignationErrorAsync (func, action, null, null);
                // The data is written back only after a non-zero read, so SetProductSerial never
                // receives the all-zero placeholder.
                await WriteArrayOffset (ControlName.SetProductSerial.ToString (), readData, SerialDataAddressOs, 0);
                await WriteOffset (ControlName.SerialRequest.ToString (), 0, 4, 0);

                // BitConverter.GetBytes emits each short in machine byte order; on a little-endian
                // machine the word 0x4241 becomes bytes 0x41, 0x42, which decode to "AB".
                foreach (var value in readData) {
                    serialList.AddRange (BitConverter.GetBytes (value));
                }

                // Trailing NULs from unused words are trimmed first, so a 11-character serial in
                // 18 bytes passes the length check.
                var productSerial = System.Text.Encoding.ASCII.GetString (serialList.ToArray ()).TrimEnd ('\0');
                if (productSerial.Length == 17 || productSerial.Length == 11) {
                    LanteVo.Common.JigStoreCmdResponse.Barcode.ProductSerial.Data = productSerial;
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync ("Product Serial: \"" + productSerial + "\"");
                } else {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync ("Incorrect number of digits in product serial. \"" + productSerial + "\"");
                    throw new FormatException ("Incorrect number of digits in product serial. \"" + productSerial + "\"");                    
                }
            } catch (Exception e) {
                // Lowers SerialRequest on any failure so the request bit is not left high; if this
                // write itself throws, its exception replaces the original one.
                await WriteOffset (ControlName.SerialRequest.ToString (), 0, 4, 0);
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        /// <summary>
        /// Dispatches on the stored state text, and PASS is checked first if both words appear.
        /// When neither appears, no PLC signal is written.
        /// </summary>
        public async Task EndProcess (LanteVo.Common.JigJsonPlc.NonRequestData req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                if (LanteVo.Common.JigStoreCmdResponse.Common.State.Data.ToString ().Contains ("PASS")) {
                    await PassProcess (req, res);
                } else if (LanteVo.Common.JigStoreCmdResponse.Common.State.Data.ToString ().Contains ("FAIL")) {
                    await FailProcess (req, res);
                }
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        /// <summary>
        /// Drops Chk, raises Pass, and clears all three retry fields, so the next failure starts a
        /// fresh retry cycle.
        /// </summary>
        public async Task PassProcess (LanteVo.Common.JigJsonPlc.NonRequestData req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                userRetryMax = null;
                await WriteOffset ((ControlName.Chk + SignalOs).ToString (), 0, 4, 0);
                await WriteOffset ((ControlName.Pass + SignalOs).ToString (), 1, 4, 0);
                retryMax = null;
                retryCount = null;
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        /// <summary>
        /// Drops Chk, then either raises Retry or, once the limit is spent or the RetryInspection
        /// member is undefined, raises Fail. With a limit of 2, failures 1 and 2 raise Retry;
        /// failure 3 gives a count of 3 &gt; 2 and raises Fail. A limit of 0 sends the first
        /// failure straight to Fail.
        /// </summary>
        public async Task FailProcess (LanteVo.Common.JigJsonPlc.NonRequestData req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                await WriteOffset ((ControlName.Chk + SignalOs).ToString (), 0, 4, 0);
                // The count-clear retry only runs when the shifted enum member is defined.
                // Otherwise a failure goes straight to Fail.
                if (Enum.IsDefined (typeof (ControlName), ControlName.RetryInspection + SignalOs)) {
                    if (retryMax == null) {
                        var retryMaxArray = await Read ((ControlName.RetryInspection + SignalOs).ToString (), 1);
                        retryMax = retryMaxArray.First ();
                        retryCount = 0;
                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync (string.Format ("Retry start. Max : {0}.", retryMax));
                    }

                    retryCount = retryCount + 1;
                    if (retryCount <= retryMax) {
                        await WriteOffset ((ControlName.Retry + SignalOs).ToString (), 1, 4, 0);
                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync (string.Format ("{0} Retry Execute now. Max retry is : {1}", retryCount, retryMax));
                        // Returning here keeps retryMax set, so later failures keep counting
                        // instead of re-reading the limit.
                        return;
                    }
                }
                await WriteOffset ((ControlName.Fail + SignalOs).ToString (), 1, 4, 0);
                retryMax = null;
                // retryCount becomes 0 rather than null, but the null retryMax forces a re-read
                // and a count reset on the next failure anyway.
                retryCount = 0;
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        /// <summary>
        /// Drops Chk and raises Retry, except when a caller-supplied budget has run out. With
        /// RetryMax 2, the first call sets the budget to 2 and lowers it to 1, and the second call
        /// lowers it to 0; both raise Retry. The third call finds 0, clears the budget and raises
        /// Fail. A request without RetryMax always raises Retry.
        /// </summary>
        public async Task RetryProcess (LanteVo.Common.JigJsonPlc.RequestRetry req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                var control = ControlName.Chk + SignalOs;
                await WriteOffset (control.ToString (), 0, 4, 0);

                if (req.RetryMax != null) {
                    if (userRetryMax == null) {
                        userRetryMax = req.RetryMax;
                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync (string.Format ("Set Retry Max: {0}", userRetryMax));
                    } else if (userRetryMax <= 0) {
                        userRetryMax = null;
                        control = ControlName.Fail + SignalOs;
                        await WriteOffset (control.ToString (), 1, 4, 0);
                        return;
                    }

                    userRetryMax = userRetryMax - 1;
                    // The logged count is the request's RetryMax minus the remaining budget, for
                    // example 2 - 1 = 1 on the first retry.
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync (string.Format ("execute retry count: {0}", req.RetryMax - userRetryMax));
                }

                control = ControlName.Retry + SignalOs;
                await WriteOffset (control.ToString (), 1, 4, 0);
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        public async Task WaitSetIn (LanteVo.Common.JigJsonPlc.NonRequestData req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                // The order of the handshake matters. Raise Standby, wait for the PLC's SetIn
                // acknowledgment, then drop it and raise Chk. After that, raise Ack and
                // wait up to 15000 for the acknowledgment to clear.
                await WriteOffset ((ControlName.Status + SignalOs).ToString (), 0, 4, 0);
                await WriteOffset ((ControlName.Standby + SignalOs).ToString (), 1, 4, 0);
                await WaitOffset ((ControlName.SetIn + SignalOs).ToString (), 1, 0, 4, 0);
                await WriteOffset ((ControlName.Standby + SignalOs).ToString (), 0, 4, 0);
                await WriteOffset ((ControlName.Chk + SignalOs).ToString (), 1, 4, 0);                
                await WriteOffset ((ControlName.Ack + SignalOs).ToString (), 1, 4, 0);
                await WaitOffset ((ControlName.SetIn + SignalOs).ToString (), 0, 15000, 4, 0);
                await WriteOffset ((ControlName.Ack + SignalOs).ToString (), 0, 4, 0);
                // The flag is set only after the whole handshake completes; an exception partway
                // leaves it unchanged.
                LanteVo.Common.JigStoreCmdResponse.Plc.HasSetIn.Data = true;
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        /// <summary>
        /// Runs the set-out handshake only when a prior WaitSetIn completed. The handshake is
        /// wrapped in LoopConnect and Disconnect on a PlcCommon helper over the same PlcCommand.
        /// </summary>
        public async Task SetOutProcess (LanteVo.Common.JigJsonPlc.RequestRetry req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            var plc = new PlcCommon (this.PlcCommand);
            try {
                if (LanteVo.Common.JigStoreCmdResponse.Plc.HasSetIn.Data) {
                    await plc.LoopConnect (req, res);
                    // The code waits for SetOut, clears the pass, NG and retry result bits, and
                    // then does the same Ack pulse as set-in, with a 15000 wait for SetOut
                    // to drop.
                    await WaitOffset ((ControlName.SetOut + SignalOs).ToString (), 1, 0, 4, 0);
                    await WriteOffset ((ControlName.Pass + SignalOs).ToString (), 0, 4, 0);
                    await WriteOffset ((ControlName.Fail + SignalOs).ToString (), 0, 4, 0);
                    await WriteOffset ((ControlName.Retry + SignalOs).ToString (), 0, 4, 0);
                    await WriteOffset ((ControlName.Ack + SignalOs).ToString (), 1, 4, 0);
                    await WaitOffset ((ControlName.SetOut + SignalOs).ToString (), 0, 15000, 4, 0);
                    await WriteOffset ((ControlName.Ack + SignalOs).ToString (), 0, 4, 0);
                    await plc.Disconnect (new LanteVo.Common.JigJsonPlc.NonRequestData (), res);
                } else {
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync ("Since \"SetIn\" has not been executed, \"SetOut\" processing is skipped.");
                }
                // Cleared on both branches so the next set-out needs a new set-in; an exception
                // skips this and leaves the flag as it was.
                LanteVo.Common.JigStoreCmdResponse.Plc.HasSetIn.Data = false;
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            } finally
            {
                plc = null;
            }
        }

        /// <summary>
        /// Drops Chk and raises RestartForUpdate; the finally clears all retry state even when
        /// either write throws.
        /// </summary>
        public async Task RestartProcess (LanteVo.Common.JigJsonPlc.NonRequestData req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                await WriteOffset ((ControlName.Chk + SignalOs).ToString (), 0, 4, 0);
                await WriteOffset ((ControlName.RestartForUpdate + SignalOs).ToString (), 1, 4, 0);
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            } finally {
                userRetryMax = null;
                retryMax = null;
                retryCount = null;
            }
        }

        /// <summary>
        /// Reads one word named by req.Name and, when it is non-zero, looks it up for req.Facility.
        /// When the lookup reports it is not an inspection error, an NG printer file is built and
        /// moved into the configured target directory.
        /// </summary>
        public async Task GetFacilityErrorCode (LanteVo.Common.JigJsonPlc.RequestRoboFacilityError req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                var errorCodeArray = await Read (req.Name, 1);
                // The ushort cast maps negative words to 32768–65535, so a read of -1 is reported
                // as code 65535.
                ushort errorCode = (ushort) errorCodeArray.First ();
                if (errorCode != 0) {
                    string errorMessage = string.Empty;
                    bool inspectionError = LanteVo.Common.JigFacilityErrorCode.GetError (errorCode, req.Facility, out errorMessage);
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync ("Facility error code: " + errorCode.ToString () + ", error message: \"" + errorMessage + "\", Insepction Error: " + inspectionError.ToString ());
                    if (!inspectionError) {
                        var messageData = new LanteVo.Common.JigNgPrinter.ErrorData () {
                            Name = "Facility",
                            Code = errorCode.ToString (),
                            DetailMessage = System.Text.RegularExpressions.Regex.Replace (errorMessage, "(?<=\\G.{20})(?!$)", Environment.NewLine)
                        };
                        // The target directory is created on demand so the later File.Move has a
                        // destination.
                        if (!System.IO.Directory.Exists (LanteVo.Common.JigFactoryIni.NetworkSettings.NgPrinter.TargetPath)) {
                            System.IO.Directory.CreateDirectory (LanteVo.Common.JigFactoryIni.NetworkSettings.NgPrinter.TargetPath);
                        }
                        LanteVo.Common.Log.NgPrinterLog.Instance.StoreErrorDetail (messageData);
                        string filePath = LanteVo.Common.Log.NgPrinterLog.Instance.Apply ();
                        // The file keeps the name returned by Apply; File.Move throws if a file of
                        // that name already exists in the target directory.
                        System.IO.File.Move (filePath, System.IO.Path.Combine (LanteVo.Common.JigFactoryIni.NetworkSettings.NgPrinter.TargetPath, System.IO.Path.GetFileName (filePath)));
                    }
                }
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }
        /// <summary>
        /// Reads one word as a signed short with no ushort cast and stores the looked-up message
        /// only for non-zero codes. The pass-code check runs separately, so that code produces both
        /// a maintenance message and the pass message.
        /// </summary>
        public async Task GetFacilityMaintenanceCode (LanteVo.Common.JigJsonPlc.RequestRoboFacilityMaintenance req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                var maintenanceCodeArray = await Read (req.Name, 1);
                short maintenanceCode = maintenanceCodeArray.First ();
                if (maintenanceCode != 0) {
                    LanteVo.Common.JigStoreCmdResponse.Plc.MaintenanceMessage.Data = LanteVo.Common.JigFacilityMaintenanceCode.GetMaintenanceMessage (maintenanceCode, req.Facility);
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync ("Maintenance code: " + maintenanceCode.ToString () + ", Maintenance message: \"" + LanteVo.Common.JigStoreCmdResponse.Plc.MaintenanceMessage.Data + "\"");
                }

                if (maintenanceCode == maintenancePassCode) {
                    LanteVo.Common.JigStoreCmdResponse.Plc.MaintenancePassMessage.Data = "製品 PASS";
                }
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        /// <summary>
        /// Reads one word, casts it to ushort so it is never shown as negative, and stores it as a
        /// formatted usage-count message.
        /// </summary>
        public async Task GetM2UsedCount (LanteVo.Common.JigJsonPlc.RequestRoboPlcControl req, LanteVo.Common.JigJsonPlc.NonResponseData res) {
            try {
                var m2UsedCountArray = await Read (req.Name, 1);
                ushort m2UsedCount = (ushort) m2UsedCountArray.First ();
                LanteVo.Common.JigStoreCmdResponse.Plc.M2UsedMessage.Data = "M.2使用回数：" + m2UsedCount.ToString () + " 回";
                LanteVo.Common.JigLogManager.Instance.SetInfoAsync ("M.2 Used Count : " + m2UsedCount.ToString ());
            } catch (Exception e) {
                throw new LanteVo.Common.JigCustomException (e);
            }
        }

        /// <summary>
        /// Builds the ID from word 1 followed by word 0, each as four hex digits; words [0x1234,
        /// 0x00AB] give "00AB1234". Short hex formatting keeps negative words to four digits, so -1
        /// becomes "FFFF".
        /// </summary>
        private string StoreTrayId (short[] trayIdArray) {
            string trayId = trayIdArray[1].ToString ("X4").ToUpper () + trayIdArray[0].ToString ("X4").ToUpper ();
            LanteVo.Common.JigStoreCmdResponse.Common.TrayIdBin.Data = trayId;
            LanteVo.Common.JigLogManager.Instance.SetInfoAsync ("Tray ID \"" + trayId + "\".");
            return trayId;
        }
    }
}
