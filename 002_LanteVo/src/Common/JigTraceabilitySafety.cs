/*
 * Loads traceability safety settings from a JSON file whose "header" holds a version and a SHA-256
 * value and whose "data" maps model-code patterns to model settings. It then publishes the chosen
 * model's rules into shared stores. Load reads and checks the file. Setup must run after it to
 * pick a model and fill the JigStoreCmdResponse.Common dictionaries and TraceabilityDataJson.
 * StartLog then reports the version and any hash mismatch. The static lookups only read what Setup
 * filled, so before Setup they return empty results, and Load, Setup and StartLog all do nothing
 * when the traceability feature is off.
 */
using LanteVo.Common.Log;
using LanteVo.Common.Log.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanteVo.Common
{
    class JigTraceabilitySafety : SettingBase
    {
        /// <summary>
        /// Starts with no hash match and an empty map, so StartLog warns unless Load later confirms
        /// the hash.
        /// </summary>
        public JigTraceabilitySafety() { this.HashMatched = false; this.SafetySettingDic = new Dictionary<string, TraceabilityModel>(); }
        public bool HashMatched { get; private set; }
        protected override string Extension { get { return "json"; } }
        protected override string FileName { get { return "TraceabilitySafetySetting"; } }
        protected override string FileDir { get { return JigCommon.SettingPathBase; } }
        /// <summary>
        /// Model-code pattern to model settings, filled by Load from the file's "data" section.
        /// </summary>
        private Dictionary<string, TraceabilityModel> SafetySettingDic { get; set; }

        public static string ModelName(string model)
        {
            // Returns an empty string until Setup has registered model names.
            if (JigStoreCmdResponse.Common.TraceabilityModelNameDic.Data.Count == 0) return string.Empty;
            // A '*' in a stored pattern becomes '.*' and the rest is used as an unanchored regular
            // expression, so pattern "AB*" matches both "AB12" and "XAB12"; the first matching key
            // in the dictionary's enumeration order wins.
            var modelNameList = JigStoreCmdResponse.Common.TraceabilityModelNameDic.Data.Keys.Where(pattern => Regex.IsMatch(model, pattern.Replace("*", ".*")));

            if (modelNameList.Count() > 0)
            {
                var regex = modelNameList.First();
                return JigStoreCmdResponse.Common.TraceabilityModelNameDic.Data[regex];
            }
            else
                return string.Empty;
        }

        public static string[] ResetJsonKey(string resetCode)
        {
            if (JigStoreCmdResponse.Common.TraceabilityResetCodeDic.Data.Count == 0) return null;
            // Reverse lookup: several setting keys can share one reset code, e.g. keys "A" and "B"
            // both stored with "R1" give ["A","B"] for "R1"; no match gives null, not an empty
            // array.
            var releated = JigStoreCmdResponse.Common.TraceabilityResetCodeDic.Data.Where(item => item.Value == resetCode);

            if (releated.Count() > 0)
                return releated.Select(item => item.Key).ToArray();
            else
                return null;
        }

        public static string[] ResetCodes()
        {
            // Settings without a resetCode were stored with a null value, so null can appear among
            // the returned codes.
            return JigStoreCmdResponse.Common.TraceabilityResetCodeDic.Data.Values.Distinct().ToArray();
        }

        public override void Load()
        {
            if (!JigFactoryIni.FeatureSettings.Traceability)
                return;

            try
            {
                string fileText;

                using (var sr = File.OpenText(this.FilePath))
                {
                    JObject jObj = JsonConvert.DeserializeObject<JObject>(sr.ReadToEnd());
                    this.Version = jObj["header"]["version"].ToString();
                    var sha256 = jObj["header"]["sha256"].ToString();
                    // The hash covers "data" as re-serialized by Json.NET, not the raw file text,
                    // so the stored sha256 only matches if it was computed from that same
                    // serialized form.
                    fileText = JsonConvert.SerializeObject(jObj["data"]);

                    var hashValue = JigExtensions.ToSHA256ComputeHash(fileText);
                    // A mismatch only leaves HashMatched false; the data is still deserialized and
                    // used, and StartLog logs a warning.
                    if (sha256 == hashValue)
                        this.HashMatched = true;

                    this.SafetySettingDic = JsonConvert.DeserializeObject<Dictionary<string, TraceabilityModel>>(fileText);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        public override void Setup()
        {
            if (!JigFactoryIni.FeatureSettings.Traceability)
                return;

            try
            {
                // The constructor sets an empty map, so null here comes from Load deserializing a
                // null "data" value.
                if (this.SafetySettingDic == null)
                {
                    var msg = "Load is not executing.";
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new NullReferenceException(msg);
                }

                var model = JigTraceabilityTempSetting.Settings.ModelCode;
                // With no model code in the temporary settings, the first model key in the file is
                // used; an empty map makes First throw, which the catch below wraps in
                // JigCustomException.
                if (string.IsNullOrEmpty(model))
                    model = this.SafetySettingDic.Keys.First();

                // Same wildcard matching as ModelName; model is replaced by the matching pattern
                // key itself, which is what indexes SafetySettingDic below.
                var regexModel = this.SafetySettingDic.Keys.Where(pattern => Regex.IsMatch(model, pattern.Replace("*", ".*")));

                if (regexModel.Count() > 0)
                    model = regexModel.First();
                else
                {
                    var msg = "Model Code is not found for traceability safety setting. Model : " + model;
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new FormatException(msg);
                }

                JigLogManager.Instance.SetInfoAsync("Use Model Code : " + model);

                // Every model in the file is registered, not only the selected one, which lets
                // ModelName resolve any model code later.
                foreach (var item in this.SafetySettingDic)
                {
                    JigLogManager.Instance.SetInfoAsync("Model Code Name : " + item.Key + " [" + item.Value.ModelName + "]");
                    JigStoreCmdResponse.Common.TraceabilityModelNameDic.Data.Add(item.Key, item.Value.ModelName);
                }

                JigLogManager.Instance.SetInfoAsync(string.Format("Use Weight Range Hv60Kgv : {0}", this
                    .SafetySettingDic[model].WeightRangeHv60Kgv));
                // Stays null when the file has no weightRangeHv60Kgv for this model.
                JigStoreCmdResponse.Common.TraceabilityWeightRangeHv60Kgv.Data = this.SafetySettingDic[model].WeightRangeHv60Kgv;

                // Each setting key of the selected model gets its judge rules, its reset code and,
                // when given, a maximum cycle.
                foreach (var info in this.SafetySettingDic[model].Setting)
                {
                    var judgeList = new List<TraceabilityJsonBase.JudgeData>();
                    foreach (var safety in info.Safety)
                    {
                        var judge = new TraceabilityJsonBase.JudgeData
                        {
                            Digits = safety.Digits
                            , AnkiCheckString = safety.Pattern
                        };

                        judgeList.Add(judge);
                    }

                    JigStoreCmdResponse.Common.TraceabilityResetCodeDic.Data.Add(info.Key, info.ResetCode);

                    var setupData = new TraceabilityJsonBase.SetupData
                    {
                        Cycle = info.Cycle
                        , Judge = judgeList
                    };

                    // A false result is reported as a duplicate key and stops Setup with an
                    // ArgumentException, which reaches the caller wrapped in JigCustomException.
                    if (!TraceabilityDataJson.Instance.Setup(info.Key, setupData))
                    {
                        var msg = "Input key is already registered : " + info.Key;
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new ArgumentException(msg);
                    }

                    // Only settings that carry a cycle register a maximum cycle.
                    if (info.Cycle.HasValue)
                        JigTraceabilityTempSetting.SetupMaxCycle(info.Key, info.Cycle.Value);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        public override void StartLog()
        {
            try
            {
                if (!JigFactoryIni.FeatureSettings.Traceability)
                    return;

                // A hash mismatch here is only a warning, never an exception.
                JigLogManager.Instance.SetInfoAsync("$$$$$ Traceability Safety Version " + Version + " $$$$$");
                if (!this.HashMatched)
                {
                    var msg = "Traceability Safety Hash Error.";
                    JigLogManager.Instance.SetWarnAsync(msg);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        #region [Nested Class(JSON)]
        /// <summary>
        /// Shape of one model entry under "data", keyed by its model-code pattern.
        /// </summary>
        [JsonObject]
        public class TraceabilityModel
        {
            [JsonProperty("modelName")]
            public string ModelName { get; set; }
            [JsonProperty("weightRangeHv60Kgv")]
            public decimal? WeightRangeHv60Kgv { get; set; }
            [JsonProperty("setting")]
            public List<TraceabilitySetting> Setting { get; set; }
        }

        [JsonObject]
        public class TraceabilitySetting
        {
            [JsonProperty("key")]
            public string Key { get; set; }
            /// <summary>
            /// A JSON null is skipped, so Cycle stays null when absent or null and Setup sets no
            /// maximum cycle for that key.
            /// </summary>
            [JsonProperty("cycle", NullValueHandling = NullValueHandling.Ignore)]
            public int? Cycle { get; set; }
            [JsonProperty("resetCode", NullValueHandling = NullValueHandling.Ignore)]
            public string ResetCode { get; set; }
            [JsonProperty("safety")]
            public List<TraceabilitySafety> Safety { get; set; }
        }

        [JsonObject]
        public class TraceabilitySafety
        {
            /// <summary>
            /// Digits and Pattern are copied into JudgeData as Digits and AnkiCheckString.
            /// </summary>
            [JsonProperty("digits", NullValueHandling = NullValueHandling.Ignore)]
            public int? Digits { get; set; }
            [JsonProperty("pattern", NullValueHandling = NullValueHandling.Ignore)]
            public string Pattern { get; set; }
        }
        #endregion
    }
}
