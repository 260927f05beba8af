/*
 * Parses the sequence JSON into a table of main sequences and several fixed lists of sub-sequence
 * names. Each top-level key holds an array whose string items are sub-sequence names, kept in
 * order, and whose object items set options. The reserved keys Setup, PassFinalize, FailFinalize,
 * RetryFinalize and NextPreparate fill their own name arrays, and every other key becomes a main
 * sequence in both SequenceDic and MainNames. GetMainId maps a main name to its index in
 * MainNames, so Setup has to have completed first, and both methods report failures as
 * JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanteVo.Common
{
    /// <summary>
    /// Control class that manages data conraining sequence information.
    /// </summary>
    internal sealed class JigJsonSequenceData : JigJsonBase
    {
        #region Constant

        /// <summary>
        /// Reserved top-level keys: a key equal to one of these five never appears in MainNames or
        /// SequenceDic and is stored in its own property instead.
        /// </summary>
        private const string SetupSequenceName = "Setup";

        private const string PassFinalizeSequenceName = "PassFinalize";

        private const string FailFinalizeSequenceName = "FailFinalize";

        private const string RetryFinalizeSequenceName = "RetryFinalize";

        private const string NextPreparateSequenceName = "NextPreparate";

        #endregion Constant

        #region Property

        /// <summary>
        /// Data of SequenceData key of JSON format.
        /// </summary>
        public Dictionary<string, SequenceData> SequenceDic { get; private set; }

        /// <summary>
        /// The Setup consists of sub-sequences.
        /// </summary>
        public string[] SetupSubName { get; private set; }

        /// <summary>
        /// The FailFinalize of Setup consists of sub-sequences.
        /// </summary>
        public string[] SetupFailFinalizeSubName { get; private set; }

        /// <summary>
        /// The RetryFinalize of Setup consists of sub-sequences.
        /// </summary>
        public string[] SetupRetryFinalizeSubName { get; private set; }

        /// <summary>
        /// Flag SetupRetry .
        /// </summary>
        public Boolean IsSetupRetry { get; private set; }

        /// <summary>
        /// The PassFinalize consists of sub-sequences.
        /// </summary>
        public string[] PassFinalizeSubName { get; private set; }

        /// <summary>
        /// The FailFinalize consists of sub-sequences.
        /// </summary>
        public string[] FailFinalizeSubName { get; private set; }

         /// <summary>
        /// The Retry Finalize consists of sub-sequences.
        /// </summary>
        public string[] RetryFinalizeSubName { get; private set; }

        /// <summary>
        /// The Next Preparate consists of sub-sequences.
        /// </summary>
        public string[] NextPreparateSubName { get; private set; }

        /// <summary>
        /// Name of the master sequence.
        /// </summary>
        public string[] MainNames { get; private set; }

        /// <summary>
        /// Name of the sub sequence.
        /// </summary>
        public string[] SubNames { get; private set; }

        /// <summary>
        /// Unlike JigJsonPlc, the directory is not fixed; the getter reads
        /// JigFactoryIni.LineSettings.Inspection on every access.
        /// </summary>
        public override string JsonName { get { return "Sequence"; } }

        protected override string JsonDir { get { return JigFactoryIni.LineSettings.Inspection; } }

        /// <summary>
        /// Name of the PassFinalize master sequence.
        /// </summary>
        public string GetPassFinalizeMainName { get; } = "PassFinalize";

        #endregion Property

        #region Initalize

        #endregion Initalize

        #region Method

        /// <summary>
        /// Master sequence id generation method by name.
        /// </summary>
        /// <param name="name">Master sequence name</param>
        /// <returns></returns>
        public int GetMainId(string name)
        {
            try
            {
                // MainNames is assigned only as the last step of a successful Setup, so null means
                // Setup has not run or failed before finishing.
                if (this.MainNames == null)
                {
                    throw new ArgumentNullException("MainNames is null data. Please sequence json setup.");
                }

                // Linear search in file order over non-reserved keys only: for keys Setup, A,
                // PassFinalize, B the ids are A → 0 and B → 1, and if a name appeared twice the
                // first index would win.
                for (int i = 0; i < this.MainNames.Length; ++i)
                {
                    if (this.MainNames[i] == name)
                    {
                        return i;
                    }
                }

                // Unknown names, including reserved ones such as "Setup", end here and leave the
                // method as JigCustomException.
                throw new ArgumentException("Can not find MainNames. / Name : " + name);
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
        /// Setup data setting.
        /// </summary>
        public override void Setup()
        {
            try
            {
                // SequenceDic is rebuilt on every call, but the reserved-name arrays are only
                // assigned when their key is present, so they stay null on a first run without
                // that key and keep older values on a rerun.
                this.SequenceDic = new Dictionary<string, SequenceData>();
                List<string> MainNamesRaw = new List<string>();
                List<string> SubNamesRaw = new List<string>();
                // Each value's tokens are enumerated directly, so every top-level value is
                // expected to be an array; object children enumerate as properties and hit the
                // parse error below.
                foreach (var item in this.LoadJObject)
                {
                    // One SequenceData per key collects that key's options; for reserved keys
                    // other than Setup it is dropped at the end of the iteration.
                    SequenceData sequenceData = new SequenceData();

                    foreach (var sequence in item.Value)
                    {
                        if (sequence.Type == Newtonsoft.Json.Linq.JTokenType.String)
                        {
                            // Names are appended in array order, and this order is what later ends
                            // up in SubNames or in the reserved arrays.
                            SubNamesRaw.Add((string)sequence);
                        }
                        else if (sequence.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                        {
                            // An option object may sit anywhere in the array and may appear more
                            // than once; a later object overwrites any option an earlier one set.
                            foreach (var option in ((Newtonsoft.Json.Linq.JObject)sequence))
                            {
                                if (option.Key == "isMulti")
                                {
                                    // The value is converted with Json.NET's explicit Boolean
                                    // conversion, and an incompatible value throws and is wrapped
                                    // like any other failure.
                                    sequenceData.IsMulti = (Boolean)option.Value;
                                }
                                else if (option.Key == "isRetry")
                                {
                                    sequenceData.IsRetry = (Boolean)option.Value;
                                }
                                else if (option.Key == "waitMulti")
                                {
                                    // waitMulti, overrideFailFinalize and overrideRetryFinalize
                                    // all take arrays whose items are converted to strings in
                                    // order; setting one replaces its default empty array.
                                    List<string> aryRaw = new List<string>();
                                    foreach (var ary in option.Value)
                                    {
                                        string val = (string)ary;
                                        aryRaw.Add(val);
                                    }
                                    sequenceData.WaitNames = aryRaw.ToArray();
                                }
                                else if (option.Key == "overrideFailFinalize")
                                {
                                    List<string> aryRaw = new List<string>();
                                    foreach (var ary in option.Value)
                                    {
                                        string val = (string)ary;
                                        aryRaw.Add(val);
                                    }
                                    sequenceData.OverrideFailFinalize = aryRaw.ToArray();
                                }
                                else if (option.Key == "overrideRetryFinalize")
                                {
                                    List<string> aryRaw = new List<string>();
                                    foreach (var ary in option.Value)
                                    {
                                        string val = (string)ary;
                                        aryRaw.Add(val);
                                    }
                                    sequenceData.OverrideRetryFinalize = aryRaw.ToArray();
                                }
                                else if (option.Key == "skipTo")
                                {
                                    // skipTo is a single string rather than an array.
                                    sequenceData.SkipTo = (string)option.Value;
                                }
                                else
                                {
                                    // Unknown option keys stop Setup with the main key in the
                                    // message, so a misspelled option name is never silently
                                    // ignored.
                                    throw new ArgumentException("Option key that does not exist. / main : " + item.Key + " / option key : " + option.Key);
                                }
                            }

                        }
                        else
                        {
                            throw new ArgumentException("Can not parse sub sequence. / type : " + sequence.Type);

                        }
                    }

                    // Among reserved keys only Setup keeps options: its failure and retry override
                    // arrays and retry flag are copied out, while isMulti, waitMulti and skipTo
                    // under Setup are not stored anywhere.
                    if (item.Key == SetupSequenceName)
                    {
                        this.SetupSubName = SubNamesRaw.ToArray();
                        this.SetupFailFinalizeSubName = sequenceData.OverrideFailFinalize;
                        this.SetupRetryFinalizeSubName = sequenceData.OverrideRetryFinalize;
                        this.IsSetupRetry = sequenceData.IsRetry;
                    }
                    else if (item.Key == PassFinalizeSequenceName)
                    {
                        this.PassFinalizeSubName = SubNamesRaw.ToArray();
                    }
                    else if (item.Key == FailFinalizeSequenceName)
                    {
                        this.FailFinalizeSubName = SubNamesRaw.ToArray();
                    }
                    else if (item.Key == RetryFinalizeSequenceName)
                    {
                        this.RetryFinalizeSubName = SubNamesRaw.ToArray();
                    }
                    else if (item.Key == NextPreparateSequenceName)
                    {
                        this.NextPreparateSubName = SubNamesRaw.ToArray();
                    }
                    else
                    {
                        MainNamesRaw.Add(item.Key);
                        // ToArray copies the list, which is needed because SubNamesRaw is cleared
                        // and reused for the next key.
                        sequenceData.SubNames = SubNamesRaw.ToArray();
                        this.SequenceDic.Add(item.Key, sequenceData);
                    }

                    // Clearing here keeps one key's sub names from leaking into the next; the
                    // arrays copied above are unaffected.
                    SubNamesRaw.Clear();
                }

                // Assigned last, so GetMainId sees either no names or the complete list.
                this.MainNames = MainNamesRaw.ToArray();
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

        #endregion Method

        #region Definition class

        /// <summary>
        /// Sequence data class.
        /// </summary>
        public class SequenceData
        {
            /// <summary>
            /// Constructor.
            /// </summary>
            public SequenceData()
            {
                // Defaults are empty arrays and an empty string rather than null, so a sequence
                // with no option object still has non-null members, and SetupFailFinalizeSubName
                // becomes an empty array when Setup has no override.
                this.SubNames = new string[0];

                this.WaitNames = new string[0];

                this.IsMulti = false;

                this.IsRetry = false;

                this.OverrideFailFinalize = new string[0];

                this.OverrideRetryFinalize = new string[0];

                this.SkipTo = string.Empty;
            }

            /// <summary>
            /// Name of the sub sequence.
            /// </summary>
            public string[] SubNames { get; set; }

            /// <summary>
            /// flag of the Multi setup.
            /// </summary>
            public Boolean IsMulti { get; set; }

            /// <summary>
            /// flag of the Retry.
            /// </summary>
            public Boolean IsRetry { get; set; }

            /// <summary>
            /// Barrier option name.
            /// </summary>
            public String[] WaitNames { get; set; }

            /// <summary>
            /// OverrideFailFinalize option name.
            /// </summary>
            public String[] OverrideFailFinalize { get; set; }

            /// <summary>
            /// OverrideRetryFinalize option name.
            /// </summary>
            public String[] OverrideRetryFinalize { get; set; }

            /// <summary>
            /// SkipTo option name.
            /// </summary>
            public String SkipTo { get; set; }

        }

        #endregion Definition class
    }
}
