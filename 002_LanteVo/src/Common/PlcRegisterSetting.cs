/*
 * Loads a JSON setting file that maps setting keys to PLC register values and copies those values
 * into the PLC register tables in JigStoreCmdResponse. Load must run before Setup: Load fills
 * three dictionaries, and Setup reads them. For each setting, Setup looks up the model and
 * destination names in the key tables and copies the panel values directly. StartLog writes the
 * version that Load read.
 */
using LanteVo.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;

namespace LanteVo.Common
{
    /// <summary>
    /// PLCレジスタ設定 (JSON)
    /// </summary>
    internal class PlcRegisterSetting : SettingBase
    {
        #region Constructors

        public PlcRegisterSetting() : base()
        {
        }

        #endregion

        #region Properties

        protected override string Extension { get { return "json"; } }

        protected override string FileName { get { return "PlcRegisterSetting"; } }

        protected override string FileDir { get { return "data/setting"; } }

        /// <summary>
        /// Maps a model name to its register value; stays null until Load runs.
        /// </summary>
        private Dictionary<string, int> KeyModelDic { get; set; }

        /// <summary>
        /// Maps a destination name to its register value; null before Load.
        /// </summary>
        private Dictionary<string, int> KeyDestDic { get; set; }

        /// <summary>
        /// Maps a setting key to its model, destination and panel values; null before Load.
        /// </summary>
        private Dictionary<string, Setting> SettingDic { get; set; }

        #endregion

        #region Methods

        public override void Load()
        {
            try
            {
                // Opens the file as UTF-8 text at FilePath.
                using (StreamReader sr = File.OpenText(FilePath))
                {
                    JObject jObj = JsonConvert.DeserializeObject<JObject>(sr.ReadToEnd());
                    // A missing "header" or "data" section makes an index on a null token throw,
                    // and the error is wrapped as JigCustomException.
                    Version = jObj["header"]["version"].ToString();
                    // Each token is serialized back to text and parsed again as a typed
                    // dictionary. If "model" is missing, the result is null, which Setup then
                    // reports.
                    string keysTemp = JsonConvert.SerializeObject(jObj["data"]["keys"]["model"]);
                    KeyModelDic = JsonConvert.DeserializeObject<Dictionary<string, int>>(keysTemp);
                    keysTemp = JsonConvert.SerializeObject(jObj["data"]["keys"]["destination"]);
                    KeyDestDic = JsonConvert.DeserializeObject<Dictionary<string, int>>(keysTemp);
                    string settingTemp = JsonConvert.SerializeObject(jObj["data"]["setting"]);
                    SettingDic = JsonConvert.DeserializeObject<Dictionary<string, Setting>>(settingTemp);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public override void Setup()
        {
            try
            {
                // Catches a missing Load call or a section that deserialized to null.
                if (KeyModelDic == null || KeyDestDic == null || SettingDic == null)
                {
                    string message = "Load is not executing.";
                    JigLogManager.Instance.SetErrorAsync(message);
                    // Raised inside the try, so callers receive it wrapped in JigCustomException.
                    throw new NullReferenceException(message);
                }

                foreach (var s in SettingDic)
                {
                    // Example: setting "S1" with model "M" and keys {"M": 3} adds "S1" → 3 to
                    // ModelRegister.
                    if (KeyModelDic.ContainsKey(s.Value.Model))
                        JigStoreCmdResponse.Plc.ModelRegister.Data.Add(s.Key, KeyModelDic[s.Value.Model]);
                    else
                    {
                        // Entries added for earlier keys are not removed when a later key fails.
                        string message = "Can not found model keys. " + s.Key + " : " + s.Value.Model;
                        JigLogManager.Instance.SetErrorAsync(message);
                        throw new KeyNotFoundException(message);
                    }
                    if (KeyDestDic.ContainsKey(s.Value.Destination))
                        JigStoreCmdResponse.Plc.DestRegister.Data.Add(s.Key, KeyDestDic[s.Value.Destination]);
                    else
                    {
                        string message = "Can not found destination keys. " + s.Key + " : " + s.Value.Destination;
                        JigLogManager.Instance.SetErrorAsync(message);
                        throw new KeyNotFoundException(message);
                    }
                    // Panel values are copied as they are, with no lookup: upperPanel 1 and
                    // lowerPanel 0 give "S1" → 1 and "S1" → 0.
                    JigStoreCmdResponse.Plc.UpperPanelRegister.Data.Add(s.Key, s.Value.UpperPanel);
                    JigStoreCmdResponse.Plc.LowerPanelRegister.Data.Add(s.Key, s.Value.LowerPanel);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public override void StartLog()
        {
            try
            {
                // Logs the Version that Load read from header.version.
                JigLogManager.Instance.SetInfoAsync("$$$$$ Plc Register Setting Version " + Version + " $$$$$");
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }


        #endregion

        /// <summary>
        /// 設定
        /// </summary>
        [JsonObject]
        public class Setting
        {
            /// <summary>
            /// 機種名
            /// </summary>
            [JsonProperty("model")]
            public string Model { get; set; }

            /// <summary>
            /// 仕向け名
            /// </summary>
            [JsonProperty("destination")]
            public string Destination { get; set; }

            /// <summary>
            /// 上パネル極性
            /// </summary>
            [JsonProperty("upperPanel")]
            public uint UpperPanel { get; set; }

            /// <summary>
            /// 下パネル極性
            /// </summary>
            [JsonProperty("lowerPanel")]
            public uint LowerPanel { get; set; }
        }
    }
}
