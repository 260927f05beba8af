/*
 * Stores a per-ID UV irradiation time record as JSON in date-named subfolders and keeps only the
 * newest file for each ID. SaveUvData writes a new file and then calls
 * GetLatestFileAndDeleteOldFile to delete older files with the same ID. LoadUvData calls the same
 * helper to find the newest file and returns a zeroed record when there is none. The caller
 * supplies the base folder each time, and the helper searches it recursively, so files in any date
 * folder count.
 */
using LanteVo.Common.Log.Base;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// UV照射時間記録用のjsonログクラス
    /// </summary>
    internal sealed class UvDataJson
    : LogJsonBase
    {
        #region Members

        /// <summary>
        /// シングルトンなのでインスタンスは一つまで
        /// </summary>
        static UvDataJson()
        {
            // Created once when the type is first used.
            Instance = new UvDataJson();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Calls the parameterless base constructor; this class adds no setup.
        /// </summary>
        public UvDataJson()
            : base()
        {
        }
        
        #endregion

        #region Properties

        /// <summary>
        /// シングルトンのインスタンス
        /// </summary>
        public static UvDataJson Instance { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// UV照射時間を記録する
        /// </summary>
        /// <param name="uvJson">uv照射時間の記録</param>
        public void SaveUvData(UvJson uvJson,string uvDataPath)
        {
            try
            {
                //日付ごとにディレクトリを作成する
                DateTime saveTime = System.DateTime.Now;
                // One subfolder per local date, named yyyyMMdd, under uvDataPath.
                string saveDir = System.IO.Path.Combine(uvDataPath, saveTime.ToString("yyyyMMdd"));
                if (!System.IO.Directory.Exists(saveDir))
                {
                    // Also creates uvDataPath itself if it is missing.
                    System.IO.Directory.CreateDirectory(saveDir);
                }

                //ファイル名を作成する
                string fileName =  uvJson.Id
                                    + "_" + JigFactoryIni.LineSettings.Inspection
                                    + "_" + JigFactoryIni.LineSettings.LineCode
                                    + "_" + JigFactoryIni.LineSettings.JigNumber
                                    + "_" + saveTime.ToString("yyyyMMdd_HHmmss");

                //jsonデータを作成する
                string fileData = JsonConvert.SerializeObject(uvJson, Formatting.None, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                //記録ファイル
                string savePath = System.IO.Path.Combine(saveDir, fileName + ".json");
                // The file is named
                // "<Id>_<Inspection>_<LineCode>_<JigNumber>_yyyyMMdd_HHmmss.json". Null properties
                // are left out of the JSON because of NullValueHandling.Ignore.
                System.IO.File.WriteAllText(savePath, fileData);

                // Reports the written path to the main log.
                JigLogManager.Instance.SetInfoAsync($"Output File: {savePath}");

                //idと紐づくファイルを一つ残して他を削除する
                GetLatestFileAndDeleteOldFile(uvJson.Id, uvDataPath);

            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                // Any other failure is wrapped; JigCustomException is rethrown unchanged.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 記録データからUV照射時間情報を読み取り
        /// </summary>
        /// <param name="id">ID</param>
        public UvJson LoadUvData(string id, string uvDataPath)
        {
            try
            {
                // Loading also deletes duplicates, because the helper deletes every matching file
                // except the newest.
                string filePath = GetLatestFileAndDeleteOldFile(id, uvDataPath);
                if (filePath == String.Empty)
                {
                    JigLogManager.Instance.SetInfoAsync("File not found.");
                    // With no file found, the record has Time 0 and LastTime "none", and no file
                    // is written.
                    return new UvJson() { Id = id ,Time = 0,LastTime = "none"};
                }

                JigLogManager.Instance.SetInfoAsync("Load file : " + filePath);
                // Reads the newest matching file and turns it back into a UvJson.
                return JsonConvert.DeserializeObject<UvJson>(System.IO.File.ReadAllText(filePath));
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// idごとにファイルの一つだけをのこして削除する
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns>最終更新日時の一番新しいファイルパス</returns>
        private string GetLatestFileAndDeleteOldFile(string id, string uvDataPath)
        {
            // Returns the most recently written file whose name starts with "<ID>_". Returns
            // String.Empty when the folder or any match is absent. Other matches are deleted, and
            // a failed delete is only logged so the remaining deletes still run.
            try
            {
                string latestFilePath = String.Empty;

                // A missing base folder is treated as "no file", not as an error.
                if (!System.IO.Directory.Exists(uvDataPath)) { return latestFilePath; }

                //idが一致しているファイルを取得する
                var files = System.IO.Directory.EnumerateFiles(uvDataPath, id + "_*", System.IO.SearchOption.AllDirectories);

                //idが一致しているファイルが一つの場合は何もしない
                if (files.Count() == 1)
                {
                    // A single match is returned without checking its write time. The "<id>_*"
                    // pattern is searched in every subfolder.
                    latestFilePath = files.First();
                }
                else if (files.Count() > 1)
                {
                    //idが一致しているファイルが複数ある場合は最後に保存されたファイルパスを記録に使用
                    JigLogManager.Instance.SetWarnAsync("Found same ID : " + id);
                    // Sorting by Date and then TimeOfDay gives the same order as sorting by the
                    // full write time. Last() picks the newest, and among equal times the one
                    // enumerated last, since OrderBy keeps ties in their original order.
                    latestFilePath = files.OrderBy(filePath => System.IO.File.GetLastWriteTime(filePath).Date).ThenBy(filePath => System.IO.File.GetLastWriteTime(filePath).TimeOfDay).Last();

                    //残りのファイルは記録ファイル以外削除する
                    foreach (string file in files)
                    {
                        // Compares exact path strings, so only the chosen file survives.
                        if (file != latestFilePath)
                        {
                            JigLogManager.Instance.SetWarnAsync("Delete old file : " + file);
                            try
                            {
                                System.IO.File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                JigLogManager.Instance.SetWarnAsync(ex.Message);
                            }
                        }
                    }

                }
                return latestFilePath;
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion

        #region Contracts

        /// <summary>
        /// UV照射離籍記録用のJSONクラスの規約
        /// </summary>
        [JsonObject]
        public class UvJson
        {
 
            /// <summary>
            /// ID
            /// </summary>
            [JsonProperty("id")]
            public string Id { get; set; }

            /// <summary>
            /// 照射時間
            /// </summary>
            [JsonProperty("time")]
            public uint Time { get; set; }

            /// <summary>
            /// 最終更新日
            /// </summary>
            [JsonProperty("last_time")]
            public string LastTime { get; set; }
        }

        #endregion
    }
}
