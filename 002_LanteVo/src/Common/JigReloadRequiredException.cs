/*
 * An exception type with only a parameterless and a message constructor, carrying no extra data.
 */
using System;

namespace LanteVo.Common
{
    internal sealed class JigReloadRequiredException : Exception
    {
        public JigReloadRequiredException()
        {
        }
        public JigReloadRequiredException(string message)
            : base(message)
        {
        }
    }
}
