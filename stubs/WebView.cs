// Stand-in for the native web view plugin: it checks that the page is there and says what it would show; a member for
// each thing that the device would report lets a host play the device.
using System;
using System.IO;

/// <summary>A web view overlay.</summary>
public sealed class WebView
{
    /// <summary>The url shown.</summary>
    public readonly string Url;

    /// <summary>The title shown.</summary>
    public readonly string Title;

    /// <summary>The text of the close button.</summary>
    public readonly string CloseText;

    private WebView(string url, string title, string closeText)
    {
        Url = url;
        Title = title;
        CloseText = closeText;
    }

    /// <summary>Raised with the url when the page has opened.</summary>
    public event Action<string> onOpened;

    /// <summary>Raised with the store url when a store link is tapped.</summary>
    public event Action<string> onStoreOpened;

    /// <summary>The last web view opened.</summary>
    public static WebView LastOpened { get; private set; }

    /// <summary>Opens a web view at the url, or gives null when its page is not there.</summary>
    public static WebView OpenWebView(string url, string title, string closeText, bool transparent, bool zoomable)
    {
        if (!File.Exists(new Uri(url).LocalPath))
        {
            UnityEngine.Debug.Log("WebView: no page at " + url);
            return null;
        }

        UnityEngine.Debug.Log("WebView shows " + url + " titled '" + title + "' with a '" + closeText + "' button");
        LastOpened = new WebView(url, title, closeText);
        return LastOpened;
    }

    /// <summary>The device reports that the page has opened.</summary>
    public void ReportOpened()
    {
        if (onOpened != null)
        {
            onOpened(Url);
        }
    }

    /// <summary>The device reports a tap on a store link.</summary>
    public void ReportStoreTapped(string storeUrl)
    {
        if (onStoreOpened != null)
        {
            onStoreOpened(storeUrl);
        }
    }
}
