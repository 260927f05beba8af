/*
 * Shared static helpers. They cover hex, Base64 and UTF-8 conversion, SHA-256, a one-byte additive
 * checksum appended after ':', numbered names for duplicate files, and NG details written into
 * JigStoreCmdResponse.Error. They also handle firmware files under FirmPath/<image package id>:
 * zip extraction, lookup and key-based SFTP upload. Further helpers search lines by regex, convert
 * big-endian numbers and file sizes, and reformat times. The firmware folder follows the current
 * ImagePackageId on every call, and lookup failures are logged through JigLogManager before
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LanteVo.Common
{
    /// <summary>
    /// 共通の拡張メソッド、変換処理
    /// </summary>
    public static partial class JigExtensions
    {
        #region 文字列・バイト変換

        /// <summary>
        /// バイト配列を区切りなしの16進文字列にする。(例: {0x50, 0x00} -> "5000")
        /// </summary>
        public static string ToByteString(this byte[] data)
        {
            // BitConverter gives "50-00"; removing the dashes leaves uppercase digit pairs. An
            // empty array gives an empty string.
            return BitConverter.ToString(data).Replace("-", string.Empty);
        }

        /// <summary>
        /// 区切りなしの16進文字列をバイト配列にする。(例: "5000" -> {0x50, 0x00})
        /// </summary>
        public static byte[] HexChange2Byte(this string hex)
        {
            // Pairs are taken from the start and an odd trailing character is ignored, so "50A"
            // gives {0x50}. A non-hex pair throws FormatException.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// 空白区切りの16進文字列をバイト配列にする。(例: "50 00 0A" -> {0x50, 0x00, 0x0A})
        /// </summary>
        public static byte[] HexChange(this string cmd)
        {
            // A null separator array splits on any whitespace, and dropping empty entries lets
            // runs of spaces or tabs act as one separator. Single-digit tokens work too: "5 0A"
            // gives {0x05, 0x0A}.
            return cmd.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(token => Convert.ToByte(token, 16)).ToArray();
        }

        /// <summary>
        /// 文字列をそのままバイト配列にする。
        /// </summary>
        public static byte[] BinaryChange(this string cmd)
        {
            return Encoding.UTF8.GetBytes(cmd);
        }

        /// <summary>
        /// Base64文字列を指定のエンコードで復号する。
        /// </summary>
        public static string Base64Decode(this string base64, Encoding encoding)
        {
            return encoding.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// SHA-256ハッシュ値を取得する。
        /// </summary>
        public static byte[] ToSHA256ComputeHash(this byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(data);
            }
        }

        /// <summary>
        /// 文字列(UTF-8)のSHA-256ハッシュ値を16進文字列で取得する。
        /// </summary>
        public static string ToSHA256ComputeHash(this string text)
        {
            // The text is hashed as UTF-8, and the digest comes back as 64 uppercase hex digits.
            return Encoding.UTF8.GetBytes(text).ToSHA256ComputeHash().ToByteString();
        }

        /// <summary>
        /// 文字列を指定文字数ごとに分割する。(例: "0011AABB", 4 -> {"0011", "AABB"})
        /// </summary>
        public static string[] SubstringAtCount(this string text, int count)
        {
            // The piece count rounds up, so a short tail becomes its own piece: "00112" with 2
            // gives {"00","11","2"}. An empty string gives an empty array.
            return Enumerable.Range(0, (text.Length + count - 1) / count)
                .Select(i => text.Substring(i * count, Math.Min(count, text.Length - i * count)))
                .ToArray();
        }

        #endregion

        #region チェックサム

        /// <summary>
        /// チェックサムの区切り文字 (コマンド + ':' + 文字コード合計の下位1バイトの16進2桁)
        /// </summary>
        private const char CheckSumSeparator = ':';

        private static string CheckSum(string text)
        {
            // Sums every byte, keeps the low byte, and formats it as two uppercase hex digits. For
            // example, "AB" is 0x41 + 0x42 = 0x83, giving "AB:83". Non-ASCII characters become '?'
            // before summing.
            return (Encoding.ASCII.GetBytes(text).Sum(b => b) & 0xFF).ToString("X2");
        }

        /// <summary>
        /// コマンドにチェックサムを付加する。(例: "ver" -> "ver:3D")
        /// </summary>
        public static string AppendCheckSum(this string cmd)
        {
            return cmd + CheckSumSeparator + CheckSum(cmd);
        }

        /// <summary>
        /// チェックサム付きの応答を判定し、チェックサムを除いた応答を返す。
        /// </summary>
        public static (bool isOk, string data) JudgeCheckSum(this string res)
        {
            // The last ':' is taken as the separator, so the data itself may contain colons:
            // "a:b:C3" checks "a:b" against "C3".
            var index = res.LastIndexOf(CheckSumSeparator);
            if (index < 0)
            {
                // Without a separator there is nothing to verify, so the whole reply is returned
                // as not OK.
                return (false, res);
            }
            var data = res.Substring(0, index);
            // Hex letters compare ignoring case, so a received ":3f" matches a computed "3F".
            return (string.Equals(res.Substring(index + 1), CheckSum(data), StringComparison.OrdinalIgnoreCase), data);
        }

        #endregion

        #region 同名ファイル

        /// <summary>
        /// 同名ファイルがある場合、"名前(n).拡張子"の空いている名前を返す。ない場合はそのまま返す。
        /// </summary>
        public static string SameFileNameReplace(this string path)
        {
            // Only a path that already exists is renumbered; any other path is returned unchanged.
            return File.Exists(path) ? path.SameFileNameReplaceRotate() : path;
        }

        /// <summary>
        /// "名前(n).拡張子"のうち、空いている最小番号の名前を返す。
        /// </summary>
        public static string SameFileNameReplaceRotate(this string path)
        {
            // Tries (1), (2) and so on until a name is free, so gaps are reused. With a(1).txt and
            // a(3).txt present, a(2).txt is returned. The loop has no upper bound.
            for (int i = 1; ; i++)
            {
                var newPath = SameFileName(path, i.ToString());
                if (!File.Exists(newPath))
                {
                    return newPath;
                }
            }
        }

        /// <summary>
        /// "名前(n).拡張子"の既存ファイルの一覧を返す。(元のファイルは含まない)
        /// </summary>
        public static IEnumerable<string> SameFileList(this string path)
        {
            var directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so "." searches the current directory.
            if (string.IsNullOrEmpty(directory))
            {
                directory = ".";
            }
            // Builds the name with "#" as the number, escapes it, then swaps the escaped "\#" for
            // [0-9]+. For a.txt the pattern is ^a\([0-9]+\)\.txt$, which matches a(12).txt but not
            // a.txt or a(x).txt.
            var pattern = new Regex("^" + Regex.Escape(Path.GetFileName(SameFileName(path, "#"))).Replace("\\#", "[0-9]+") + "$");

            // A missing folder gives an empty result instead of an exception.
            if (!Directory.Exists(directory))
            {
                return Enumerable.Empty<string>();
            }
            return Directory.GetFiles(directory)
                .Where(file => pattern.IsMatch(Path.GetFileName(file)))
                .ToList();
        }

        private static string SameFileName(string path, string number)
        {
            // Inserts the number before the extension: C:\d\a.txt with "2" gives C:\d\a(2).txt. A
            // name without an extension gets the number at its end.
            return Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "(" + number + ")" + Path.GetExtension(path));
        }

        #endregion

        #region NG情報

        /// <summary>
        /// NG時の検査工程名と時間を保持する。
        /// </summary>
        public static void SetErrorPrintInfo(this string inspection, string time)
        {
            // Stored in the shared JigStoreCmdResponse.Error fields; each call overwrites the
            // previous values.
            JigStoreCmdResponse.Error.ErrorInspection.Data = inspection;
            JigStoreCmdResponse.Error.ErrorTime.Data = time;
        }

        /// <summary>
        /// NG時のエラーコードと詳細メッセージを保持する。
        /// </summary>
        public static void SetErrorPrintDetail(this string errorNo, string detail)
        {
            // Overwrites the previous NG code and detail in the same shared store.
            JigStoreCmdResponse.Error.ErrorNo.Data = errorNo;
            JigStoreCmdResponse.Error.DetailMessage.Data = detail;
        }

        #endregion

        // PLC / Robo family
        /// <summary>
        /// 値をビッグエンディアンのバイト配列にする。(例: 0x00010002 -> {0x00, 0x01, 0x00, 0x02})
        /// </summary>
        public static byte[] ToBytes(this uint value) => BitConverter.GetBytes(value).Reverse().ToArray();

        /// <summary>
        /// 16進文字列のバイト順を逆にする。(例: "41424344" -> "44434241")
        /// </summary>
        public static string EndianChange(this string hex) => string.Concat(hex.SubstringAtCount(2).Reverse());

        // EAP / EapSoc / Emc : ファームウェアフォルダのファイル、zip展開、SFTP転送
        #region ファームウェアファイル

        /// <summary>
        /// ファームウェアフォルダ (FirmPath/イメージパッケージID/)
        /// </summary>
        private static string FirmFolder => Path.Combine(Properties.Settings.Default.FirmPath, JigStoreCmdResponse.Common.ImagePackageId.Data ?? string.Empty);

        /// <summary>
        /// ファームウェアフォルダのzip(拡張子なしの名前)を archive/名前/ に展開する。(既存のファイルは上書き)
        /// </summary>
        public static void ExtractFileFromZip(string zipName)
        {
            // Entries go under FirmFolder/archive/<zipName> and keep their folder structure. The
            // zip itself is opened by exactly that name, with no extension added.
            var dest = Path.Combine(FirmFolder, "archive", zipName);
            using (var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(FirmFolder, zipName)))
            {
                // Entries with an empty Name are folder entries and are skipped; folders are
                // created from the file paths instead.
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    var path = Path.Combine(dest, entry.FullName);
                    // The folder is created for each file, so nested entries extract even when the
                    // zip lists no folder entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, path, true);
                }
            }
            JigLogManager.Instance.SetInfoAsync($"Extract {zipName} -> {dest}");
        }

        /// <summary>
        /// ファームウェアフォルダにzip(拡張子なしの名前)があるか
        /// </summary>
        public static bool ZipFileJudge(string zipName)
        {
            return File.Exists(Path.Combine(FirmFolder, zipName));
        }

        /// <summary>
        /// ファイルのフルパスを返す: そのままのパス、ファームウェアフォルダ内のパス、
        /// ファームウェアフォルダ以下で名前が name で始まる最初のファイルの順に探す。ない場合は例外。
        /// </summary>
        public static string FileExistenceCheck(string name)
        {
            var inFirm = Path.Combine(FirmFolder, name);
            // Tries the name as given (relative to the working directory), then the name inside
            // FirmFolder. Failing both, it searches FirmFolder recursively for files whose names
            // begin with the name's file part and takes the alphabetically first path. For
            // example, "fw" finds fw_1.bin before fw_2.bin.
            var found = File.Exists(name) ? name
                : File.Exists(inFirm) ? inFirm
                : Directory.Exists(FirmFolder) ? Directory.GetFiles(FirmFolder, Path.GetFileName(name) + "*", SearchOption.AllDirectories).OrderBy(f => f).FirstOrDefault()
                : null;
            if (found == null)
            {
                var msg = $"File is not found. / {name} / Folder : {FirmFolder}";
                JigLogManager.Instance.SetErrorAsync(msg);
                throw new FileNotFoundException(msg);
            }
            // A found file is returned as an absolute path, even when it was found relative to the
            // working directory.
            return Path.GetFullPath(found);
        }

        /// <summary>
        /// ファイルを鍵認証のSFTP(ポート22)でホストの指定パスへ転送する。
        /// </summary>
        public static void SftpFileUpload(string file, string host, string targetPath, string keyFile, string account)
        {
            // The key file is loaded before any connection attempt, so an unreadable key fails
            // before any network access.
            var auth = new Renci.SshNet.PrivateKeyAuthenticationMethod(account, new Renci.SshNet.PrivateKeyFile(keyFile));
            using (var sftp = new Renci.SshNet.SftpClient(new Renci.SshNet.ConnectionInfo(host, 22, account, auth)))
            using (var fs = File.OpenRead(file))
            {
                sftp.Connect();
                // The remote name is targetPath + "/" + the local file name, so /tmp with
                // C:\f\a.bin gives /tmp/a.bin. An existing remote file is overwritten.
                sftp.UploadFile(fs, targetPath + "/" + Path.GetFileName(file), true);
                JigLogManager.Instance.SetInfoAsync($"SFTP upload : {file} -> {host}:{targetPath}");
            }
        }

        #endregion

        // StarChart / Arbitrary
        public static string ToLowerFirstChar(this string text) =>
            string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);

        /// <summary>The first line matching the pattern; none throws.</summary>
        public static string SearchOneLine(this List<string> lines, string pattern) =>
            lines[lines.SearchOneLineIndex(pattern)];

        /// <summary>The index of the first line matching the pattern; none throws.</summary>
        public static int SearchOneLineIndex(this List<string> lines, string pattern)
        {
            // The pattern is a regular expression matched anywhere in each line, not a literal
            // string.
            var index = lines.FindIndex(l => Regex.IsMatch(l, pattern));
            if (index < 0) throw new ArgumentException("Can not found log. pattern: " + pattern);
            return index;
        }

        /// <summary>Every line matching the pattern; none throws when isThrow, else an empty array.</summary>
        public static string[] SearchMultiLine(this List<string> lines, string pattern, bool isThrow = true)
        {
            var found = lines.Where(l => Regex.IsMatch(l, pattern)).ToArray();
            if (found.Length == 0 && isThrow) throw new ArgumentException("Can not found log. pattern: " + pattern);
            return found;
        }

        /// <summary>The group of the pattern's match in the text; no match throws.</summary>
        public static string Extract(this string text, string pattern, int groupNo)
        {
            var match = Regex.Match(text, pattern);
            if (!match.Success) throw new ArgumentException("Can not extract. pattern: " + pattern);
            // A group number beyond the pattern's groups yields an empty string rather than an
            // exception; group 0 is the whole match.
            return match.Groups[groupNo].Value;
        }

        /// <summary>count lines from start.</summary>
        public static string[] Extract(this List<string> lines, int start, int count) =>
            lines.GetRange(start, count).ToArray();

        /// <summary>Whether the image package folder holds preinstall path files (the preinstall runs).</summary>
        public static bool CheckPreinstall()
        {
            var path = Path.Combine(Properties.Settings.Default.FirmPath, JigStoreCmdResponse.Common.ImagePackageId.Data ?? string.Empty);
            // Uses the same folder as FirmFolder. Returns true only when that folder exists and
            // holds at least one file named like preinstall_path*.txt.
            return Directory.Exists(path) && Directory.GetFiles(path, "preinstall_path*.txt").Length > 0;
        }

        // Picsy
        /// <summary>ファイルサイズ(バイト)を返す。</summary>
        public static long FileSize(this string path) => new FileInfo(path).Length;

        /// <summary>一時ファイルがあれば削除する。</summary>
        public static void DeleteTmpFile(string path)
        {
            // A missing file is not an error; nothing happens.
            if (File.Exists(path)) File.Delete(path);
        }

        // Diag family (Diag, NetworkLoader): big-endian numbers, file bytes, Picsy time.

        /// <summary>Big-endian bytes of the value, as the console's packets carry numbers.</summary>
        public static byte[] ToBytes(this int value) => BitConverter.GetBytes(value).Reverse().ToArray();

        /// <summary>The big-endian number of up to 4 bytes.</summary>
        public static int ToInt32(this byte[] data) => data.Aggregate(0, (n, b) => (n << 8) | b);

        /// <summary>
        /// Reads the entire file into memory at once.
        /// </summary>
        public static byte[] GetFileDataBinary(this string path) => File.ReadAllBytes(path);

        /// <summary>Picsy's server time in LanteVo's "yyyy/MM/dd HH:mm:ss".</summary>
        public static string ChangePicsyTime(this string picsyTime) => DateTime.Parse(picsyTime, System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

        // SmallDiag / KernelDiag / NetworkLoader family
        /// <summary>ファイルサイズ(byte)を返す。</summary>
        public static uint FileSizeUInt32(string path) => (uint)new FileInfo(path).Length;

        /// <summary>ファイル内の正規表現に合う部分を置き換える。</summary>
        public static void ReplaceInFile(string path, string pattern, string replacement)
            => File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), pattern, replacement));
    }
}
