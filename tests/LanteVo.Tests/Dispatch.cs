using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using LanteVo.Common;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// Runs one command of a family as the controller does: the family's definition file
    /// (data/sequence/Command/&lt;Family&gt;.json) joins the name to its class, method, request and
    /// response, and the method is found by those runtime types and awaited. Also starts the local
    /// stand-ins these tests use.
    /// </summary>
    internal static class Dispatch
    {
        public static JigJsonBase Load(string family)
        {
            if (JigFactoryIni.LineSettings == null)
            {
                JigFactoryIni.LoadSetFactoryIni();
                // The start reads it from the inspection's version.txt; the headers carry it.
                JigCommon.SeqPackageVersion = "1.0.0.0";
                JigTaskMonitor.Setup();
            }
            var json = (JigJsonBase)Activator.CreateInstance(typeof(JigJsonBase).Assembly.GetType("LanteVo.Common.JigJson" + family));
            json.Setup();
            return json;
        }

        /// <summary>Runs the named command, or the same method with other request/response objects.</summary>
        public static void Run(JigJsonBase json, string cmdName, object req = null, object res = null)
        {
            var cmd = json.CmdList[cmdName];
            var component = cmd.Item1.Split('.');
            req = req ?? cmd.Item2;
            res = res ?? cmd.Item3;
            var method = Type.GetType("LanteVo.Command." + json.JsonName + "." + component[0] + ", LanteVo").GetMethod(component[1], new[] { req.GetType(), res.GetType() });
            try
            {
                ((Task)method.Invoke(json.ClsInstances[component[0]], new[] { req, res })).GetAwaiter().GetResult();
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }

        }

        /// <summary>The step ends FAIL: the command throws the program's error.</summary>
        public static JigCustomException Fails(JigJsonBase json, string cmdName, object req = null, object res = null) =>
            Assert.Throws<JigCustomException>(() => Run(json, cmdName, req, res));

        /// <summary>stubs/sshd/start.sh (openssh-server on 127.0.0.1), with the key for the output folder.</summary>
        public static void StartSshd()
        {
            var script = System.IO.Path.GetFullPath(System.IO.Path.Combine(JigSession.Folder, "../../../../../stubs/sshd/start.sh"));
            using (var p = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" \"{JigSession.Folder}\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
