/*
 * Builds (key, value) text pairs for an NG dialog, where the key is a section title and the value
 * is one formatted detail line. The pairs are grouped into nested static classes by source: Picsy,
 * Diag, Drive, and a shared Common with timeouts. The methods keep no state and only format their
 * arguments. The one exception is CdbCommandName, which reads
 * JigStoreCmdResponse.Drive.RequestCdbCommandName.Data each time it is accessed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanteVo.Common
{
    internal static class JigNgDialogMsgMaker
    {
        /// <summary>
        /// Picsy
        /// </summary>
        public static class Picsy
        {
            public static string TitlePicsyCommandResponse => "Picsy Command Response";
            public static string TitleErrorCode => "Error Code: ";
            public static string TitleErrorMessage => "Error Message: ";

            public static string GetCommandName(Type type)
            {
                // Uses only the short type name and drops the namespace, so a type named Reset
                // gives "Picsy.Reset".
                return "Picsy." + type.Name;
            }

            public static (string key, string value) ErrorCode(string errorCode)
            {
                // ErrorCode and ErrorMessage return the same key, TitlePicsyCommandResponse, and
                // differ only in the prefix of the value.
                return (TitlePicsyCommandResponse, $"{TitleErrorCode}{errorCode}");
            }

            public static (string key, string value) ErrorMessage(string errorMessage)
            {
                return (TitlePicsyCommandResponse, $"{TitleErrorMessage}{errorMessage}");
            }
        }

        public static class Diag
        {
            public static string TitleDiagCommandResponse => "Diag Command Response";
            public static string MessageTitleDiagErrorCode => "Error Code: ";
            public static string TitleDetailErrorCode => "Detail Error Code: ";

            public static string GetCommandName(Type type)
            {
                // Keeps the last two dot-separated segments of FullName, so "A.B.Diag.Reset"
                // reversed gives "Diag.Reset". A FullName with no dot makes names[1] throw
                // IndexOutOfRangeException.
                var names = type.FullName.Split('.');
                Array.Reverse(names);
                return $"{names[1]}.{names[0]}";
            }

            /// <summary>
            /// Always returns the version and status lines, and adds a third line only when
            /// errorCode has a value.
            /// </summary>
            public static List<(string key, string value)> GetDiagCommandResponse(uint version, string status, int? errorCode = null)
            {
                var responses = new List<(string key, string value)>();
                responses.Add((TitleDiagCommandResponse, $"Command Ver: {version}"));
                responses.Add((TitleDiagCommandResponse, $"Status: {status}"));
                if (errorCode.HasValue)
                {
                    // "x8" gives eight zero-padded lowercase hex digits, and negative values
                    // appear in two's complement: 255 gives "0x000000ff" and -1 gives
                    // "0xffffffff".
                    responses.Add((TitleDiagCommandResponse, $"{MessageTitleDiagErrorCode}0x{errorCode.Value.ToString("x8")}"));
                }
                return responses;
            }

            public static (string key, string value) DetailErrorCode(string key, string errorCode)
            {
                return (TitleDiagCommandResponse, $"{TitleDetailErrorCode}{key} = {errorCode}");
            }
        }

        public static class Drive
        {
            /// <summary>
            /// A new array is created on every access, and it is used only as the Expected side of
            /// CdbCommandResult.
            /// </summary>
            private static byte[] ResultOk => new byte[] { 0x4F, 0x4B };

            public static string TitleSenseCode => "Sense Code";
            public static string TitleServoAdjustErrorInfo => "Servo Adjust Error Info.";
            /// <summary>
            /// The value is read again on every access, and a null Data becomes an empty value.
            /// </summary>
            public static (string key, string value) CdbCommandName => ("CDB Command", JigStoreCmdResponse.Drive.RequestCdbCommandName.Data ?? string.Empty);

            public static (string key, string value) CdbCommandResult(byte[] resultData)
            {
                return ("CDB Command Result", $"Result:0x{resultData.ToByteString()} / Expected:0x{ResultOk.ToByteString()}");
            }

            public static (string key, string value) SenseCode(
                (uint? skey, uint? asc, uint? ascq) data,
                (uint? skey, uint? asc, uint? ascq) spec)
            {
                // Each code is printed with "X2", so it has at least two uppercase hex digits, and
                // null is printed as "-". For example, data (5, 0x24, null) with spec (5, null,
                // null) gives "05/24/- [SPEC: 05/-/-]".
                return
                    (TitleSenseCode, $"{data.skey?.ToString("X2") ?? "-"}/{data.asc?.ToString("X2") ?? "-"}/{data.ascq?.ToString("X2") ?? "-"} [SPEC: {spec.skey?.ToString("X2") ?? "-"}/{spec.asc?.ToString("X2") ?? "-"}/{spec.ascq?.ToString("X2") ?? "-"}]");
            }

            public static (string key, string value) SenseCode(
                (uint? skey, uint? asc, uint? ascq) data,
                (uint? skey, uint? asc, uint? ascq)[] spec)
            {
                var specSenseCodes = new List<string>();
                byte specNum = 0;
                foreach (var item in spec)
                {
                    // The pre-increment numbers the entries from 1, as "SPEC1: ...", "SPEC2: ...".
                    // An empty spec array yields "[]".
                    specSenseCodes.Add($"SPEC{++specNum}: {item.skey?.ToString("X2") ?? "-"}/{item.asc?.ToString("X2") ?? "-"}/{item.ascq?.ToString("X2") ?? "-"}");
                }
                return
                    (TitleSenseCode, $"{data.skey?.ToString("X2") ?? "-"}/{data.asc?.ToString("X2") ?? "-"}/{data.ascq?.ToString("X2") ?? "-"} [{string.Join(", ", specSenseCodes)}]");
            }

            public static (string key, string value) SenseCode(
                (uint? skey, uint? asc, uint? ascq) data)
            {
                // Has no spec bracket, but the value still ends with a trailing space.
                return
                    (TitleSenseCode, $"{data.skey?.ToString("X2") ?? "-"}/{data.asc?.ToString("X2") ?? "-"}/{data.ascq?.ToString("X2") ?? "-"} ");
            }

            public static (string key, string value) ServoAdjustErrorInfo(
                byte[] adjustNo,
                byte[] errorCode)
            {
                // Both byte arrays are rendered by the ToByteString extension after a literal
                // "0x".
                return (TitleServoAdjustErrorInfo, $"AdjustNo.:0x{adjustNo.ToByteString()}, ErrorCode:0x{errorCode.ToByteString()}");
            }
        }

        /// <summary>
        /// Common
        /// </summary>
        public static class Common
        {
            public static string TitleSpecValue => "Spec Value";

            public static (string key, string value) SpecJudge(
                string name,
                string data,
                string spec)
            {
                // For example, SpecJudge("Temp", "40", "<=50") gives "Temp = 40 [SPEC: <=50]".
                return (TitleSpecValue, $"{name} = {data} [SPEC: {spec}]");
            }

            public static class Timeout
            {
                public static (string key, string value) Milliseconds(string data)
                {
                    // Both timeout helpers share the key "Timeout Value", and the unit is appended
                    // with no space, as in "500[msec]".
                    return ("Timeout Value", $"{data}[msec]");
                }

                public static (string key, string value) Count(string data)
                {
                    return ("Timeout Value", $"{data}[count]");
                }
            }
        }
    }
}
