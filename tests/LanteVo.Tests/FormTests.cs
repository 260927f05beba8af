using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanteVo.Common;
using LanteVo.Forms.Traceability;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The forms that commands open over the main window, opened the way the code opens them.
    /// </summary>
    [Collection("LanteVo")]
    public class FormTests
    {
        /// <summary>
        /// Traceability on (featureSettings.traceability with a TraceabilitySafetySetting.json
        /// registering one model pattern): the Traceability tab shows, and the admin barcode read
        /// through the HID reader's keyboard form opens the setting form, whose model change
        /// stores the scanned model code.
        /// </summary>
        [Fact]
        public void Traceability_TabShows_AdminBarcodeOpensSettingFormThatChangesModel()
        {
            var factoryIni = File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json"));
            using (new DataFile("data/config/factoryIni.json", factoryIni.Replace("\"traceability\": false", "\"traceability\": true")))
            using (new DataFile("data/setting/TraceabilitySafetySetting.json", SafetySetting))
            using (new DataFile("data/config/TraceabilitySetting.json", null))
            using (new DataFile("data/config/backup_TraceabilitySetting.json", null))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                        var tabs = jig.Control<TabControl>("TabControl");
                        Assert.Equal("TraceabilityTab", jig.Ui(() => tabs.SelectedTab.Name));
                        Assert.Equal("PI", jig.Text("TraceabilitySeqLabel"));

                        // As the barcode commands do: read a line; the admin code opens the menu.
                        var barcode = new BarcodeHidCommand();
                        var menu = Task.Run(async () =>
                        {
                            var id = await barcode.ReadOneLine();
                            return id == JigCommon.AdminPassword ? await JigForm.Instance.OpenTraceabilityDialogAsync(barcode, JigSettingForm.Page.All) : DialogResult.None;
                        });
                        jig.Type(jig.WaitForm<JigKeyboardInputForm>(), JigCommon.AdminPassword);

                        var setting = jig.WaitForm<JigSettingForm>();
                        var number = jig.Ui(() => setting.Controls.OfType<TextBox>().Single());
                        jig.Post(() => number.Text = "1");
                        jig.WaitForm<JigModelChangeForm>();
                        jig.Type(jig.WaitForm<JigKeyboardInputForm>(), "CUH-9000");
                        jig.Answer(jig.WaitDialog("Change the model to CUH-9000 [Any model] ?"), "Yes");

                        Assert.True(menu.Wait(JigSession.TimeoutMs));
                        Assert.Equal(DialogResult.OK, menu.Result);
                        Assert.Contains("\"modelCode\": \"CUH-9000\"", File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/TraceabilitySetting.json")));
                    }
                });
            }
        }

        /// <summary>
        /// The password lock stays until the unlock password is typed into the keyboard form that
        /// Return opens; a wrong one asks again.
        /// </summary>
        [Fact]
        public void PasswordLock_StaysUntilUnlockPassword()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                    var locked = Task.Run(() => JigForm.Instance.PasswordLock("BU Code is not match Error.", "unlock"));
                    var form = jig.WaitForm<JigPasswordLockForm>();
                    Assert.Contains(jig.Ui(() => MainWindowTests.Descendants(form).Select(c => c.Text).ToArray()), t => t == "Error Detail : BU Code is not match Error.");

                    jig.Key(form, Keys.Return);
                    jig.Type(jig.WaitForm<JigKeyboardInputForm>(f => f.Text == "[JIG 1] password"), "wrong");
                    Assert.False(locked.Wait(300));
                    jig.Type(jig.WaitForm<JigKeyboardInputForm>(f => f.Text == "[JIG 1] password"), "unlock");
                    Assert.True(locked.Wait(JigSession.TimeoutMs));
                    Assert.False(jig.IsOpen<JigPasswordLockForm>());
                }
            });
        }

        private const string SafetySetting =
            "{\n  \"header\": {\n    \"version\": \"1.0.0\",\n    \"sha256\": \"27F33E128023442C7CBDA65E6CFE07E5E2A156CAE273D0BB23CB4337BB1A67ED\"\n  },\n" +
            "  \"data\": {\n    \"*\": {\n      \"modelName\": \"Any model\",\n      \"setting\": []\n    }\n  }\n}\n";
    }
}
