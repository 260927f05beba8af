/*
 * An exception type that can carry a message or an asynchronous callback; the callback constructor
 * leaves the message at the base default.
 */
using System;
using System.Threading.Tasks;

namespace LanteVo.Common
{
    internal sealed class JigRebootRequiredException : Exception
    {
        public JigRebootRequiredException()
        {
        }
        public JigRebootRequiredException(string message)
            : base(message)
        {
        }
        public JigRebootRequiredException(Func<Task> callback)
        {
            CallBack = callback;
        }
        public Func<Task> CallBack { set; get; }
    }
}
