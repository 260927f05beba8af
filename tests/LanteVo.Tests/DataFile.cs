using System;
using System.IO;

namespace LanteVo.Tests
{
    /// <summary>
    /// Replaces a file in the output folder for one test and puts the original back afterwards
    /// (or removes the file when there was none).
    /// </summary>
    internal sealed class DataFile : IDisposable
    {
        private readonly string path;
        private readonly byte[] original;

        public DataFile(string relativePath, string content)
        {
            path = Path.Combine(JigSession.Folder, relativePath);
            original = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // A null content takes the file away for the test.
            if (content == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, content);
            }
        }

        public void Dispose()
        {
            if (original != null)
            {
                File.WriteAllBytes(path, original);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
