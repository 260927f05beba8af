// Stand-in for System.Speech.Synthesis.SpeechSynthesizer of the .NET Framework, which Mono lacks.
// Holds only the members the program calls (JigController.VoiceSetup): GetInstalledVoices,
// SelectVoice and Rate. The installed voices are those that espeak-ng lists when that program is
// on the machine; without it the stand-in has a single voice, "Silent", which outputs nothing.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.Speech.Synthesis
{
    /// <summary>
    /// 音声合成エンジン
    /// </summary>
    public class SpeechSynthesizer
    {
        /// <summary>
        /// espeak-ng の無い機械で使う、何も出力しない音声の名前
        /// </summary>
        private const string SilentVoiceName = "Silent";

        private int rate;

        /// <summary>
        /// 話す速さ(-10 ～ 10、0 が既定)
        /// </summary>
        public int Rate
        {
            get { return rate; }
            set
            {
                if (value < -10 || value > 10)
                {
                    throw new ArgumentOutOfRangeException(nameof(Rate), value, "Rate must be between -10 and 10.");
                }
                rate = value;
            }
        }

        /// <summary>
        /// インストール済みの音声を取得する。
        /// </summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            var espeak = FindEspeak();
            var voices = espeak == null
                ? new List<InstalledVoice> { new InstalledVoice(new VoiceInfo(SilentVoiceName)) }
                : ListEspeakVoices(espeak).Select(name => new InstalledVoice(new VoiceInfo(name))).ToList();

            return voices.AsReadOnly();
        }

        /// <summary>
        /// 名前で音声を選択する。
        /// </summary>
        /// <param name="name">音声の名前</param>
        public void SelectVoice(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (!GetInstalledVoices().Any(v => v.VoiceInfo.Name == name))
            {
                throw new ArgumentException("Cannot set voice. No matching voice is installed: " + name, nameof(name));
            }
        }

        /// <summary>
        /// PATH から espeak-ng を探す。見つからなければ null。
        /// </summary>
        private static string FindEspeak()
        {
            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                if (dir.Length == 0)
                {
                    continue;
                }
                var file = Path.Combine(dir, "espeak-ng");
                if (File.Exists(file))
                {
                    return file;
                }
            }
            return null;
        }

        /// <summary>
        /// espeak-ng --voices の一覧から音声名(VoiceName 列)を取り出す。
        /// </summary>
        private static List<string> ListEspeakVoices(string espeak)
        {
            var startInfo = new ProcessStartInfo(espeak, "--voices")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };

            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Header: "Pty Language Age/Gender VoiceName File Other Languages"
                return output.Split('\n')
                    .Skip(1)
                    .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(cols => cols.Length >= 4)
                    .Select(cols => cols[3])
                    .ToList();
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
