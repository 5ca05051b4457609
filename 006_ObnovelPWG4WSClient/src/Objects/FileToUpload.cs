namespace Obnovel.PWG4.WS.Client.Objects
{
    /// <summary>
    /// File to upload with WebService
    /// </summary>
    public class FileToUpload
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// Name is used as a multipart part name and file name. Data is the raw bytes.
        /// </summary>
        public FileToUpload(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

    }
}
