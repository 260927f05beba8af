namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDBコマンドのレスポンスデータの基底クラスです. Each command's ResponseData holds its fields
    /// as CdbResultResponseBase objects.
    /// </summary>
    public class CdbResponseData
    {
    }
}
