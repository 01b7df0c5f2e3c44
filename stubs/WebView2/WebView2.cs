// A plain stand-in for the WebView2 browser (Microsoft.Web.WebView2.Core and .WinForms), which needs
// Windows and the Edge WebView2 Runtime. It renders nothing: the page is played through standard
// input and output, one line each (see README.md).
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
	public sealed class CoreWebView2Environment {
		/// <summary>
		/// The folder, the user data folder and the options are all ignored here, while WebView2
		/// uses them to choose its runtime and where to keep its profile.
		/// </summary>
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options) {
			return Task.FromResult(new CoreWebView2Environment());
		}
	}

	/// <summary>
	/// These flags are only stored, and nothing in this stub reads them, whereas WebView2 applies
	/// them to the browser.
	/// </summary>
	public sealed class CoreWebView2Settings {
		public bool IsZoomControlEnabled { get; set; }
		public bool AreDevToolsEnabled { get; set; }
		public bool AreDefaultContextMenusEnabled { get; set; }
		public bool AreHostObjectsAllowed { get; set; }
	}

	public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
		public string Uri { get; internal set; }
		public bool Cancel { get; set; }
	}

	public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
		public string Uri { get; internal set; }
		public bool Handled { get; set; }
	}

	public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
		public string Source { get; internal set; }
		public string WebMessageAsJson { get; internal set; }
	}

	public sealed class CoreWebView2 {
		private readonly WinForms.WebView2 view;
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
		public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

		internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

		public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
			Console.WriteLine("script " + javaScript);
			return Task.FromResult(Guid.NewGuid().ToString());
		}

		public void Navigate(string uri) {
			var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
			NavigationStarting?.Invoke(this, args);
			if (!args.Cancel) view.Source = new Uri(uri);
			Console.WriteLine((args.Cancel ? "cancelled " : "navigated ") + uri);
		}

		// A line of the page: a posted message, a window.open or an address to navigate to.
		internal void Play(string line) {
			if (line.StartsWith("{", StringComparison.Ordinal)) {
				WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs {
					Source = view.Source == null ? "" : view.Source.AbsoluteUri, WebMessageAsJson = line });
			} else if (line.StartsWith("open ", StringComparison.Ordinal)) {
				var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring(5) };
				NewWindowRequested?.Invoke(this, args);
				Console.WriteLine((args.Handled ? "refused " : "opened ") + args.Uri);
			} else Navigate(line);
		}
	}
}

namespace Microsoft.Web.WebView2.WinForms {
	public class WebView2 : Control {
		public CoreWebView2 CoreWebView2 { get; private set; }
		public double ZoomFactor { get; set; } = 1;
		public Uri Source { get; set; }

		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
			CoreWebView2 = new CoreWebView2(this);
			new Thread(() => {
				string line;
				while ((line = Console.ReadLine()) != null) {
					string page = line;
					BeginInvoke(new Action(() => CoreWebView2.Play(page)));
				}
			}) { IsBackground = true }.Start();
			return Task.FromResult(0);
		}

		/// <summary>
		/// Always gives the text null, whatever the script, unlike WebView2, which gives the
		/// script's result as JSON.
		/// </summary>
		public Task<string> ExecuteScriptAsync(string script) {
			Console.WriteLine("execute " + script);
			return Task.FromResult("null");
		}
	}
}
