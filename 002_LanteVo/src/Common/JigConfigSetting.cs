/*
 * Exposes mode flags that are re-read on each access from the application Settings and from the
 * JigFactoryIni line and feature settings. LoadSetConfig loads the nandDeviceConfig section into
 * NandDeviceConfigData, which stays null until it runs.
 */
using System;
using System.Configuration;
using LanteVo.Common;
using LanteVo.Properties;

namespace LanteVo.Common
{
    internal static class JigConfigSetting
    {
        public static NandDeviceConfigItemCollection NandDeviceConfigData { get; private set; }
        public static bool IsDevelop
        {
            // An AppMode other than "D" or "R" leaves both IsDevelop and IsRelease false.
            get { return Settings.Default.AppMode == "D"; }
        }

        public static bool IsRelease
        {
            get { return Settings.Default.AppMode == "R"; }
        }

        public static bool IsMassPro
        {
            get { return JigFactoryIni.LineSettings.DivisionCode == "M"; }
        }
        
        public static bool IsLoaderMode
        {
            get { return Settings.Default.LoaderMode; }
        }

        public static bool IsPumpkinMode
        {
            get { return !Settings.Default.LoaderMode; }
        }

        /// <summary>
        /// Contains is a substring test, so "DI" matches any Inspection text containing it, and the
        /// inspection flags can be true together.
        /// </summary>
        public static bool IsDriveInspection
        {
            get { return JigFactoryIni.LineSettings.Inspection.Contains("DI"); }
        }

        public static bool IsDriveSoloInspection
        {
            get { return JigFactoryIni.LineSettings.Inspection.Contains("solo"); }
        }

        public static bool IsTestkitIpInspection
        {
            get { return JigFactoryIni.LineSettings.Inspection.Contains("TestkitIP"); }
        }

        public static bool IsJsonLogOutput
        {
            get { return JigFactoryIni.FeatureSettings.LogUpload; }
        }

        public static void LoadSetConfig()
        {
            try
            {
                // GetSection returns null when the section is absent, so the following Nands
                // access throws and is reported with the section name added.
                NandDeviceConfigHandler nandDeviceConfig =
                    (NandDeviceConfigHandler)ConfigurationManager.GetSection("nandDeviceConfig");
                NandDeviceConfigData = nandDeviceConfig.Nands;
            }
            catch (Exception ex)
            {
                JigCustomException customEx = new JigCustomException(ex);
                customEx.AddMessage("Section error : nandDeviceConfig");
                throw customEx;
            }
        }

    }
}
