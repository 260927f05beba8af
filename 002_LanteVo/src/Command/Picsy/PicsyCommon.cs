using System;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Picsy
{
	/// <summary>
	/// PICSY共通処理
	/// </summary>
	internal class PicsyCommon : PicsyBase
	{
		#region Constractor

		/// <summary>
		/// Constractor
		/// </summary>
		/// <param name="picsyCommand">PicsyCommand</param>
		public PicsyCommon(PicsyCommand picsyCommand)
			: base(picsyCommand)
		{
		}

		#endregion Constractor

		#region Property

		/// <summary>
		/// Mode Mode value
		/// </summary>
		protected string MMode
		{
			get
			{
				// AuthType "00000000" selects the M-mode authentication.
				return "00000000";
			}
		}

		/// <summary>
		/// Mode mode with donagle
		/// </summary>
		protected string MModeDongle
		{
			get
			{
				// AuthType "00000002" selects the dongle variant of M-mode.
				return "00000002";
			}
		}

		/// <summary>
		/// Sochodiag Mode value
		/// </summary>
		protected string SochoDiag
		{
			get
			{
				// AuthType "00000001" selects SochoDiag authentication.
				return "00000001";
			}
		}

		/// <summary>
		/// Setter of RequestData XML
		/// </summary>
		protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

		/// <summary>
		/// Judge ResponseData XML
		/// </summary>
		protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();
		#endregion Property

		#region Request and Responses
		/// <summary>
		/// Connect with PICSY by its static Ip address.
		/// </summary>
		/// <param name="req">NonRequestData instance</param>
		/// <param name="res">NonResponseData instance</param>
		/// <returns>none</returns>
		public async Task Connect(NonRequestData req, NonResponseData res)
		{
			JigFactoryIni.Picsy picsyParam = JigFactoryIni.NetworkSettings.Picsy;

			//静的ipアドレスと、ポート番号
			string getIpAddress = picsyParam.Ip;
			// Address and port come from the factory ini network settings and are read again on
			// every connect.
			int getIpPort = picsyParam.Port;

			// 通信設定
			await this.PicsyCommand.Connect(getIpAddress, getIpPort, true);
		}

		/// <summary>
		/// Disconnect with PICSY.
		/// </summary>
		/// <param name="req">NonRequestData instance</param>
		/// <param name="res">NonResponseData instance</param>
		/// <returns>none</returns>
		public async Task Disconnect(NonRequestData req, NonResponseData res)
		{
			// This keeps the method awaitable so that it matches the other command handlers. The
			// disconnect itself is synchronous.
			await Task.Delay(0);

			// 通信切断
			this.PicsyCommand.Disconnect();
		}

		/// <summary>
		/// Sochodiag or Mode mode/donagle.
		/// </summary>
		/// <param name="requestData">RequestAuthRequestData instance</param>
		/// <param name="responseData">ResponseData instance</param>
		/// <returns>none</returns>
		public async Task MModeSochoDiagAuthRequestAndResponse(RequestAuthRequestData requestData, ResponseData responseData)
		{
			try
			{
				// The match is exact and case-sensitive against the three mode strings. A null
				// AuthType throws and is wrapped as JigCustomException.
				if (JigStoreCmdResponse.Diag.AuthType.Data.Equals(this.SochoDiag))
				{
					RequestSochoDiagAuth Sochodiag = new RequestSochoDiagAuth(this.PicsyCommand);
					await Sochodiag.RequestSochoDiagAuthRequestAndResponse(requestData, responseData);
				}
				else if (JigStoreCmdResponse.Diag.AuthType.Data.Equals(this.MMode))
				{
					RequestMModeAuth mmodeauth = new RequestMModeAuth(this.PicsyCommand);
					await mmodeauth.RequestMModeAuthRequestAndResponse(requestData, responseData);
				}
				else if (JigStoreCmdResponse.Diag.AuthType.Data.Equals(this.MModeDongle))
				{
					// The dongle request copies only the factory code number and version from the
					// incoming request.
					RequestAuthDongleRequestData requestDongle = new RequestAuthDongleRequestData()
					{
						FactoryCodeNumber = requestData.FactoryCodeNumber,
						Version = requestData.Version
					};

					RequestMModeAuthD mmodeauthD = new RequestMModeAuthD(this.PicsyCommand);
					await mmodeauthD.RequestMModeAuthDRequestAndResponse(requestDongle, responseData);
				}
				else
				{
					// Any other AuthType value is rejected, so a new mode needs its own branch
					// here.
					throw new ArgumentException("Type is not unknown");
				}
			}
			catch (Exception ex)
			{
				// Every failure, including an existing JigCustomException, is wrapped again here.
				throw new JigCustomException(ex);
			}
		}
		#endregion Request and Responses
	}
}
