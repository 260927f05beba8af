/*
 * Records one existing result file as a JSON log entry, tagged pass or fail by the State set
 * beforehand. Store resolves the path, builds a DataFile, and hands it to the base CreateJson
 * together with the file's write time and an optional path prefix.
 */
using static LanteVo.JigController;
using LanteVo.Common.Log.Base;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace LanteVo.Common.Log
{
    internal sealed class LogDataJson : LogJsonBase
    {
        public static LogDataJson Instance { get; private set; }
        public Status.STATE State { get; set; }

        static LogDataJson() => Instance = new LogDataJson();

        public LogDataJson() { }

        public void Store(JsonLogCategory category, string target, string path)
        {
            try
            {
                // Relative paths are resolved against the current directory. A missing file is
                // only logged as a warning, and nothing is written.
                if (!Path.IsPathRooted(path))
                {
                    path = Path.GetFullPath(path);
                }

                if(!File.Exists(path))
                {
                    JigLogManager.Instance.SetWarnAsync($"File path does not exist. {path}");
                    return;
                }

                // Any state other than PASSED counts as fail. Suffix drops the leading dot, so
                // .png gives png; a file with no extension makes Remove throw, and that is
                // rethrown as JigCustomException.
                var dataFile = new DataFile
                {
                    Judge = State == JigController.Status.STATE.PASSED ? "pass" : "fail",
                    File = path,
                    Suffix = Path.GetExtension(path).Remove(0, 1),
                };

                string head = DateTime(File.GetLastWriteTime(path));
                // Only passing files get the configured data path plus '/' as their tail.
                string tail = State == JigController.Status.STATE.PASSED ? Properties.Settings.Default.JsonPicsyDataFilePath + "/" : string.Empty;

                CreateJson(category, target, head, dataFile, Path.GetFileNameWithoutExtension(path), tail);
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

        [JsonObject]
        internal class DataFile
        {            
            [JsonProperty("judge")]
            internal string Judge { get; set; }

            [JsonProperty("file")]
            internal string File { get; set; }

            [JsonProperty("suffix")]
            internal string Suffix { get; set; }
        }       
    }
}
