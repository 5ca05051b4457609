/*
 * Packs byte arrays into zip archives and unpacks them, in memory or to disk. FileToCompress
 * carries one entry's name and content both ways: ZippaFile turns an array of them into zip bytes
 * with System.IO.Compression, and UnZipToMemory turns zip bytes back into a list with DotNetZip.
 * UnzipToPath checks every entry's target before extracting anything. ZippaFileWithPassword and
 * ArchiveFile add or replace one entry of a zip on disk, optionally with AES-256 encryption.
 * ArchiveFile also keeps a rolling archive beside the application and drops its oldest entry once
 * it holds more than five.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Ionic.Zip;
using ZipFile = Ionic.Zip.ZipFile;

namespace AlienCommonResources
{
    public class FileToCompress
    {
        public string name { get; set; }
        public byte[] content { get; set; }
        public FileToCompress(string name, byte[] content)
        {
            this.name = name;
            this.content = content;
        }
    }

    public class ZippedFile
    {
        public byte[] ZippaFile(FileToCompress[] files)
        {
            using (var compressedFileStream = new MemoryStream())
            {
                //Create an archive and store the stream in memory.
                using (var zipArchive = new ZipArchive(compressedFileStream, ZipArchiveMode.Create, false))
                {
                    foreach (FileToCompress file in files)
                    {
                        //Create a zip entry for each attachment
                        var zipEntry = zipArchive.CreateEntry(file.name);
                        //Get the stream of the attachment
                        using (var originalFileStream = new MemoryStream(file.content))
                        {
                            using (var zipEntryStream = zipEntry.Open())
                            {
                                //Copy the attachment stream to the zip entry stream
                                originalFileStream.CopyTo(zipEntryStream);
                            }
                        }
                    }
                }
                // The archive is disposed above, which writes its central directory before the
                // bytes are read. ToArray still works on the closed MemoryStream.
                return compressedFileStream.ToArray();
            }
        }

        /// <summary>
        /// Returns one item per entry in archive order, named by the entry's path inside the zip.
        /// </summary>
        public List<FileToCompress> UnZipToMemory(byte[] arr)
        {
            List<FileToCompress> list = new List<FileToCompress>();
            using (MemoryStream zipStream = new MemoryStream(arr))
            {
                using (ZipFile zip = ZipFile.Read(zipStream))
                {
                    foreach (ZipEntry entry in zip)
                    {
                        MemoryStream entryStream = new MemoryStream();
                        entry.Extract(entryStream);
                        list.Add(new FileToCompress(entry.FileName, entryStream.ToArray()));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Every entry is resolved against the target folder first. If any entry, such as
        /// "../x.txt", lands outside it, an IOException is thrown and nothing is extracted. The
        /// trailing separator stops "C:\out" from accepting "C:\outer\a".
        /// </summary>
        public void UnzipToPath(byte[] zippedFile, string pathForUnzip)
        {
            using (MemoryStream memoryStream = new MemoryStream(zippedFile))
            {
                using (ZipFile zip = ZipFile.Read(memoryStream))
                {
                    string fullBase = Path.GetFullPath(string.IsNullOrEmpty(pathForUnzip) ? "." : pathForUnzip);
                    if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        fullBase += Path.DirectorySeparatorChar;
                    }
                    foreach (ZipEntry e in zip)
                    {
                        string entryPath = Path.GetFullPath(Path.Combine(fullBase, e.FileName));
                        if (!entryPath.StartsWith(fullBase, System.StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Zip entry is outside the extraction folder: " + e.FileName);
                        }
                    }
                    zip.ExtractAll(pathForUnzip);
                }
            }
        }
        /// <summary>
        /// UpdateEntry replaces an entry of the same name or adds a new one. A null or empty
        /// password leaves the entry unencrypted.
        /// </summary>
        public void ZippaFileWithPassword(byte[] DataToAdd, string ZipName, string FileNameOnZip, string Password)
        {
            using (ZipFile zip = new ZipFile(ZipName))
            {
                zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                zip.ParallelDeflateThreshold = -1; // turn off parallel deflate
                var ze = zip.UpdateEntry(FileNameOnZip, DataToAdd);
                if (Password != null && !"".Equals(Password))
                {
                    ze.Encryption = EncryptionAlgorithm.WinZipAes256;
                    ze.Password = Password;
                }
                zip.Save();
            }
        }

        /// <summary>
        /// Stores FileToAdd in res\file\LastFiles.dev under the base directory, with the extension
        /// replaced by the protocol number padded to three digits. Protocol 7 turns "log.txt" into
        /// "log.007". If the existing archive cannot be opened, it is deleted and a new one is
        /// created.
        /// </summary>
        public void ArchiveFile(byte[] FileToAdd, string FileName, int Protocol, string Password)
        {
            string baseDirectory = System.AppDomain.CurrentDomain.BaseDirectory + @"\res\file\";
            if (!Directory.Exists(baseDirectory))
            {
                Directory.CreateDirectory(baseDirectory);
            }
            string zipName = baseDirectory + "LastFiles.dev";
            string extension = "." + Protocol.ToString("D3");
            string NewFileName = Path.ChangeExtension(Path.GetFileName(FileName), extension);
            ZipFile zip = null;
            try
            {
                zip = new ZipFile(zipName);
            }
            catch (System.Exception E)
            {
                File.Delete(zipName);
                zip = new ZipFile(zipName);
            }
            if (zip != null)
            {
                zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                zip.ParallelDeflateThreshold = -1; // turn off parallel deflate
                ZipEntry ze = zip.UpdateEntry(NewFileName, FileToAdd);
                if (Password != null && !"".Equals(Password))
                {
                    ze.Encryption = EncryptionAlgorithm.WinZipAes256;
                    ze.Password = Password;
                }

                // After adding a sixth distinct name, the oldest entry is removed so that five
                // remain. Replacing an existing name keeps the count unchanged.
                if (zip.Count > 5)
                {
                    string firstFileName = GetOldestFileNameInZip(zip);
                    if (zip.ContainsEntry(firstFileName))
                    {
                        zip.RemoveEntry(firstFileName);
                    }
                }
                zip.Save();
                zip.Dispose();
            }
        }
        /// <summary>
        /// Returns the name of the entry with the earliest creation time before now. If no entry is
        /// older than now, it returns an empty string, which the ContainsEntry check above skips.
        /// </summary>
        private static string GetOldestFileNameInZip(ZipFile zip)
        {
            string path = "";
            System.DateTime now = System.DateTime.Now;
            foreach (ZipEntry zipEntry in zip)
            {
                if (zipEntry.CreationTime.CompareTo(now) < 0)
                {
                    path = zipEntry.FileName;
                    now = zipEntry.CreationTime;
                }
            }
            return path;
        }

    }
}
