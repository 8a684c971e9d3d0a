using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Syteto.Pat;
namespace SolteBex;
sealed class Tab
{
	public WebView2 View;
	public TabButton Button;
	public bool InFlow;
	public bool Popup;
	public bool Loading;
	public string? ErrorFor;
	public bool ErrorLoading;
	public Together? Together;
	public FennecView? Fennec;
	/// <summary>
	/// When Fennec is set, it replaces View as the page control.
	/// </summary>
	public Control Page => Fennec == null ? View : Fennec;
	public CoreWebView2? Core => View?.CoreWebView2;
	/// <summary>
	/// Gives an empty string, never null, until the WebView2 core exists.
	/// </summary>
	public string Source => Fennec == null ? (View?.CoreWebView2?.Source ?? "") : Fennec.Url;
	/// <summary>
	/// While ErrorFor is set it wins over Source, so the address that failed is reported instead of
	/// whatever the view now holds.
	/// </summary>
	public string? Loaded => ErrorFor ?? Source;
	/// <summary>
	/// Falls back to Loaded when Forward.Named returns null.
	/// </summary>
	public string? Shown => Forward.Named(Loaded) ?? Loaded;
	public bool OnStart => Addresses.HostOf(Source ?? "") == Pages.Host;
	public string FlowFrom = "";
	public readonly Dictionary<ulong, string?> Navigations = new();
	public string LastOurs = "";
}
static class Program
{
	/// <summary>
	/// One pipe per user: a second start finds the first window through it.
	/// </summary>
	static readonly string Pipe = "SolteBex-" + WindowsIdentity.GetCurrent().Name.Replace('\\', '-');

	[STAThread]
	static void Main(string[] args)
	{
		Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		Application.ThreadException += (s, e) => Crash.Report(e.Exception, "window");
		AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash.Report((Exception)e.ExceptionObject, "background");
		// A window already running takes the addresses, and this start ends.
		if (Hand(args)) return;
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		var form = new BrowserForm(args);
		Listen(form.OpenAddresses);
		Application.Run(form);
	}

	/// <summary>
	/// Gives the addresses, one a line, to the window listening on the pipe. False when none answers.
	/// </summary>
	internal static bool Hand(string[] args)
	{
		try
		{
			using var pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.Out);
			// A first start waits this long for nobody; a busy machine can take most of it to connect.
			pipe.Connect(1000);
			using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
			writer.Write(string.Join("\n", args));
			return true;
		}
		catch (Exception e) when (e is TimeoutException || e is IOException) { return false; }
	}

	/// <summary>
	/// Each later start's addresses go to open, on a thread of their own, for as long as the program runs.
	/// </summary>
	internal static void Listen(Action<string[]> open)
	{
		new Thread(() =>
		{
			for (; ; )
			{
				using var pipe = new NamedPipeServerStream(Pipe, PipeDirection.In);
				pipe.WaitForConnection();
				open(new StreamReader(pipe, Encoding.UTF8).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
			}
		}) { IsBackground = true }.Start();
	}
}
