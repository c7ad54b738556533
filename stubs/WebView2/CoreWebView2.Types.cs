// Stand-in for the Microsoft Edge WebView2 SDK (package Microsoft.Web.WebView2, namespace
// Microsoft.Web.WebView2.Core) where the WebView2 runtime cannot run. This file holds the plain
// types (enums, event arguments, settings, options) with only the members the client uses; the
// behaviour is in CoreWebView2.StandIn.cs. Enum values are the SDK's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    /// <summary>
    /// Only two of the SDK's four key event kinds are here; KeyUp (1) and SystemKeyUp (3) are left
    /// out, so key-up events cannot be named against this stub.
    /// </summary>
    public enum CoreWebView2KeyEventKind { KeyDown = 0, SystemKeyDown = 2 }

    public enum CoreWebView2MoveFocusReason { Programmatic = 0 }

    public enum CoreWebView2NavigationKind { Reload = 0, NewDocument = 2 }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0, ConnectionAborted = 9, HostNameNotResolved = 13, OperationCanceled = 14,
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2 }

    public enum CoreWebView2ProcessFailedReason { Unexpected = 0 }

    public enum CoreWebView2PermissionKind { UnknownPermission = 0 }

    /// <summary>
    /// The SDK's Allow (1) is absent, so a permission handler compiled against this stub can only
    /// leave the state at Default or set Deny.
    /// </summary>
    public enum CoreWebView2PermissionState { Default = 0, Deny = 2 }

    public enum CoreWebView2WebResourceContext { All = 0, Document = 1, Image = 3 }

    public enum CoreWebView2HostResourceAccessKind { Allow = 1 }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
            TargetCompatibleBrowserVersion = targetCompatibleBrowserVersion;
            AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
        }

        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
        public string TargetCompatibleBrowserVersion { get; set; }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    /// <summary>
    /// Unlike the SDK, whose settings object has no public constructor and is only reached through
    /// a running CoreWebView2, this class can be created directly, and its properties only store
    /// what is set.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool IsScriptEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
    {
        internal CoreWebView2BrowserProcessExitedEventArgs() { }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, CoreWebView2NavigationKind kind, ulong id)
        {
            Uri = uri; NavigationKind = kind; NavigationId = id;
        }

        public string Uri { get; private set; }
        public bool Cancel { get; set; }
        public CoreWebView2NavigationKind NavigationKind { get; private set; }
        public ulong NavigationId { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status, int http, ulong id)
        {
            IsSuccess = ok; WebErrorStatus = status; HttpStatusCode = http; NavigationId = id;
        }

        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
        public int HttpStatusCode { get; private set; }
        public ulong NavigationId { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs() { }
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2File
    {
        internal CoreWebView2File(string path) { Path = path; }
        public string Path { get; private set; }
    }

    public class CoreWebView2ObjectCollectionView : IReadOnlyList<object>
    {
        readonly List<object> _items;
        internal CoreWebView2ObjectCollectionView(List<object> items) { _items = items; }
        public int Count { get { return _items.Count; } }
        public object this[int index] { get { return _items[index]; } }
        public IEnumerator<object> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json, CoreWebView2ObjectCollectionView objects)
        {
            Source = source; WebMessageAsJson = json; AdditionalObjects = objects;
        }

        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
        public CoreWebView2ObjectCollectionView AdditionalObjects { get; private set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
        public string Uri { get; set; }
        public string Method { get; set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int status, string reason, string headers)
        {
            Content = content; StatusCode = status; ReasonPhrase = reason; HeaderText = headers;
        }

        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        /// <summary>
        /// The SDK response exposes a Headers collection instead; this stub keeps the header text
        /// it was given as an internal string and offers no parsed headers.
        /// </summary>
        internal string HeaderText { get; private set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
        {
            Request = request; ResourceContext = context;
        }

        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2WebResourceContext ResourceContext { get; private set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs() { }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
        public CoreWebView2ProcessFailedReason Reason { get; internal set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs() { }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public string Uri { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation() { }
        public string Uri { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs() { }
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        internal CoreWebView2LaunchingExternalUriSchemeEventArgs() { }
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// The SDK struct also carries the repeat count, scan code and the other key-state flags; only
    /// WasKeyDown is kept here.
    /// </summary>
    public struct CoreWebView2PhysicalKeyStatus
    {
        public int WasKeyDown;
    }

    public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
    {
        internal CoreWebView2AcceleratorKeyPressedEventArgs() { }
        public CoreWebView2KeyEventKind KeyEventKind { get; internal set; }
        public uint VirtualKey { get; internal set; }
        public CoreWebView2PhysicalKeyStatus PhysicalKeyStatus { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2MoveFocusRequestedEventArgs : EventArgs
    {
        internal CoreWebView2MoveFocusRequestedEventArgs() { }
        public bool Handled { get; set; }
    }
}
