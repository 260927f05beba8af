/*
 * Writes per-product identifiers to PLC word devices, choosing each one by a POS code read from
 * the PLC. ReadPosCode bulk-reads words from the PLC, turns each word into two ASCII characters
 * and stores the resulting string in the shared JigStoreCmdResponse.Plc.PosCode. The four write
 * methods then look that string up in their own register dictionary and write the mapped value to
 * the device and address given in the request. ReadPosCode must therefore run before any write;
 * otherwise the writes fail with "POS code is not set". Every failure reaches the caller wrapped
 * in JigCustomException.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPlc;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// Robo Panel Class
    /// </summary>
    internal class RoboPanel : PlcBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RoboPanel"/> class.
        /// </summary>
        /// <param name="plc">Instance of PlcCommand Class</param>
        public RoboPanel(PlcCommand plc)
            : base(plc)
        {
        }

        /// <summary>
        /// Write Model Id
        /// </summary>
        /// <param name="req">Request Read</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task WriteModelId(RequestRead req, NonResponseData res)
        {
            try
            {
                // A null or empty code means no POS code has been stored yet, so there is no key
                // to look up. The error is logged, thrown, and then wrapped by the catch below.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Plc.PosCode.Data))
                {
                    var err = "POS code is not set.";
                    JigLogManager.Instance.SetErrorAsync(err);
                    throw new NullReferenceException(err);
                }

                var posCode = JigStoreCmdResponse.Plc.PosCode.Data;
                if (JigStoreCmdResponse.Plc.ModelRegister.Data.ContainsKey(posCode))
                {
                    // The register value is cast to a single 16-bit word, and a one-element array
                    // is passed, so exactly one PLC word is written at req.Address.
                    var modelId = (short)JigStoreCmdResponse.Plc.ModelRegister.Data[posCode];
                    JigLogManager.Instance.SetInfoAsync("ModelId : " + modelId.ToString());
                    await this.WriteWordData(req.Device, req.Address, new[] { modelId });
                }
                else
                {
                    var err = "Can not found model register. POS Code : " + posCode;
                    JigLogManager.Instance.SetErrorAsync(err);
                    throw new NullReferenceException(err);
                }
            }
            catch (Exception e)
            {
                // Every exception is wrapped here, including the NullReferenceExceptions thrown
                // above, so callers only see JigCustomException.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Write Destination Id
        /// </summary>
        /// <param name="req">Request Read</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task WriteDestinationId(RequestRead req, NonResponseData res)
        {
            try
            {
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Plc.PosCode.Data))
                {
                    var err = "POS code is not set.";
                    JigLogManager.Instance.SetErrorAsync(err);
                    throw new NullReferenceException(err);
                }

                var posCode = JigStoreCmdResponse.Plc.PosCode.Data;
                // This works the same way as WriteModelId, except that the lookup uses
                // DestRegister.
                if (JigStoreCmdResponse.Plc.DestRegister.Data.ContainsKey(posCode))
                {
                    var destId = (short)JigStoreCmdResponse.Plc.DestRegister.Data[posCode];
                    JigLogManager.Instance.SetInfoAsync("DestinationId : " + destId.ToString());
                    await this.WriteWordData(req.Device, req.Address, new[] { destId });
                }
                else
                {
                    var err = "Can not found Destination register. POS Code : " + posCode;
                    JigLogManager.Instance.SetErrorAsync(err);
                    throw new NullReferenceException(err);
                }
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Write Upper Panel Id
        /// </summary>
        /// <param name="req">Request Read</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task WriteUpperPanelId(RequestRead req, NonResponseData res)
        {
            try
            {
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Plc.PosCode.Data))
                {
                    var err = "POS code is not set.";
                    JigLogManager.Instance.SetErrorAsync(err);
                    throw new NullReferenceException(err);
                }

                var posCode = JigStoreCmdResponse.Plc.PosCode.Data;
                if (JigStoreCmdResponse.Plc.UpperPanelRegister.Data.ContainsKey(posCode))
                {
                    JigLogManager.Instance.SetInfoAsync($"UpperPanel : {JigStoreCmdResponse.Plc.UpperPanelRegister.Data[posCode]}");
                    // ToBytes turns the register value into bytes. Only indexes 0 to 3 are used,
                    // so a result shorter than four bytes throws and is wrapped.
                    var tmpByteData = JigExtensions.ToBytes(JigStoreCmdResponse.Plc.UpperPanelRegister.Data[posCode]);
                    // The bytes are packed into two big-endian words, and the word made from bytes
                    // 2 and 3 is written first. For example, bytes {0x12,0x34,0x56,0x78} become
                    // words {0x5678, 0x1234}.
                    var tmp16Data = new short[] { (short)((tmpByteData[2] << 8) | tmpByteData[3]), (short)((tmpByteData[0] << 8) | tmpByteData[1]) };
                    await WriteWordData(req.Device, req.Address, tmp16Data);
                }
                else
                {
                    var err = "Can not found upper panel register. POS Code : " + posCode;
                    JigLogManager.Instance.SetErrorAsync(err);
                    throw new NullReferenceException(err);
                }
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Write Lower Panel Id
        /// </summary>
        /// <param name="req">Request Read</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task WriteLowerPanelId(RequestRead req, NonResponseData res)
        {
            try
            {
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Plc.PosCode.Data))
                {
                    var err = "POS code is not set.";
                    JigLogManager.Instance.SetErrorAsync(err);
                    throw new NullReferenceException(err);
                }

                var posCode = JigStoreCmdResponse.Plc.PosCode.Data;
                if (JigStoreCmdResponse.Plc.LowerPanelRegister.Data.ContainsKey(posCode))
                {
                    JigLogManager.Instance.SetInfoAsync($"LowerPanel : {JigStoreCmdResponse.Plc.LowerPanelRegister.Data[posCode]}");
                    // The packing is the same as for the upper panel: bytes 2 and 3 go to the
                    // first word, and bytes 0 and 1 go to the second.
                    var tmpByteData = JigExtensions.ToBytes(JigStoreCmdResponse.Plc.LowerPanelRegister.Data[posCode]);
                    var tmp16Data = new short[] { (short)((tmpByteData[2] << 8) | tmpByteData[3]), (short)((tmpByteData[0] << 8) | tmpByteData[1]) };
                    await WriteWordData(req.Device, req.Address, tmp16Data);
                }
                else
                {
                    var err = "Can not found lower panel register. POS Code : " + posCode;
                    JigLogManager.Instance.SetErrorAsync(err);
                    throw new NullReferenceException(err);
                }
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Read PosCode
        /// </summary>
        /// <param name="req">Request Read</param>
        /// <param name="res">Non Response Data</param>
        /// <returns>Task</returns>
        public async Task ReadPosCode(RequestRead req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(string.Format("Read PosCode. \"{0}{1}\"", req.Device, req.Address));
                // When req.Point is null, 5 words are read, which StorePosCode turns into a
                // 10-character code.
                var resData = await this.PlcCommand.BulkReadWordUnit(req.Address, req.Device, req.Point ?? 5, true);
                this.StorePosCode(resData);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Store POS Code
        /// </summary>
        /// <param name="posCodeArray">POS Code Array</param>
        private void StorePosCode(short[] posCodeArray)
        {
            string posCode = string.Empty;
            for (int i = 0; i < posCodeArray.Length; i++)
            {
                // BitConverter uses the host byte order, so on a little-endian host the low byte
                // comes first. For example, word 0x4241 gives bytes {0x41,0x42} and the characters
                // "AB". A zero word adds two NUL characters, which are kept in the code and so
                // become part of the lookup key.
                var readByteArray = BitConverter.GetBytes(posCodeArray[i]);
                posCode += System.Text.Encoding.ASCII.GetString(readByteArray);
            }

            // This shared value is the key that every Write*Id method looks up in its register.
            JigStoreCmdResponse.Plc.PosCode.Data = posCode;
            JigLogManager.Instance.SetInfoAsync("POS CODE \"" + posCode + "\".");
        }
    }
}
