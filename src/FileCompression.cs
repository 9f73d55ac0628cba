using System.IO;
using System.IO.Compression;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// GZip compression of the persistency file.
    /// </summary>
    internal static class FileCompression
    {
        /// <summary>
        /// Compresses <paramref name="sourcePath"/> into <paramref name="targetPath"/>, which is overwritten.
        /// </summary>
        public static void CompressFile(string sourcePath, string targetPath)
        {
            using (FileStream source = File.OpenRead(sourcePath))
            {
                using (GZipStream target = new GZipStream(File.Create(targetPath), CompressionMode.Compress))
                {
                    source.CopyTo(target);
                }
            }
        }

        /// <summary>
        /// Decompresses <paramref name="sourcePath"/> into <paramref name="targetPath"/>, which is overwritten.
        /// </summary>
        public static void DecompressFile(string sourcePath, string targetPath)
        {
            using (GZipStream source = new GZipStream(File.OpenRead(sourcePath), CompressionMode.Decompress))
            {
                using (FileStream target = File.Create(targetPath))
                {
                    source.CopyTo(target);
                }
            }
        }
    }
}
