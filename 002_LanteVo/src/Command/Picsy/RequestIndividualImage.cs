/*
 * Passes the PicsyCommand to RequestIndividualImageBase and adds nothing of its own.
 */
using Newtonsoft.Json;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Picsy
{
	/// <summary>IndividualImage要求クラス</summary>
	internal class RequestIndividualImage : RequestIndividualImageBase
	{
		public RequestIndividualImage(PicsyCommand picsy) : base(picsy) { }
	}
}
