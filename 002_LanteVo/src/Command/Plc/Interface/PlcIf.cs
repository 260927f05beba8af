/*
 * Runs each PLC operation on its own short connection: open, do one request, close. Connect,
 * LoopConnect and Disconnect each build a fresh PlcCommon over the stored PlcCommand and pass
 * empty request and response objects. The cylinder and disc methods call LoopConnect first. They
 * then copy the caller's data into a JigJsonPlc.RequestRoboPlcControl and run the action on a
 * RoboCommon or RoboCylinder built from the same PlcCommand. Disconnect runs in a finally block.
 * Every method lets a JigCustomException pass unchanged and wraps any other exception in one.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Command.Plc.Interface.PlcIf;

namespace LanteVo.Command.Plc.Interface
{
    class PlcIf
    {
        /// <summary>
        /// The same PlcCommand is handed to every helper this class creates, so connect, action and
        /// disconnect all go through one command object.
        /// </summary>
        private PlcCommand plcCommand;

        public PlcIf(PlcCommand plcCommand)
        {
            this.plcCommand = plcCommand;
        }

        public async Task Connect()
        {
            PlcCommon plc = new PlcCommon(this.plcCommand);

            // The first catch rethrows a JigCustomException as is, keeping its stack, so the
            // general catch below never wraps it a second time.
            try
            {
                await plc.Connect(new JigJsonPlc.NonRequestData(), new JigJsonPlc.NonResponseData());
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                plc = null;
            }
        }

        /// <summary>
        /// retryTime becomes RequestRetry.RetryMax, which PlcCommon.LoopConnect hands to
        /// JigRetryExecutor as its retry time. The default is 10000, and an explicit null is passed
        /// through as null rather than replaced by the default.
        /// </summary>
        public async Task LoopConnect(int? retryTime = 10000)
        {
            PlcCommon plc = new PlcCommon(this.plcCommand);

            try
            {
                JigJsonPlc.RequestRetry request = new JigJsonPlc.RequestRetry()
                {
                    RetryMax = retryTime
                };

                await plc.LoopConnect(request, new JigJsonPlc.NonResponseData());
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                plc = null;
            }
        }

        public async Task Disconnect()
        {
            PlcCommon plc = new PlcCommon(this.plcCommand);

            try
            {
                await plc.Disconnect(new JigJsonPlc.NonRequestData(), new JigJsonPlc.NonResponseData());
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                plc = null;
            }
        }

        /// <summary>
        /// Caller-side request whose Name and Control are copied field by field into a
        /// JigJsonPlc.RequestRoboPlcControl before the PLC call.
        /// </summary>
        public class RequestRoboPlcControlData
        {
            public string Name { get; set; }
            public short? Control { get; set; }
        }

        public async Task PlcCylinderWrite(RequestRoboPlcControlData request)
        {
            RoboCommon plc = new RoboCommon(plcCommand);

            try
            {
                // Uses LoopConnect's default retry time of 10000. If connecting fails, the finally
                // block below still calls Disconnect.
                await this.LoopConnect();

                JigJsonPlc.RequestRoboPlcControl req = new JigJsonPlc.RequestRoboPlcControl()
                {
                    Name = request.Name,
                    Control = request.Control
                };

                await plc.Write(req, new JigJsonPlc.NonResponseData());
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                // Runs whether the connect or the write succeeded or failed. If Disconnect itself
                // throws, that exception replaces any exception already leaving the try block.
                await this.Disconnect();
            }
        }
        public async Task PlcDiscIn(RequestRoboPlcControlData request)
        {
            RoboCylinder roboCylinder = new RoboCylinder(plcCommand);

            try
            {
                await this.LoopConnect();

                JigJsonPlc.RequestRoboPlcControl req = new JigJsonPlc.RequestRoboPlcControl()
                {
                    Name = request.Name,
                    Control = request.Control
                };

                await roboCylinder.DiscIn(req, new JigJsonPlc.NonResponseData());
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                await this.Disconnect();
            }
        }
        /// <summary>
        /// Only Name is set on the request built here; Control stays null.
        /// </summary>
        public async Task PlcDiscOut(string discIn)
        {
            RoboCylinder roboCylinder = new RoboCylinder(plcCommand);

            try
            {
                await this.LoopConnect();

                JigJsonPlc.RequestRoboPlcControl req = new JigJsonPlc.RequestRoboPlcControl()
                {
                    Name = discIn
                };

                await roboCylinder.DiscOut(req, new JigJsonPlc.NonResponseData());
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                await this.Disconnect();
            }
        }

        /// <summary>
        /// ハンドソケットアーム出力要求確認
        /// </summary>
        /// <returns></returns>
        public async Task PlcRequestConfirm(string name)
        {
            RoboCylinder roboCylinder = new RoboCylinder(plcCommand);

            try
            {
                await this.LoopConnect();

                // The name goes straight to RoboCylinder.RequestConfirm, with no request object
                // built around it.
                await roboCylinder.RequestConfirm(name);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                await this.Disconnect();
            }
        }
    }
}
