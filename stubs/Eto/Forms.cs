// Stand-in for Eto.Forms, the UI toolkit Rhino hosts plug-in panels in. Not the real toolkit:
// only the members that FastRender and its host example call. The WebView is no browser:
// setting Url raises DocumentLoading, and ExecuteScript keeps each script for the host to read.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Eto.Forms
{
    public abstract class Control : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Panel : Control
    {
        public Control Content { get; set; }
    }

    public class WebViewLoadingEventArgs : CancelEventArgs
    {
        public WebViewLoadingEventArgs(Uri uri, bool isMainFrame)
        {
            Uri = uri;
            IsMainFrame = isMainFrame;
        }

        public Uri Uri { get; }
        public bool IsMainFrame { get; }
    }

    public class WebView : Control
    {
        private Uri _url;

        public event EventHandler<WebViewLoadingEventArgs> DocumentLoading;

        /// <summary>Stand-in only: every script passed to ExecuteScript, oldest first.</summary>
        public List<string> ExecutedScripts { get; } = new List<string>();

        /// <summary>Navigates: DocumentLoading may cancel, which leaves Url as it was.</summary>
        public Uri Url
        {
            get => _url;
            set
            {
                var args = new WebViewLoadingEventArgs(value, true);
                DocumentLoading?.Invoke(this, args);
                if (!args.Cancel) _url = value;
            }
        }

        public string ExecuteScript(string script)
        {
            ExecutedScripts.Add(script);
            return null;
        }
    }

    public class Application
    {
        public static Application Instance { get; } = new Application();

        public void AsyncInvoke(Action action)
        {
            action();
        }
    }
}
