namespace LanteVo
{
	/// <summary>
	/// ラベルプリンタコマンドクラス
	/// </summary>
	class NgPrinterCommand
	{
	}
}
