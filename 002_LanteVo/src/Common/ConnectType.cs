/*
 * Lists when a connection is made: at startup, per shot, or manually.
 */
namespace LanteVo.Common
{
    public enum ConnectType
    {
        StartUp = 0,        // ソフトの起動時に接続
        OneStep = 1,        // 1ショットの接続
        Manual = 2,         // 手動接続
    }
}
