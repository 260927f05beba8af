/*
 * Tests that the set-actual record command of ProductionSystem writes a record whose shape depends
 * on the configured factory name, and that it ends FAIL while required data are missing. All cases
 * share one isolated run, so each dispatch sees every store value set on the lines before it, and
 * the order of the assignments below matters.
 */
using System.IO;
using LanteVo.Common;
using LanteVo.Common.Log;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// ProductionSystem.json: the set-actual record file, in each factory's format.
    /// </summary>
    [Collection("LanteVo")]
    public class ProductionSystemTests
    {
        [Fact]
        public void RegistSetActual_WritesRecordPerFactory_MissingDataFails()
        {
            Isolated.Run(() =>
            {
                var ps = Dispatch.Load("ProductionSystem");
                // The shipped factory name is neither format, and no board ID is read yet.
                Dispatch.Fails(ps, "RegistSetActual");
                JigStoreCmdResponse.Common.KibanId.Data = "K1";
                // With the board ID set the step still fails, because the factory name still
                // matches neither format.
                Dispatch.Fails(ps, "RegistSetActual");

                JigFactoryIni.LineSettings.FactoryName = "FYT";
                JigStoreCmdResponse.Barcode.ProductSerial.Data = "PS1";
                JigStoreCmdResponse.Diag.SdkVersion.Data = "1.00";
                JigStoreCmdResponse.Diag.DriveOpSerial.Data = "ABCDE12345";
                Dispatch.Run(ps, "RegistSetActual");
                // The text record sits beside SavedFilePath with a .txt extension; the pattern
                // expects line, board ID, product serial, only 12345 of drive serial ABCDE12345,
                // SDK version and a 14-digit stamp, closed by a semicolon.
                Assert.Matches(@"^L01,K1,PS1,12345,1\.00,\d{14};$", File.ReadAllText(Path.ChangeExtension(SetActualLog.Instance.SavedFilePath, ".txt")));

                JigFactoryIni.LineSettings.FactoryName = "SKZ";
                JigStoreCmdResponse.Barcode.ProductCode.Data = "PC1";
                JigStoreCmdResponse.Barcode.SerialNo.Data = "S1";
                // In the SKZ format, product code and serial number are not enough: the step fails
                // until a model type is stored.
                Dispatch.Fails(ps, "RegistSetActual");
                JigStoreCmdResponse.Diag.ModelType.Data = JigStoreCmdResponse.Diag.ModelTypeEnum.CEX;
                Dispatch.Run(ps, "RegistSetActual");
                // The SKZ record is read from the same saved path with a .json extension instead.
                var json = File.ReadAllText(Path.ChangeExtension(SetActualLog.Instance.SavedFilePath, ".json"));
                foreach (var pair in new[] { "\"FUNCTION\":\"PDM_OUT\"", "\"CATEGORY\":\"PS5\"", "\"LINE\":\"L01\"", "\"KEYP_ID\":\"K1\"" })
                {
                    Assert.Contains(pair, json);
                }
            });
        }
    }
}
