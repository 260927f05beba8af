/*
 * Persists traceability scan state in a JSON file under data/config: per-key cycle counters and
 * scanned data, label serials, a re-input flag and two weight ranges. Most public methods load the
 * file into Settings, read or change it, then save it back, so the file holds the current state.
 * When the Traceability feature is on, Setup snapshots the loaded state to a backup, Apply
 * discards it and Revert restores it. Cycle limits and scan-once flags live only in memory, so
 * SetupMaxCycle must register them after each start.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanteVo.Common
{
    internal static class JigTraceabilityTempSetting
    {
        /// <summary>
        /// Replaced wholesale by every Load and by Revert, so a reference to an older Settings
        /// instance goes stale.
        /// </summary>
        public static Setting Settings { get; private set; } = new Setting();

        /// <summary>
        /// Cycle limits per key, filled only by SetupMaxCycle and never written to the file.
        /// </summary>
        private static Dictionary<string, int> MaxCycleCount { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Scan-once flags for keys registered with cycle 0. True means the next check asks for a
        /// scan; false means the stored scan still holds.
        /// </summary>
        private static Dictionary<string, bool> IsScanOnce { get; set; } = new Dictionary<string, bool>();

        private static string Extension
        {
            get
            {
                return "json";
            }
        }

        private static string FileName
        {
            get
            {
                return "TraceabilitySetting";
            }
        }

        /// <summary>
        /// A relative path, resolved against the process's current directory rather than the
        /// assembly directory used by JigCommon.ConfigPathBase.
        /// </summary>
        private static string FileDir
        {
            get {
                return "data/config";
            }
        }

        /// <summary>
        /// Names TraceabilitySetting.json inside FileDir; BackupPath names
        /// backup_TraceabilitySetting.json beside it.
        /// </summary>
        private static string FilePath
        {
            get
            {
                return Path.Combine(FileDir, Path.ChangeExtension(FileName, Extension));
            }
        }

        private static string BackupPath
        {
            get
            {
                return Path.Combine(FileDir, Path.ChangeExtension("backup_" + FileName, Extension));
            }
        }

        /// <summary>
        /// Order matters. A leftover backup is restored first, then the file is loaded, snapshotted
        /// to the backup and saved, which also creates the main file if it was missing. Until Apply
        /// or Revert runs, the backup on disk marks the session as open.
        /// </summary>
        public static void Setup()
        {
            try
            {
                // 공정에서 사용 안 했으면 스킵.
                if (!JigFactoryIni.FeatureSettings.Traceability)
                {
                    return;
                }

                // 정상적으로 종료가 되지 못해서 백업이 남아 있으면 백업 파일로 되돌림.
                if (File.Exists(BackupPath))
                {
                    Revert();
                }

                Load();

                // 넣기 전 데이터 백업.
                string json = JsonConvert.SerializeObject(Settings, Formatting.Indented);
                File.WriteAllText(BackupPath, json);

                Save();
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
        /// Restores Settings from the backup, rewrites the main file with it, then deletes the
        /// backup. With no backup present, nothing changes.
        /// </summary>
        public static void Revert()
        {
            try
            {
                // 공정에서 사용 안 했으면 스킵.
                if (!JigFactoryIni.FeatureSettings.Traceability)
                {
                    return;
                }

                if (File.Exists(BackupPath))
                {
                    Settings = JsonConvert.DeserializeObject<Setting>(File.ReadAllText(BackupPath));
                    Save();
                    File.Delete(BackupPath);
                }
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
        /// Keeps the current state by deleting the backup, then saves the in-memory Settings
        /// without loading first, so any unsaved in-memory changes are written.
        /// </summary>
        public static void Apply()
        {
            try
            {
                // 공정에서 사용 안 했으면 스킵.
                if (!JigFactoryIni.FeatureSettings.Traceability)
                {
                    return;
                }

                if (File.Exists(BackupPath))
                {
                    File.Delete(BackupPath);
                }

                Save();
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
        /// Registers a key. The first call fixes its cycle limit and scan-once status, and later
        /// calls leave both unchanged. ScanCount and ScanData get 0 and empty only when the file
        /// lacks the key, so persisted progress survives a restart.
        /// </summary>
        public static void SetupMaxCycle(string key, int cycle)
        {
            try
            {
                Load();

                if (!MaxCycleCount.ContainsKey(key))
                {
                    MaxCycleCount.Add(key, cycle);

                    // Only a cycle of exactly 0 makes a key scan-once; any other value counts down
                    // through ScanCount.
                    if (cycle == 0)
                    {
                        IsScanOnce.Add(key, true);
                    }
                }

                if (!Settings.ScanCount.ContainsKey(key))
                {
                    Settings.ScanCount.Add(key, 0);
                }

                if (!Settings.ScanData.ContainsKey(key))
                {
                    Settings.ScanData.Add(key, string.Empty);
                }
                Save();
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
        /// Reads only the in-memory flag, with no file access. An unregistered key logs and returns
        /// false rather than throwing.
        /// </summary>
        public static bool IsScanFirst(string key)
        {
            try
            {
                if (IsScanOnce.ContainsKey(key))
                {
                    if (IsScanOnce[key])
                    {
                        JigLogManager.Instance.SetInfoAsync("Traceability scan only the first time. Key : " + key + " / Max : Infinity");
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("Key is not found./ Key:" + key);
                    return false;
                }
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
        /// Returns true when a fresh scan is needed. Scan-once keys answer with their flag, and
        /// counted keys spend one stored count per call. With max 3, ScanReset sets the count to 2,
        /// and the next calls return false, false, then true. Each count-down is saved, so progress
        /// survives restarts. A key missing from any of the three maps throws KeyNotFoundException,
        /// wrapped.
        /// </summary>
        public static bool IsScanReset(string key)
        {
            try
            {
                Load();

                if (MaxCycleCount.ContainsKey(key) && Settings.ScanCount.ContainsKey(key) && Settings.ScanData.ContainsKey(key))
                {
                    if (IsScanOnce.ContainsKey(key))
                    {
                        if (IsScanOnce[key])
                        {
                            JigLogManager.Instance.SetInfoAsync("Traceability scan only the first time. Key : " + key + " / Max : Infinity");
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // reset 절대 조건.
                        if (Settings.ScanCount[key] > 0)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Traceability scan cycle count down. Key : {key} / Max : {MaxCycleCount[key]} / Count : {Settings.ScanCount[key]}");
                            Settings.ScanCount[key]--;
                            Save();
                            return false;
                        }
                        else
                        {
                            JigLogManager.Instance.SetInfoAsync($"Traceability scan cycle count end. Key : {key} / Max : {MaxCycleCount[key]} / Count : {Settings.ScanCount[key]}");
                            return true;
                        }
                    }
                }
                else
                {
                    throw new System.Collections.Generic.KeyNotFoundException();
                }                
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
        /// Returns the data stored by the last ScanReset for the key; an unknown key throws instead
        /// of returning empty.
        /// </summary>
        public static string ScanData(string key)
        {
            try
            {
                Load();

                if (Settings.ScanData.ContainsKey(key))
                {
                    return Settings.ScanData[key];
                }
                else
                {
                    throw new System.Collections.Generic.KeyNotFoundException();
                }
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
        /// Sets the scan-once flag so the next IsScanFirst or IsScanReset asks for a scan; no file
        /// is read or written.
        /// </summary>
        public static void ScanOnceReset(string key)
        {
            try
            {
                if (IsScanOnce.ContainsKey(key))
                {
                    IsScanOnce[key] = true;
                    JigLogManager.Instance.SetInfoAsync($"Reset data. / Key:{ key}, Data:{ IsScanOnce[key]}");
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("Key is not found./ Key:" + key);
                }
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
        /// Records a new scan. The count becomes max minus one because this scan covers the first
        /// unit itself. For a scan-once key (max 0) the flag turns false, and the resulting count
        /// of -1 is not consulted. Unregistered keys throw before anything is saved.
        /// </summary>
        public static void ScanReset(string key, string data)
        {
            try
            {
                Load();

                if (MaxCycleCount.ContainsKey(key) && Settings.ScanCount.ContainsKey(key) && Settings.ScanData.ContainsKey(key))
                {
                    if (IsScanOnce.ContainsKey(key))
                    {
                        IsScanOnce[key] = false;
                    }

                    Settings.ScanCount[key] = MaxCycleCount[key] - 1;
                    Settings.ScanData[key] = data;
                    JigLogManager.Instance.SetInfoAsync($"Traceability scan cycle count & data reset. Key : {key} / UpdateData : {data} / Count : {Settings.ScanCount[key]}");
                }
                else
                {
                    throw new System.Collections.Generic.KeyNotFoundException();
                }
                Save();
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
        /// Forces a rescan: a count of 0 with empty data makes the next IsScanReset return true.
        /// Unlike the two-argument overload, an unknown key is skipped without throwing, and the
        /// file is saved either way.
        /// </summary>
        public static void ScanReset(string key)
        {
            try
            {
                Load();

                if (IsScanOnce.ContainsKey(key))
                {
                    IsScanOnce[key] = true;
                }

                if (MaxCycleCount.ContainsKey(key) && Settings.ScanData.ContainsKey(key))
                {
                    // Assigning through the indexer adds ScanCount[key] if it is missing, which is
                    // why only MaxCycleCount and ScanData are checked.
                    Settings.ScanCount[key] = 0;
                    Settings.ScanData[key] = string.Empty;
                    JigLogManager.Instance.SetInfoAsync("Traceability scan cycle count & data reset. Key : " + key);
                }
                Save();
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

        public static void ScanAllReset()
        {
            try
            {
                Load();

                // Keys are copied to an array first because writing through the indexer while
                // enumerating the live Keys collection can invalidate the enumerator. Keys present
                // only in ScanData are not visited.
                foreach (var key in Settings.ScanCount.Keys.ToArray())
                {
                    if (IsScanOnce.ContainsKey(key))
                    {
                        IsScanOnce[key] = true;
                    }

                    if (MaxCycleCount.ContainsKey(key) && Settings.ScanData.ContainsKey(key))
                    {
                        Settings.ScanCount[key] = 0;
                        Settings.ScanData[key] = string.Empty;
                    }
                }
                JigLogManager.Instance.SetInfoAsync("Traceability scan cycle count & data all reset.");
                Save();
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
        /// Skips the save when the value is unchanged, though the call is still logged.
        /// </summary>
        public static void SetReInputMode(bool isReInputMode)
        {
            try
            {
                Load();

                if (Settings.ReInputMode == isReInputMode)
                {
                    JigLogManager.Instance.SetInfoAsync($"ReInputMode is already {isReInputMode}");
                    return;
                }

                Settings.ReInputMode = isReInputMode;
                JigLogManager.Instance.SetInfoAsync($"ReInputMode changed to {isReInputMode}");

                Save();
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

        public static bool IsReInputMode()
        {
            try
            {
                Load();

                return Settings.ReInputMode;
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
        /// These three setters are thin wrappers that store a serial under one of the fixed label
        /// keys declared in Setting.
        /// </summary>
        public static void SetIndividualSerial(string data)
        {
            try
            {
                SetScanSerial(Setting.IndividualLabelKeyName, data);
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

        public static void SetMasterSerial(string data)
        {
            try
            {
                SetScanSerial(Setting.MasterLabelKeyName, data);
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

        public static void SetSetSerial(string data)
        {
            try
            {
                SetScanSerial(Setting.SerialLabelKeyName, data);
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
        /// Overwrites an existing serial or adds a new key; any string key is accepted, not only
        /// the three label keys.
        /// </summary>
        public static void SetScanSerial(string key, string data)
        {
            try
            {
                Load();

                if (Settings.ScanSerial.ContainsKey(key))
                {
                    Settings.ScanSerial[key] = data;
                }
                else
                {
                    Settings.ScanSerial.Add(key, data);
                }

                Save();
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
        /// Returns empty when the label key is missing, where ScanSerial(key) throws instead.
        /// </summary>
        public static string IndividualSerial()
        {
            try
            {
                Load();

                if (Settings.ScanSerial.ContainsKey(Setting.IndividualLabelKeyName))
                {
                    return Settings.ScanSerial[Setting.IndividualLabelKeyName];
                }

                return string.Empty;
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

        public static string MasterSerial()
        {
            try
            {
                Load();

                if (Settings.ScanSerial.ContainsKey(Setting.MasterLabelKeyName))
                {
                    return Settings.ScanSerial[Setting.MasterLabelKeyName];
                }

                return string.Empty;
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

        public static string SetSerial()
        {
            try
            {
                Load();

                if (Settings.ScanSerial.ContainsKey(Setting.SerialLabelKeyName))
                {
                    return Settings.ScanSerial[Setting.SerialLabelKeyName];
                }

                return string.Empty;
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

        public static string ScanSerial(string key)
        {
            try
            {
                Load();

                if (Settings.ScanSerial.ContainsKey(key))
                {
                    return Settings.ScanSerial[key];
                }
                else
                {
                    throw new System.Collections.Generic.KeyNotFoundException();
                }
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
        /// A missing file is created from the current in-memory Settings, which hold the
        /// constructor defaults on first use. Otherwise the whole object is replaced from the file.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    JigLogManager.Instance.SetDebugAsync("LOAD Traceability temp file.");
                    Settings = JsonConvert.DeserializeObject<Setting>(File.ReadAllText(FilePath));
                }
                else
                {
                    Save();
                }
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
        /// Rewrites the whole file as indented JSON. File.WriteAllText throws if the data/config
        /// folder does not exist, and that failure is wrapped like the others.
        /// </summary>
        public static void Save()
        {
            try
            {
                JigLogManager.Instance.SetDebugAsync("SAVE Treceability temp file.");
                string json = JsonConvert.SerializeObject(Settings, Formatting.Indented);
                File.WriteAllText(FilePath, json);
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
        /// Runs caller code between a Load and a Save, so changes to Settings such as the weight
        /// ranges start from the file contents and are persisted. If the action throws, nothing is
        /// saved.
        /// </summary>
        public static void Access(Action action)
        {
            try
            {
                Load();
                action();
                Save();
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
        /// JSON shape of the file, with property names taken from the JsonProperty strings.
        /// </summary>
        [JsonObject]
        public class Setting
        {
            [JsonProperty("scanCount")]
            public Dictionary<string, int> ScanCount { get; set; }

            [JsonProperty("scanData")]
            public Dictionary<string, string> ScanData { get; set; }

            [JsonProperty("scanSerial")]
            public Dictionary<string, string> ScanSerial { get; set; }

            [JsonProperty("modelCode")]
            public string ModelCode { get; set; }

            [JsonProperty("reInputMode")]
            public bool ReInputMode { get; set; }

            [JsonProperty("measureWeight")]
            public MeasureWeight MeasureWeightData { get; set; }

            [JsonProperty("measureWeight2")]
            public MeasureWeight MeasureWeight2Data { get; set; }

            /// <summary>
            /// Seeds ScanSerial with the three label keys mapped to empty strings, so the serial
            /// getters find them in a freshly created file.
            /// </summary>
            public Setting()
            {
                ScanCount = new Dictionary<string, int>();
                ScanData = new Dictionary<string, string>();
                ScanSerial = new Dictionary<string, string>()
                {
                    {IndividualLabelKeyName, string.Empty },
                    {MasterLabelKeyName, string.Empty },
                    {SerialLabelKeyName, string.Empty },
                };
                ModelCode = string.Empty;
                ReInputMode = false;
                MeasureWeightData = new MeasureWeight();
                MeasureWeight2Data = new MeasureWeight();
            }

            public const string IndividualLabelKeyName = "individual_label";
            public const string MasterLabelKeyName = "master_label";
            public const string SerialLabelKeyName = "serial_label";

            /// <summary>
            /// Bounds for a weight measurement; either may be null and is then written to the JSON
            /// as null.
            /// </summary>
            [JsonObject]
            public class MeasureWeight
            {
                [JsonProperty("min")]
                public Decimal? Min { get; set; }

                [JsonProperty("max")]
                public Decimal? Max { get; set; }
            }
        }
    }
}
