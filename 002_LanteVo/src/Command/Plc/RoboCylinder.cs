/*
 * Drives PLC cylinders with two positions. It writes output bits, waits for sensor bits, and turns
 * sensor timeouts into retries or operator confirmations. roboCylinderDic maps each output name to
 * its opposite output, a retry-count register, its own sensor, the opposite sensor and a confirm
 * name. The public commands look up an entry and pass its names to WriteOffset, WaitOffset,
 * ReadBitOffset and Read. A timeout is recognised as a JigCustomException whose DepartureException
 * is a TimeoutException, so the private helpers rethrow JigCustomException unwrapped and the
 * public commands wrap whatever escapes. The long polls in Control and WaitCableIn run under
 * Task.Run and are registered with JigTaskMonitor along with their CancellationTokenSource.
 */
using LanteVo.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using static LanteVo.Common.JigJsonPlc;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// Keeps two lookup tables that are filled in the constructor and only read afterwards.
    /// </summary>
    internal class RoboCylinder : RoboBase
    {
        private const int PollingTime = 300;
        /// <summary>
        /// The timeout passed to every sensor wait in SetTargetPosition and SetRetrunPosition.
        /// PowerSwControl, DiscIn and DiscOut pass 15000 directly instead.
        /// </summary>
        private const int CylinderSensCheckTimeOut = 3000;

        /// <summary>
        /// Keyed by the output name that is written. Control and DiscIn check ContainsKey first.
        /// The private helpers index directly, so an unknown name there raises
        /// KeyNotFoundException, which gets wrapped.
        /// </summary>
        private readonly Dictionary<string, CylinderControl> roboCylinderDic;
        private readonly List<string> usbOutList;

        public RoboCylinder(PlcCommand plc) : base(plc)
        {
            // In and Out entries mirror each other. For example, UsbTypecIn has UsbTypecOut as
            // reverse, UsbTypecInSens as sensor and UsbTypecOutSens as reverse sensor, and
            // UsbTypecOut swaps those three. Both share RetryUsbTypeC and UsbTypecCheck. The three
            // DiscNIn entries have no retry register or sensor and use DiscOut as reverse. DiscOut
            // has no reverse.
            this.roboCylinderDic = new Dictionary<string, CylinderControl>()
            {
                { ControlName.UsbTypecIn.ToString(),    new CylinderControl(
                    reverse:    ControlName.UsbTypecOut.ToString(),
                    retryCount: ControlName.RetryUsbTypeC.ToString(),
                    sens:       ControlName.UsbTypecInSens.ToString(),
                    revSense:   ControlName.UsbTypecOutSens.ToString(),
                    confirm:    ControlName.UsbTypecCheck.ToString())
                },
                { ControlName.UsbA2In.ToString(),       new CylinderControl(
                    reverse:    ControlName.UsbA2Out.ToString(),
                    retryCount: ControlName.RetryUsbA2.ToString(),
                    sens:       ControlName.UsbA2InSens.ToString(),
                    revSense:   ControlName.UsbA2OutSens.ToString(),
                    confirm:    ControlName.UsbA2Check.ToString())
                },
                { ControlName.UsbA3n1In.ToString(),    new CylinderControl(
                    reverse:    ControlName.UsbA3n1Out.ToString(),
                    retryCount: ControlName.RetryUsbA3n1.ToString(),
                    sens:       ControlName.UsbA3n1InSens.ToString(),
                    revSense:   ControlName.UsbA3n1OutSens.ToString(),
                    confirm:    ControlName.UsbA3n1Check.ToString())
                },
                { ControlName.UsbA3n2In.ToString(),    new CylinderControl(
                    reverse:    ControlName.UsbA3n2Out.ToString(),
                    retryCount: ControlName.RetryUsbA3n2.ToString(),
                    sens:       ControlName.UsbA3n2InSens.ToString(),
                    revSense:   ControlName.UsbA3n2OutSens.ToString(),
                    confirm:    ControlName.UsbA3n2Check.ToString())
                },
                { ControlName.PowerSwOn.ToString(),     new CylinderControl(
                    reverse:    ControlName.PowerSwOff.ToString(),
                    retryCount: ControlName.RetryPower.ToString(),
                    sens:       ControlName.PowerSwOnSens.ToString(),
                    revSense:   ControlName.PowerSwOffSens.ToString(),
                    confirm:    ControlName.PowerCheck.ToString())
                },
                { ControlName.LanIn.ToString(),         new CylinderControl(
                    reverse:    ControlName.LanOut.ToString(),
                    retryCount: ControlName.RetryLan.ToString(),
                    sens:       ControlName.LanInSens.ToString(),
                    revSense:   ControlName.LanOutSens.ToString(),
                    confirm:    ControlName.LanCheck.ToString())
                },
                { ControlName.AcIn.ToString(),          new CylinderControl(
                    reverse:    ControlName.AcOut.ToString(),
                    retryCount: ControlName.RetryAc.ToString(),
                    sens:       ControlName.AcInSens.ToString(),
                    revSense:   ControlName.AcOutSens.ToString(),
                    confirm:    ControlName.AcCheck.ToString())
                },
                { ControlName.HdmiIn.ToString(),        new CylinderControl(
                    reverse:    ControlName.HdmiOut.ToString(),
                    retryCount: ControlName.RetryHdmi.ToString(),
                    sens:       ControlName.HdmiInSens.ToString(),
                    revSense:   ControlName.HdmiOutSens.ToString(),
                    confirm:    ControlName.HdmiCheck.ToString())
                },
                { ControlName.BeepGo.ToString(),        new CylinderControl(
                    reverse:    ControlName.BeepBack.ToString(),
                    retryCount: ControlName.RetryBeep.ToString(),
                    sens:       ControlName.BeepGoSens.ToString(),
                    revSense:   ControlName.BeepBackSens.ToString(),
                    confirm:    ControlName.BeepCheck.ToString())
                },
                { ControlName.FanGo.ToString(),         new CylinderControl(
                    reverse:    ControlName.FanBack.ToString(),
                    retryCount: ControlName.RetryFan.ToString(),
                    sens:       ControlName.FanGoSens.ToString(),
                    revSense:   ControlName.FanBackSens.ToString(),
                    confirm:    ControlName.FanCheck.ToString())
                },
                { ControlName.BunchinGo.ToString(),     new CylinderControl(
                    reverse:    ControlName.BunchinBack.ToString(),
                    retryCount: ControlName.RetryBunchin.ToString(),
                    sens:       ControlName.BunchinGoSens.ToString(),
                    revSense:   ControlName.BunchinBackSens.ToString(),
                    confirm:    ControlName.BunchinCheck.ToString())
                },
                { ControlName.UsbTypecOut.ToString(),   new CylinderControl(
                    reverse:    ControlName.UsbTypecIn.ToString(),
                    retryCount: ControlName.RetryUsbTypeC.ToString(),
                    sens:       ControlName.UsbTypecOutSens.ToString(),
                    revSense:   ControlName.UsbTypecInSens.ToString(),
                    confirm:    ControlName.UsbTypecCheck.ToString())
                },
                { ControlName.UsbA2Out.ToString(),      new CylinderControl(
                    reverse:    ControlName.UsbA2In.ToString(),
                    retryCount: ControlName.RetryUsbA2.ToString(),
                    sens:       ControlName.UsbA2OutSens.ToString(),
                    revSense:   ControlName.UsbA2InSens.ToString(),
                    confirm:    ControlName.UsbA2Check.ToString())
                },
                { ControlName.UsbA3n1Out.ToString(),   new CylinderControl(
                    reverse:    ControlName.UsbA3n1In.ToString(),
                    retryCount: ControlName.RetryUsbA3n1.ToString(),
                    sens:       ControlName.UsbA3n1OutSens.ToString(),
                    revSense:   ControlName.UsbA3n1InSens.ToString(),
                    confirm:    ControlName.UsbA3n1Check.ToString())
                },
                { ControlName.UsbA3n2Out.ToString(),   new CylinderControl(
                    reverse:    ControlName.UsbA3n2In.ToString(),
                    retryCount: ControlName.RetryUsbA3n2.ToString(),
                    sens:       ControlName.UsbA3n2OutSens.ToString(),
                    revSense:   ControlName.UsbA3n2InSens.ToString(),
                    confirm:    ControlName.UsbA3n2Check.ToString())
                },
                { ControlName.PowerSwOff.ToString(),    new CylinderControl(
                    reverse:    ControlName.PowerSwOn.ToString(),
                    retryCount: ControlName.RetryPower.ToString(),
                    sens:       ControlName.PowerSwOffSens.ToString(),
                    revSense:   ControlName.PowerSwOnSens.ToString(),
                    confirm:    ControlName.PowerCheck.ToString())
                },
                { ControlName.LanOut.ToString(),        new CylinderControl(
                    reverse:    ControlName.LanIn.ToString(),
                    retryCount: ControlName.RetryLan.ToString(),
                    sens:       ControlName.LanOutSens.ToString(),
                    revSense:   ControlName.LanInSens.ToString(),
                    confirm:    ControlName.LanCheck.ToString())
                },
                { ControlName.AcOut.ToString(),         new CylinderControl(
                    reverse:    ControlName.AcIn.ToString(),
                    retryCount: ControlName.RetryAc.ToString(),
                    sens:       ControlName.AcOutSens.ToString(),
                    revSense:   ControlName.AcInSens.ToString(),
                    confirm:    ControlName.AcCheck.ToString())
                },
                { ControlName.HdmiOut.ToString(),       new CylinderControl(
                    reverse:    ControlName.HdmiIn.ToString(),
                    retryCount: ControlName.RetryHdmi.ToString(),
                    sens:       ControlName.HdmiOutSens.ToString(),
                    revSense:   ControlName.HdmiInSens.ToString(),
                    confirm:    ControlName.HdmiCheck.ToString())
                },
                { ControlName.BeepBack.ToString(),      new CylinderControl(
                    reverse:    ControlName.BeepGo.ToString(),
                    retryCount: ControlName.RetryBeep.ToString(),
                    sens:       ControlName.BeepBackSens.ToString(),
                    revSense:   ControlName.BeepGoSens.ToString(),
                    confirm:    ControlName.BeepCheck.ToString())
                },
                { ControlName.FanBack.ToString(),       new CylinderControl(
                    reverse:    ControlName.FanGo.ToString(),
                    retryCount: ControlName.RetryFan.ToString(),
                    sens:       ControlName.FanBackSens.ToString(),
                    revSense:   ControlName.FanGoSens.ToString(),
                    confirm:    ControlName.FanCheck.ToString())
                },
                { ControlName.BunchinBack.ToString(),   new CylinderControl(
                    reverse:    ControlName.BunchinGo.ToString(),
                    retryCount: ControlName.RetryBunchin.ToString(),
                    sens:       ControlName.BunchinBackSens.ToString(),
                    revSense:   ControlName.BunchinGoSens.ToString(),
                    confirm:    ControlName.BunchinCheck.ToString())
                },
                { ControlName.Disc1In.ToString(),   new CylinderControl(
                    reverse:    ControlName.DiscOut.ToString(),
                    retryCount: null,
                    sens:       null,
                    revSense:   ControlName.Disc1DetectSens.ToString(),
                    confirm:    ControlName.Disc1Check.ToString())
                },
                { ControlName.Disc2In.ToString(),   new CylinderControl(
                    reverse:    ControlName.DiscOut.ToString(),
                    retryCount: null,
                    sens:       null,
                    revSense:   ControlName.Disc2DetectSens.ToString(),
                    confirm:    ControlName.Disc2Check.ToString())
                },
                { ControlName.Disc3In.ToString(),   new CylinderControl(
                    reverse:    ControlName.DiscOut.ToString(),
                    retryCount: null,
                    sens:       null,
                    revSense:   ControlName.Disc3DetectSens.ToString(),
                    confirm:    ControlName.Disc3Check.ToString())
                },
                { ControlName.DiscOut.ToString(),   new CylinderControl(
                    reverse:    null,
                    retryCount: null,
                    sens:       ControlName.DiscDetectSens.ToString(),
                    revSense:   null,
                    confirm:    ControlName.Disc1Check.ToString())
                },
            };

            // Output names for which SetTargetPosition skips waiting on the reverse sensor. It
            // still waits on the output's own sensor.
            this.usbOutList = new List<string>()
            {
                ControlName.UsbTypecOut.ToString(),
                ControlName.UsbA2Out.ToString(),
                ControlName.UsbA3n1Out.ToString(),
                ControlName.UsbA3n2Out.ToString(),
            };
        }

        /// <summary>
        /// Delegates to ControlReset and wraps any failure in a JigCustomException.
        /// </summary>
        public async Task Reset(NonRequestData req, NonResponseData res)
        {
            try
            {
                await this.ControlReset();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Moves one cylinder and retries on sensor timeouts. With a retry register value of 2, the
        /// first two timeouts each step the cylinder back with SetRetrunPosition. The third timeout
        /// goes to operator confirmation, or is rethrown if there is no confirm name. The loop then
        /// tries again, and every later timeout asks for confirmation again.
        /// </summary>
        public async Task Control(RequestRoboPlcControl req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("Start " + req.Name + " control " + req.Control.ToString());

                // This check runs before the inner try, so an unknown name is reported without
                // writing any outputs.
                if (this.roboCylinderDic.ContainsKey(req.Name) == false)
                {
                    JigLogManager.Instance.SetErrorAsync("Unknown PLC data name : " + req.Name);
                    throw new ArgumentException("Unknown PLC data name : " + req.Name);
                }

                var roboData = this.roboCylinderDic[req.Name];

                // A null Control compares false here, so both null and values of zero or less take
                // the else branch.
                if (req.Control > 0)
                {
                    // Inside this branch Control is positive, so control is 1. For example,
                    // Control 3 gives 1.
                    short control = (short)(req.Control == 0 ? 0 : 1);
                    uint retryMax;

                    // Disc entries have a null RetryCount, so they get no retries and a timeout
                    // goes straight to confirmation.
                    if (string.IsNullOrEmpty(roboData.RetryCount))
                    {
                        retryMax = 0;
                    }
                    else
                    {
                        // Reads one value from the named register, and its first element becomes
                        // the retry limit.
                        var retryCount = await this.Read(roboData.RetryCount, 1);
                        retryMax = (uint)retryCount.First();
                    }
                    JigLogManager.Instance.SetInfoAsync(string.Format("Retry Max : {0}", retryMax));

                    // Captured by the lambda below and counts only the step-backs taken, not
                    // confirmations.
                    int retryCnt = 0;

                    try
                    {
                        // This source is handed to JigTaskMonitor. Cancelling it is checked only
                        // at the top of each attempt and after a timeout; it does not interrupt a
                        // SetTargetPosition already running.
                        var cancelTokenSource = new CancellationTokenSource();

                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        var taskSetTargetPosition = Task.Run(
                            async () => {
                                while (true)
                                {
                                    cancelTokenSource.Token.ThrowIfCancellationRequested();
                                    try
                                    {
                                        // Returns only after the cylinder's sensors report the
                                        // target position and its output has been reset. Any
                                        // non-timeout error leaves the loop and reaches the
                                        // cleanup handler below.
                                        await this.SetTargetPosition(req.Name, control);
                                        break;
                                    }
                                    catch (JigCustomException ex) when (ex.DepartureException is TimeoutException)
                                    {
                                        cancelTokenSource.Token.ThrowIfCancellationRequested();
                                        // Once retryCnt reaches retryMax, every further timeout
                                        // takes the confirmation path, so with retryMax 0 the
                                        // first timeout does.
                                        if (retryMax <= retryCnt)
                                        {
                                            if (string.IsNullOrEmpty(roboData.Confirm))
                                            {
                                                // Without a confirm name there is no one to ask, so
                                                // the timeout ends the command and reaches the
                                                // cleanup handler.
                                                throw;
                                            }
                                            // Clears the output and waits for the operator. The
                                            // loop then repeats the full move.
                                            await this.AssertConfirmRequest(req.Name, req.Control.Value, ex.AppendMessage);
                                        }
                                        else
                                        {
                                            retryCnt++;
                                            // Drives the opposite output to put the cylinder back
                                            // before the next attempt.
                                            await this.SetRetrunPosition(req.Name, control);
                                        }
                                        // This also logs after the confirmation path, since both
                                        // branches fall through to it.
                                        JigLogManager.Instance.SetInfoAsync("Execute Retry " + req.Name + " " + control.ToString() + ".");
                                    }
                                }
                            }, 
                            cancelTokenSource.Token);
                        // Registers the task before awaiting it, so the monitor can cancel it
                        // while it runs.
                        await JigTaskMonitor.AddTaskCancelToken(taskSetTargetPosition, cancelTokenSource, this.GetType().FullName, nameof(Control));
                        await taskSetTargetPosition;
                    }
                    catch (Exception)
                    {
                        // On any failure, including cancellation, both this output and its reverse
                        // are set to 0, so neither stays driven.
                        JigLogManager.Instance.SetErrorAsync("PLC " + req.Name + " control[" + req.Control.ToString() + "] error.");
                        await this.WriteOffset(req.Name, 0);
                        await this.WriteOffset(this.roboCylinderDic[req.Name].Reverse, 0);
                        throw;
                    }
                }
                else
                {
                    // Control of zero or less only clears this output. The reverse output is left
                    // as it is.
                    await this.WriteOffset(req.Name, 0);
                }
            }
            catch (Exception ex)
            {
                // Wraps everything, including a JigCustomException that has already been wrapped,
                // before it returns to the caller.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Presses the power switch: PowerSwOn is driven until its sensor confirms, held for
        /// HoldTime, then released, and PowerSwOff is driven back. A sensor timeout ends in an
        /// operator confirmation rather than an error. Any other failure clears both outputs and is
        /// rethrown.
        /// </summary>
        public async Task PowerSwControl(RequestPlcPowerSwControl req, NonResponseData res)
        {
            try
            {
                string name = ControlName.PowerSwOn.ToString();
                var roboData = this.roboCylinderDic[name];

                JigLogManager.Instance.SetInfoAsync("Start " + name + " control on");

                try
                {
                    await this.WriteOffset(name, 1);
                    // Waits up to 15000 for PowerSwOffSens to drop and then for PowerSwOnSens to
                    // rise, since those are this entry's reverse sensor and its own sensor.
                    await this.WaitOffset(roboData.RevSensor, 0, 15000);
                    await this.WaitOffset(roboData.Sensor, 1, 15000);

                    JigLogManager.Instance.SetInfoAsync(string.Format("Waiting for {0} hold time {1}ms.", name, req.HoldTime));
                    // A null HoldTime throws here and is handled by the general catch below, which
                    // clears both outputs.
                    await Task.Delay(req.HoldTime.Value);

                    await this.WriteOffset(name, 0);
                    // From here on, name is PowerSwOff, so a timeout in the return move is
                    // reported under that name.
                    name = roboData.Reverse.ToString();
                    // Uses the 3000 timeout: it writes PowerSwOff 1, waits for PowerSwOnSens 0 and
                    // PowerSwOffSens 1, then writes PowerSwOff 0.
                    await this.SetTargetPosition(name, 1);
                }
                catch (JigCustomException ex) when (ex.DepartureException is TimeoutException)
                {
                    if (ex.DepartureException is TimeoutException)
                    {
                        try
                        {
                            // Clears whichever output was being driven when the timeout happened.
                            await this.WriteOffset(name, 0);
                            // Only a timeout during the on phase needs the switch driven back. A
                            // timeout in the return move has already cleared PowerSwOff.
                            if (name == ControlName.PowerSwOn.ToString())
                                await this.SetTargetPosition(roboData.Reverse.ToString(), 1);
                        }
                        catch (JigCustomException reverseEx)
                        {
                            // A failure while driving back is only logged, so the confirmation
                            // below still happens.
                            JigLogManager.Instance.SetErrorAsync(roboData.Reverse.ToString() + " error: " + reverseEx.AppendMessage);
                        }

                        // A power-switch timeout ends in an operator confirmation instead of an
                        // error. A JigCustomException that is not a timeout goes to the handler
                        // below.
                        await this.SetConfirmRequest(name, ex.AppendMessage);
                    }
                }
                catch (Exception)
                {
                    // Exceptions thrown inside the timeout handler above do not come here; they go
                    // straight to the outer wrap.
                    JigLogManager.Instance.SetErrorAsync("PLC " + name + " control error.");
                    await this.WriteOffset(ControlName.PowerSwOn.ToString(), 0);
                    await this.WriteOffset(ControlName.PowerSwOff.ToString(), 0);

                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Feeds a disc using the DiscNIn entry. It first waits for the detect sensor to read 1,
        /// then drives the output until that sensor reads 0. Each timeout in the feed loop asks for
        /// confirmation and retries.
        /// </summary>
        public async Task DiscIn(RequestRoboPlcControl req, NonResponseData res)
        {
            try
            {
                if (this.roboCylinderDic.ContainsKey(req.Name) == false)
                {
                    JigLogManager.Instance.SetErrorAsync("Unknown PLC data name : " + req.Name);
                    throw new ArgumentException("Unknown PLC data name : " + req.Name);
                }

                var roboData = this.roboCylinderDic[req.Name];

                // This initial wait is outside the retry loop, so a timeout here fails the command
                // without a confirmation.
                await this.WaitOffset(roboData.RevSensor, 1, 15000);

                while (true)
                {
                    try
                    {
                        JigLogManager.Instance.SetInfoAsync("Start " + req.Name + " control " + req.Control.ToString());
                        // The raw Control value is written, not a 0 or 1 derived from it.
                        await this.WriteOffset(req.Name, req.Control.Value);
                        await this.WaitOffset(roboData.RevSensor, 0, 15000);

                        break;
                    }
                    catch (JigCustomException ex) when (ex.DepartureException is TimeoutException)
                    {
                        // The name was already checked, so SetConfirmRequest either returns true,
                        // which retries the feed, or throws. The false branch is taken only for a
                        // name missing from the table.
                        if (await this.SetConfirmRequest(req.Name, "Check " + roboData.RevSensor) == false)
                            throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Writes the inverse of Control on any failure, including an unknown name. For
                // example, Control 1 writes 0.
                await this.WriteOffset(req.Name, (short)(req.Control ^ 1).Value);
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Ejects the disc by pulsing DiscOut until DiscDetectSens reads 1. It returns at once if
        /// the sensor already reads 1.
        /// </summary>
        public async Task DiscOut(RequestRoboPlcControl req, NonResponseData res)
        {
            try
            {
                bool isDiscDetected = await this.ReadBitOffset(
                    name: ControlName.DiscDetectSens.ToString(),
                    writeLog: true);

                // The eject is skipped entirely when the sensor is already on, so DiscOut is not
                // touched.
                if (isDiscDetected)
                {
                    JigLogManager.Instance.SetInfoAsync("Disc has been ejected.");

                    return;
                }

                while (true)
                {
                    try
                    {
                        // On success the output is cleared. A timeout before the clear leaves
                        // DiscOut at 1 while confirmation is pending; the next loop pass writes it
                        // again.
                        await this.WriteOffset(ControlName.DiscOut.ToString(), 1);
                        await this.WaitOffset(ControlName.DiscDetectSens.ToString(), 1, 15000);
                        await this.WriteOffset(ControlName.DiscOut.ToString(), 0);

                        break;
                    }
                    catch (JigCustomException ex)
                    {
                        // A non-timeout error, or a confirmation that is refused, clears DiscOut
                        // and reports the error.
                        if (ex.DepartureException is TimeoutException == false
                            || await this.SetConfirmRequest(req.Name, "Check DiscDetectSensor is \"on\"") == false)
                        {
                            await this.WriteOffset(ControlName.DiscOut.ToString(), 0);
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Polls two PLC bits until CableIn is set, and fails if InspectionForceTerminate is set.
        /// The polling task is registered with JigTaskMonitor, so it can be cancelled while
        /// waiting.
        /// </summary>
        public async Task WaitCableIn(NonRequestData req, NonResponseData res)
        {
            try
            {
                var cancelTokenSource = new CancellationTokenSource();

                var task = Task.Run(
                    async () =>
                    {
                        // Values are logged only on the first pass; afterwards polling is silent.
                        bool writeLog = true;

                        while (true)
                        {
                            cancelTokenSource.Token.ThrowIfCancellationRequested();

                            bool isCableIn = await this.ReadBitOffset(ControlName.CableIn.ToString(), writeLog, 4, 0);
                            // Both bits are read before either is checked, so on a pass where both
                            // are set the force-terminate branch wins.
                            bool isForceTerminate = await this.ReadBitOffset(ControlName.InspectionForceTerminate.ToString(), writeLog, 4, 0);

                            if (writeLog)
                            {
                                JigLogManager.Instance.SetInfoAsync(string.Format("CableIn:[{0}], InspectionForceTerminate:[{1}].",
                                    Convert.ToInt16(isCableIn), Convert.ToInt16(isForceTerminate)));
                            }

                            if (isForceTerminate)
                            {
                                string message = "Detected PLC force terminated signal.";
                                JigLogManager.Instance.SetErrorAsync(message);
                                // Ends the wait with OperationCanceledException, which is wrapped
                                // below like any other failure.
                                throw new OperationCanceledException(message);
                            }

                            if (isCableIn)
                            {
                                JigLogManager.Instance.SetInfoAsync("CableIn Detected.");
                                break;
                            }

                            // Uses ReadPollingTime, not the PollingTime constant of this class.
                            await Task.Delay(ReadPollingTime);
                            writeLog = false;
                        }
                    }, 
                    cancelTokenSource.Token);

                // Registered before awaiting, the same way as in Control.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, nameof(WaitCableIn));
                await task;
            }
            catch (Exception ex) 
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Reads one PLC bit once, without waiting.
        /// </summary>
        public async Task CheckAutoCableInOut(NonRequestData req, NonResponseData res)
        {
            try
            {
                bool isAutoCableInOut = await this.ReadBitOffset(ControlName.AutoCableInOut.ToString(), true, 4, 0);
                // Stores the result in the shared JigStoreCmdResponse store instead of in res.
                JigStoreCmdResponse.Plc.IsAutoCableInOut.Data = isAutoCableInOut;

                JigLogManager.Instance.SetInfoAsync(string.Format("AutoCableInOut: {0}", isAutoCableInOut));
            }
            catch(Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Public entry to the confirmation step. The bool result is discarded, so an unknown name
        /// does nothing and raises no error.
        /// </summary>
        public async Task RequestConfirm(string name, string message = null)
        {
            try
            {
                await this.SetConfirmRequest(name, message);
            }
            catch(Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// A null field means the entry has no such signal. Code that uses the field then either
        /// skips the step or fails on it.
        /// </summary>
        public struct CylinderControl
        {
            public string Reverse;
            public string RetryCount;
            public string Sensor;
            public string RevSensor;
            public string Confirm;

            public CylinderControl(string reverse, string retryCount, string sens, string revSense, string confirm)
            {
                this.Reverse = reverse;
                this.RetryCount = retryCount;
                this.Sensor = sens;
                this.RevSensor = revSense;
                this.Confirm = confirm;
            }
        }

        /// <summary>
        /// Drives one output and waits for its sensors. For UsbA2In with control 1, it writes
        /// UsbA2In 1, waits for UsbA2OutSens 0 and then UsbA2InSens 1, each within
        /// CylinderSensCheckTimeOut, and finally writes UsbA2In 0.
        /// </summary>
        private async Task SetTargetPosition(string name, short control)
        {
            try
            {
                var roboData = this.roboCylinderDic[name];

                await this.WriteOffset(name, control);

                // sensor off.
                if (this.usbOutList.Contains(name) == false)
                {
                    // For control 1 this waits for the opposite sensor to read 0. USB Out names
                    // skip this wait.
                    await this.WaitOffset(roboData.RevSensor, (short)(control ^ 1), CylinderSensCheckTimeOut);
                }

                // sensor on.
                await this.WaitOffset(roboData.Sensor, control, CylinderSensCheckTimeOut);

                // Clears the output only after the sensor confirms, so on a timeout the output is
                // left driven for the caller to handle.
                await this.WriteOffset(name, (short)(control ^ 1));
            }
            catch (JigCustomException)
            {
                // Rethrown unchanged so callers can still test DepartureException for a
                // TimeoutException.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Puts the cylinder back by driving its reverse output and waiting for both sensors to
        /// swap. After a timeout it asks for confirmation on the reverse entry and then repeats the
        /// whole step.
        /// </summary>
        private async Task SetRetrunPosition(string name, short control)
        {
            while (true)
            {
                var roboData = this.roboCylinderDic[name];

                try
                {
                    JigLogManager.Instance.SetWarnAsync("Execute Retry " + name + " " + control.ToString() + ". Return the cylinder position.");

                    // For control 1 and UsbA2In, this writes UsbA2In 0 and UsbA2Out 1, waits for
                    // UsbA2InSens 0 and UsbA2OutSens 1, then writes UsbA2Out 0. Unlike
                    // SetTargetPosition, both sensors are waited on for every name.
                    await this.WriteOffset(name, (short)(control ^ 1));
                    await this.WriteOffset(roboData.Reverse, control);

                    await this.WaitOffset(roboData.Sensor, (short)(control ^ 1), CylinderSensCheckTimeOut);
                    await this.WaitOffset(roboData.RevSensor, control, CylinderSensCheckTimeOut);

                    await this.WriteOffset(roboData.Reverse, (short)(control ^ 1));
                    return;
                }
                catch (JigCustomException ex)
                {
                    // Confirmation uses the reverse entry's Confirm. Without it, or for any
                    // non-timeout error, the exception goes to Control's cleanup.
                    if (ex.DepartureException is TimeoutException == false
                        || string.IsNullOrEmpty(this.roboCylinderDic[roboData.Reverse].Confirm))
                    {
                        throw;
                    }

                    await this.SetConfirmRequest(roboData.Reverse, ex.AppendMessage);
                }
                catch (Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }
        }

        /// <summary>
        /// Returns false without contacting anything when the name is not in the table. Otherwise
        /// it runs ConfirmProcess with the entry's confirm name and returns true once that
        /// completes.
        /// </summary>
        private async Task<bool> SetConfirmRequest(string name, string message = null)
        {
            try
            {
                if (this.roboCylinderDic.ContainsKey(name) == false) return false;

                var roboData = this.roboCylinderDic[name];

                // Passes the control name, its confirm name and the message.
                await this.ConfirmProcess(name, roboData.Confirm, message);
                return true;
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
        /// Clears the output and then asks for confirmation. For control 1 it writes 0 first, so
        /// the cylinder is not left driven while the operator responds.
        /// </summary>
        private async Task AssertConfirmRequest(string name, short control, string message = null)
        {
            try
            {
                await this.WriteOffset(name, (short)(control ^ 1));

                // The result is ignored. Control only reaches here for names already found in the
                // table.
                await this.SetConfirmRequest(name, message);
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
    }
}
