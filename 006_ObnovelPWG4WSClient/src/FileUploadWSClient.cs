using Obnovel.PWG4.WS.Client.Objects;

using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Obnovel.PWG4.WS.Client
{
    /// <summary>
    /// File upload WebService client for WSPWG4
    /// </summary>
    public class FileUploadWSClient : DefaultWSClient
    {
        /// <summary>
        /// The files to upload
        /// </summary>
        public Dictionary<string, FileToUpload> FilesToUpload { get; set; } = new Dictionary<string, FileToUpload>();

        public FileUploadWSClient(string serverURL)
            : base(serverURL)
        {

        }

        /// <summary>
        /// Add a file to upload
        /// </summary>
        /// <param name="i_key"></param>
        /// <param name="i_file"></param>
        public void AddFileToUpload(string i_key, FileToUpload i_file)
        {
            FilesToUpload.Add(i_key, i_file);
        }

        /// <summary>
        /// Inject objects into the request
        /// </summary>
        /// <param name="io_httpRequestMessage"></param>
        protected override void InjectInto(HttpRequestMessage io_httpRequestMessage)
        {
            // Each file becomes two parts: a text part named after the file that holds the key,
            // and a file part named by the key.
            MultipartFormDataContent multipartFormData = new MultipartFormDataContent();
            foreach (KeyValuePair<string, FileToUpload> fileToUpload in FilesToUpload)
            {
                string name = fileToUpload.Value.Name;
                // Only '[' is rewritten, to '_'. Other characters in the name are sent unchanged.
                name = name.Replace("[", "_");

                StringContent stringContent = new StringContent(fileToUpload.Key);
                multipartFormData.Add(stringContent, name);

                // The stream is read-only over the caller's array. Data must not be null.
                MemoryStream filestream = new MemoryStream(fileToUpload.Value.Data, false);

                HttpContent httpContent = new StreamContent(filestream);
                httpContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = fileToUpload.Key,
                    FileName = name
                };
                multipartFormData.Add(httpContent);
            }

            // If created a multipart objects, inject it inside the request
            if (FilesToUpload.Count > 0)
            {
                SetHttpContent(multipartFormData);
            }

            // Runs last so that the multipart content set above becomes the request content,
            // replacing any POST form parameters.
            base.InjectInto(io_httpRequestMessage);
        }
    }
}
