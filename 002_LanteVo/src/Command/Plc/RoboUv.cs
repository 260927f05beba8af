using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPlc;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// Robo Uv Class
    /// </summary>
    internal class RoboUv : RoboTraceabilityBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RoboUv"/> class.
        /// </summary>
        /// <param name="plc">Instance of PlcCommand Class</param>
        public RoboUv(PlcCommand plc)
            : base(plc)
        {
        }

        /// <summary>Gets Lane Offset</summary>
        private int LaneOffset
        {
            get { return 100; }
        }

        /// <summary>Gets JigNumberForOffset</summary>
        private int JigNumberForOffset
        {
            // Maps the jig number to offset slot 1 or 2: even numbers give 1 and odd numbers give
            // 2, which selects this jig's lane block.
            get { return Convert.ToUInt16(JigFactoryIni.LineSettings.JigNumber) % 2 + 1; }
        }

        /// <summary>Gets KibanIdLength</summary>
        private int KibanIdLength
        {
            get { return 16; }
        }

        /// <summary>Gets HsIdLength</summary>
        private int HsIdLength
        {
            get { return 14; }
        }

        /// <summary>Gets TimeLength</summary>
        private int TimeLength
        {
            get { return 14; }
        }

        /// <summary>
        /// Wait In Data Write Done
        /// </summary>
        /// <param name="req">Non Request Data</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task WaitInDataWriteDone(NonRequestData req, NonResponseData res)
        {
            try
            {
                // UV触った時の設備IF
                await this.WaitOffset(ControlName.UvInDataWriteDone.ToString(), 1, 0, this.LaneOffset, this.JigNumberForOffset);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Read Kiban Id Or HS Id
        /// </summary>
        /// <param name="req">Non Request Data</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task ReadKibanIdOrHsId(NonRequestData req, NonResponseData res)
        {
            try
            {
                // A true bit means a heat-sink ID and false means a kiban ID; the choice is saved
                // so the later time read and write use the same ID type.
                var inRsIdSelect = await this.ReadBitOffset(ControlName.UvKibanOrHs.ToString(), true, this.LaneOffset, this.JigNumberForOffset);
                JigStoreCmdResponse.Plc.IsUvKibanId.Data = !inRsIdSelect;

                // Kiban
                if (!inRsIdSelect)
                {
                    var kibanId = await this.ReadOffset(ControlName.UvKibanId.ToString(), 10, this.LaneOffset, this.JigNumberForOffset);
                    this.StoreKibanId(kibanId);
                }

                // Heat Sink
                else
                {
                    var hsId = await this.ReadOffset(ControlName.UvHsId.ToString(), 10, this.LaneOffset, this.JigNumberForOffset);
                    this.StoreHeatSinkId(hsId);
                }

                // In Data Read Done
                await this.WriteOffset(ControlName.UvInDataReadDone.ToString(), 1, this.LaneOffset, this.JigNumberForOffset);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Write Uv Total Time
        /// </summary>
        /// <param name="req">Non Request Data</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task WriteUvTotalTime(NonRequestData req, NonResponseData res)
        {
            try
            {
                // UV累積時間をPLCに設定
                var uvTotalTime = (JigStoreCmdResponse.Plc.IsUvKibanId.Data) ?
                    JigStoreCmdResponse.Common.KibanIdUvTotalTime.Data :
                    JigStoreCmdResponse.Common.HeatSinkIdUvTotalTime.Data;

                // The value is padded to 4 bytes so it always makes two words, even if ToBytes
                // returns fewer bytes.
                var bwriteTime = Enumerable.Repeat<byte>(0x00, 4).ToArray();
                var btempTime = uvTotalTime.ToBytes();
                Array.Copy(btempTime, bwriteTime, btempTime.Length);

                var i16writeTime = new short[bwriteTime.Length / 2];
                for (int i = 0; i < bwriteTime.Length / 2; i++)
                {
                    i16writeTime[i] = (short)((bwriteTime[(i * 2)] << 8) | bwriteTime[(i * 2) + 1]);
                }

                // The words are reversed so the low word goes to the lower address, the same order
                // as the panel ID writes.
                await this.WriteArrayOffset(ControlName.UvRadiationTotalTime.ToString(), i16writeTime.Reverse().ToArray(), this.LaneOffset, this.JigNumberForOffset);

                // UVパラメータ累積時間書込み完了
                await this.WriteOffset(ControlName.UvRadiationTotalTimeWriteDone.ToString(), 1, this.LaneOffset, this.JigNumberForOffset);

                // UV Out時間書込み完了状態ON 90sec
                await this.WaitOffset(ControlName.UvOutDataWriteDone.ToString(), 1, 90000, this.LaneOffset, this.JigNumberForOffset);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Read Uv Time
        /// </summary>
        /// <param name="req">Non Request Data</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task ReadUvTime(NonRequestData req, NonResponseData res)
        {
            try
            {
                var uvTime = await this.ReadOffset(ControlName.UvRadiationTime.ToString(), 2, this.LaneOffset, this.JigNumberForOffset);
                var uvTimeString = this.PlcShortArrayToString(uvTime);
                // The PLC text is read as hex. Example: "1F4" gives 500 ms.
                var uvTimeInt = Convert.ToUInt32(uvTimeString, 16);
                JigLogManager.Instance.SetInfoAsync(string.Format("UV Radiation Time: \"{0}\"[ms]", uvTimeInt));

                // 今取得したデータを記録
                if (JigStoreCmdResponse.Plc.IsUvKibanId.Data)
                {
                    JigStoreCmdResponse.Common.KibanIdUvTotalTime.Data = uvTimeInt;
                }
                else
                {
                    JigStoreCmdResponse.Common.HeatSinkIdUvTotalTime.Data = uvTimeInt;
                }

                // UV時間取得
                // In Time
                await this.ReadUvTime(ControlName.UvInTime, 7, "In");

                var outTimeString = await this.ReadUvTime(ControlName.UvOutTime, 7, "Out");

                // 今取得したデータを記録
                if (JigStoreCmdResponse.Plc.IsUvKibanId.Data)
                {
                    JigStoreCmdResponse.Common.KibanIdUvLastTime.Data = outTimeString;
                }
                else
                {
                    JigStoreCmdResponse.Common.HeatSinkIdUvLastTime.Data = outTimeString;
                }

                // UV時間取得完了
                await this.WriteOffset(ControlName.UvOutDataReadDone.ToString(), 1, this.LaneOffset, this.JigNumberForOffset);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Write Out Data Regist Done
        /// </summary>
        /// <param name="req">Non Request Data</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task WriteOutDataRegistDone(NonRequestData req, NonResponseData res)
        {
            try
            {
                // 登録完了状態更新（UV用）
                await this.WriteOffset(ControlName.UvOutDataRegistDone.ToString(), 1, this.LaneOffset, this.JigNumberForOffset);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Read Uv Time
        /// </summary>
        /// <param name="controlName">Control Name</param>
        /// <param name="readAreaLength">Read Area Length</param>
        /// <param name="inOrOutString">Occurrence Place</param>
        /// <returns>Uv In/Out Time</returns>
        private async Task<string> ReadUvTime(ControlName controlName, int readAreaLength, string inOrOutString)
        {
            var readAreaResult = await this.ReadOffset(controlName.ToString(), readAreaLength, this.LaneOffset, this.JigNumberForOffset);
            var timeString = this.PlcShortArrayToString(readAreaResult);

            // hex to decimal
            var uvTime = timeString.HexChange2Byte();
            timeString = string.Empty;
            // Each 16-bit word becomes a decimal group of at least two digits, built up in reverse
            // word order. Example: words 2024,1,15 give "15" "01" "2024", read as "2024" "01"
            // "15".
            for (var i = 0; i < uvTime.Length; i += 2)
            {
                timeString = ((UInt16)((UInt16)(uvTime[i] << 8) | uvTime[i + 1])).ToString().PadLeft(2, '0') + timeString;
            }

            // Seven words give at least 14 digits; a word of three or more digits (e.g. a
            // four-digit year) gives more, which the check below rejects as not TimeLength (14).
            if (timeString.Length != TimeLength)
            {
                JigLogManager.Instance.SetErrorAsync($"Incorrect number of digits in UV {inOrOutString} Time. \"{timeString}\"");
                throw new FormatException($"Incorrect number of digits in UV {inOrOutString} Time. \"{timeString}\"");
            }
            else
            {
                JigLogManager.Instance.SetInfoAsync($"UV {inOrOutString} Time: \"{timeString}\"");
            }

            return timeString;
        }
    }
}
