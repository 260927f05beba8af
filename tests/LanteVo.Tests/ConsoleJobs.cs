using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ConsoleStub;
using LanteVo.Common;

namespace LanteVo.Tests
{
    /// <summary>
    /// Inside an Isolated body: the program's start-up Setup, then steps "Base.Cmd" run one by one the
    /// way the controller runs a sub's commands (CmdTaskAsync), against a fresh console stand-in.
    /// </summary>
    internal static class ConsoleJobs
    {
        private static object controller;

        public static string ConsoleFolder => Path.Combine(JigSession.Folder, "console");

        /// <summary>The cycle's temporary log folder, which the controller sets when a cycle starts.</summary>
        public static string TmpLog => Path.Combine(JigSession.Folder, "Log", "Tmp", "jobs");

        /// <summary>Starts the stand-in on the services' ports (dispose it at the end of the body) and the program's Setup.</summary>
        public static ConsoleServer Start(params string[] services)
        {
            if (Directory.Exists(ConsoleFolder))
            {
                Directory.Delete(ConsoleFolder, true);
            }
            var console = new ConsoleServer(ConsoleFolder).Start(services);
            var manager = new JigManager();
            manager.Setup();
            controller = typeof(JigManager).GetField("jigController", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
            JigStoreCmdResponse.Common.TmpLogFolder.Data = TmpLog;
            return console;
        }

        /// <summary>Runs the steps in order; a failing step throws its JigCustomException.</summary>
        public static void Step(params string[] steps)
        {
            foreach (var step in steps)
            {
                var part = step.Split('.');
                var run = controller.GetType().GetMethod("CmdTaskAsync", BindingFlags.Instance | BindingFlags.NonPublic);
                ((Task)run.Invoke(controller, new object[] { part[0], part[1] })).GetAwaiter().GetResult();
            }
        }

        /// <summary>The step fails; its exception's text (messages and NG dialog lines).</summary>
        public static string Fails(string step)
        {
            var e = Xunit.Assert.Throws<JigCustomException>(() => Step(step));
            return e.AppendMessage + "\n" + e.AppendNgDialogMessage;
        }

        /// <summary>The files the jig saved under the cycle's log folder whose names end so.</summary>
        public static string[] Saved(string ending) => Directory.Exists(TmpLog)
            ? Directory.GetFiles(TmpLog, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(ending)).OrderBy(f => f).ToArray()
            : new string[0];
    }
}
