/*
 * Builds a zip in memory with DotNetZip: entries are added by name, and then CloseFile saves the
 * whole archive into a new MemoryStream.
 */
using Ionic.Zip;
using System.IO;

namespace AlienCommonResources.Zip
{
    public class ZippedFileOLD
    {
        private ZipFile zip;
        public ZippedFileOLD()
        {
            zip = new ZipFile();
        }

        public void AddFileInZip(string name, byte[] M)
        {
            zip.AddEntry(name, M);
        }

        public MemoryStream CloseFile()
        {
            MemoryStream totalZipped = new MemoryStream();

            zip.Save(totalZipped);

            return totalZipped;
        }
    }
}
