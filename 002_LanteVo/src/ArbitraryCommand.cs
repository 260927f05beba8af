namespace LanteVo
{
	/// <summary>
	/// 任意コマンド生成クラス
	/// </summary>
	class ArbitraryCommand
	{
	}
}
