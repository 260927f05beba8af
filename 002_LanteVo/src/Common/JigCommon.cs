/*
 * Shared helpers: version strings built from the executing assembly's product version, and data
 * folder paths under the directory of the assembly that holds JigMain. Also a file opener that
 * switches on the platform, process-wide settable values, and two string-array checks that report
 * a mismatch only by throwing JigCustomException. Path and version properties are recomputed on
 * every read.
 */
using LanteVo.Common;
using LanteVo.Properties;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Net.NetworkInformation;
using System.Diagnostics;
using log4net;
using System.Reflection;
using MessagePack;
using Newtonsoft.Json;

namespace LanteVo.Common
{
    internal static class JigCommon
    {
        public static FileVersionInfo ApplicationVersion
        {
            get { return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location); }
        }

        public static string ApplicationVersionWithoutPrivatePartStr
        {
            get
            {
                var version = ApplicationVersion;
                return $"{version.ProductMajorPart}.{version.ProductMinorPart.ToString().PadLeft(2, '0')}.{version.ProductBuildPart.ToString().PadLeft(2, '0')}";
            }
        }

        public static string ApplicationVersionStr
        {
            get
            {
                var version = ApplicationVersion;
                var result = $"{version.ProductMajorPart}.{version.ProductMinorPart.ToString().PadLeft(2, '0')}.{version.ProductBuildPart.ToString().PadLeft(2, '0')}";
                result = result + "-" + "1.0.3";
                return result;
            }
        }

        /// <summary>
        /// ファイルを既定のアプリケーションで開く。
        /// Mono on Linux does not hand a document to the desktop opener itself, so xdg-open is
        /// started with it there.
        /// </summary>
        public static void OpenFile(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Quoting keeps a path with spaces as one argument to xdg-open, and the early
                // return stops the Windows-style Process.Start(path) from also running.
                Process.Start("xdg-open", "\"" + path + "\"");
                return;
            }
            Process.Start(path);
        }

        /// <summary>
        /// These folders are anchored to the directory of the assembly containing JigMain, so they
        /// do not depend on the process working directory.
        /// </summary>
        public static string DataPathBase
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(JigMain).Assembly.Location), "data"); }
        }

        public static string SequencePathBase
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(JigMain).Assembly.Location), "data/sequence"); }
        }

        public static string ImagePathBase
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(JigMain).Assembly.Location), "data/image"); }
        }

        public static string ConfigPathBase
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(JigMain).Assembly.Location), "data/config"); }
        }

        public static string SettingPathBase
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(JigMain).Assembly.Location), "data/setting"); }
        }

        /// <summary>
        /// Path.Combine returns LogPath unchanged when it is rooted, so an absolute setting
        /// bypasses the assembly directory.
        /// </summary>
        public static string LogPathBase
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(JigMain).Assembly.Location), Properties.Settings.Default.LogPath); }
        }

        public static string AdminPassword
        {
            get { return "<admin-password>"; }
        }

        public static bool IsCpboxMode
        {
            // True once a non-empty CpBox model name has been stored in JigStoreCmdResponse; null
            // and empty both read as false.
            get { return !string.IsNullOrEmpty(JigStoreCmdResponse.Common.CpBoxModelName.Data); }
        }

        public static Point BasePosition { get; set; }

        public static Size BaseSize { get; set; }

        public static string SeqVersion { get; set; }

        public static string SeqPackageVersion { get; set; }
        public static string SeqPackageVersionWithoutPrivatePart
        {
            get {
                string[] versions = SeqPackageVersion.Split('.');
                return string.Join(".", versions[0], versions[1], versions[2]);
            }
        }

        /// <summary>
        /// Checks that both arrays hold the same set of strings, ignoring order and repeats, so
        /// {"x","y"} and {"y","x","x"} pass. Identical references, including both null, return at
        /// once, and a single null throws. The first missing element is named in the message, with
        /// strsB checked against strsA first.
        /// </summary>
        public static void ArrayEqual(string[] strsA, string[] strsB, string nameA, string nameB)
        {
            try
            {
                if (strsA == strsB)
                {
                    return;
                }
                else if (strsA == null || strsB == null)
                {
                    throw new ArgumentException("Either is null.");
                }

                foreach (var str in strsB)
                {
                    if (Array.IndexOf(strsA, str) < 0)
                    {
                        throw new ArgumentException(string.Format("\"{0}\" of \"{1}\" is not included in \"{2}\"", str, nameB, nameA));
                    }
                }

                foreach (var str in strsA)
                {
                    if (Array.IndexOf(strsB, str) < 0)
                    {
                        throw new ArgumentException(string.Format("\"{0}\" of \"{1}\" is not included in \"{2}\"", str, nameA, nameB));
                    }
                }

            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Everything other than JigCustomException is wrapped, including the
                // ArgumentExceptions raised above, so callers catch one exception type.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// One-directional form of ArrayEqual: it passes when every element of strsB is in strsA.
        /// So A={"a","b"}, B={"a"} passes, while swapping them throws naming "b".
        /// </summary>
        public static void ArrayContailns(string[] strsA, string[] strsB, string nameA, string nameB)
        {
            try
            {
                if (strsA == strsB)
                {
                    return;
                }
                else if (strsA == null || strsB == null)
                {
                    throw new ArgumentException("Either is null.");
                }

                foreach (var str in strsB)
                {
                    if (Array.IndexOf(strsA, str) < 0)
                    {
                        throw new ArgumentException(string.Format("\"{0}\" of \"{1}\" is not included in \"{2}\"", str, nameB, nameA));
                    }
                }

            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
    }
}
