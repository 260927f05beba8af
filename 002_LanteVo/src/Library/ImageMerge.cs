/*
 * Concatenates byte arrays into one output file: the manufacturing image puts the board code ahead
 * of the individual and common images, while the kernel image joins only the two images.
 */
using System;
using System.IO;

namespace LanteVo.Library
{
    /// <summary>
    /// 個別イメージと共通ファームを結合した書き込みイメージを作成する。
    /// </summary>
    public class ImageMerge
    {
        /// <summary>
        /// 製造用イメージ: ボードコード(4バイト LE)、個別イメージ、共通イメージの順に書く。
        /// </summary>
        public void MakeManuImageFile(string individualPath, string commonPath, string outPath, uint boardCode)
        {
            // Both input files are read whole into memory before Write runs, so a missing input
            // throws before outPath is created or truncated.
            Write(outPath, BitConverter.GetBytes(boardCode), File.ReadAllBytes(individualPath), File.ReadAllBytes(commonPath));
        }

        /// <summary>
        /// セキュアブート(カーネル)イメージ: 個別イメージ、共通イメージの順に書く。
        /// </summary>
        public void MakeBoardKernelImageFile(string individualPath, string commonPath, string outPath)
        {
            Write(outPath, File.ReadAllBytes(individualPath), File.ReadAllBytes(commonPath));
        }

        private static void Write(string outPath, params byte[][] parts)
        {
            // FileMode.Create truncates an existing file, so a failure partway through leaves a
            // partial image at outPath.
            using (var fs = new FileStream(outPath, FileMode.Create))
            {
                foreach (var p in parts) fs.Write(p, 0, p.Length);
            }
        }
    }
}
