using System;
using System.IO;
using System.Threading;

namespace LanteVo.Tests
{
    /// <summary>
    /// Runs a test body in a new AppDomain, as a fresh start of the program: LanteVo keeps its
    /// loggers, stores and main window in static members, and Mono's WinForms keeps per-domain
    /// state, so each start gets its own domain. The body must not capture locals (it crosses the
    /// domain boundary); whatever it throws comes back as the test's failure. A body that does not
    /// end in time is cut off by unloading its domain.
    /// </summary>
    internal static class Isolated
    {
        public const int TimeoutMs = 120000;

        public static void Run(Action body)
        {
            // Each start begins with empty log folders, as on a freshly installed jig.
            foreach (var dir in new[] { "Log", "tmp" })
            {
                var path = Path.Combine(JigSession.Folder, dir);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                Directory.CreateDirectory(path);
            }

            var setup = new AppDomainSetup
            {
                ApplicationBase = JigSession.Folder,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
            };
            var domain = AppDomain.CreateDomain("LanteVo start", null, setup);
            try
            {
                var runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                string failure = null;
                // A body that cannot cross the domain throws here, on this side: that is a failure too.
                var thread = new Thread(() => { try { failure = runner.Run(body); } catch (Exception e) { failure = e.ToString(); } });
                thread.Start();
                if (!thread.Join(TimeoutMs))
                {
                    throw new TimeoutException("The test body did not end within " + TimeoutMs + " ms.");
                }
                if (failure != null)
                {
                    throw new Exception(failure);
                }
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs the body inside the new domain and hands back its failure as text.
        /// </summary>
        public sealed class Runner : MarshalByRefObject
        {
            public string Run(Action body)
            {
                try
                {
                    Environment.CurrentDirectory = JigSession.Folder;
                    body();
                    return null;
                }
                catch (Exception e)
                {
                    return e.ToString();
                }
            }
        }
    }
}
