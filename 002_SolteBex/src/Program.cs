using System;using System.Collections.Generic;using System.Data;using System.Diagnostics;using System.Drawing;using System.IO;using System.IO.Pipes;using System.Runtime.InteropServices;using System.Security.Principal;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Windows.Forms;using Microsoft.Web.WebView2.WinForms;using Microsoft.Web.WebView2.Core;using System.Diagnostics.CodeAnalysis;using System.Runtime.Versioning;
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
	public System.Windows.Forms.Control Page => Fennec == null ? View : Fennec;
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
	public bool OnStart => Addresses.HostOf(Source ?? "") == "browser.syteto.invalid";
	public string FlowFrom = "";
	public readonly Dictionary<ulong, string?> Navigations = new();
	public string LastOurs = "";
}
