/*
 * Wraps a log payload in a common JSON envelope and writes it to a file by way of a temporary
 * copy. Derived classes call CreateJson with a category, target, time string and payload. It adds
 * the factory, line, jig and machine fields from the line settings. OutputFile then serializes the
 * envelope with Newtonsoft.Json into the tmp folder and moves it into the output directory under
 * the first free name. The DateTime helper produces the time string, and errors surface as
 * JigCustomException, with existing ones rethrown unchanged.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace LanteVo.Common.Log.Base
{
    /// <summary>JSON形式のログ出力用抽象クラス </summary>
    public abstract class LogJsonBase
    {
        /// <summary>
        /// Instance lock, so OutputFile writes are serialized only among calls on the same object.
        /// </summary>
        private readonly object locker = new object();

        /// <summary>
        /// JSON形式ログ出力クラスのコンストラクタ
        /// </summary>
        public LogJsonBase()
        {
        }

        /// <summary>
        /// The member name, via ToString, becomes the category value and, in derived classes, the
        /// file name prefix, so renaming a member changes the output.
        /// </summary>
        public enum JsonLogCategory
        {
            JigLog,
            EmcLog,
            EapLog,
            SocLog,
            PlcLog,
            DiagOsLog,
            DriveCmdLog,
            DriveSenseLog,
            VEepromLog,
            TrickPlaySeekTimeLog,
            TwoPointSeekTimeLog,
            TactLog,
            ErrorLog,
            OtpLog ,
            Traceability,
            Facility,
            SoundRecorderLog,
            GetLog,
            GetLsiThermalDiagLog,
            BigDiagLog,
            GetLsiBigDiagThermalLog,
            CrashReportLog,
        }

        public JigController.Status.STATE State { get; set; }

        /// <summary>
        /// Data becomes the only element of a new list, so the data key is always a one-element
        /// array. Kidai joins Inspection and JigNumber with an underscore, e.g. A and 3 give A_3.
        /// </summary>
        protected void CreateJson(JsonLogCategory category,
            string target, string time, object data, string fileName, string outputDir = "")
        {
            try
            {
                var jsonObject = new JsonBase()
                {
                    Category = category.ToString(),
                    Factory = JigFactoryIni.LineSettings.FactoryName,
                    Line = JigFactoryIni.LineSettings.LineCode,
                    JigPc = System.Environment.MachineName,
                    Kidai = JigFactoryIni.LineSettings.Inspection + "_" + JigFactoryIni.LineSettings.JigNumber,
                    Target = target,
                    Time = time,
                    Data = new List<object> { data }
                  
                };

                OutputFile(jsonObject, fileName,outputDir);
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// DateTimeの整形用メソッド。
        /// フォーマットは下記を参照
        /// yyyyMMddHHmmss.fff+タイムゾーンオフセット
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        protected string DateTime(System.DateTime dateTime)
        {
            var timeZone = TimeZoneInfo.Local;
            // A literal plus sign is followed by the offset for that instant in hours and minutes,
            // so daylight saving in effect then is reflected; an offset of nine hours gives the
            // suffix +0900.
            return dateTime.ToString("yyyyMMddHHmmss.fff+")
                    + timeZone.GetUtcOffset(dateTime).ToString("hhmm");
        }

        private void OutputFile(object jsonObject, string fileName, string outputDir = "")
        {
            // A supplied outputDir is joined directly to the file name, so it must end with a
            // separator, as the default does.
            if (string.IsNullOrEmpty(outputDir))
            {
                outputDir = LanteVo.Properties.Settings.Default.JsonDataFilePath + "/";
            }

            try
            {
                lock (locker)
                {
                    // ディレクトリの有無を確認し、なければ作成
                    if (!Directory.Exists(outputDir))
                    {
                        Directory.CreateDirectory(outputDir);
                    }

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        var tmpFilePath = "tmp/" + fileName + ".json";
                        // Writing under tmp first and moving afterwards means the output directory
                        // only receives a file whose writer has already been closed.
                        using (var sw = new StreamWriter(tmpFilePath, true, Encoding.GetEncoding("utf-8")))
                        {
                            var jsonString = JsonConvert.SerializeObject(jsonObject);
                            sw.Write(jsonString.ToString());
                            sw.Close();
                        }

                        // もし、すでに同じファイル名で出力されていた場合は_2、_3…と空いている番号をつける。
                        var multi = string.Empty;
                        // With X.json and X_2.json present, the loop checks X.json, then X_2.json,
                        // then X_3.json, which is free and becomes the target.
                        for (var n = 2; File.Exists(outputDir + fileName + multi + ".json"); n++)
                        {
                            multi = "_" + n;
                        }
                        var saveFilePath = outputDir + fileName + multi + ".json";
                        File.Move(tmpFilePath, saveFilePath);
                        JigLogManager.Instance.SetInfoAsync("Output File: " + saveFilePath);
                    }
                    else
                    {
                        var errorMsg = "JSON data file type is incorrect.";
                        JigLogManager.Instance.SetErrorAsync(errorMsg);
                        // An empty or null name is logged and raised as ArgumentException, which
                        // the catch below wraps into JigCustomException.
                        throw new ArgumentException(errorMsg);
                    }
                }
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

        }

        [JsonObject]
        protected internal class JsonBase
        {
            [JsonProperty("category")]
            public string Category { get; set; }
            [JsonProperty("factory")]
            public string Factory { get; set; }
            [JsonProperty("line")]
            public string Line { get; set; }
            [JsonProperty("jig-pc")]
            public string JigPc { get; set; }
            [JsonProperty("kidai")]
            public string Kidai { get; set; }
            [JsonProperty("target")]
            public string Target { get; set; }
            [JsonProperty("time")]
            public string Time { get; set; }
            [JsonProperty("data")]
            public List<object> Data { get; set; }
        }
    }
}
