/*
 * Turns each entry of the loaded JSON, a key mapped to a list of dotted strings, into an array of
 * string pairs and stores it in InspectDic under the same key. Setup must run after construction
 * to fill the dictionary, and any failure inside it leaves as a JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NM = System.Tuple<string, string>;

namespace LanteVo.Common
{
    internal sealed class JigJsonInspectionData : JigJsonBase
    {
        public JigJsonInspectionData()
        {
            InspectDic = new Dictionary<string, NM[]>();
        }

        #region プロパティ
        public override string JsonName
        {
            get
            {
                return "Inspection";
            }
        }
        /// <summary>
        /// Keyed by the JSON entry key; each array keeps the order of the JSON list, and Add throws
        /// if a key repeats.
        /// </summary>
        public Dictionary<string, NM[]> InspectDic { get; private set; }
        protected override string JsonDir
        {
            get { return JigFactoryIni.LineSettings.Inspection; }
        }
        #endregion
        #region JigJsonBase継承メソッド
        public override void Setup()
        {
            try
            {
                foreach (var perTypeInspect in LoadJObject)
                {
                    var jarr = new List<NM>();
                    foreach (var arr1 in perTypeInspect.Value)
                    {
                        // Exactly one dot is required: "A.B" gives the pair ("A", "B"), while "AB"
                        // splits into 1 part and "A.B.C" into 3, and both throw.
                        var arr2 = ((string)arr1).Split('.');
                        if (arr2.Length != 2)
                        {
                            throw new ArgumentException(string.Format(
                                "File : {0}\nKey : {1}\nMessage : {2}",
                                JsonFileName,
                                perTypeInspect.Key,
                                "can not 2 split."));
                        }
                        var customKey = arr2[0];
                        var inspectTarget = arr2[1];
                        jarr.Add(new NM(customKey, inspectTarget));
                    }
                    InspectDic.Add(perTypeInspect.Key, jarr.ToArray());
                }
            }
            catch (JigCustomException)
            {
                // Exceptions that are already JigCustomException pass through unchanged so they
                // are not wrapped twice; all others, including the ArgumentException above, are
                // wrapped below.
                throw;
            }
            catch(Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
