/*
 * Sends commands to a StarChart service as JSON and copies the values in its replies into shared
 * jig state. Each public command method builds a BodyData from the command name and its
 * parameters, which it takes from static stores brought in by the using static directives. It then
 * calls JsonPostAndResponse, which adds a HeaderData built from line settings and versions, posts
 * through the injected StarChartCommand, deserializes the reply and rejects any unexpected status.
 * Values read from replies go back into those stores, so the order of calls matters: SetUvTime
 * needs the last times that GetUvTime stored, and BindId, VersionCheck and the UV commands reuse
 * the board ID. Failures reach the caller as JigCustomException.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonStarChart;
using static LanteVo.Common.JigStoreCmdResponse;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static LanteVo.Common.JigStoreCmdResponse.Common;

namespace LanteVo.Command.StarChart
{
    /// <summary>
    /// Apart from the start-up flag, the only instance state is the transport. Values read from
    /// replies are written into static members imported by the using static directives, so they
    /// outlive any one instance.
    /// </summary>
    internal class StarChart
    {
        /// <summary>
        /// Each member name is sent through ToString as the request's "command" value, so renaming
        /// a member changes what the service receives.
        /// </summary>
        public enum Command
        {
            StartUp,
            UnBindId,
            BindId,
            GetTrayIdStr,
            GetBoardId,
            GetDivision,
            VersionCheck,
            GetUvTime,
            SetUvTime,
            Reboot,
            NotifyResult
        }

        /// <summary>
        /// Each name becomes a request or reply key through ToLowerFirstChar, so renaming a member
        /// changes the wire key on both sides.
        /// </summary>
        public enum ParameterKey
        {
            TrayId,
            TrayIdStr,
            BoardId,
            Division,
            ImagePackageId,
            Result,
            JigLogPath,
            Id,
            Time,
            LastTime
        }

        /// <summary>
        /// IsStartUpExecuted starts false, so the first StartUp call on a new instance always
        /// posts, even when FirstTimeOnly is set.
        /// </summary>
        public StarChart(StarChartCommand starChart)
        {
            StarChartCommand = starChart;
            IsStartUpExecuted = false;
        }

        /// <summary>
        /// Transport shared by both JsonPostAndResponse overloads; its PostJson result is the raw
        /// reply text that they deserialize.
        /// </summary>
        private StarChartCommand StarChartCommand { get; set; }

        #region Logic

        /// <summary>
        /// Only StartUp reads or sets this flag. It belongs to the instance, so a fresh StarChart
        /// posts StartUp again.
        /// </summary>
        private bool IsStartUpExecuted { get; set; }

        /// <summary>
        /// Posts the parameterless StartUp command. req.FirstTimeOnly chooses between posting once
        /// per instance and posting on every call.
        /// </summary>
        public async Task StartUp(RequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(StartUp));

                // When FirstTimeOnly is set and an earlier first-time call already succeeded, the
                // method returns without posting. The skip is logged and is not treated as an
                // error.
                if (req.FirstTimeOnly.Value)
                {
                    if (IsStartUpExecuted)
                    {
                        JigLogManager.Instance.SetInfoAsync($"Start Up command skipped.");
                        return;
                    }
                }

                BodyData bodyData = new BodyData
                {
                    Command = Command.StartUp.ToString()
                };

                await JsonPostAndResponse(bodyData);

                // The flag is set only after the post returned "finished", so a failed StartUp is
                // tried again on the next call. Calls with FirstTimeOnly false never set it, so a
                // later first-time-only call still posts once.
                if (req.FirstTimeOnly.Value)
                {
                    IsStartUpExecuted = true;
                }

                JigLogManager.Instance.SetInfoAsync("Start Up command executed.");
            }
            catch (Exception e)
            {
                // Every exception is wrapped in a new JigCustomException here, including one that
                // JsonPostAndResponse has already wrapped.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Sends the tray ID from TrayIdBin to release its binding. AddParameter throws if that
        /// value is null or empty, so the tray ID must already have been read.
        /// </summary>
        public async Task UnBindId(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(UnBindId));

                BodyData bodyData = new BodyData
                {
                    Command = Command.UnBindId.ToString()
                };

                bodyData.AddParameter(ParameterKey.TrayId, TrayIdBin.Data);

                await JsonPostAndResponse(bodyData);
                JigLogManager.Instance.SetInfoAsync($"{Command.UnBindId} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Sends the board ID in KibanId together with the tray ID in TrayIdBin. If either is
        /// empty, AddParameter throws before anything is posted.
        /// </summary>
        public async Task BindId(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(BindId));

                BodyData bodyData = new BodyData
                {
                    Command = Command.BindId.ToString()
                };

                bodyData.AddParameter(ParameterKey.BoardId, KibanId.Data);
                bodyData.AddParameter(ParameterKey.TrayId, TrayIdBin.Data);

                await JsonPostAndResponse(bodyData);
                JigLogManager.Instance.SetInfoAsync($"{Command.BindId} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Asks for the string form of the tray ID in TrayIdBin and stores the answer in TrayIdStr.
        /// </summary>
        public async Task GetTrayIdStr(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(GetTrayIdStr));

                BodyData bodyData = new BodyData
                {
                    Command = Command.GetTrayIdStr.ToString()
                };

                bodyData.AddParameter(ParameterKey.TrayId, TrayIdBin.Data);

                StarChartJsonResponse response = await JsonPostAndResponse(bodyData);

                // The reply key is built the same way AddParameter builds request keys. If the
                // reply lacks it, the indexer throws KeyNotFoundException, TrayIdStr keeps its old
                // value and the error surfaces wrapped.
                string key = ParameterKey.TrayIdStr.ToString().ToLowerFirstChar();
                TrayIdStr.Data = response.Body.Parameter[key];

                JigLogManager.Instance.SetInfoAsync($"response / {key}: {response.Body.Parameter[key]}");
                JigLogManager.Instance.SetInfoAsync($"{Command.GetTrayIdStr} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Fetches the board ID for the tray and overwrites KibanId, which BindId, VersionCheck,
        /// GetUvTime and SetUvTime read later. A reply without the key throws and leaves KibanId
        /// unchanged.
        /// </summary>
        public async Task GetBoardId(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(GetBoardId));

                BodyData bodyData = new BodyData
                {
                    Command = Command.GetBoardId.ToString()
                };

                bodyData.AddParameter(ParameterKey.TrayId, TrayIdBin.Data);

                StarChartJsonResponse response = await JsonPostAndResponse(bodyData);

                string key = ParameterKey.BoardId.ToString().ToLowerFirstChar();
                KibanId.Data = response.Body.Parameter[key];

                JigLogManager.Instance.SetInfoAsync($"response / {key} : {response.Body.Parameter[key]}");
                JigLogManager.Instance.SetInfoAsync($"{Command.GetBoardId} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Variant of GetBoardId for callers that accept more than "finished". res.Judge is a
        /// regular expression that the reply status must match, and the board ID may be absent from
        /// the reply.
        /// </summary>
        public async Task GetBoardIdJudge(NonRequestData req, ResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(GetBoardId));

                BodyData bodyData = new BodyData
                {
                    Command = Command.GetBoardId.ToString()
                };

                bodyData.AddParameter(ParameterKey.TrayId, TrayIdBin.Data);

                // Uses the judge overload, so a status other than "finished" passes whenever the
                // pattern allows it.
                StarChartJsonResponse response = await JsonPostAndResponse(bodyData, res.Judge);

                string key = ParameterKey.BoardId.ToString().ToLowerFirstChar();

                // An accepted status may come without a board ID, so the key is checked first.
                // When it is absent, KibanId keeps its earlier value, and that earlier value is
                // what gets logged below.
                if (response.Body.Parameter.ContainsKey(key))
                {
                    KibanId.Data = response.Body.Parameter[key];
                }

               JigLogManager.Instance.SetInfoAsync($"response / {key} : {KibanId.Data}");

                JigLogManager.Instance.SetInfoAsync($"{Command.GetBoardId} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Parameterless request whose reply supplies the division code. The code is written into
        /// the shared line settings rather than returned.
        /// </summary>
        public async Task GetDivision(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(GetDivision));

                BodyData bodyData = new BodyData
                {
                    Command = Command.GetDivision.ToString()
                };

                StarChartJsonResponse response = await JsonPostAndResponse(bodyData);

                string key = ParameterKey.Division.ToString().ToLowerFirstChar();
                JigFactoryIni.LineSettings.DivisionCode = response.Body.Parameter[key];

                JigLogManager.Instance.SetInfoAsync($"response / {key} : {response.Body.Parameter[key]}");
                JigLogManager.Instance.SetInfoAsync($"{Command.GetDivision} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Asks the service whether this jig's versions and image package are current, then turns
        /// the answer into continue, reboot request, reload request or failure.
        /// </summary>
        public async Task VersionCheck(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(VersionCheck));

                BodyData bodyData = new BodyData
                {
                    Command = Command.VersionCheck.ToString()
                };

                // The board ID and tray ID are optional here and are added only when present.
                // ImagePackageId is not guarded, so an empty value makes AddParameter throw.
                if (!string.IsNullOrEmpty(KibanId.Data))
                {
                    bodyData.AddParameter(ParameterKey.BoardId, KibanId.Data);
                }

                bodyData.AddParameter(ParameterKey.ImagePackageId, ImagePackageId.Data);

                if (!string.IsNullOrEmpty(TrayIdBin.Data))
                {
                    bodyData.AddParameter(ParameterKey.TrayId, TrayIdBin.Data);
                }

                StarChartJsonResponse response = await JsonPostAndResponse(bodyData);

                string key = ParameterKey.Result.ToString().ToLowerFirstChar();
                JigLogManager.Instance.SetInfoAsync($"response / {key} : {response.Body.Parameter[key]}");
                JigLogManager.Instance.SetInfoAsync($"{Command.VersionCheck} command executed.");

                // Matching is exact and case-sensitive. "ok" returns normally, "allUpdate" and
                // "mappsUpdate" request a reboot, "inspectionUpdate" requests a reload, and
                // "UnknownImageId" or any other value throws ArgumentException. Each of these
                // exceptions reaches the caller wrapped in a JigCustomException by the catch
                // below.
                switch (response.Body.Parameter[key])
                {
                    case "allUpdate":
                    case "mappsUpdate":
                        // The exception carries a callback that posts a Reboot command only when
                        // invoked; nothing is posted at this point. The lambda reassigns the
                        // captured bodyData, which has already been sent by then.
                        throw new JigRebootRequiredException(async () =>
                        {
                            bodyData = new BodyData
                            {
                                Command = Command.Reboot.ToString()
                            };
                            await JsonPostAndResponse(bodyData);
                        });

                    case "inspectionUpdate":
                        throw new JigReloadRequiredException();

                    case "UnknownImageId":
                        JigLogManager.Instance.SetErrorAsync($"{ImagePackageId.Data} : Mapps no Register");
                        throw new ArgumentException($"{ImagePackageId.Data} : Mapps no Register");

                    case "ok":
                        break;

                    default:
                        JigLogManager.Instance.SetErrorAsync("Unknown Result");
                        throw new ArgumentException("Unknown Result");
                }
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }

        }

        /// <summary>
        /// Posts a parameterless Reboot, the same request that the reboot callbacks send.
        /// </summary>
        public async Task Reboot(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(Reboot));

                BodyData bodyData = new BodyData
                {
                    Command = Command.Reboot.ToString()
                };

                await JsonPostAndResponse(bodyData);
                JigLogManager.Instance.SetInfoAsync($"{Command.Reboot} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Reads the accumulated UV time and the last UV time for the board ID and for the heat
        /// sink ID. The PLC flag IsUvKibanId decides which ID is mandatory. Example: with the flag
        /// true, KibanId "A" and an empty heat sink ID, one query for "A" runs and no error is
        /// raised. With the flag false and both IDs empty, the board query is skipped and "Heat
        /// Sink SoC ID is not read." is thrown.
        /// </summary>
        public async Task GetUvTime(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(GetUvTime));

                if (!string.IsNullOrEmpty(KibanId.Data))
                {
                    JigLogManager.Instance.SetInfoAsync($"Kiban ID:{KibanId.Data}");
                    BodyData bodyData = new BodyData
                    {
                        Command = Command.GetUvTime.ToString()
                    };
                    bodyData.AddParameter(ParameterKey.Id, KibanId.Data);

                    StarChartJsonResponse response = await JsonPostAndResponse(bodyData);

                    string key = ParameterKey.Time.ToString().ToLowerFirstChar();
                    // uint.Parse requires "time" to be a non-negative whole number in uint range.
                    // Otherwise it throws before the last time is stored, so the two stores are
                    // not updated together.
                    KibanIdUvTotalTime.Data = uint.Parse(response.Body.Parameter[key]);
                    JigLogManager.Instance.SetInfoAsync($"response / {key} : {response.Body.Parameter[key]}");

                    key = ParameterKey.LastTime.ToString().ToLowerFirstChar();
                    KibanIdUvLastTime.Data = response.Body.Parameter[key];
                    JigLogManager.Instance.SetInfoAsync($"response / {key} : {response.Body.Parameter[key]}");
                }
                else if (JigStoreCmdResponse.Plc.IsUvKibanId.Data)
                {
                    string error = "Kiban ID is not read.";
                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentException(error);
                }

                // Repeats the query for the heat sink ID and fills separate stores, so the board's
                // values are not overwritten.
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.HeatSinkId.Data))
                {
                    JigLogManager.Instance.SetInfoAsync($"Heat Sink SoC ID:{JigStoreCmdResponse.Barcode.HeatSinkId.Data}");
                    BodyData bodyData = new BodyData
                    {
                        Command = Command.GetUvTime.ToString()
                    };
                    bodyData.AddParameter(ParameterKey.Id, JigStoreCmdResponse.Barcode.HeatSinkId.Data);

                    StarChartJsonResponse response = await JsonPostAndResponse(bodyData);

                    string key = ParameterKey.Time.ToString().ToLowerFirstChar();
                    HeatSinkIdUvTotalTime.Data = uint.Parse(response.Body.Parameter[key]);
                    JigLogManager.Instance.SetInfoAsync($"response / {key} : {response.Body.Parameter[key]}");

                    key = ParameterKey.LastTime.ToString().ToLowerFirstChar();
                    HeatSinkIdUvLastTime.Data = response.Body.Parameter[key];
                    JigLogManager.Instance.SetInfoAsync($"response / {key} : {response.Body.Parameter[key]}");
                }
                else if (!JigStoreCmdResponse.Plc.IsUvKibanId.Data)
                {
                    string error = "Heat Sink SoC ID is not read.";
                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentException(error);
                }

                JigLogManager.Instance.SetInfoAsync($"{Command.GetUvTime} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Writes back the UV times for exactly one ID, chosen by the PLC flag, using values that
        /// GetUvTime stored. If GetUvTime has not run for that ID, the last time is empty and the
        /// method throws before posting.
        /// </summary>
        public async Task SetUvTime(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(SetUvTime));

                BodyData bodyData = new BodyData
                {
                    Command = Command.SetUvTime.ToString()
                };

                if (JigStoreCmdResponse.Plc.IsUvKibanId.Data)
                {
                    if (string.IsNullOrEmpty(KibanId.Data))
                    {
                        string error = "Kiban ID is not read.";
                        JigLogManager.Instance.SetErrorAsync(error);
                        throw new ArgumentException(error);
                    }

                    JigLogManager.Instance.SetInfoAsync($"Kiban ID:{KibanId.Data}");
                    bodyData.AddParameter(ParameterKey.Id, KibanId.Data);

                    // The last time comes only from a GetUvTime reply, so this check shows whether
                    // that call happened.
                    if (string.IsNullOrEmpty(KibanIdUvLastTime.Data))
                    {
                        string error = "Kiban ID UV Last Time is not read.";
                        JigLogManager.Instance.SetErrorAsync(error);
                        throw new ArgumentException(error);
                    }
                    JigLogManager.Instance.SetInfoAsync($"Kiban ID UV Last Time:{KibanIdUvLastTime.Data}");
                    bodyData.AddParameter(ParameterKey.LastTime, KibanIdUvLastTime.Data);

                    JigLogManager.Instance.SetInfoAsync($"Kiban ID UV Total Time:{KibanIdUvTotalTime.Data}");
                    // The total is converted with ToString, so a zero total is sent as "0" and
                    // passes AddParameter's empty check.
                    bodyData.AddParameter(ParameterKey.Time, KibanIdUvTotalTime.Data.ToString());
                }
                else
                {
                    if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.HeatSinkId.Data))
                    {
                        string error = "Heat Sink SoC ID is not read.";
                        JigLogManager.Instance.SetErrorAsync(error);
                        throw new ArgumentException(error);
                    }

                    JigLogManager.Instance.SetInfoAsync($"Heat Sink SoC ID:{JigStoreCmdResponse.Barcode.HeatSinkId.Data}");
                    bodyData.AddParameter(ParameterKey.Id, JigStoreCmdResponse.Barcode.HeatSinkId.Data);

                    if (string.IsNullOrEmpty(HeatSinkIdUvLastTime.Data))
                    {
                        string error = "Heat Sink SoC ID UV Last Time is not read.";
                        JigLogManager.Instance.SetErrorAsync(error);
                        throw new ArgumentException(error);
                    }

                    JigLogManager.Instance.SetInfoAsync($"Heat Sink SoC ID UV Last Time:{HeatSinkIdUvLastTime.Data}");
                    bodyData.AddParameter(ParameterKey.LastTime, HeatSinkIdUvLastTime.Data);

                    JigLogManager.Instance.SetInfoAsync($"Heat Sink SoC ID UV Total Time:{HeatSinkIdUvTotalTime.Data}");
                    bodyData.AddParameter(ParameterKey.Time, HeatSinkIdUvTotalTime.Data.ToString());
                }



                await JsonPostAndResponse(bodyData);
                JigLogManager.Instance.SetInfoAsync($"{Command.SetUvTime} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Reports the overall result to the service and, when the jig log has been saved, also
        /// sends the log's path.
        /// </summary>
        public async Task NotifyResult(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(nameof(NotifyResult));

                BodyData bodyData = new BodyData
                {
                    Command = Command.NotifyResult.ToString()
                };

                // The service receives the ToString text of the stored result value.
                bodyData.AddParameter(ParameterKey.Result, Common.JigStoreCmdResponse.Common.Result.Data.ToString());

                // Without a saved log the path key is left out entirely, because AddParameter
                // would reject an empty path.
                if (Common.Log.JigLog.Instance.IsSaved)
                {
                    bodyData.AddParameter(ParameterKey.JigLogPath, Common.Log.JigLog.Instance.FixedSavedFilePath);
                }

                await JsonPostAndResponse(bodyData);
                JigLogManager.Instance.SetInfoAsync($"{Command.NotifyResult} command executed.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        public async Task ForceRebootRequiredExceptionCallBack(NonRequestData req, NonResponseData res)
        {
            try
            {
                // Gives the async method an await. The method never completes normally.
                await Task.Delay(0);

                // The callback is the method group ForceRebootRequiredExceptionCallBack. For a
                // parameterless delegate such as the lambda used in VersionCheck, it binds to the
                // private overload below, which posts Reboot. The catch then wraps this exception
                // in JigCustomException.
                throw new JigRebootRequiredException(ForceRebootRequiredExceptionCallBack);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        #endregion

        #region Json Send/Response

        /// <summary>
        /// Header sent with every request. Each JsonPostAndResponse call builds a new one, and the
        /// response type maps the same shape.
        /// </summary>
        [JsonObject]
        protected sealed class HeaderData
        {
            [JsonProperty("timestamp")]
            public string Timestamp { get; set; }

            [JsonProperty("lineNo")]
            public string LineNo { get; set; }

            /// <summary>
            /// The only numeric header field, filled by int.Parse of the configured jig number.
            /// </summary>
            [JsonProperty("jigNo")]
            public int JigNo { get; set; }

            [JsonProperty("inspection")]
            public string Inspection { get; set; }

            [JsonProperty("mappsVer")]
            public string MappsVer { get; set; }

            [JsonProperty("inspectionVer")]
            public string InspectionVer { get; set; }
        }

        /// <summary>
        /// Request body. It is also the base of the reply types, so replies map "command" and
        /// "parameter" at the same level.
        /// </summary>
        [JsonObject]
        protected class BodyData
        {
            [JsonProperty("command")]
            public string Command { get; set; }

            /// <summary>
            /// AddParameter fills this for requests. For replies, Json.NET fills it from the
            /// "parameter" object, and the command methods index it with keys built from
            /// ParameterKey.
            /// </summary>
            [JsonProperty("parameter")]
            public IDictionary<string, string> Parameter { get; private set; } = new Dictionary<string, string>();

            /// <summary>
            /// Adds one parameter and refuses null or empty values with an ArgumentException, which
            /// is wrapped in JigCustomException. A key added twice fails the same way, because
            /// Dictionary.Add throws on duplicates. Example: AddParameter(TrayId, "") logs "TrayId
            /// is null or empty." and throws before any post.
            /// </summary>
            public void AddParameter(ParameterKey parameterKey, string value)
            {
                try
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        string key = parameterKey.ToString().ToLowerFirstChar();
                        Parameter.Add(key, value);
                        JigLogManager.Instance.SetInfoAsync($"request  / {parameterKey} : {value}");
                    }
                    else
                    {
                        JigLogManager.Instance.SetErrorAsync($"{parameterKey} is null or empty.");
                        throw new ArgumentException($"{parameterKey} is null or empty.");
                    }

                }
                catch (JigCustomException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new JigCustomException(e);
                }
            }
        }

        [JsonObject]
        protected sealed class StarChartJsonRequest
        {
            [JsonProperty("header")]
            public HeaderData Header { get; set; }

            [JsonProperty("body")]
            public BodyData Body { get; set; }
        }

        /// <summary>
        /// Status object of a reply. It inherits BodyData, but the checks below read only Status
        /// and Message.
        /// </summary>
        [JsonObject]
        protected sealed class Result : BodyData
        {
            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Reply body: the inherited parameter dictionary plus the result status object.
        /// </summary>
        [JsonObject]
        protected sealed class ResponseBodyData : BodyData
        {
            [JsonProperty("result")]
            public Result Result { get; set; }
        }

        [JsonObject]
        protected sealed class StarChartJsonResponse
        {
            [JsonProperty("header")]
            public HeaderData Header { get; set; }

            [JsonProperty("body")]
            public ResponseBodyData Body { get; set; }
        }

        /// <summary>
        /// Round trip for commands that must end in status "finished". It builds the header, wraps
        /// the body, serializes without indentation, posts, deserializes and checks the status, and
        /// returns the reply only on "finished".
        /// </summary>
        protected async Task<StarChartJsonResponse> JsonPostAndResponse(BodyData bodyData)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync($"Command:{bodyData.Command}");

                // The header is built per call, so the timestamp is the local send time in 24-hour
                // year/month/day form. int.Parse throws before anything is posted if the
                // configured jig number is not an integer.
                HeaderData headerData = new HeaderData
                {
                    Timestamp = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss}",
                    LineNo = JigFactoryIni.LineSettings.LineCode,
                    JigNo = int.Parse(JigFactoryIni.LineSettings.JigNumber),
                    Inspection = JigFactoryIni.LineSettings.Inspection,
                    MappsVer = JigCommon.ApplicationVersionWithoutPrivatePartStr,
                    InspectionVer = JigCommon.SeqPackageVersionWithoutPrivatePart
                };

                StarChartJsonRequest jsonRequest = new StarChartJsonRequest
                {
                    Header = headerData,
                    Body = bodyData
                };

                string json = JsonConvert.SerializeObject(jsonRequest, Formatting.None);

                JigLogManager.Instance.SetInfoAsync($"Request:{json}");

                string jsonResult = await StarChartCommand.PostJson(json);

                JigLogManager.Instance.SetInfoAsync($"Response:{jsonResult}");

                // A reply without a body or result object fails on the property access that
                // follows and is wrapped like any other error.
                StarChartJsonResponse jsonResponse = JsonConvert.DeserializeObject<StarChartJsonResponse>(jsonResult);

                JigLogManager.Instance.SetInfoAsync($"Result Status:{jsonResponse.Body.Result.Status}");

                // Status matching is exact. For "error" with Message "busy", the exception text is
                // "Result status is error. / busy"; a null or empty Message leaves only the first
                // sentence. Any other status, including null, is reported as unknown.
                switch (jsonResponse.Body.Result.Status)
                {
                    case "finished":
                        return jsonResponse;

                    case "error":
                        if (jsonResponse.Body.Result.Message != null)
                        {
                            JigLogManager.Instance.SetErrorAsync($"Error Message:{jsonResponse.Body.Result.Message}");
                        }
                        string message = (string.IsNullOrEmpty(jsonResponse.Body.Result.Message)) ? string.Empty : $" / {jsonResponse.Body.Result.Message}";
                        throw new ArgumentException("Result status is error." + message);

                    default:
                        JigLogManager.Instance.SetErrorAsync("Result status is unknown. / " + jsonResponse.Body.Result.Status);
                        throw new ArgumentException("Result status is unknown. / " + jsonResponse.Body.Result.Status);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }

        }

        /// <summary>
        /// Same round trip, except that a status is accepted whenever it matches the judge pattern,
        /// and "error" gets no special handling.
        /// </summary>
        protected async Task<StarChartJsonResponse> JsonPostAndResponse(BodyData bodyData, string judge)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync($"Command:{bodyData.Command}");

                HeaderData headerData = new HeaderData
                {
                    Timestamp = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss}",
                    LineNo = JigFactoryIni.LineSettings.LineCode,
                    JigNo = int.Parse(JigFactoryIni.LineSettings.JigNumber),
                    Inspection = JigFactoryIni.LineSettings.Inspection,
                    MappsVer = JigCommon.ApplicationVersionWithoutPrivatePartStr,
                    InspectionVer = JigCommon.SeqPackageVersionWithoutPrivatePart
                };

                StarChartJsonRequest jsonRequest = new StarChartJsonRequest
                {
                    Header = headerData,
                    Body = bodyData
                };

                string json = JsonConvert.SerializeObject(jsonRequest, Formatting.None);

                JigLogManager.Instance.SetInfoAsync($"Request:{json}");

                string jsonResult = await StarChartCommand.PostJson(json);

                JigLogManager.Instance.SetInfoAsync($"Response:{jsonResult}");

                StarChartJsonResponse jsonResponse = JsonConvert.DeserializeObject<StarChartJsonResponse>(jsonResult);

                JigLogManager.Instance.SetInfoAsync($"Result Status:{jsonResponse.Body.Result.Status}");

                // Regex.IsMatch finds the pattern anywhere in the status unless it is anchored.
                // "finished" would also accept "unfinished", while "^(finished|notFound)$" accepts
                // exactly those two. A null status or pattern makes IsMatch throw
                // ArgumentNullException, which is wrapped below.
                if (!Regex.IsMatch(jsonResponse.Body.Result.Status, judge))
                {
                    string error = $"Result status is error. Status:[{jsonResponse.Body.Result.Status}]";
                    JigLogManager.Instance.SetErrorAsync(error);

                    if (jsonResponse.Body.Result.Message != null)
                    {
                        JigLogManager.Instance.SetErrorAsync($"Error Message:{jsonResponse.Body.Result.Message}");
                    }

                    throw new ArgumentException(error);
                }

                return jsonResponse;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }

        }

        /// <summary>
        /// Parameterless Reboot post used as a reboot callback. It adds no wrapping of its own, but
        /// errors from JsonPostAndResponse already arrive as JigCustomException.
        /// </summary>
        private async Task ForceRebootRequiredExceptionCallBack()
        {
            BodyData bodyData = new BodyData
            {
                Command = Command.Reboot.ToString()
            };
            await JsonPostAndResponse(bodyData);
        }
        #endregion
    }
}
