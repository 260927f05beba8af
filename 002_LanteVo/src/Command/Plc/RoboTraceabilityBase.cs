/*
 * Gives the robot classes bit-level PLC access by register, plus traceability checks for IDs read
 * from the PLC. Read and Write map a PlcRegister onto the inherited word-bit calls. StoreKibanId
 * and StoreHeatSinkId decode word arrays into fixed-length strings and put them in
 * JigStoreCmdResponse. TraceabilityDataCheck validates a value against TraceabilityDataJson, and
 * TraceabilityDataAdd runs that check before storing and displaying the value. Each method lets
 * JigCustomException through as is and wraps anything else in one.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using LanteVo.Common;
using LanteVo.Common.Log;
using static LanteVo.Common.JigJsonPlc;

namespace LanteVo.Command.Plc
{
    internal class RoboTraceabilityBase : RoboBase
    {
        /// <summary>
        /// Address of a single bit: device letter, word address and bit index within that word. The
        /// setters are private, so a value cannot change after construction.
        /// </summary>
        public struct PlcRegister
        {
            public PlcRegister(string device, int address, int bit)
            {
                Device = device;
                Address = address;
                Bit = bit;
            }
            public string Device { get; private set; }    
            public int Address { get; private set; }    
            public int Bit { get; private set; }
        }

        /// <summary>
        /// Exact decoded lengths that GetIdString requires: 16 characters for a Kiban ID and 14 for
        /// a heat-sink ID.
        /// </summary>
        int KibanIdLength => 16;
        int HsIdLength => 14;

        public RoboTraceabilityBase(PlcCommand plc) : base(plc) { }

        protected async Task<bool> Read(PlcRegister plcReg)
        {
            try
            {
                return await ReadWordDeviceBitData(plcReg.Device, plcReg.Address, plcReg.Bit, true);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        protected async Task Write(PlcRegister plcReg, bool data)
        {

            try
            {
                await WriteWordDeviceBitData(plcReg.Device, plcReg.Address, plcReg.Bit, data);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #region ★State3.0
        protected void TraceabilityDataCheck(string key, string traceabilityData)
        {
            try
            {
                // 未定義キーはSKIP
                if (TraceabilityDataJson.Instance.KeyExistCheck(key) == false)
                {
                    // A key unknown to TraceabilityDataJson is marked SKIP, the screen moves to
                    // the next item, and the method returns without checking the value, so an
                    // unknown key never fails here.
                    JigLogManager.Instance.SetInfoAsync("Skipped request traceability key is unknown : " + key);
                    JigForm.Instance.TraceabilityAdd(key, "SKIP");
                    JigForm.Instance.TraceabilityNext(key);
                    return;
                }

                JigLogManager.Instance.SetInfoAsync("Request traceability key : " + key);
                // DataCheck runs before the empty test, so an empty value that DataCheck rejects
                // reports the digits error instead of "Traceability data empty". The rejected
                // value is still shown on screen before the throw.
                if (TraceabilityDataJson.Instance.DataCheck(key, traceabilityData) == false)
                {
                    string message = "Traceability data digits check & anki check error";
                    JigLogManager.Instance.SetErrorAsync(message);
                    JigForm.Instance.TraceabilityAdd(key, traceabilityData);
                    throw new ArgumentException(message);
                }
                if (string.IsNullOrEmpty(traceabilityData))
                {
                    string message = "Traceability data empty";
                    JigLogManager.Instance.SetErrorAsync(message);
                    JigForm.Instance.TraceabilityError(key);
                    throw new ArgumentException(message);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        protected void TraceabilityDataAdd(string key, string traceabilityData)
        {
            // The check runs first, so a rejected value never reaches Store. For an unknown key
            // the check returns normally and Store is still called with that key.
            try
            {
                // 入力値チェック ＆ キー確認
                TraceabilityDataCheck(key, traceabilityData);

                // トレーサ値格納
                if (TraceabilityDataJson.Instance.Store(key, traceabilityData) == false)
                {
                    string message = "Traceability data add error";
                    JigLogManager.Instance.SetErrorAsync(message);
                    JigForm.Instance.TraceabilityError(key);
                    throw new ArgumentException(message);
                }

                // トレーサ画面にUPDATE通知
                JigForm.Instance.TraceabilityAdd(key, traceabilityData);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        protected void StoreKibanId(Int16[] kibanIdArray)
        {
            try
            {
                // 返ってくる配列から Kiban ID生成
                JigStoreCmdResponse.Common.KibanId.Data = GetIdString(kibanIdArray, "Kiban ID", KibanIdLength);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        protected void StoreHeatSinkId(Int16[] hsIdArray)
        {
            try
            {
                // 返ってくる配列から Heat Sink ID生成
                JigStoreCmdResponse.Barcode.HeatSinkId.Data = GetIdString(hsIdArray, "HS ID", HsIdLength);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        private string GetIdString(Int16[] idArray, string idName, int checkLength)
        {
            try
            {
                // 変換
                string idString = PlcShortArrayToString(idArray);

                // The words are first turned into a string by PlcShortArrayToString, then decoded
                // as UTF-8, and trailing NUL, CR and LF characters are trimmed. This keeps padding
                // after the ID out of the length count.
                idString = Encoding.GetEncoding("utf-8").GetString(idString.EndianChange().HexChange2Byte()).TrimEnd('\0', '\r', '\n');

                // 桁数チェック
                if (idString.Length == checkLength)
                {
                    // The length must equal checkLength exactly. A shorter or longer ID is logged
                    // and thrown as FormatException, and nothing is stored.
                    JigLogManager.Instance.SetInfoAsync(idName + " \"" + idString + "\".");
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Incorrect number of digits in " + idName + ". \"" + idString + "\"");
                    throw new FormatException("Incorrect number of digits in " + idName + ". \"" + idString + "\"");
                }

                return idString;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion
    }
}
