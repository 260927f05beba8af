/*
 * Builds the per-run facility JSON record and passes it, with a generated file name, to the base
 * CreateJson overload. Callers first put extra key/value pairs on the shared singleton with Store.
 * Apply then collects tray ids, the pass/fail judge, the error number and cleaned detail message,
 * the version, the step number and the op serial from JigStoreCmdResponse. It adds one start-time
 * field for each process held in JigTactLog, merges the result over the stored pairs and writes
 * it. The stored pairs are cleared in a finally block, so they never carry over to the next run,
 * and any failure reaches the caller as a JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LanteVo;
using LanteVo.Common;
using LanteVo.Common.Log;
using LanteVo.Common.Log.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanteVo.Common.Log
{
    internal sealed class FacilityDataJson : LogJsonBase
    {
	    #region 定義

	    /// <summary>
	    /// Shape of the function-status part of the record. Apply serializes it with nulls ignored,
	    /// so any property left null never appears as a key.
	    /// </summary>
	    [JsonObject]
	    public class FacilityJson
	    {
		    [JsonProperty(PropertyName = "trayId")]
		    public string TrayId { get; set; }
		    [JsonProperty(PropertyName = "trayIdBin")]
		    public string TrayIdBin { get; set; }
		    [JsonProperty(PropertyName = "start_time")]
		    public string StartTime { get; set; }
		    [JsonProperty(PropertyName = "end_time")]
		    public string EndTime { get; set; }
		    [JsonProperty(PropertyName = "judge")]
		    public string Judge { get; set; }
		    [JsonProperty(PropertyName = "error_num")]
		    public string ErrorNum { get; set; }
		    [JsonProperty(PropertyName = "error_data")]
		    public string ErrorData { get; set; }
		    [JsonProperty(PropertyName = "mapps_version")]
		    public string MappsVersion { get; set; }
			[JsonProperty(PropertyName = "step_no")]
		    public string StepNo { get; set; }
			[JsonProperty(PropertyName = "op_serial")]
		    public string OpSerial { get; set; }
	    }

	    #endregion

	    #region プロパティ

	    /// <summary>
	    /// Extra pairs added by Store. Keys are unique, so a repeated key keeps its last value.
	    /// Apply empties it on every call.
	    /// </summary>
	    private Dictionary<string, string> StoreDataDic { get; set; } = new Dictionary<string, string>();

	    #endregion

        /// <summary>
        /// staticコンストラクタ。
        /// </summary>
        static FacilityDataJson()
        {
            // Callers use this single instance, so the stored pairs are shared by everyone who
            // calls Store and Apply.
            Instance = new FacilityDataJson();
        }

        /// <summary>
        /// デフォルトコンストラクタ。
        /// </summary>
        public FacilityDataJson()
        {
        }

        /// <summary>
        /// インスタンス。
        /// </summary>
        public static FacilityDataJson Instance { get; private set; }

        /// <summary>
        /// JSON変換用のデータ追加
        /// </summary>
        public void Store(string key, string value)
        {
            // An existing key is overwritten instead of added, so a duplicate key never makes Add
            // throw.
            if (StoreDataDic.ContainsKey(key))
            {
                StoreDataDic[key] = value;
            }
            else
            {
                StoreDataDic.Add(key, value);
            }
        }

        /// <summary>
        /// Builds the file name as category-kibanId_inspection_lineCode_jigNumber_yyyyMMdd_HHmmss
        /// from local time. When no kiban id is known, both the name and the base call use "none".
        /// </summary>
        public void CreateJson(object data)
        {
            try
            {
	            var now = System.DateTime.Now;
                var time = DateTime(now);
                var kibanId = JigStoreCmdResponse.Common.KibanId.Data ?? "none";
	            var category = JsonLogCategory.Facility;
	            var fileName = category.ToString() + "-" +
                               kibanId + "_" +
                               JigFactoryIni.LineSettings.Inspection + "_" +
                               JigFactoryIni.LineSettings.LineCode + "_" +
                               JigFactoryIni.LineSettings.JigNumber + "_" + 
                               now.ToString("yyyyMMdd_HHmmss");
                CreateJson(category, kibanId, time, data, fileName, "");
            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through unchanged, and any other exception is
                // wrapped below, so callers only ever see this one type.
                throw;
            }
            catch (System.Exception ex)
            {
                throw new JigCustomException(ex);
                
            }
        }

        /// <summary>
        /// JSON変換用のデータに下記を追加してからJSONファイルを作成する。
        /// </summary>
        public void Apply(JigController.Status status)
        {
            try
            {
				// With the facility log feature off nothing is written, but the finally block
				// still clears the stored pairs.
				if (!JigFactoryIni.FeatureSettings.FacilityLog) return;

                JObject JsonData = null;
                // With no stored pairs, JsonData stays null and only the function data is written.
                if (StoreDataDic.Count > 0)
                {
                    // Round-trips the dictionary through JSON text to get a JObject whose
                    // properties are the stored keys.
                    JsonData = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(StoreDataDic));
                }

				// Reads the last stored process, so StoreProcessList must hold at least one item
				// here. Last throws on an empty list, and that error is wrapped below. This must
				// also run before JigTactLog.Apply, which clears the list.
				var mainName = JigTactLog.Instance.StoreProcessList.Last().MainName;
				var subName = JigTactLog.Instance.StoreProcessList.Last().SubName;
				var stepId = mainName + " : " + subName;
				var stepNo = string.Empty;
				// The step number is filled in only for a failed run, with the step check enabled
				// and "Main : Sub" present in the table. Otherwise it stays empty.
				if (JigFactoryIni.FeatureSettings.Pdm.CheckStepNo && status.State == JigController.Status.STATE.FAILED &&
					JigStoreCmdResponse.ProductionSystem.StepNo.Data.ContainsKey(stepId))
				{
					stepNo = JigStoreCmdResponse.ProductionSystem.StepNo.Data[stepId].Item1;
				}
				// Each double quote, single quote, CR, LF or tab becomes one space, so the message
				// stays on one line. A null message becomes empty.
				var rule = new Regex(@"""|'|\r|\n|\t");
				var detailMessage = rule.Replace(JigStoreCmdResponse.Error.DetailMessage.Data ?? string.Empty, " ");

                // JSONオブジェクトにファンクションステータスを追加
                var resultData = new FacilityJson
                {
	                TrayId = JigStoreCmdResponse.Common.TrayId.Data,
	                TrayIdBin = JigStoreCmdResponse.Common.TrayIdBin.Data,
                    StartTime = status.StartTime,
                    EndTime = status.EndTime,
                    Judge = status.State == JigController.Status.STATE.PASSED ? "pass" : "fail",
                    ErrorNum = JigStoreCmdResponse.Error.ErrorNo.Data ?? string.Empty,
                    ErrorData = detailMessage,
	                MappsVersion = JigCommon.ApplicationVersionStr,
					StepNo = stepNo,
	                OpSerial = JigStoreCmdResponse.Diag.DriveOpSerial.Data ?? JigStoreCmdResponse.Drive.OpSerial.Data ?? string.Empty
                };
                // Ignoring nulls drops a missing tray id. The JObject form lets the starttime keys
                // be added below.
                var FunctionInfo = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(resultData, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                // When both tray ids are present only trayId is kept. When just one is set, that
                // one stays.
                if (resultData.TrayId != null && resultData.TrayIdBin != null)
                {
	                FunctionInfo.Remove("trayIdBin");
                }

                // ストアドしている全検査時間情報をJSONオブジェクトに追加
				foreach (var storeProcess in JigTactLog.Instance.StoreProcessList)
                {
					// Builds keys such as starttime_01_03_Name for MainId 1 and SubId 3, each
					// padded to at least two digits. Keys must differ across processes, because
					// JObject.Add throws on a repeated name.
					var jsonKey = "starttime_" + string.Format("{0:D2}", storeProcess.MainId) + "_" + string.Format("{0:D2}", storeProcess.SubId) + "_" + storeProcess.SubName;
					FunctionInfo.Add(jsonKey, new JValue(storeProcess.StartTime));
                }

                if (JsonData == null)
                {
                    // Calls the one-argument CreateJson above, which builds the file name.
                    CreateJson(FunctionInfo);
                }
                else
                {
                    // Merge lays the function data over the stored pairs, so on a name clash the
                    // function value replaces the stored one.
                    JsonData.Merge(FunctionInfo);
                    CreateJson(JsonData);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new JigCustomException(ex);
                
            }
            finally
            {
                // Runs after success, the early return and failure alike, so stored pairs belong
                // to one Apply call only.
                StoreDataDic.Clear();
            }
        }
    }
}
