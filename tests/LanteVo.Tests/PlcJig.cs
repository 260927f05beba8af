using System;
using System.Reflection;
using System.Threading.Tasks;
using LanteVo.Common;
using PlcStub;

namespace LanteVo.Tests
{
    /// <summary>
    /// The program set up as JigManager.Setup does, with the PLC stand-in on the port of
    /// factoryIni.json in this domain; Plc commands run through the controller's own dispatch
    /// (CmdTaskAsync), as the steps of an inspection do. Use inside Isolated.Run.
    /// </summary>
    internal sealed class PlcJig : IDisposable
    {
        private readonly JigController controller;

        public PlcJig(string script)
        {
            var manager = new JigManager();
            manager.Setup();
            controller = (JigController)typeof(JigManager).GetField("jigController", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
            // As at the start of a cycle: the stores emptied, the settings set up.
            JigStoreCmdResponse.Reset();
            JigStoreCmdResponse.Common.TmpLogFolder.Data = "tmp";
            var registers = new PlcRegisterSetting();
            registers.Load();
            registers.Setup();
            Plc = new McServer(JigFactoryIni.NetworkSettings.Plc.Port);
            Plc.Apply(script);
            Run("Connect");
        }

        public McServer Plc { get; }

        public void Run(params string[] commands)
        {
            var cmdTask = typeof(JigController).GetMethod("CmdTaskAsync", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var command in commands)
            {
                ((Task)cmdTask.Invoke(controller, new object[] { "Plc", command })).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The instance of a Plc command class the controller dispatches to.
        /// </summary>
        public T Command<T>(string className)
        {
            var loaded = (System.Collections.Generic.Dictionary<string, JigJsonBase>)typeof(JigController).GetProperty("JigLoadData", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(controller);
            return (T)loaded["Plc"].ClsInstances[className];
        }

        public void Dispose()
        {
            Run("Disconnect");
            Plc.Dispose();
        }
    }
}
