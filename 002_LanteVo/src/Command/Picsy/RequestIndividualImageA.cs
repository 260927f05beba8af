/*
 * Adds nothing to RequestIndividualImageBase; it only forwards the Picsy command to it.
 */
using LanteVo.Common;

namespace LanteVo.Command.Picsy
{
    internal class RequestIndividualImageA : RequestIndividualImageBase
    {
        public RequestIndividualImageA(PicsyCommand picsy) : base(picsy)
        {
        }
    }
}
