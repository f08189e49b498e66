// STAND-IN for the Microsoft.Web.WebView2 package (WebView2 control and CoreWebView2), used on
// non-Windows builds where the Edge runtime cannot exist. It has only the members LoginWindow and
// TopupWindow call. It navigates by plain HTTP: NavigationStarting for each request it would make,
// redirects included (Cancel honoured), then NavigationCompleted; cookies are kept per window; the
// page is shown as text with its links, a target="_blank" link raising NewWindowRequested. It runs
// no page scripts; ExecuteScriptAsync answers only the reads of an element the app makes
// (document.querySelector(selector)?.dataset.name or ?.textContent, ?? 'default', .includes('text')),
// from the page's HTML.
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _text = new()
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(10, 10, 12), ForeColor = Color.Gainsboro,
        };
        private readonly FlowLayoutPanel _links = new()
        {
            AutoScroll = true, Padding = new Padding(8), BackColor = Color.FromArgb(20, 20, 24),
        };

        public WebView2()
        {
            Controls.Add(_text);
            Controls.Add(_links);
        }

        public Color DefaultBackgroundColor { get => _text.BackColor; set => _text.BackColor = value; }

        /// <summary>The page's text fills the view above a row of its links (laid out here: Mono's docking leaves a multiline box one line high).</summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            _links.Bounds = new Rectangle(0, Math.Max(0, Height - 44), Width, 44);
            _text.Bounds = new Rectangle(0, 0, Width, Math.Max(0, Height - 44));
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Uri? Source => CoreWebView2?.Source is { Length: > 0 } s ? new Uri(s) : null;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // Completes at once and cannot fail, unlike WebView2, whose initialization starts the
            // browser process asynchronously and throws WebView2RuntimeNotFoundException when no
            // runtime is installed; once CoreWebView2 exists, this stub ignores an environment
            // passed on a later call.
            CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment(), this);
            return Task.CompletedTask;
        }

        /// <summary>The page as this stand-in shows it: its text, and its links to follow.</summary>
        public string PageText => _text.Text;

        internal void ShowPage(string text, IEnumerable<(string Href, string Label, bool NewWindow)> links)
        {
            _text.Text = text;
            _links.Controls.Clear();
            foreach (var (href, label, newWindow) in links)
            {
                var link = new LinkLabel { Text = label, AutoSize = true, LinkColor = Color.FromArgb(129, 140, 248) };
                link.LinkClicked += (_, _) => CoreWebView2?.Follow(href, newWindow);
                _links.Controls.Add(link);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public sealed class WebView2RuntimeNotFoundException : Exception
    {
    }

    public sealed class CoreWebView2Environment
    {
        /// <summary>There is always a "runtime": this stand-in.</summary>
        public static string GetAvailableBrowserVersionString() => "stand-in";

        /// <summary>
        /// This stub ignores both folders, whereas WebView2 keeps the profile's cookies and cache
        /// in the user data folder and can load the browser from the given folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());

        /// <param name="headers">Header lines, "Name: value", separated by CRLF.</param>
        public CoreWebView2WebResourceRequest CreateWebResourceRequest(string uri, string method, Stream? postData, string headers)
            => new(uri, method, postData, headers);
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, Stream? content, string headers)
        {
            Uri = uri;
            Method = method;
            Content = content;
            Headers = headers;
        }

        public string Uri { get; }
        public string Method { get; }
        public Stream? Content { get; }
        public string Headers { get; }
    }

    /// <summary>
    /// These settings are only stored in this stub, and nothing reads them; in WebView2 they switch
    /// the browser's dev tools, default context menus, status bar and autofill.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool isRedirected)
        {
            Uri = uri;
            IsRedirected = isRedirected;
        }

        public string Uri { get; }
        public bool IsRedirected { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode)
        {
            IsSuccess = isSuccess;
            HttpStatusCode = httpStatusCode;
        }

        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2CookieManager
    {
        private readonly CoreWebView2 _owner;

        internal CoreWebView2CookieManager(CoreWebView2 owner) => _owner = owner;

        public void DeleteAllCookies() => _owner.ForgetCookies();
    }

    public sealed class CoreWebView2
    {
        private readonly WebView2 _view;
        private CookieContainer _cookies = new();
        private int _navigation;
        private string _html = "";

        internal CoreWebView2(CoreWebView2Environment environment, WebView2 view)
        {
            Environment = environment;
            _view = view;
            CookieManager = new CoreWebView2CookieManager(this);
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; }
        public string Source { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public void Navigate(string uri) => _ = NavigateAsync(uri, "GET", null, "");

        public void NavigateWithWebResourceRequest(CoreWebView2WebResourceRequest request)
            => _ = NavigateAsync(request.Uri, request.Method, request.Content, request.Headers);

        /// <summary>The result as JSON, as WebView2 gives it; other scripts are refused as a page that is gone.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            var m = Regex.Match(javaScript.Trim(),
                @"^\(?document\.querySelector\('([^']*)'\)\?\.(?:dataset\.(\w+)|textContent)\s*\?\?\s*'([^']*)'\)?(?:\.includes\('([^']*)'\))?$");
            if (!m.Success)
                throw new InvalidOperationException("The WebView2 stand-in runs no scripts but reads of an element.");
            var element = Find(_html, m.Groups[1].Value.Split(' '));
            var value = element is not { } e ? null
                : m.Groups[2].Success ? Attribute(e.Attributes, "data-" + m.Groups[2].Value)
                : WebUtility.HtmlDecode(Regex.Replace(e.Inner, "<[^>]+>", ""));
            value ??= m.Groups[3].Value;
            return Task.FromResult(m.Groups[4].Success
                ? (value.Contains(m.Groups[4].Value) ? "true" : "false")
                : "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"");
        }

        /// <summary>The first element matching each part of a descendant selector: tag, [attr] or [attr=value].</summary>
        private static (string Attributes, string Inner)? Find(string html, string[] selector)
        {
            (string, string)? found = null;
            foreach (var part in selector.Where(p => p.Length > 0))
            {
                var sel = Regex.Match(part, @"^(\w*)(?:\[([\w-]+)(?:=""?([^\]""]*)""?)?\])?$");
                var match = Regex.Matches(html, @"<(\w+)([^>]*)>").Cast<Match>().FirstOrDefault(t =>
                    (sel.Groups[1].Value == "" || t.Groups[1].Value.Equals(sel.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    && (!sel.Groups[2].Success || Attribute(t.Groups[2].Value, sel.Groups[2].Value) is { } v
                        && (!sel.Groups[3].Success || v == sel.Groups[3].Value)));
                if (match is null) return null;
                var start = match.Index + match.Length;
                var end = html.IndexOf("</" + match.Groups[1].Value, start, StringComparison.OrdinalIgnoreCase);
                html = end < 0 ? html.Substring(start) : html.Substring(start, end - start);
                found = (match.Groups[2].Value, html);
            }
            return found;
        }

        private static string? Attribute(string attributes, string name)
        {
            var m = Regex.Match(attributes, $@"(?:^|\s){Regex.Escape(name)}(?:=""([^""]*)""|=([^\s>]*))?(?=\s|$)");
            return !m.Success ? null : WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        }

        internal void ForgetCookies() => _cookies = new CookieContainer();

        internal void Follow(string href, bool newWindow)
        {
            var target = new Uri(new Uri(Source), href).AbsoluteUri;
            if (newWindow)
            {
                var args = new CoreWebView2NewWindowRequestedEventArgs(target);
                NewWindowRequested?.Invoke(this, args);
                if (args.Handled) return;
            }
            // This stub opens a _blank link in this same view when no handler sets Handled, unlike
            // WebView2, which by default opens such a link in a new popup window.
            Navigate(target);
        }

        private async Task NavigateAsync(string uri, string method, Stream? content, string headers)
        {
            var id = ++_navigation;
            var redirected = false;
            for (var hop = 0; hop < 10; hop++)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri, redirected);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel || id != _navigation) return;

                using var handler = new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = _cookies };
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
                using var request = new HttpRequestMessage(new HttpMethod(method), uri);
                if (content is not null) request.Content = new StreamContent(content);
                foreach (var line in headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0) request.Headers.TryAddWithoutValidation(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }

                HttpResponseMessage response;
                try
                {
                    response = await http.SendAsync(request);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    if (id != _navigation) return;
                    Source = uri;
                    // A failed request shows this text as the page and completes with IsSuccess
                    // false and status 0, whereas WebView2 shows its own error page and reports
                    // the cause in WebErrorStatus, which this stub lacks.
                    _view.ShowPage($"ไม่สามารถเปิดหน้านี้ได้\r\n{uri}\r\n{ex.Message}", []);
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, 0));
                    return;
                }

                using (response)
                {
                    var status = (int)response.StatusCode;
                    if (status is >= 300 and < 400 && response.Headers.Location is { } location)
                    {
                        // A redirect is a new request: GET, without the first request's body or headers.
                        uri = new Uri(new Uri(uri), location).AbsoluteUri;
                        method = "GET";
                        content = null;
                        headers = "";
                        redirected = true;
                        continue;
                    }

                    var html = await response.Content.ReadAsStringAsync();
                    if (id != _navigation) return;
                    Source = uri;
                    _html = html;
                    _view.ShowPage(Text(html), Links(html));
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status < 400, status));
                    return;
                }
            }
        }

        private static string Text(string html)
        {
            var text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li|/title|/tr|/section|/main)[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", ""));
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return string.Join("\r\n", lines);
        }

        private static IEnumerable<(string, string, bool)> Links(string html) =>
            Regex.Matches(html, @"<a\s([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                .Cast<Match>()
                .Select(m => (Href: Regex.Match(m.Groups[1].Value, "href=\"([^\"]*)\"").Groups[1].Value,
                              Label: WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]+>", "")).Trim(),
                              NewWindow: m.Groups[1].Value.Contains("_blank")))
                .Where(l => l.Href.Length > 0)
                .ToList();
    }
}
