// Stands in for the console's KernelDiag service: its identity and the kernel messages written since
// the last read (SmallDiagHandlers keeps the identity and the message counter).
using System.Collections.Generic;

namespace ConsoleStub
{
    internal static class KernelDiagHandlers
    {
        [Handles("KernelDiag", "GetInformationInAdvance")]
        private static Reply Info(Request r) => Reply.Done(SmallDiagHandlers.Identity(r.Server));

        [Handles("KernelDiag", "GetKernelMessage")]
        private static Reply Kernel(Request r) => Reply.Done(new Dictionary<string, object> { ["encryptedData"] = SmallDiagHandlers.KernelMessages(r.Server, r.Service) });
    }
}
