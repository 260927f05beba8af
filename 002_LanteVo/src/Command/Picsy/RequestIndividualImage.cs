using Newtonsoft.Json;
using LanteVo.Common;
using LanteVo.Common.JigJsonPicsy;
using LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Picsy
{
	/// <summary>IndividualImage要求クラス</summary>
	internal class RequestIndividualImage : RequestIndividualImageBase
	{
		/// <summary>
		/// All behaviour comes from RequestIndividualImageBase.
		/// </summary>
		public RequestIndividualImage(PicsyCommand picsy) : base(picsy) { }
	}
}
