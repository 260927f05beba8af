/*
 * Gives EMC commands two helpers: one joins request fields into a space-separated text packet, the
 * other streams an nvs file line by line through the shared EmcCommand, judging each reply before
 * the next line is sent.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonEmc;

namespace LanteVo.Command.Emc
{
    /// <summary>
    /// EMCコマンドの基底クラス
    /// </summary>
    abstract class EmcBase
    {
        // コンストラクタ
        public EmcBase( EmcCommand emc )
        {
            this.EmcCommand = emc;
        }

        protected EmcCommand EmcCommand { get; set; }

        /// <summary>
        /// 送信パケット作成 : command, behavior, address, size, data を空白区切りで並べる (空の項目は除く).
        /// </summary>
        protected string CreateRequestPacket( RequestData req )
        {
            // Null Data counts as empty; for example Command "CMD", Behavior null, Address "100",
            // Size "4" and no Data give "CMD 100 4".
            var items = new[] { req.Command, req.Behavior, req.Address, req.Size }.Concat( req.Data ?? Enumerable.Empty<string>() );
            return string.Join( " ", items.Where( s => !string.IsNullOrEmpty( s ) ) );
        }

        /// <summary>
        /// nvsファイルの各行(空行を除く)をEMCに送信し、行ごとにレスポンスを判定する.
        /// </summary>
        protected async Task NvsFileLoadAndEmcWriteRead( string nvsFilePath, string judge, string ngJudge )
        {
            // All lines are read before the first write, and lines holding only whitespace are
            // skipped.
            foreach ( var line in File.ReadAllLines( nvsFilePath ).Where( l => !string.IsNullOrWhiteSpace( l ) ) )
            {
                await this.EmcCommand.Write( line.Trim() );
                // Nothing is caught here, so a failing Read ends the loop and later lines are not
                // sent.
                await this.EmcCommand.Read( judge, ngJudge, 45000, 260000 );
            }
        }
    }
}
