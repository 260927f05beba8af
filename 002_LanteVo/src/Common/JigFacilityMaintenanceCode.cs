/*
 * Loads a Shift-JIS CSV of maintenance codes from the settings folder into one shared dictionary
 * and answers lookups by code and facility name. Load must run before GetMaintenanceMessage, and
 * each call replaces the dictionary. Any failure in either method surfaces as a
 * JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LanteVo.Common
{
    internal sealed class JigFacilityMaintenanceCode
    {
        /// <summary>
        /// ファイル名
        /// </summary>
        private const string FileName = "MaintenanceCode.csv";
        /// <summary>
        /// ファイルエンコード名
        /// </summary>
        private const string FileEncodeName = "shift-jis";

        /// <summary>
        /// 保全管理コードのディクショナリ
        /// </summary>
        private Dictionary<string, string> MaintenanceDic { get; set; }

        /// <summary>
        /// ファイルパス
        /// </summary>
        private string FilePath { get { return Path.Combine(JigCommon.SettingPathBase, FileName); } }

        /// <summary>
        /// インスタンス
        /// </summary>
        private static JigFacilityMaintenanceCode instance = new JigFacilityMaintenanceCode();

        /// <summary>
        /// 保全管理コードを読み込みます。
        /// </summary>
        public static void Load()
        {
            // Logs and throws when a required header is absent; the catch below then wraps the
            // FormatException.
            void ThrowColumnNotFound(int elemNo, string column)
            {
                if (elemNo == -1)
                {
                    JigLogManager.Instance.SetErrorAsync($"\"{column}\" column not found.");
                    throw new FormatException($"\"{column}\" column not found.");
                }
            }

            try
            {
                instance.MaintenanceDic = new Dictionary<string, string>();

                // Columns are located by header name, so their order in the file does not matter.
                // Lines are split on plain commas, with no handling of quoted fields.
                using (StreamReader sr = new StreamReader(instance.FilePath, Encoding.GetEncoding(FileEncodeName)))
                {
                    var headerColumns = sr.ReadLine().Split(',');
                    int no = Array.IndexOf(headerColumns, "MaintenanceCode");
                    int facNo = Array.IndexOf(headerColumns, "FacilityName");
                    int output = Array.IndexOf(headerColumns, "Output");
                    int message = Array.IndexOf(headerColumns, "Message");

                    ThrowColumnNotFound(no, "MaintenanceCode");
                    ThrowColumnNotFound(facNo, "FacilityName");
                    ThrowColumnNotFound(output, "Output");
                    ThrowColumnNotFound(message, "Message");

                    while (sr.Peek() > -1)
                    {
                        var columns = sr.ReadLine().Split(',');
                        // Key example: code 12 for facility "Press" is stored as "12[Press]". A
                        // repeated key, a row that is too short or an empty file throws, and the
                        // load ends wrapped in JigCustomException.
                        instance.MaintenanceDic.Add(columns[no] + "[" + columns[facNo] + "]", columns[message] ?? "");
                    }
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
        /// 引数で指定した保全管理コードに対応したメッセージを返します。
        /// </summary>
        /// <param name="maintenance">保全管理コード</param>
        /// <param name="facilityName">設備名</param>
        /// <returns>メッセージ</returns>
        public static string GetMaintenanceMessage(int maintenance, string facilityName)
        {
            try
            {
                // A name such as "A|B" tries "12[A]" and then "12[B]"; the first registered key
                // wins.
                var facilityNames = facilityName.Split('|');
                foreach (var name in facilityNames)
                {
                    var dicKey = maintenance.ToString() + "[" + name + "]";
                    if (instance.MaintenanceDic.ContainsKey(dicKey))
                    {
                        return instance.MaintenanceDic[dicKey] ?? "";
                    }
                }

                // An unknown code is logged as a warning, and that warning text is returned as the
                // message instead of throwing.
                var msg = $"There is no registered maintenance code:\"{maintenance}\".";
                JigLogManager.Instance.SetWarnAsync(msg);
                return msg;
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
}
