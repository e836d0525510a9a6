using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Template
{
    using NeonPlay.Io.Path;

    /// <summary>
    /// Handles the promotion advert and html data
    /// </summary>
    public sealed class PromotionManager : NeonPlay.Manager
    {
        private const string AdvertAsset = "HTML/Advert";
		private const string ImageAssets = "HTML/Images";
        private const string AdvertFilename = "advert";
        private const string DirectoryName = "Promo";
        
        /// <summary>
        /// Struct that contains an advert overlay file and its data.
        /// </summary>
        public class FileData
        {
            public readonly RelativePath Name;
            public readonly byte[] Data;
            
            public FileData(RelativePath filename, byte[] fileData)
            {
                this.Name = filename;
                this.Data = fileData;
            }
        }

		#region Task Completion Helper

		private class Chain
		{
		    private readonly System.Action completionAction;
		    private NeonPlay.Collections.Generic.HashSet<System.Action> chainActionSet = new NeonPlay.Collections.Generic.HashSet<System.Action>();

		    public Chain(System.Action onComplete)
		    {
		        this.completionAction = onComplete;
		    }
		    
		    public System.Action AddAction()
		    {
		        System.Action action = null;
		        
		        action = () =>
		        {
		            // Each action may run only once. A second call throws because the action is no
		            // longer in the set.
		            if (!chainActionSet.Remove(action))
		            {
		                throw new System.InvalidOperationException("Action called twice");
		            }
		            
		            // The completion runs when the last outstanding action finishes, whatever
		            // order they finish in.
		            if (chainActionSet.Count == 0)
		            {
		                this.completionAction();
		            }
		        };
		        
		        chainActionSet.Add(action);
		        
		        return action;
		    }
		    
		    public NeonPlay.DefaultAsynchronousOperation AddOperation()
		    {
		        return new NeonPlay.DefaultAsynchronousOperation(AddAction());
		    }
		}

		#endregion
		
        private NeonPlay.Io.FileManager fileManager;
        private NeonPlay.AssetManagement.AssetManager assetManager;
        private ImageManager imageManager;

        protected TemplateInitialiser TemplateInitialiser
        {
            get { return (TemplateInitialiser)Initialiser; }
        }
        
        protected TemplateAnalyticsManager AnalyticsManager
        {
            get { return TemplateInitialiser.AnalyticsManager; }
        }

        protected override void OnRegister()
        {
            base.OnRegister();
            
            fileManager = Initialiser.AcquireManager<NeonPlay.Io.FileManager>();
            assetManager = Initialiser.AcquireManager<NeonPlay.AssetManagement.AssetManager>();
            imageManager = Initialiser.AcquireManager<ImageManager>();
        }
        
        /// <summary>
        /// Download the image, if it doesn't already exist
        /// </summary>
        /// <param name="url">Download url</param>
        /// <param name="filename">The filename to use, saved into the persistent data storage folder</param>
        /// <param name="chain">The chain.</param>
        private void DownloadImage(string url, string filename, Chain chain)
        {
            SystemPath fullPath = GetImagePath(filename);
            // An image that already exists adds nothing to the chain, so it never delays the
            // completion.
            if (!NeonPlay.Io.File.Exists(fullPath))
            {
                imageManager.DownloadImage(url, fullPath, chain.AddOperation());
            }
        }

		/// <summary>
		/// Extract the advert images from the resources
		/// </summary>
		/// <param name="path">Path within the resources folder containing the files to extract.</param>
		/// <param name="chain">The chain.</param>
		private void ExtractImages(string path, Chain chain)
		{
            // Load the image text assets from the resources
            TextAsset[] textAssets = Resources.LoadAll<TextAsset>(ImageAssets);
            foreach (TextAsset textAsset in textAssets)
            {
                // Write the data to the persistent data path
                SystemPath systemPath = GetImagePath(textAsset.name, "images");
                NeonPlay.Io.Directory.CreateDirectory(systemPath.GetDirectory());

                fileManager.WriteFile(systemPath, textAsset.bytes, chain.AddOperation(), true);
            }
		}

		/// <summary>
		/// Convert the url supplied by the NAD server (market://) to a platform specific url
		/// </summary>
		/// <returns>The converted url, ready to open.</returns>
		/// <param name="storeUrl">Store URL supplied by the NAD server.</param>
		private string ConvertStoreUrl(string storeUrl)
		{
		    return storeUrl;
		}

		/// <summary>
		/// Create the advert html and extract its images
		/// </summary>
        public void CreateAdvert(string backgroundUrl, string backgroundId, string storeUrl, System.Action onComplete)
        {
            // Load the raw Html from the assets
            NeonPlay.DefaultAsynchronousOperation<TextAsset> textRequest = new NeonPlay.DefaultAsynchronousOperation<TextAsset>(textAsset =>
            {
                Chain chain = new Chain(onComplete);
                // This completion is added to the chain before any image operation, so the set
                // cannot empty and fire onComplete early while the images are still being
                // registered, even if one of them finishes immediately.
                Action createHtmlCompletion = chain.AddAction();
                
                // Setup the text with the required values
                string textAssetData = textAsset.text;
                
                // Replace the background image with background id
                string backgroundImage = backgroundId + ".jpg";
                // Only the quoted tokens are replaced. For example, a backgroundId of "abc" turns
                // "Background.jpg" into "abc.jpg", which is written into the Promo folder next to
                // the html.
                textAssetData = textAssetData.Replace("\"Background.jpg\"", "\"" + backgroundImage + "\"");
                
                // Replace the store url
                textAssetData = textAssetData.Replace("\"store://\"", "\"" + ConvertStoreUrl(storeUrl) + "\"");
                
                // Extract the required images to the target folder
                ExtractImages(ImageAssets, chain);
                
                // Download and extract the image
                DownloadImage(backgroundUrl, backgroundImage, chain);
                
                // Finally, write the raw text file to disk
                CreateHtml(AdvertFilename, textAssetData, createHtmlCompletion);
            });
            
            assetManager.LoadAsset<TextAsset>(AdvertAsset, textRequest, null, null, true);
        }
        
        /// <summary>
        /// Display the advert overlay containing the advert HTML.
        /// </summary>
        /// <param name="title">Local title of the promotion </param>
        /// <param name="backgroundId">Background id</param>
        public void DisplayAdvert(string title, string backgroundId)
        {
            DisplayHtml(AdvertFilename, title, backgroundId, "Close");
        }
        
        private SystemPath GetHtmlPath(string name)
        {
            return SystemPath.PersistentDataPath.Append(new RelativePath(DirectoryName, name + ".html"));
        }
        
        private SystemPath GetImagePath(string filename, string folder = null)
        {
            // A null folder places the file directly in Promo. Otherwise it goes in Promo/folder.
            RelativePath relativePath = folder == null ? new RelativePath(DirectoryName, filename) :
                                                         new RelativePath(DirectoryName, folder, filename);

            return SystemPath.PersistentDataPath.Append(relativePath);
        }
        
		private bool DisplayHtml(string filename, string title, string backgroundId, string close)
		{
		    SystemPath path = GetHtmlPath(filename);

            string[] split = path.Split();
            string url = "file://";
            foreach (string item in split)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    url += "/" + UnityEngine.WWW.EscapeURL(item);
                }
            }
            
            // True means the html file exists, even if no web view could be opened.
            if (NeonPlay.Io.File.Exists(path))
            {
                WebView webView = WebView.OpenWebView(url, title, close, false, false);
                if (webView != null)
                {
                    Action<string> onOpened = null;
                    Action<string> onStoreOpened = null;
                    
                    onOpened = openedUrl =>
                    {
                        // Each handler unsubscribes on its first call, so served and clicked are
                        // each logged at most once per view.
                        webView.onOpened -= onOpened;

                        AnalyticsManager.LogPromotion(TemplateAnalyticsManager.PromotionState.Served, title, backgroundId);
                    };

                    onStoreOpened = storeUrl =>
                    {
                        webView.onStoreOpened -= onStoreOpened;

                        AnalyticsManager.LogPromotion(TemplateAnalyticsManager.PromotionState.Clicked, title, backgroundId);
                    };

                    webView.onOpened += onOpened;
                    webView.onStoreOpened += onStoreOpened;
                }
                
                return true;
            }
            
            return false;
		}
        
        private void CreateHtml(string filename, string html, Action onComplete)
        {
            SystemPath path = GetHtmlPath(filename);
            
            // ASCII encoding writes any non-ASCII character in the html as '?'.
            CreateDataFile(path, Encoding.ASCII.GetBytes(html), onComplete, null);
        }
        
        private void CreateDataFile(SystemPath path, byte[] data, Action onComplete, Action onError)
        {
            NeonPlay.DefaultAsynchronousOperation operation = new NeonPlay.DefaultAsynchronousOperation(onComplete);
            operation.failedAction += error =>
            {
                if (onError != null)
                {
                    onError();
                }
            };
            operation.exceptionAction += exception =>
            {
                if (onError != null)
                {
                    onError();
                }
            };
                
            // The directory is created first so that the write has a folder to go into.
            NeonPlay.Io.Directory.CreateDirectory(path.GetDirectory());
                
            fileManager.WriteFile(path, data, operation, true);
        }
	}
}
