// Stand-in for System.Speech.Synthesis.SpeechSynthesizer of the .NET Framework, which Mono lacks.
// Holds only the members the program calls (JigController.VoiceSetup): GetInstalledVoices,
// SelectVoice and Rate. It has a single voice, "Silent"; nothing in the program speaks.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Speech.Synthesis
{
    /// <summary>
    /// 音声合成エンジン
    /// </summary>
    public class SpeechSynthesizer
    {
        /// <summary>
        /// 何も出力しない音声の名前
        /// </summary>
        private const string SilentVoiceName = "Silent";

        /// <summary>
        /// 話す速さ(-10 ～ 10、0 が既定)
        /// </summary>
        public int Rate { get; set; }

        /// <summary>
        /// インストール済みの音声を取得する。(何も出力しない音声が一つだけ)
        /// </summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return new List<InstalledVoice> { new InstalledVoice(new VoiceInfo(SilentVoiceName)) }.AsReadOnly();
        }

        /// <summary>
        /// 名前で音声を選択する。
        /// </summary>
        /// <param name="name">音声の名前</param>
        public void SelectVoice(string name)
        {
            if (name != SilentVoiceName)
            {
                throw new ArgumentException("Cannot set voice. No matching voice is installed: " + name, nameof(name));
            }
        }
    }

    /// <summary>
    /// インストール済みの音声
    /// </summary>
    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }

        /// <summary>
        /// 音声の情報
        /// </summary>
        public VoiceInfo VoiceInfo { get; }
    }

    /// <summary>
    /// 音声の情報
    /// </summary>
    public class VoiceInfo
    {
        internal VoiceInfo(string name)
        {
            Name = name;
        }

        /// <summary>
        /// 音声の名前
        /// </summary>
        public string Name { get; }
    }
}
