/*
 * DiagIf is the single entry point through which the rest of the program drives diag commands
 * against a drive: connecting, shutdown, mount and unmount, ATAPI pass-through, firmware update,
 * fan and hardware state, drive information, aging, D information checks and traceability storage.
 * Nearly every method follows one path. It builds a fresh command object around the shared
 * DiagCommand, fills a request message with a fixed command-version constant, and builds a
 * ResponseData whose Judge string is handed down with it. It then writes the request to the
 * DriveCmdLog singleton, awaits the command, logs the reply, and copies the internal response
 * block into one of the nested plain data classes. Every failure inside the try blocks reaches
 * callers as a JigCustomException. JudgeDiagErrorCode turns a returned integer into a
 * DriveErrorCodeEnum value and a message from the driveAgingErrorCode table.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using RequestFanDuty = LanteVo.Common.JigJsonDrive.RequestFanDuty;
using static LanteVo.Common.JigStoreCmdResponse.Diag;
using static LanteVo.Common.JigStoreCmdResponse.Drive;
using LanteVo.Common.Log;

namespace LanteVo.Command.Diag.Interface
{
    /// <summary>
    /// Diagのインターフェイスクラス
    /// </summary>
    internal class DiagIf
    {
        /// <summary>
        /// Diag Command
        /// </summary>
        private DiagCommand diagCommand;

        /// <summary>
        /// Diagのエラーコード
        /// </summary>
        private readonly Dictionary<DiagIf.DriveErrorCodeEnum, string> driveAgingErrorCode = new Dictionary<DiagIf.DriveErrorCodeEnum, string>()
        {
            { DriveErrorCodeEnum.MountError, "Drive Mount Error." },
            { DriveErrorCodeEnum.UnmourtError, "Drive Unmount Error." },
            { DriveErrorCodeEnum.GetDspTypeError, "Drive GetDspType Error." },
            { DriveErrorCodeEnum.GetDriveGenerationError, "Drive GetDriveGeneration Error." },
            { DriveErrorCodeEnum.GetDriveSerialError, "Drive GetDriveSerial Error." },
            { DriveErrorCodeEnum.GetOpiError, "Drive GetOpi Error." },
            { DriveErrorCodeEnum.GetOpSerialError, "Drive GetOpSerial Error." },
            { DriveErrorCodeEnum.NonFirmwareDataError, "Drive Non firmware data Error." },
            { DriveErrorCodeEnum.EmbootFirmwareUpdateError, "Drive EM boot firmware update Error." },
            { DriveErrorCodeEnum.MainFirmwareUpdateError, "Drive main firmware update Error." },
            { DriveErrorCodeEnum.AtapiCommandError, "ATAPI command Error." },
            { DriveErrorCodeEnum.DriveKeyRequestDataError, "Get Drive Key Request Data Error." },
            { DriveErrorCodeEnum.SetDriveKeyError, "Set Drive Key Error." },
            { DriveErrorCodeEnum.GetDriveConditionError, "Get Drive Condition Error." },
            { DriveErrorCodeEnum.BeforeGetDriveConditionError, "Before Get Drive Condition Error." },
            { DriveErrorCodeEnum.GetDriveGetIopError, "Get Drive GetIop Error." },
            { DriveErrorCodeEnum.GetDriveGetIopBdEx2Error, "Get Drive GetIopBdEx2 Error." },
            { DriveErrorCodeEnum.GetDriveGetVopError, "Get Drive GetVop Error." },
            { DriveErrorCodeEnum.GetDriveGetVopBdEx2Error, "Get Drive GetVopBdEx2 Error." },
            { DriveErrorCodeEnum.DriveAgingError, "Drive Aging Error." },
            { DriveErrorCodeEnum.DriveAgingReadError, "Drive Aging Read Error." },
            { DriveErrorCodeEnum.DriveAccessTimeOverError, "Drive Max/Ave/Min Access Time Over Error." },
            { DriveErrorCodeEnum.DriveAgingCompareError, "Drive Aging Compare Error." },
            { DriveErrorCodeEnum.DriveAgingSetCDSpeedError, "Drive Aging SetCDSpeed Error." },
            { DriveErrorCodeEnum.DriveAgingAccessTimeError, "Drive Aging AccessTime Error." },
            { DriveErrorCodeEnum.DriveAgingTimeOutError, "Drive Aging TimeOut Error." },
        };

        /// <summary>
        /// エラービットオフ設定値
        /// </summary>
        private const uint AgingErrorCodeSignedMask = 0xF0000000;

        /// <summary>
        /// エラービットオン設定値
        /// </summary>
        private const uint AgingErrorCodeSignedData = 0x90000000;

        /// <summary>
        /// エラー詳細ビットオフ設定値
        /// </summary>
        private const uint AgingErrorCodeDetailMask = 0x0FFFFFFF;

        /// <summary>
        /// ディスクの種類
        /// </summary>
        public enum DiscMedia
        {
            /// <summary>
            /// Members carry no explicit values, so each number is its position: NotSupported is 0
            /// and BdRom_Sl is 1. Inserting, removing or reordering a member renumbers every member
            /// after it.
            /// </summary>
            NotSupported,
            BdRom_Sl,
            BdRom_Dl,
            BdRe_Sl,
            BdR_Sl,
            BdR_Dl,
            DvdRom_Single,
            DvdRom_Parallel,
            DvdPlusR_Dl,
            DvdRW_Sl,
            CdRom_YhdS50,
            CdRw,
            /// <summary>
            /// Reserved12 to Reserved15 hold the numbers 12 to 15. Their names matching their
            /// positions is a quick check that nothing above them has shifted.
            /// </summary>
            Reserved12,
            Reserved13,
            Reserved14,
            Reserved15,
            /// <summary>
            /// Tdr820Tdr840_Sced00006_DvdRom is 16, and the count continues by one per line up to
            /// Ps2_CdRom_Ptpx10020 at 30.
            /// </summary>
            Tdr820Tdr840_Sced00006_DvdRom,
            Scec00004,
            Scec00004_BdPnOnly,
            Ptpx97037,
            Hlxr4018_DvdRom_Single,
            Hlxr4019_DvdRom_Para,
            Hlxr4020_DvdRom_Opo,
            /// <summary>
            /// BdRom_Single_23g25g is 23, which follows from its position after the three Hlxr
            /// entries at 20, 21 and 22.
            /// </summary>
            BdRom_Single_23g25g,
            BdRom_Dual_50g,
            BdRom_Dual_46g,
            BdRe_Single_23g25g,
            BdRe_Dual_50g,
            BdRe_Dual_46g,
            Ps2_DvdRom_Single_Ptpx15001,
            Ps2_CdRom_Ptpx10020,
            /// <summary>
            /// Reserved31 takes the number 31 in its own name, so the next member, BdRom_Dl_50gb,
            /// lands on 32.
            /// </summary>
            Reserved31,
            BdRom_Dl_50gb,
            BdRom_Dl_66gb,
            BdRom_Tl_100gb,
            BdR_Tl_100gb,
            BdR_Ql_128gb,
            BdRe_Tl_100gb,
            /// <summary>
            /// DiscMediaMax follows BdRe_Tl_100gb (37) and so equals 38, the number of members
            /// before it. A new media type added ahead of it raises this value by one.
            /// </summary>
            DiscMediaMax
        }

        /// <summary>
        /// エージングの方式
        /// </summary>
        public enum AgingType
        {
            /// <summary>
            /// 2点A/B読み出し
            /// </summary>
            TwoPointRead = 0,

            /// <summary>
            /// トリックプレイシーク
            /// </summary>
            TrickPlaySeek = 1,
        }

        /// <summary>
        /// ドライブ制御エラーコード
        /// </summary>
        public enum DriveErrorCodeEnum
        {
            /// <summary>
            /// MountDrive失敗
            /// </summary>
            MountError = 0x0EA00701,

            /// <summary>
            /// UnmountDrive失敗
            /// </summary>
            UnmourtError = 0x0EA00702,

            /// <summary>
            /// GetDspType失敗
            /// </summary>
            GetDspTypeError = 0x0EA00703,

            /// <summary>
            /// GetDriveGeneration失敗
            /// </summary>
            GetDriveGenerationError = 0x0EA00704,

            /// <summary>
            /// GetDriveSerial失敗
            /// </summary>
            GetDriveSerialError = 0x0EA00705,

            /// <summary>
            /// GetOpi失敗
            /// </summary>
            GetOpiError = 0x0EA00706,

            /// <summary>
            /// GetOpSerial失敗
            /// </summary>
            GetOpSerialError = 0x0EA00707,

            /// <summary>
            /// 非ファームデータエラー
            /// </summary>
            NonFirmwareDataError = 0x0EA00710,

            /// <summary>
            /// EMbootファーム更新失敗
            /// </summary>
            EmbootFirmwareUpdateError = 0x0EA00711,

            /// <summary>
            /// メインファーム更新失敗
            /// </summary>
            MainFirmwareUpdateError = 0x0EA00712,

            /// <summary>
            /// ドライブコマンドエラー
            /// </summary>
            AtapiCommandError = 0x0EA00720,

            /// <summary>
            /// GetDriveKeyRequestData要求失敗
            /// </summary>
            DriveKeyRequestDataError = 0x0EA00730,

            /// <summary>
            /// SetDriveKey要求失敗
            /// </summary>
            SetDriveKeyError = 0x0EA00731,

            /// <summary>
            /// Drive状態取得失敗
            /// </summary>
            GetDriveConditionError = 0x0EA00740,

            /// <summary>
            /// Drive状態取得要求失敗
            /// </summary>
            BeforeGetDriveConditionError = 0x0EA00741,

            /// <summary>
            /// GetIop取得失敗
            /// </summary>
            GetDriveGetIopError = 0x0EA00742,

            /// <summary>
            /// GetIopBdEx2取得失敗
            /// </summary>
            GetDriveGetIopBdEx2Error = 0x0EA00743,

            /// <summary>
            /// GetVop取得失敗
            /// </summary>
            GetDriveGetVopError = 0x0EA00744,

            /// <summary>
            /// GetVopBdEx2取得失敗
            /// </summary>
            GetDriveGetVopBdEx2Error = 0x0EA00745,

            /// <summary>
            /// Drive Aging失敗
            /// </summary>
            DriveAgingError = 0x0EA00750,

            /// <summary>
            /// Drive Aging読み出しNG
            /// </summary>
            DriveAgingReadError = 0x0EA00751,

            /// <summary>
            /// DriveシークMaximum/Average/Minimum Over
            /// </summary>
            DriveAccessTimeOverError = 0x0EA00752,

            /// <summary>
            /// Drive Agingデータ比較NG
            /// </summary>
            DriveAgingCompareError = 0x0EA00755,

            /// <summary>
            /// Drive CDスピード設定NG
            /// </summary>
            DriveAgingSetCDSpeedError = 0x0EA00756,

            /// <summary>
            /// Drive アクセス時間取得NG
            /// </summary>
            DriveAgingAccessTimeError = 0x0EA00757,

            /// <summary>
            /// タイムアウトエラー
            /// </summary>
            DriveAgingTimeOutError = 0x0EA00758,
        }

        /// <summary>
        /// DiagIfクラスのイニシャライズメソッド
        /// </summary>
        /// <param name="diagCommand">DiagCommandクラス(インスタンス)</param>
        public DiagIf(DiagCommand diagCommand)
        {
            // The DiagCommand is stored once and passed to every per-call command object this
            // class creates. It is not null-checked here, so a null only surfaces when a command
            // uses it.
            this.diagCommand = diagCommand;
        }

        #region Connect()

        /// <summary>
        /// 接続処理
        /// </summary>
        /// <returns>状態を通知する</returns>
        public async Task Connect()
        {
            // The DiagCommon constructor runs before the try, so an exception thrown while
            // building it escapes without being wrapped in JigCustomException.
            DiagCommon diagCommon = new DiagCommon(this.diagCommand); // DiagCommon
            // Connect hands LoopConnect empty request and response holders and writes no
            // DriveCmdLog entries, unlike the command methods further down.
            try
            {
                // 要求電文作成に必要なデータ(空のデータ)
                NonRequestData nonRequestData = new NonRequestData();

                // 応答電文作成に必要なデータ(空のデータ)
                NonResponseData nonResponseData = new NonResponseData();

                // 接続
                await diagCommon.LoopConnect(nonRequestData, nonResponseData);
            }
            catch (JigCustomException jigCustomException)
            {
                // A JigCustomException is rethrown with a bare throw, which keeps its original
                // stack trace. The catch variable itself is never read.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception from LoopConnect is wrapped, so callers of this class need
                // to catch only JigCustomException.
                throw new JigCustomException(e);
            }
            finally
            {
                // Nulling the local only drops this method's reference; nothing is disposed. The
                // finally runs on both the success and the failure path.
                diagCommon = null;
            }
        }

        #endregion

        #region Disconnect()

        /// <summary>
        /// Diag切断処理の非同期メソッド
        /// </summary>
        /// <returns>タスク</returns>
        public async Task Disconnect()
        {
            // A new DiagCommon is made for this call rather than reusing the one from Connect.
            // Anything that must carry over between connecting and disconnecting therefore lives
            // in the shared DiagCommand, not in this object.
            DiagCommon diagCommon = new DiagCommon(this.diagCommand); // DiagCommon
            // Like Connect, Disconnect sends empty holders and writes no DriveCmdLog request or
            // response entry.
            try
            {
                // 要求電文作成に必要なデータ
                NonRequestData nonRequestData = new NonRequestData();

                // 応答結果
                NonResponseData nonResponseData = new NonResponseData();

                // 切断
                await diagCommon.Disconnect(nonRequestData, nonResponseData);
            }
            catch (JigCustomException jigCustomException)
            {
                // An already-wrapped exception passes through unchanged, with its stack trace
                // intact.
                throw;
            }
            catch (Exception e)
            {
                // Other failures from the disconnect are wrapped into JigCustomException.
                throw new JigCustomException(e);
            }
            finally
            {
                // Clearing the local has no effect beyond releasing the reference. The DiagCommon
                // is not disposed.
                diagCommon = null;
            }
        }

        #endregion

        #region GetInformationInAdvance()

        /// <summary>
        /// Drive検査Diag事前情報取得処理の非同期メソッド
        /// </summary>
        /// <returns>タスク</returns>
        public async Task GetInformationInAdvance()
        {
            // The command object is built outside the try, so its constructor's exceptions are not
            // converted to JigCustomException.
            GetInformationInAdvance getInformationInAdvance = new GetInformationInAdvance(this.diagCommand); // GetInformationInAdvance
            // The result of InformationInAdvanceInternal is used only for the response log entry
            // and is not returned. Callers get a plain Task that completes or throws.
            try
            {
                // 要求電文(コマンド版数)
                RequestData request = new RequestData
                {
                    CommandVersion = GetInformationInAdvanceVersion.Data,
                };

                // 応答電文(判定)
                ResponseData response = new ResponseData
                {
                    Judge = "finished",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(getInformationInAdvance.GetType().Name, request);

                // 事前情報取得
                var responseParameter = await getInformationInAdvance.InformationInAdvanceInternal(request, response);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(responseParameter);
            }
            catch (JigCustomException jigCustomException)
            {
                // An error already raised as JigCustomException keeps its identity and stack.
                throw;
            }
            catch (Exception e)
            {
                // Everything else is wrapped, including failures inside the DriveCmdLog calls in
                // the try.
                throw new JigCustomException(e);
            }
            finally
            {
                // Only the local reference is released; no cleanup call is made on the command
                // object.
                getInformationInAdvance = null;
            }
        }

        #endregion

        #region ShutdownSystem()

        /// <summary>
        /// Drive検査Diagシステムシャットダウン処理の非同期メソッド
        /// </summary>
        /// <param name="request">要求メッセージデータ</param>
        /// <returns>タスク</returns>
        public async Task ShutdownSystem(ShutdownSystemRequestData request)
        {
            // This ShutdownSystem local is the command class of the same name, not this method.
            // The name inside the method body refers to the type in the constructor call.
            ShutdownSystem shutdownSystem = new ShutdownSystem(this.diagCommand); // ShutdownSystem
            // If request is null, reading request.Depth throws a NullReferenceException inside the
            // try, which reaches the caller wrapped as JigCustomException. Depth and Mode are
            // copied as nullable values, null included.
            try
            {
                // 要求電文(コマンド版数, 深さ, モード)
                RequestData requestData = new RequestData
                {
                    CommandVersion = ShutdownSystemVersion.Data,
                    Depth = request.Depth,
                    Mode = request.Mode,
                };

                // 応答電文(判定)
                ResponseData response = new ResponseData
                {
                    Judge = "finished",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(shutdownSystem.GetType().Name, requestData);

                // 実行
                await shutdownSystem.RequestAndResponse(requestData, response);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(string.Empty);
            }
            catch (JigCustomException jigCustomException)
            {
                // A failure already of the custom type is rethrown as is.
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions from building, logging or sending the shutdown request are
                // wrapped.
                throw new JigCustomException(e);
            }
            finally
            {
                // Releasing the reference is the only cleanup; the finally runs whether the
                // shutdown succeeded or not.
                shutdownSystem = null;
            }
        }

        /// <summary>
        /// システムシャットダウン 要求値
        /// </summary>
        public class ShutdownSystemRequestData
        {
            /// <summary>
            /// 深さ
            /// </summary>
            public uint? Depth { get; set; }

            /// <summary>
            /// モード
            /// </summary>
            public uint? Mode { get; set; }
        }

        #endregion

        #region MountDrive()

        /// <summary>
        /// Drive検査Diagドライブ準備処理の非同期メソッド
        /// </summary>
        /// <returns>タスク</returns>
        public async Task MountDrive()
        {
            // DiagクラスのMountDriveインスタンス生成
            MountDrive mountDrive = new MountDrive(this.diagCommand);
            // The request carries only the command version. The order is request log, then awaited
            // mount, then an empty response log, so a failed mount leaves a request entry with no
            // matching response entry.
            try
            {
                // 要求電文(コマンド版数)
                RequestData requestData = new RequestData
                {
                    CommandVersion = MountDriveVersion.Data,
                };

                // 応答電文(判定)
                ResponseData response = new ResponseData
                {
                    Judge = "finished",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(mountDrive.GetType().Name, requestData);

                // ドライブ準備
                await mountDrive.RequestAndResponse(requestData, response);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(string.Empty);
            }
            catch (JigCustomException jigCustomException)
            {
                // A JigCustomException from the mount passes straight through.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is wrapped so the mount failure is reported in the uniform
                // exception type.
                throw new JigCustomException(e);
            }
            finally
            {
                // Only the local reference is dropped here.
                mountDrive = null;
            }
        }

        #endregion

        #region UnmountDrive()

        /// <summary>
        /// Drive検査Diagドライブ取り外し準備処理の非同期メソッド
        /// </summary>
        /// <returns>タスク</returns>
        public async Task UnmountDrive()
        {
            // The constructor call sits outside the try, so its exceptions are not wrapped.
            UnmountDrive unmountDrive = new UnmountDrive(this.diagCommand); // UnmountDrive
            // Unmount mirrors MountDrive: only the version is sent, the expected judge is
            // finished, and an empty string is logged as the response once the command completes.
            try
            {
                // 要求電文(コマンド版数)
                RequestData requestData = new RequestData
                {
                    CommandVersion = UnmountDriveVersion.Data,
                };

                // 応答電文(判定)
                ResponseData response = new ResponseData
                {
                    Judge = "finished",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(unmountDrive.GetType().Name, requestData);

                // ドライブ取り外し準備
                await unmountDrive.RequestAndResponse(requestData, response);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(string.Empty);
            }
            catch (JigCustomException jigCustomException)
            {
                // An existing JigCustomException is passed on unchanged.
                throw;
            }
            catch (Exception e)
            {
                // Other failures are wrapped into JigCustomException.
                throw new JigCustomException(e);
            }
            finally
            {
                // Nulling the local releases the reference; nothing else is cleaned up.
                unmountDrive = null;
            }
        }

        #endregion

        #region TransportDriveAtapiCommand()

        /// <summary>
        /// ドライブATAPIコマンドを転送。ATAPIを直接調査したい場合に使用する。
        /// </summary>
        /// <param name="request">要求値</param>
        /// <returns>応答値</returns>
        public async Task<DriveAtapiCommandResponseData> TransportDriveAtapiCommand(DriveAtapiCommandRequestData request)
        {
            // Neither TransportDriveAtapiCommand overload writes DriveCmdLog request or response
            // entries, unlike most other command methods here.
            TransportDriveAtapiCommand transportDriveAtapiCommand = new TransportDriveAtapiCommand(this.diagCommand);
            // The command bytes are always converted with ToByteString. TransferData stays null
            // when the caller left it null and is converted only when present, so an inbound
            // command can omit it.
            try
            {
                // コマンドデータ作成
                var requestData = new TransportDriveAtapiCommandRequestData
                {
                    CommandVersion = TransportDriveAtapiCommandVerson.Data,
                    AtapiProtocol = request.AtapiProtocol,
                    AtapiCommand = request.AtapiCommand.ToByteString(),
                    AllocationLength = request.AllocationLength,
                    TransferData = request.TransferData == null ? null : request.TransferData.ToByteString(),
                };

                // This overload always expects the finished judge. The overload below lets the
                // caller choose the Judge value.
                var response = new ResponseData
                {
                    Judge = "finished",
                };

                // The internal call returns the parsed reply whose fields are copied into the
                // public response type below.
                var result = await transportDriveAtapiCommand.TransportDriveAtapiCommandInternal(requestData, response);

                // This overload copies allocation length, transfer data and the three sense values
                // but leaves Status unset, so Status is null in its result.
                var responseData = new DriveAtapiCommandResponseData
                {
                    AllocationLength = result.AllocationLength,
                    TransferData = result.TransferData,
                    SenseKey = result.SenseKey,
                    Asc = result.Asc,
                    Ascq = result.Ascq,
                };

                // The caller should check IsExistSenseCode before reading SenseCodeMessage,
                // because the message unwraps all three sense values.
                return responseData;
            }
            catch (JigCustomException jigCustomException)
            {
                // A JigCustomException from the transport is rethrown with its stack intact.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception, including one thrown by ToByteString during request
                // building, is wrapped.
                throw new JigCustomException(e);
            }
            finally
            {
                // The finally only clears the local after the return value has been produced or an
                // exception has been raised.
                transportDriveAtapiCommand = null;
            }
        }

        /// <summary>
        /// ドライブATAPIコマンドを転送。ATAPIを直接調査したい場合に使用する。
        /// </summary>
        /// <param name="request">要求値</param>
        /// <param name="response">応答値</param>
        /// <returns>応答値</returns>
        public async Task<DriveAtapiCommandResponseData> TransportDriveAtapiCommand(DriveAtapiCommandRequestData request, ResponseData response)
        {
            // This overload differs from the one above in two ways: the judge comes from the
            // caller, and Status is copied into the result.
            TransportDriveAtapiCommand transportDriveAtapiCommand = new TransportDriveAtapiCommand(this.diagCommand);
            // The request is built the same way as in the first overload. A null AtapiCommand goes
            // through ToByteString just as a non-null one does.
            try
            {
                // コマンドデータ作成
                var requestData = new TransportDriveAtapiCommandRequestData
                {
                    CommandVersion = TransportDriveAtapiCommandVerson.Data,
                    AtapiProtocol = request.AtapiProtocol,
                    AtapiCommand = request.AtapiCommand.ToByteString(),
                    AllocationLength = request.AllocationLength,
                    TransferData = request.TransferData == null ? null : request.TransferData.ToByteString(),
                };

                // Only Judge is copied out of the caller's ResponseData into a new instance, so
                // the object passed down to the command is never the caller's own.
                var judgeData = new ResponseData
                {
                    Judge = response.Judge,
                };

                // The command is run with the caller-chosen judge.
                var result = await transportDriveAtapiCommand.TransportDriveAtapiCommandInternal(requestData, judgeData);

                // All six reply fields are copied here, Status included.
                var responseData = new DriveAtapiCommandResponseData
                {
                    AllocationLength = result.AllocationLength,
                    TransferData = result.TransferData,
                    SenseKey = result.SenseKey,
                    Asc = result.Asc,
                    Ascq = result.Ascq,
                    Status = result.Status,
                };

                // Returns the mapped reply; the raw result object is not exposed to the caller.
                return responseData;
            }
            catch (JigCustomException jigCustomException)
            {
                // An already-custom exception passes through.
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are wrapped before leaving this method.
                throw new JigCustomException(e);
            }
            finally
            {
                // Releasing the local is the only cleanup performed.
                transportDriveAtapiCommand = null;
            }
        }

        /// <summary>
        /// ドライブATAPIコマンド転送 要求値
        /// </summary>
        public class DriveAtapiCommandRequestData
        {
            /// <summary>
            /// ATAPIプロトコル
            /// </summary>
            public int? AtapiProtocol { get; set; }

            /// <summary>
            /// ATAPIコマンド
            /// </summary>
            public byte[] AtapiCommand { get; set; }

            /// <summary>
            /// 要求データ割り当て長
            /// </summary>
            public uint? AllocationLength { get; set; }

            /// <summary>
            /// アウトバウンド時 (0を指定した場合は省略可)
            /// 書込みバッファデータ
            /// </summary>
            public byte[] TransferData { get; set; }
        }

        /// <summary>
        /// ドライブATAPIコマンド転送 応答値
        /// </summary>
        public class DriveAtapiCommandResponseData
        {
            /// <summary>
            /// インバウンド時 (0を指定した場合は省略可)
            /// 要求データ割り当て長
            /// Sdat Storeフィールド
            /// </summary>
            public uint? AllocationLength { get; set; }

            /// <summary>
            /// Sdat Storeフィールド
            /// 読出しバッファデータ
            /// </summary>
            public byte[] TransferData { get; set; }

            /// <summary>
            /// Sense Abortフィールド
            /// センスデータ
            /// </summary>
            public uint? SenseKey { get; set; }

            /// <summary>
            /// Sense Abortフィールド
            /// センスデータ
            /// </summary>
            public uint? Asc { get; set; }

            /// <summary>
            /// Sense Abortフィールド
            /// センスデータ
            /// </summary>
            public uint? Ascq { get; set; }

            /// <summary>
            /// Sense Abortフィールド
            /// ステータスデータ文字列
            /// </summary>
            public string Status { get; set; }

            /// <summary>
            /// センスデータ取得
            /// </summary>
            public bool IsExistSenseCode => this.SenseKey.HasValue && this.Asc.HasValue && this.Ascq.HasValue;

            /// <summary>
            /// センスデータ文字列
            /// </summary>
            public string SenseCodeMessage => $"SenseKey : {this.SenseKey.Value.ToString("X2")} / Asc : {this.Asc.Value.ToString("X2")} / Ascq : {this.Ascq.Value.ToString("X2")}";
        }
        #endregion

        #region UpdateDriveFirmware()

        /// <summary>
        /// Driveファームウェア書込み処理の非同期メソッド
        /// </summary>
        /// <param name="request">ファームウェア情報</param>
        /// <returns>タスク</returns>
        public async Task<UpdateDriveFirmwareResponseData> UpdateDriveFirmware(UpdateDriveFirmwareRequestData request)
        {
            // The command object is created before the try, so its constructor exceptions escape
            // unwrapped.
            UpdateDriveFirmware updateDriveFirmware = new UpdateDriveFirmware(this.diagCommand);
            // Each firmware path is added to the request only when it is neither null nor empty;
            // otherwise that file field is left unset. If both are empty, the request carries only
            // the command version.
            try
            {
                // 要求電文パラメータ設定(コマンド版数)
                RequestData requestData = new RequestData
                {
                    CommandVersion = UpdateDriveFirmwareVersion.Data,
                };

                // EMbootファームウェアパスが設定されている場合
                if (!string.IsNullOrEmpty(request.EmBootFirmware))
                {
                    // Only reached for a non-empty EM boot path; the path string is passed through
                    // unchanged.
                    requestData.EmBootFirmwareFile = request.EmBootFirmware;
                }

                // メインファームウェアパスが設定されている場合
                if (!string.IsNullOrEmpty(request.MainFirmware))
                {
                    // Only reached for a non-empty main firmware path, and independent of the EM
                    // boot path, so either or both can be sent.
                    requestData.MainFirmwareFile = request.MainFirmware;
                }

                // 応答電文(判定)
                ResponseData response = new ResponseData
                {
                    Judge = "finished",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(updateDriveFirmware.GetType().Name, requestData);

                // ファームウェア更新実行
                UpdateDriveFirmware.ResponseMsgPackCmdBlockForInternalCommand responseParameter = await updateDriveFirmware.RequestAndResponseInternal(requestData, response);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(responseParameter);

                // The sense values and Status come from the reply's Parameter block, while
                // ErrorCode comes from the outer response block. Parameter is read without a null
                // check, so a reply lacking it raises inside the try and is wrapped.
                var responseData = new UpdateDriveFirmwareResponseData()
                {
                    SenseKey = responseParameter.Parameter.SenseKey,
                    Asc = responseParameter.Parameter.Asc,
                    Ascq = responseParameter.Parameter.Ascq,
                    Status = responseParameter.Parameter.Status,
                    ErrorCode = responseParameter.ErrorCode,
                };

                // The firmware result is returned after the response has already been logged.
                return responseData;
            }
            catch (JigCustomException jigCustomException)
            {
                // A JigCustomException from the update is rethrown unchanged.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure during the update is wrapped.
                throw new JigCustomException(e);
            }
            finally
            {
                // Only the local reference is cleared.
                updateDriveFirmware = null;
            }
        }

        /// <summary>
        /// Driveファームウェア書込み処理の非同期メソッド
        /// 判定指定可能版
        /// </summary>
        /// <param name="request">ファームウェア情報</param>
        /// <param name="response">判定指定</param>
        /// <returns>タスク</returns>
        public async Task<UpdateDriveFirmwareResponseData> UpdateDriveFirmware(UpdateDriveFirmwareRequestData request, ResponseData response)
        {
            // This overload builds the request exactly like the one above; the only difference is
            // that the Judge value comes from the caller.
            UpdateDriveFirmware updateDriveFirmware = new UpdateDriveFirmware(this.diagCommand);
            // Empty or null paths are skipped here in the same way as in the single-argument
            // overload.
            try
            {
                // 要求電文パラメータ設定(コマンド版数)
                RequestData requestData = new RequestData
                {
                    CommandVersion = UpdateDriveFirmwareVersion.Data,
                };

                // EMbootファームウェアパスが設定されている場合
                if (!string.IsNullOrEmpty(request.EmBootFirmware))
                {
                    // The non-empty EM boot path is copied as given.
                    requestData.EmBootFirmwareFile = request.EmBootFirmware;
                }

                // メインファームウェアパスが設定されている場合
                if (!string.IsNullOrEmpty(request.MainFirmware))
                {
                    // The non-empty main path is copied as given.
                    requestData.MainFirmwareFile = request.MainFirmware;
                }

                // 応答電文(判定)
                ResponseData responseData = new ResponseData
                {
                    Judge = response.Judge,
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(updateDriveFirmware.GetType().Name, requestData);

                // ファームウェア更新実行
                UpdateDriveFirmware.ResponseMsgPackCmdBlockForInternalCommand responseParameter = await updateDriveFirmware.RequestAndResponseInternal(requestData, responseData);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(responseParameter);

                // The same field mapping as the other overload: sense and Status from Parameter,
                // ErrorCode from the outer block.
                var result = new UpdateDriveFirmwareResponseData()
                {
                    SenseKey = responseParameter.Parameter.SenseKey,
                    Asc = responseParameter.Parameter.Asc,
                    Ascq = responseParameter.Parameter.Ascq,
                    Status = responseParameter.Parameter.Status,
                    ErrorCode = responseParameter.ErrorCode,
                };

                // Returns the mapped result.
                return result;
            }
            catch (JigCustomException jigCustomException)
            {
                // A custom exception is passed through.
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are wrapped.
                throw new JigCustomException(e);
            }
            finally
            {
                // The finally drops the reference whether or not the update threw.
                updateDriveFirmware = null;
            }
        }

        /// <summary>
        /// Driveファームウェア書込み 要求値
        /// </summary>
        public class UpdateDriveFirmwareRequestData
        {
            /// <summary>
            /// EmBootファームウェアフルパス
            /// </summary>
            public string EmBootFirmware { get; set; }

            /// <summary>
            /// メインファームウェアフルパス
            /// </summary>
            public string MainFirmware { get; set; }
        }

        /// <summary>
        /// Driveファームウェア書込み 応答値
        /// </summary>
        public class UpdateDriveFirmwareResponseData
        {
            /// <summary>
            /// Sense Abortフィールド
            /// センスデータ
            /// </summary>
            public uint? SenseKey { get; set; }

            /// <summary>
            /// Sense Abortフィールド
            /// センスデータ
            /// </summary>
            public uint? Asc { get; set; }

            /// <summary>
            /// Sense Abortフィールド
            /// センスデータ
            /// </summary>
            public uint? Ascq { get; set; }

            /// <summary>
            /// Sense Abortフィールド
            /// ステータスデータ文字列
            /// </summary>
            public string Status { get; set; }

            /// <summary>
            /// Drive制御エラーコード
            /// </summary>
            public int? ErrorCode { get; set; }
        }

        #endregion

        #region ChangeHardwareConditionFanDuty()

        /// <summary>
        /// ハードウェア状態変更処理(ファンのみ）の非同期メソッド
        /// 応答結果は、記録しない(JigComDrive実行)
        /// </summary>
        /// <param name="request">ファン設定</param>
        /// <returns>タスク</returns>
        public async Task ChangeHardwareConditionFanDuty(RequestFanDuty request)
        {
            // Unlike the other command methods, the command object is created inside this try with
            // no finally, so its constructor failures are wrapped too. The buzzer is always sent
            // as 0. FanDuty is parsed from text: "50" becomes 50, while a non-numeric, negative or
            // null string makes uint.Parse throw, and that exception reaches the caller wrapped as
            // JigCustomException.
            try
            {
                // ハードウェアIFクラス初期化
                ChangeHardwareSettings changeHardwareSettings = new ChangeHardwareSettings(this.diagCommand);

                // ブザーはOFF指定
                uint buzzer = 0;

                // 要求電文作成
                ChangeHardwareSettingsRequestData changeHardwareSettingsRequestData = new ChangeHardwareSettingsRequestData()
                {
                    CommandVersion = GetInformationInAdvanceVersion.Data,
                    FanControlMode = request.FanControlMode,
                    FanDuty = uint.Parse(request.FanDuty),
                    Buzzer = buzzer,
                };

                // 応答電文(判定)
                ResponseData response = new ResponseData
                {
                    Judge = "finished",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(changeHardwareSettings.GetType().Name, changeHardwareSettingsRequestData);

                // 送受信
                await changeHardwareSettings.ChangeHardwareSettingsRequestAndResponse(changeHardwareSettingsRequestData, response);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(string.Empty);
            }
            catch (JigCustomException jigCustomException)
            {
                // A custom exception from the send is rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Parse failures and other exceptions from building or sending the request are
                // wrapped here.
                throw new JigCustomException(ex);
            }
        }

        #endregion

        #region GetHardwareCondition()

        /// <summary>
        ///  ハードウェア状態取得処理の非同期メソッド
        /// </summary>
        /// <returns>タスク</returns>
        public async Task<GetHardwareConditionResponseData> GetHardwareCondition()
        {
            // The command object is built outside the try. The response holder below is spelled
            // with its full namespace because DiagIf's own nested GetHardwareConditionResponseData
            // has the same name and would otherwise be chosen.
            GetHardwareCondition hardwareCondition = new GetHardwareCondition(this.diagCommand);
            // The request sends only a command version, and the expected judge is finished.
            try
            {
                // 要求電文
                GetHardwareConditionRequestData request = new GetHardwareConditionRequestData()
                {
                    CommandVersion = GetInformationInAdvanceVersion.Data,
                };

                // 応答電文(判定)
                LanteVo.Common.JigJsonDiag.GetHardwareConditionResponseData response = new LanteVo.Common.JigJsonDiag.GetHardwareConditionResponseData()
                {
                    Judge = "finished",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(hardwareCondition.GetType().Name, request);

                // 送受信
                var responseParameter = await hardwareCondition.GetHardwareConditionInternal(request, response);

                // The three local sensor readings, the SoC temperature, the fan control mode and
                // the current duty are copied into the nested public type. The temperatures and
                // the mode stay strings, exactly as returned.
                var responseData = new GetHardwareConditionResponseData()
                {
                    MainSocTemperature = responseParameter.MainSocTemperature,
                    LocalSensor1Temperature = responseParameter.LocalSensor1Temperature,
                    LocalSensor2Temperature = responseParameter.LocalSensor2Temperature,
                    LocalSensor3Temperature = responseParameter.LocalSensor3Temperature,
                    FanControlMode = responseParameter.FanControlMode,
                    CurrentFanDuty = responseParameter.CurrentFanDuty,
                };

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(responseParameter);
                // The response is logged before this return, so a logging failure prevents the
                // mapped data from being returned and surfaces as an exception.
                return responseData;
            }
            catch (JigCustomException)
            {
                // The catch declares no variable and simply rethrows the custom exception.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is wrapped into JigCustomException.
                throw new JigCustomException(e);
            }
            finally
            {
                // Clearing the local is the only cleanup.
                hardwareCondition = null;
            }
        }

        /// <summary>
        /// ハードウェア状態取得 応答値
        /// </summary>
        public class GetHardwareConditionResponseData
        {
            /// <summary>
            /// MainSoc温度
            /// </summary>
            public string MainSocTemperature { get; set; }

            /// <summary>
            /// 回路温度1
            /// </summary>
            public string LocalSensor1Temperature { get; set; }

            /// <summary>
            /// 回路温度2
            /// </summary>
            public string LocalSensor2Temperature { get; set; }

            /// <summary>
            /// 回路温度3
            /// </summary>
            public string LocalSensor3Temperature { get; set; }

            /// <summary>
            /// ファーン制御モード
            /// </summary>
            public string FanControlMode { get; set; }

            /// <summary>
            /// 現在のファーンDuty比
            /// </summary>
            public uint? CurrentFanDuty { get; set; }
        }
        #endregion

        #region GetDriveInformation()

        /// <summary>
        /// Driveファームウェアバージョン取得処理の非同期メソッド
        /// </summary>
        /// <returns>タスク</returns>
        public async Task<GetDriveInformationResponseData> GetDriveInformation()
        {
            // The command object is created outside the try.
            GetDriveInformation getDriveInformation = new GetDriveInformation(this.diagCommand);
            // The other plain calls pass only finished, but this one passes finished|error. The
            // code after the call then handles a reply that may carry a parameter block, a detail
            // error block, both or neither.
            try
            {
                // 要求電文(コマンド版数)
                RequestData request = new RequestData
                {
                    CommandVersion = GetDriveInformationVersion.Data,
                };

                // 応答電文(判定)
                ResponseData response = new ResponseData
                {
                    Judge = "finished|error",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(getDriveInformation.GetType().Name, request);

                // Drive情報取得
                GetDriveInformation.ResponseMsgPackCmdBlockForInternalCommand responseParameter = await getDriveInformation.GetDriveInformationInternal(request, response);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(responseParameter);

                // Both stay null unless the matching block is present in the reply, so a caller
                // can receive a result whose Parameter and DetailErrorCode are both null.
                GetDriveInformationResponseParameter driveInformation = null;
                GetDriveInformationResponseErrorCode diagErrorCode = null;

                // ドライブ固有情報設定
                if (responseParameter.Parameter != null)
                {
                    // シリアルナンバー
                    string driveSerial = string.Empty;

                    // ドライブ単体検査なら
                    if (JigConfigSetting.IsDriveSoloInspection)
                    {
                        // Drive情報画面に表示する制御ドライブのシリアルナンバー
                        driveSerial = responseParameter.Parameter.DriveSerial;
                    }

                    // DriveSerial is the reported serial only when
                    // JigConfigSetting.IsDriveSoloInspection is true; otherwise it is an empty
                    // string, never null. The firmware version, generation, Opid and OP serial are
                    // always copied when the block exists.
                    driveInformation = new GetDriveInformationResponseParameter
                    {
                        FwVersion = responseParameter.Parameter.FwVersion,
                        Generation = responseParameter.Parameter.Generation,
                        DriveSerial = driveSerial,
                        Opid = responseParameter.Parameter.Opid,
                        OpSerial = responseParameter.Parameter.OpSerial,
                    };
                }

                // The detail block holds integer codes for each field, not the field values. It is
                // mapped independently of the parameter block.
                if (responseParameter.DetailErrorCode != null)
                {
                    // ドライブ詳細情報設定
                    diagErrorCode = new GetDriveInformationResponseErrorCode
                    {
                        Generation = responseParameter.DetailErrorCode.Generation,
                        DriveSerial = responseParameter.DetailErrorCode.DriveSerial,
                        Opid = responseParameter.DetailErrorCode.Opid,
                        OpSerial = responseParameter.DetailErrorCode.OpSerial,
                        DspType = responseParameter.DetailErrorCode.DspType,
                    };
                }

                // The two results are combined as is; no check is made that at least one of them
                // is set.
                var responseData = new GetDriveInformationResponseData
                {
                    Parameter = driveInformation,
                    DetailErrorCode = diagErrorCode,
                };

                // The returned object is always non-null, even when both inner parts are null.
                return responseData;
            }
            catch (JigCustomException jigCustomException)
            {
                // A JigCustomException is rethrown unchanged.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is wrapped.
                throw new JigCustomException(e);
            }
            finally
            {
                // The local reference is dropped in every case.
                getDriveInformation = null;
            }
        }

        /// <summary>
        /// Driveファームウェアバージョン取得 応答値
        /// </summary>
        public class GetDriveInformationResponseData
        {
            /// <summary>
            /// 応答パラメータ
            /// </summary>
            public GetDriveInformationResponseParameter Parameter { get; set; }

            /// <summary>
            /// エラーコード取得時の応答パラメータ
            /// </summary>
            public GetDriveInformationResponseErrorCode DetailErrorCode { get; set; }
        }

        /// <summary>
        /// 応答パラメータ
        /// </summary>
        public class GetDriveInformationResponseParameter
        {
            /// <summary>
            /// ファームウェアバージョン
            /// </summary>
            public string FwVersion { get; set; }

            /// <summary>
            /// 世代番号
            /// </summary>
            public string Generation { get; set; }

            /// <summary>
            /// シリアルナンバー
            /// </summary>
            public string DriveSerial { get; set; }

            /// <summary>
            /// Opid
            /// </summary>
            public string Opid { get; set; }

            /// <summary>
            /// OPシリアルナンバー
            /// </summary>
            public string OpSerial { get; set; }
        }

        /// <summary>
        /// エラーコード取得時の応答パラメータ
        /// </summary>
        public class GetDriveInformationResponseErrorCode
        {
            /// <summary>
            /// 世代番号
            /// </summary>
            public int? Generation { get; set; }

            /// <summary>
            /// シリアルナンバー
            /// </summary>
            public int? DriveSerial { get; set; }

            /// <summary>
            /// Opid
            /// </summary>
            public int? Opid { get; set; }

            /// <summary>
            /// OPシリアルナンバー
            /// </summary>
            public int? OpSerial { get; set; }

            /// <summary>
            /// 種別
            /// </summary>
            public int? DspType { get; set; }
        }

        #endregion

        #region StartDriveAging()

        /// <summary>
        /// Driveエージング開始処理の非同期メソッド
        /// </summary>
        /// <param name="request">Driveエージング情報</param>
        /// <param name="response">判定指定</param>
        /// <returns>Driveエージング開始応答</returns>
        public async Task<StartDriveAgingResponseData> StartDriveAging(StartDriveAgingRequestData request, ResponseData response)
        {
            // Aging always takes the Judge from the caller. The command object is built before the
            // try, so constructor exceptions are not wrapped.
            StartDriveAging startDriveAging = new StartDriveAging(this.diagCommand);
            // The caller's CommandVersion is not read; StartDriveAgingVersion.Data is always sent.
            try
            {
                // The full namespace separates the message type from DiagIf's nested
                // StartDriveAgingRequestData of the same name. Every other aging setting is copied
                // through unchanged, nulls included.
                LanteVo.Common.JigJsonDiag.StartDriveAgingRequestData requestData = new LanteVo.Common.JigJsonDiag.StartDriveAgingRequestData
                {
                    CommandVersion = StartDriveAgingVersion.Data,
                    AgingType = request.AgingType,
                    MediaType = request.MediaType,
                    SpeedType = request.SpeedType,
                    Speed = request.Speed,
                    LbaA = request.LbaA,
                    LbaB = request.LbaB,
                    StartLba = request.StartLba,
                    LbaSpace = request.LbaSpace,
                    NumberOfTrials = request.NumberOfTrials,
                    AgingTimeout = request.AgingTimeout,
                    AccessLength = request.AccessLength,
                    MaxAccessTimeSpec = request.MaxAccessTimeSpec,
                    AverageAccessTimeSpec = request.AverageAccessTimeSpec,
                    Fua = request.Fua,
                    RetryThresholdTime = request.RetryThresholdTime,
                    SleepTimeBeforeRetry = request.SleepTimeBeforeRetry,
                };

                // Only the Judge value is carried over into a new ResponseData for the command.
                ResponseData responseData = new ResponseData
                {
                    Judge = response.Judge,
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(startDriveAging.GetType().Name, requestData);

                // Driveエージング開始実行
                StartDriveAging.ResponseMsgPackCmdBlockForInternalCommand responseParameter = await startDriveAging.StartDriveAgingInternal(requestData, responseData);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(responseParameter);

                // Parameter is always created, so callers never see a null Parameter.
                // DetailErrorCode is never set here and so stays null.
                var parameter = new StartDriveAgingResponseData()
                {
                    Parameter = new StartDriveAgingResponseParameter(),
                };

                // When the command returns null, the result keeps its empty Parameter with every
                // field null. When it returns a block, that block's Parameter is read without a
                // null check.
                if (responseParameter != null)
                {
                    // The sense values are the ones the doc comments call control errors; they are
                    // copied unchanged.
                    parameter.Parameter.SenseKey = responseParameter.Parameter.SenseKey;
                    parameter.Parameter.Asc = responseParameter.Parameter.Asc;
                    parameter.Parameter.Ascq = responseParameter.Parameter.Ascq;
                    // The A access times are copied as the drive reported them: average, then
                    // maximum, then minimum.
                    parameter.Parameter.AverageAccessTimeA = responseParameter.Parameter.AverageAccessTimeA;
                    parameter.Parameter.MaxAccessTimeA = responseParameter.Parameter.MaxAccessTimeA;
                    parameter.Parameter.MinAccessTimeA = responseParameter.Parameter.MinAccessTimeA;
                    // The B access times are copied in the same order as the A values.
                    parameter.Parameter.AverageAccessTimeB = responseParameter.Parameter.AverageAccessTimeB;
                    parameter.Parameter.MaxAccessTimeB = responseParameter.Parameter.MaxAccessTimeB;
                    parameter.Parameter.MinAccessTimeB = responseParameter.Parameter.MinAccessTimeB;
                    // The overall access times are copied the same way.
                    parameter.Parameter.AverageAccessTime = responseParameter.Parameter.AverageAccessTime;
                    parameter.Parameter.MaxAccessTime = responseParameter.Parameter.MaxAccessTime;
                    parameter.Parameter.MinAccessTime = responseParameter.Parameter.MinAccessTime;
                    // This trial count is the one returned by the drive, which is not necessarily
                    // the NumberOfTrials the caller asked for.
                    parameter.Parameter.NumberOfTrials = responseParameter.Parameter.NumberOfTrials;
                    parameter.Parameter.LastAccessLba = responseParameter.Parameter.LastAccessLba;
                    // The slowdown count and the retry flag are ints, not bool; the raw value is
                    // passed on.
                    parameter.Parameter.MaxSlowDownCount = responseParameter.Parameter.MaxSlowDownCount;
                    parameter.Parameter.IsRetried = responseParameter.Parameter.IsRetried;
                    // Both logs are byte arrays taken directly from the reply without parsing.
                    parameter.Parameter.SenseLogBeforeRetry = responseParameter.Parameter.SenseLogBeforeRetry;
                    parameter.Parameter.SeekTimeLog = responseParameter.Parameter.SeekTimeLog;
                    parameter.Parameter.Status = responseParameter.Parameter.Status;
                    // This is the drive-control error code from the Parameter block; it can be
                    // decoded with JudgeDiagErrorCode.
                    parameter.Parameter.ErrorCode = responseParameter.Parameter.ErrorCode;
                }

                // The result is returned after the response has been logged.
                return parameter;
            }
            catch (JigCustomException jigCustomException)
            {
                // A JigCustomException is passed through.
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are wrapped, including one raised while copying fields from a
                // block whose Parameter is null.
                throw new JigCustomException(e);
            }
            finally
            {
                // Only the local reference is cleared.
                startDriveAging = null;
            }
        }

        /// <summary>
        /// エージング要求メッセージデータ
        /// </summary>
        public class StartDriveAgingRequestData
        {
            /// <summary>
            /// 要求コマンド版数
            /// </summary>
            public uint? CommandVersion { get; set; }

            /// <summary>
            /// エージング制御種別
            /// </summary>
            public int? AgingType { get; set; }

            /// <summary>
            /// ディスクタイプ
            /// </summary>
            public int? MediaType { get; set; }

            /// <summary>
            /// 速度種別
            /// </summary>
            public int? SpeedType { get; set; }

            /// <summary>
            /// ドライブ回転指令値
            /// </summary>
            public uint? Speed { get; set; }

            /// <summary>
            /// A課アクセスアドレス
            /// </summary>
            public uint? LbaA { get; set; }

            /// <summary>
            /// B課アクセスアドレス
            /// </summary>
            public uint? LbaB { get; set; }

            /// <summary>
            /// Start Lba
            /// </summary>
            public uint? StartLba { get; set; }

            /// <summary>
            /// 間隔Lba[セクタ]
            /// </summary>
            public uint? LbaSpace { get; set; }

            /// <summary>
            /// トライ回数
            /// AccessTimeA/B/Full共通
            /// </summary>
            public uint? NumberOfTrials { get; set; }

            /// <summary>
            /// タイムアウト時間
            /// </summary>
            public uint? AgingTimeout { get; set; }

            /// <summary>
            /// 要求データ割り当て長[セクタ]
            /// </summary>
            public uint? AccessLength { get; set; }

            /// <summary>
            /// 最大シーク時間（Max）
            /// </summary>
            public uint? MaxAccessTimeSpec { get; set; }

            /// <summary>
            /// 平均シーク時間（Average）
            /// </summary>
            public uint? AverageAccessTimeSpec { get; set; }

            /// <summary>
            /// Fua指定
            /// </summary>
            public int? Fua { get; set; }

            /// <summary>
            /// リトライ閾値
            /// </summary>
            public uint? RetryThresholdTime { get; set; }

            /// <summary>
            /// リトライ前ウエイト時間
            /// </summary>
            public uint? SleepTimeBeforeRetry { get; set; }
        }

        /// <summary>
        /// エージング応答メッセージデータ
        /// </summary>
        public class StartDriveAgingResponseData
        {
            /// <summary>
            /// 応答パラメータ
            /// </summary>
            public StartDriveAgingResponseParameter Parameter { get; set; }

            /// <summary>
            /// 詳細エラーコード
            /// </summary>
            public StartDriveAgingResponseDetailErrorCode DetailErrorCode { get; set; }
        }

        /// <summary>
        /// エージング応答メッセージデータ(詳細エラーコードパラメータ部)
        /// </summary>
        public class StartDriveAgingResponseDetailErrorCode
        {
        }

        /// <summary>
        /// エージング応答メッセージデータ(応答パラメータ部)
        /// </summary>
        public class StartDriveAgingResponseParameter
        {
            /// <summary>
            /// Sense KEY. (制御系エラーとみなすもの)
            /// </summary>
            public uint? SenseKey { get; set; }

            /// <summary>
            /// Sense ASC. (制御系エラーとみなすもの)
            /// </summary>
            public uint? Asc { get; set; }

            /// <summary>
            /// Sense ASCQ. (制御系エラーとみなすもの)
            /// </summary>
            public uint? Ascq { get; set; }

            /// <summary>
            /// A課平均アクセス時間[ms]
            /// </summary>
            public uint? AverageAccessTimeA { get; set; }

            /// <summary>
            /// A課最大アクセス時間[ms]
            /// </summary>
            public uint? MaxAccessTimeA { get; set; }

            /// <summary>
            /// A課最小アクセス時間[ms]
            /// </summary>
            public uint? MinAccessTimeA { get; set; }

            /// <summary>
            /// B課平均アクセス時間[ms]
            /// </summary>
            public uint? AverageAccessTimeB { get; set; }

            /// <summary>
            /// B課最大アクセス時間[ms]
            /// </summary>
            public uint? MaxAccessTimeB { get; set; }

            /// <summary>
            /// B課最小アクセス時間[ms]
            /// </summary>
            public uint? MinAccessTimeB { get; set; }

            /// <summary>
            /// 平均アクセス時間[ms]
            /// </summary>
            public uint? AverageAccessTime { get; set; }

            /// <summary>
            /// 最大アクセス時間[ms]
            /// </summary>
            public uint? MaxAccessTime { get; set; }

            /// <summary>
            /// 最小アクセス時間[ms]
            /// </summary>
            public uint? MinAccessTime { get; set; }

            /// <summary>
            /// トライ回数
            /// </summary>
            public uint? NumberOfTrials { get; set; }

            /// <summary>
            /// 最終アクセスLBA
            /// </summary>
            public uint? LastAccessLba { get; set; }

            /// <summary>
            /// 回転数の最大低下回数
            /// </summary>
            public int? MaxSlowDownCount { get; set; }

            /// <summary>
            /// リトライ発生有無
            /// </summary>
            public int? IsRetried { get; set; }

            /// <summary>
            /// リトライ発生前センスコード
            /// </summary>
            public byte[] SenseLogBeforeRetry { get; set; }

            /// <summary>
            /// シーク時間情報
            /// </summary>
            public byte[] SeekTimeLog { get; set; }

            /// <summary>
            /// ステータスデータ文字列
            /// </summary>
            public string Status { get; set; }

            /// <summary>
            /// Drive制御エラーコード
            /// </summary>
            public int? ErrorCode { get; set; }
        }
        #endregion

        #region DInfoCheck()

        /// <summary>
        /// D管理情報チェック処理の非同期メソッド
        /// </summary>
        /// <param name="request">D管理情報チェック情報</param>
        /// <returns>D管理情報チェック応答</returns>
        public async Task<DInfoCheckResponseData> DInfoCheck(DInfoCheckRequestData request)
        {
            // The command object is built outside the try, so constructor failures are not
            // wrapped.
            DInfoCheck dInfoCheck = new DInfoCheck(this.diagCommand);
            // The caller's request has no version field; DInfoCheckVersion.Data is always sent.
            try
            {
                // The full namespace selects the message type over DiagIf's nested
                // DInfoCheckRequestData of the same name. Range is copied as a nullable ushort
                // along with the speed and address pairs.
                LanteVo.Common.JigJsonDiag.DInfoCheckRequestData requestData = new LanteVo.Common.JigJsonDiag.DInfoCheckRequestData()
                {
                    CommandVersion = DInfoCheckVersion.Data,
                    Disc = request.Disc,
                    TypeASpeed = request.TypeASpeed,
                    TypeAAddress = request.TypeAAddress,
                    TypeBSpeed = request.TypeBSpeed,
                    TypeBAddress = request.TypeBAddress,
                    TypeCandDSpeed = request.TypeCandDSpeed,
                    TypeCandDAddress = request.TypeCandDAddress,
                    Range = request.Range,
                };

                // Like GetDriveInformation, this check passes finished|error rather than the plain
                // finished used by most other calls.
                ResponseData responseData = new ResponseData
                {
                    Judge = "finished|error",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(dInfoCheck.GetType().Name, requestData);

                // D管理情報チェック実行
                var responseParameter = await dInfoCheck.DInfoCheckInternal(requestData, responseData);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(responseParameter);

                // Only the result bits and the error code are copied. For example, bit 0 set with
                // bit 1 clear in DInfoResult means the TypeA and AnotherA pair was compared and
                // judged NG.
                var parameter = new DInfoCheckResponseData
                {
                    DInfoResult = responseParameter.DInfoResult,
                    DInfoErrorCode = responseParameter.DInfoErrorCode,
                };

                // The mapped result is returned after the response has been logged.
                return parameter;
            }
            catch (JigCustomException jigCustomException)
            {
                // A custom exception passes through.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, including one from reading a null result, is wrapped.
                throw new JigCustomException(e);
            }
            finally
            {
                // The local reference is dropped.
                dInfoCheck = null;
            }
        }

        /// <summary>
        /// D管理情報チェック要求値
        /// </summary>
        public class DInfoCheckRequestData
        {
            /// <summary>
            /// ディスク情報
            /// </summary>
            public uint? Disc { get; set; }

            /// <summary>
            /// 比較対象TypeAスピード
            /// </summary>
            public uint? TypeASpeed { get; set; }

            /// <summary>
            /// 比較対象TypeAアドレス
            /// </summary>
            public uint? TypeAAddress { get; set; }

            /// <summary>
            /// 比較対象TypeBスピード
            /// </summary>
            public uint? TypeBSpeed { get; set; }

            /// <summary>
            /// 比較対象TypeBアドレス
            /// </summary>
            public uint? TypeBAddress { get; set; }

            /// <summary>
            /// 比較対象TypeC＆Dスピード
            /// </summary>
            public uint? TypeCandDSpeed { get; set; }

            /// <summary>
            /// 比較対象TypeC＆Dアドレス
            /// </summary>
            public uint? TypeCandDAddress { get; set; }

            /// <summary>
            /// 調査範囲
            /// </summary>
            public ushort? Range { get; set; }
        }

        /// <summary>
        /// D管理情報チェック応答値
        /// </summary>
        public class DInfoCheckResponseData
        {
            /// <summary>
            /// D管理情報調査結果
            /// Bit00 : TypeA,AnotherA 比較有無 0：無し  1：有り
            /// Bit01 : TypeA,AnotherA 比較結果 0：NG    1：OK
            /// Bit02 : TypeA,AnotherB 比較有無 0：無し  1:有り
            /// Bit03 : TypeA,AnotherB 比較結果 0：NG    1：OK
            /// Bit04 : TypeA,ProdD 比較有無 0：無し  1:有り
            /// Bit05 : TypeA,ProdD 比較結果 0：NG    1：OK
            /// Bit06 : TypeB,AnotherA 比較有無 0：無し  1：有り
            /// Bit07 : TypeB,AnotherA 比較結果 0：NG    1：OK
            /// Bit08 : TypeB,AnotherB 比較有無 0：無し  1:有り
            /// Bit09 : TypeB,AnotherB 比較結果 0：NG    1：OK
            /// Bit10 : TypeB,ProdD 比較有無 0：無し  1:有り
            /// Bit11 : TypeB,ProdD 比較結果 0：NG    1：OK
            /// Bit12 : ユーザデータ領域比較有無 0：無し  1:有り
            /// Bit13 : ユーザデータ領域比較結果 0：NG    1：OK
            /// Bit14-31：予備
            /// </summary>
            public byte[] DInfoResult { get; set; }

            /// <summary>
            /// D管理情報検査処理結果
            /// </summary>
            public uint? DInfoErrorCode { get; set; }
        }
        #endregion

        #region StoreDriveTraceabilityData()

        /// <summary>
        /// Toc情報記録処理の非同期メソッド
        /// </summary>
        /// <returns>タスク</returns>
        public async Task StoreDriveTraceabilityData(RequestData request)
        {
            // The command object is built before the try.
            StoreDriveTraceabilityData storeDriveTraceabilityData = new StoreDriveTraceabilityData(this.diagCommand);
            // The request argument is not read. A new RequestData carrying only the command
            // version is sent in its place.
            try
            {
                // The version constant is the only field set, so the stored data is not taken from
                // the caller.
                RequestData requestData = new RequestData
                {
                    CommandVersion = StoreDriveTraceabilityDataVersion.Data,
                };

                // 応答電文(判定)
                ResponseData responseData = new ResponseData
                {
                    Judge = "finished",
                };

                // Drive制御ログ出力(Diagコマンド要求)
                DriveCmdLog.Instance.WriteRequestDiagCommand(storeDriveTraceabilityData.GetType().Name, requestData);

                // 情報記録実行
                await storeDriveTraceabilityData.RequestAndResponse(requestData, responseData);

                // Drive制御ログ出力(Diagコマンド応答)
                DriveCmdLog.Instance.WriteResponseDiagCommand(string.Empty);
            }
            catch (JigCustomException jigCustomException)
            {
                // A JigCustomException from the store is rethrown.
                throw;
            }
            catch (Exception e)
            {
                // Other failures are wrapped.
                throw new JigCustomException(e);
            }
            finally
            {
                // The local reference is cleared on both paths.
                storeDriveTraceabilityData = null;
            }
        }

        #endregion

        #region 関連メソッド

        /// <summary>
        /// Diagエラーコードの判定
        /// </summary>
        /// <param name="errorCode">処理結果</param>
        /// <param name="judgeError">判定するエラーコード</param>
        /// <param name="errorMessage">エラーメッセージ</param>
        /// <returns>判定結果</returns>
        public bool JudgeDiagErrorCode(int errorCode, DriveErrorCodeEnum judgeError, out string errorMessage)
        {
            // The message starts empty. Any path that does not find a registered code therefore
            // returns an empty string rather than null.
            string message = string.Empty;

            // 以下の場合は、Diagエラーコード
            // - 戻り値:0x9nnnnnnn
            // - Diagエラーコード:0x0EA0nnnn
            uint unipErrorCode = (uint)errorCode & AgingErrorCodeSignedMask;
            // A Diag code has 9 in its top four bits. For example, errorCode 0x9EA00750 cast to
            // uint and masked with 0xF0000000 gives 0x90000000, which matches. Masking with
            // 0x0FFFFFFF then gives 0x0EA00750, which is DriveAgingError. A value such as
            // 0x0EA00750 itself has a top nibble of 0 and is not treated as a Diag code.
            if (unipErrorCode == AgingErrorCodeSignedData)
            {
                // Diagエラーコード
                DriveErrorCodeEnum diagTypeErrorCode = (DriveErrorCodeEnum)((int)errorCode & (int)AgingErrorCodeDetailMask);

                // Diagエラーコードが登録されているか？
                if (this.driveAgingErrorCode.ContainsKey(diagTypeErrorCode))
                {
                    // 詳細情報
                    message = this.driveAgingErrorCode[diagTypeErrorCode];

                    // 判定するエラーコードか？
                    if (diagTypeErrorCode == judgeError)
                    {
                        // Reached only when the decoded code is registered in the table and equals
                        // judgeError.
                        errorMessage = message;
                        // True means exactly this error; the message has already been set from the
                        // table.
                        return true;
                    }
                }
            }

            // Reached for a non-Diag code, an unregistered code, or a registered code that differs
            // from judgeError. In the last case the message still holds the decoded error's text,
            // so a caller can report it.
            errorMessage = message;
            // False here does not mean success; it only means the code was not judgeError.
            return false;
        }

        #endregion
    }
}
