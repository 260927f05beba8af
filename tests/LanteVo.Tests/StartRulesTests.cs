using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LanteVo.Common;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The rules the start and the cycle rest on: the definition files, their cross-check, the
    /// release-mode hashes and the error codes of data/setting/MappsErrorCode.csv.
    /// </summary>
    [Collection("LanteVo")]
    public class StartRulesTests
    {
        /// <summary>
        /// A main that waits for a main that never ran fails the cycle: FAIL shown and counted, the
        /// error code in the dialog, the log moved to Log/Fail.
        /// </summary>
        [Fact]
        public void Cycle_MainWaitingForUnknownMain_EndsFailCountedAndLogMovedToFail()
        {
            using (new DataFile("data/sequence/PI/Sequence.json",
                "{\"Setup\": [], \"Main\": [\"Sub\", {\"waitMulti\": [\"Nope\"]}], \"PassFinalize\": [], \"FailFinalize\": [], \"RetryFinalize\": [], \"NextPreparate\": []}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        var dialog = jig.WaitDialog("Do next inspection");
                        Assert.Contains("ErrorCode : 0x000000010009", JigSession.MessageOf(dialog));
                        Assert.Contains("The given key 'Nope' was not present in the dictionary.", JigSession.MessageOf(dialog));
                        JigSession.Until(() => jig.Text("FailCountLabel") == "1", "FAIL count 1");
                        JigSession.Until(() => jig.Text("StatusDisplay") == "FAIL", "FAIL shown");
                        Assert.Equal("0", jig.Text("PassCountLabel"));

                        var folder = Directory.GetDirectories(Path.Combine(JigSession.Folder, "Log", "Fail", DateTime.Now.ToString("yyyyMMdd")), "PI_L01_1_*").Single();
                        Assert.Contains("[FAIL] Error Fail", File.ReadAllText(Directory.GetFiles(folder, "JigLog-*.log").Single()));
                        Assert.False(Directory.Exists(Path.Combine(JigSession.Folder, "Log", "Pass")));
                    }
                });
            }
        }

        /// <summary>
        /// A parallel main that has finished does not hide a later main's failure: the failing
        /// main and sub are recorded as the production-system position and the fail finalize
        /// runs. (A first main warms the cycle up, so the two mains do not start on empty state at
        /// the same moment.)
        /// </summary>
        [Fact]
        public void Cycle_MainFailingAfterParallelMainFinished_RecordsFailingSubAndFinalizes()
        {
            var arbitrary = File.ReadAllText(Path.Combine(JigSession.Folder, "data/sequence/Command/Arbitrary.json")).Replace("\"echo jig ready\"", "\"sleep 3\"");
            using (new DataFile("data/sequence/Command/Arbitrary.json", arbitrary))
            using (new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Arbitrary.Wait1s\"], \"Late\": [\"Arbitrary.CommandPromptEcho\"]}"))
            using (new DataFile("data/sequence/PI/Sequence.json",
                "{\"Setup\": [], \"First\": [\"Sub\"], \"Par\": [\"Sub\", {\"isMulti\": true}], \"Main\": [\"Late\"], \"PassFinalize\": [], \"FailFinalize\": [], \"RetryFinalize\": [], \"NextPreparate\": []}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        var dialog = jig.WaitDialog("Do next inspection");
                        Assert.Contains("Command result NG.", JigSession.MessageOf(dialog));
                        Assert.Equal("Main", JigStoreCmdResponse.ProductionSystem.MainSeqName.Data);
                        Assert.Equal("Late", JigStoreCmdResponse.ProductionSystem.SubSeqName.Data);
                        JigSession.Until(() => jig.Text("FailCountLabel") == "1", "FAIL count 1");

                        var folder = Directory.GetDirectories(Path.Combine(JigSession.Folder, "Log", "Fail", DateTime.Now.ToString("yyyyMMdd")), "PI_L01_1_*").Single();
                        Assert.Contains("[PROCESS][FailFinalize][END]", File.ReadAllText(Directory.GetFiles(folder, "JigLog-*.log").Single()));
                    }
                });
            }
        }

        /// <summary>
        /// A definition file that is not JSON stops the start: the error and its code are shown,
        /// and OK ends the application.
        /// </summary>
        [Fact]
        public void Start_BrokenDefinitionFile_ShowsItsErrorCodeAndEnds()
        {
            using (new DataFile("data/sequence/Command/Emc.json", "{ broken"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        var error = jig.WaitDialog("ErrorCode : 0x000000020001");
                        jig.Answer(error, "OK");
                        JigSession.Until(() => !jig.IsRunning, "the application to end");
                    }
                });
            }
        }

        /// <summary>
        /// An inspection step naming a command its definition file does not hold stops the
        /// cross-check with its code.
        /// </summary>
        [Fact]
        public void Setup_InspectionNamingUnknownCommand_StopsWithJsonDiffCode()
        {
            using (new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Diag.Nope\"]}"))
            {
                Isolated.Run(() =>
                {
                    var error = Assert.Throws<JigCustomException>(() => new JigManager().Setup());
                    Assert.Equal("0x000000010003", JigErrorDefinition.GetErrorData(error.DepartureInfo).ErrorCodeToString());
                    Assert.Contains("\"Diag.Nope\" of \"inspection\" is not include in \"Diag\"", error.AppendMessage);
                });
            }
        }

        /// <summary>
        /// Release mode ("R") reads every definition file as Base64 and checks it against the two
        /// SHA-256 lines of the inspection's version.txt: intact files start, a changed command
        /// file or a changed sequence stops the start, and so does a version.txt without hashes.
        /// </summary>
        [Fact]
        public void Setup_ReleaseMode_Base64DefinitionsCheckedBySha256()
        {
            var commandDir = Path.Combine(JigSession.Folder, "data/sequence/Command");
            var files = Directory.GetFiles(commandDir, "*.json").Select(f => "data/sequence/Command/" + Path.GetFileName(f))
                .Concat(new[] { "data/sequence/PI/Inspection.json", "data/sequence/PI/Sequence.json" }).ToArray();
            var encoded = files.ToDictionary(f => f, f => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(JigSession.Folder, f))));
            var version = File.ReadAllText(Path.Combine(JigSession.Folder, "data/sequence/PI/version.txt"));

            var restore = new List<DataFile>();
            try
            {
                foreach (var file in files)
                {
                    restore.Add(new DataFile(file, encoded[file]));
                }
                restore.Add(new DataFile("data/sequence/PI/version.txt", version.TrimEnd('\r', '\n') + "\n$ Hash\n" + string.Join("\n", Hashes(encoded)) + "\n"));

                Isolated.Run(() =>
                {
                    LanteVo.Properties.Settings.Default["AppMode"] = "R";
                    new JigManager().Setup();
                });

                // A command file changed after the hashes were made stops the start.
                File.WriteAllText(Path.Combine(commandDir, "Diag.json"), Convert.ToBase64String(Encoding.UTF8.GetBytes("{ }")));
                Isolated.Run(() =>
                {
                    LanteVo.Properties.Settings.Default["AppMode"] = "R";
                    var error = Assert.Throws<JigCustomException>(() => new JigManager().Setup());
                    Assert.Equal("0x000000010002", JigErrorDefinition.GetErrorData(error.DepartureInfo).ErrorCodeToString());
                    Assert.Contains("Detail & Inspection hash different.", error.AppendMessage);
                });
                File.WriteAllText(Path.Combine(commandDir, "Diag.json"), encoded["data/sequence/Command/Diag.json"]);

                File.WriteAllText(Path.Combine(JigSession.Folder, "data/sequence/PI/Sequence.json"),
                    Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Setup\": [], \"Main\": [\"Sub\", \"Sub\"], \"PassFinalize\": [], \"FailFinalize\": [], \"RetryFinalize\": [], \"NextPreparate\": []}")));
                Isolated.Run(() =>
                {
                    LanteVo.Properties.Settings.Default["AppMode"] = "R";
                    var error = Assert.Throws<JigCustomException>(() => new JigManager().Setup());
                    Assert.Contains("Inspection & Sequence hash different.", error.AppendMessage);
                });

                File.WriteAllText(Path.Combine(JigSession.Folder, "data/sequence/PI/version.txt"), version);
                Isolated.Run(() =>
                {
                    LanteVo.Properties.Settings.Default["AppMode"] = "R";
                    var error = Assert.Throws<JigCustomException>(() => new JigManager().Setup());
                    Assert.Contains("hash data is not included", error.AppendMessage);
                });
            }
            finally
            {
                foreach (var file in restore)
                {
                    file.Dispose();
                }
            }
        }

        /// <summary>
        /// The two hash lines of version.txt as release mode checks them: the SHA-256 of the
        /// stored (Base64) text of each file; the command files' hashes XOR-folded into one.
        /// </summary>
        private static string[] Hashes(Dictionary<string, string> encoded)
        {
            byte[] Sha(string text) { using (var sha = SHA256.Create()) { return sha.ComputeHash(Encoding.UTF8.GetBytes(text)); } }
            string Hex(byte[] data) => BitConverter.ToString(data).Replace("-", string.Empty);

            var folded = new byte[32];
            foreach (var file in encoded.Keys.Where(f => f.Contains("/Command/")))
            {
                var hash = Sha(encoded[file]);
                for (var i = 0; i < folded.Length; i++)
                {
                    folded[i] ^= hash[i];
                }
            }
            var inspection = Hex(Sha(encoded["data/sequence/PI/Inspection.json"]));
            var sequence = Hex(Sha(encoded["data/sequence/PI/Sequence.json"]));
            return new[] { Hex(Sha(Hex(folded) + inspection)), Hex(Sha(inspection + sequence)) };
        }
    }
}
