using System.Threading.Tasks;

namespace LanteVo.Tests
{
    /// <summary>
    /// Runs commands of a loaded definition file as the controller's CmdTaskAsync does: the
    /// "Class.Method" of the entry on the definition's instance of that class, with the entry's
    /// request and response objects.
    /// </summary>
    internal static class CommandSteps
    {
        /// <summary>
        /// Loads one definition file after what the start sets up for the commands (factoryIni.json,
        /// the task monitor).
        /// </summary>
        public static T Load<T>() where T : JigJsonBase, new()
        {
            Common.JigFactoryIni.LoadSetFactoryIni();
            Common.JigTaskMonitor.Setup();
            var definition = new T();
            definition.Setup();
            return definition;
        }

        public static void Run(JigJsonBase definition, params string[] names)
        {
            foreach (var name in names)
            {
                var cmd = definition.CmdList[name];
                var part = cmd.Item1.Split('.');
                var instance = definition.ClsInstances[part[0]];
                var method = instance.GetType().GetMethod(part[1], new[] { cmd.Item2.GetType(), cmd.Item3.GetType() });
                ((Task)method.Invoke(instance, new[] { cmd.Item2, cmd.Item3 })).GetAwaiter().GetResult();
            }
        }
    }
}
