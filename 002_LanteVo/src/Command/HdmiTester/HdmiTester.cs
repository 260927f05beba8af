using System.Threading.Tasks;
using static LanteVo.Common.JigJsonHdmiTester;

namespace LanteVo.Command.HdmiTester
{
	/// <summary>
	/// HDMI tester commands named in HdmiTester.json: each sends its request with one exchange
	/// type of <see cref="HdmiTesterBase"/> (Type2: ACK only, Type3: one data block of RecieveSize
	/// bytes, Type5: data in numbered packets, Type6: data sent in packets of SendSize bytes).
	/// </summary>
	internal class HdmiTester : HdmiTesterBase
	{
		public HdmiTester(HdmiTesterCommand hdmiTester) : base(hdmiTester)
		{
		}

		public async Task Type2Command(RequestData req, ResponseData res) => await Type2SendCmd(req, res);

		public async Task Type3Command(RequestData req, ResponseData res) => await Type3SendCmd(req, res, req.RecieveSize.Value);

		public async Task Type5Command(RequestData req, ResponseData res) => await Type5SendCmd(req, res);

		public async Task Type6Command(Type6RequestData req, ResponseData res) => await Type6SendCmd(req, res);
	}
}
