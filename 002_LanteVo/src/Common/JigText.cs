namespace LanteVo.Common
{
    /// <summary>
    /// Fixed texts shared by the commands. The factory names are the values of
    /// factoryIni.json lineSettings.factoryName that the production record is written for.
    /// </summary>
    internal static class JigText
    {
        public const string FactorySkz = "SKZ";
        public const string FactoryFyt = "FYT";
    }
}
