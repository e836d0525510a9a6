/*
 * Downloads a url's bytes with a GET request and writes them to a file, reporting the outcome
 * through the caller's operation. OnRegister fetches the REST and file managers, so DownloadImage
 * depends on registration having run. A successful response is written to disk; any other status
 * fails the operation.
 */
using NeonPlay.Io.Path;
using NeonPlay.Networking;

namespace Template
{
    /// <summary>Downloads images into files.</summary>
    public sealed class ImageManager : NeonPlay.Manager
    {
        private RestManager restManager;
        private NeonPlay.Io.FileManager fileManager;

        protected override void OnRegister()
        {
            base.OnRegister();

            // Both managers stay null until this runs.
            restManager = Initialiser.AcquireManager<RestManager>();
            fileManager = Initialiser.AcquireManager<NeonPlay.Io.FileManager>();
        }

        /// <summary>Download the image at the url and write it to the path, completing the operation when the file is written.</summary>
        public void DownloadImage(string url, SystemPath path, NeonPlay.DefaultAsynchronousOperation operation)
        {
            // The client is built for the whole url, so the request below uses an empty path.
            RestManager.IClient client = restManager.CreateClient(url, RestManager.SubSystem.RestSharp, true);
            client.CreateRequest(string.Empty, RestManager.RequestMethod.Get).Send<byte[]>(response =>
            {
                if (response.Status == RestManager.ResponseStatus.Success)
                {
                    // Creates the target folder first so the write has a folder to go into.
                    NeonPlay.Io.Directory.CreateDirectory(path.GetDirectory());
                    // The operation is passed on to WriteFile rather than completed here.
                    fileManager.WriteFile(path, response.Data, operation, true);
                }
                else
                {
                    operation.Fail("Could not download " + url);
                }
            }, null);
        }
    }
}
