using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Forms;

namespace SolteBex
{
    // A page, drawn by its renderer (FennecPage) into this control.
    //
    // Clicks, keys, the wheel and wake-ups all go to the page (Input), and
    // what the page says should follow comes back through Effects. A page
    // that couldn't be loaded shows a panel with the reason and a way to
    // try again.
    internal sealed class FennecView : Control
    {
        public event Action<FennecView> Changed;

        private sealed class Entry
        {
            public string Url, State = "loading", Title = "", Error = "", Why = "";
            public byte[] Body;              // null once trimmed from history
            public long SignedAt, SavedAt;   // saved_at is set only for a copy
            public string BodyState = "live";
        }
        private readonly List<Entry> history = new List<Entry>();
        /// <summary>
        /// gen is bumped by every load, show, stop and dispose. A fetch that finishes carries the
        /// number it started with, and Loaded drops it once gen has moved on.
        /// </summary>
        private int at = -1, gen;
        private bool closed;
        private readonly System.Windows.Forms.Timer wake = new System.Windows.Forms.Timer();
        private long wakeAt;
        // The page this view is showing: everything about the renderer is
        // behind FennecPage, and everything about which relay is asked for a
        // site stays here.
        private FennecPage page;
        private Bitmap frame;
        /// <summary>
        /// This is a byte count summed over all history bodies: 2097152 bytes is 2 MiB.
        /// </summary>
        private const int Memory = 2097152;  // pages keep at most about this much text

        private readonly Panel problem = new Panel { Visible = false, BackColor = C.Void, Dock = DockStyle.Fill };
        private readonly Label problemTitle = new Label { Text = "This page didn't come", AutoSize = true, ForeColor = C.Ink };
        private readonly Label problemText = new Label { AutoSize = false, ForeColor = C.Muted };
        private readonly Button retry = new Button { Text = "Try again", FlatStyle = FlatStyle.Flat, BackColor = C.Accent, ForeColor = C.Void, AutoSize = true };

        // Links a page says lead off Fennec go out the browser's own way.
        public Action<string> LeaveTo, Note, Download;

        // The find bar's matches: index of the one that's selected and how
        // many there are.
        public int FindAt, FindCount;

        // The text the page is being searched for right now; empty shows the
        // page whole.
        public string FindText = "";

        public FennecView()
        {
            // Opaque with UserPaint means OnPaint must cover every pixel itself, which is why
            // every branch there draws or clears.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = C.Void;
            TabStop = true;
            AccessibleName = "Fennec page";
            problemTitle.Font = C.Font(22f);
            problemText.Font = C.Font(14f);
            retry.Font = C.Font(14f, FontStyle.Bold);
            retry.FlatAppearance.BorderSize = 0;
            retry.Click += (s, e) => Reload();
            problem.Controls.AddRange(new Control[] { problemTitle, problemText, retry });
            problem.Resize += (s, e) => LayoutProblem();
            Controls.Add(problem);
            wake.Tick += (s, e) => Tick();
        }

        private void LayoutProblem()
        {
            // The panel's content starts a quarter of the way down, but never less than 40 scaled
            // pixels from the top.
            int left = C.S(40f), top = Math.Max(C.S(40f), problem.Height / 4);
            problemTitle.Location = new Point(left, top);
            // The reason text is at least 200 scaled pixels wide, even in a narrow pane.
            problemText.SetBounds(left, problemTitle.Bottom + C.S(12f), Math.Max(C.S(200f), problem.Width - 2 * left), C.S(72f));
            retry.Location = new Point(left, problemText.Bottom + C.S(12f));
        }

        // Searching the page counts the matches and lets the renderer put the
        // one the step lands on into view.
        public void Find(string text, int step)
        {
            FindText = text ?? "";
            if (page == null) { FindAt = FindCount = 0; }
            else (FindAt, FindCount) = page.Find(FindText, step);
            // Only the length of the search text is logged, never the text.
            if (FindText.Length > 0) Fennec.Log($"find: {FindText.Length} letters, step {step}: {FindAt} of {FindCount}");
            Invalidate();
        }

        // ------- accessibility --------------------------------------------

        // A page is a drawing, so Windows never sees its links or buttons.
        // What the page said becomes a list of the things it has here, and
        // it's spoken two ways:
        //
        //   * UI Automation (WndProc below): the page shows up as a Document
        //     with its links/buttons/entries inside it.
        //
        //   * old-style MSAA (CreateAccessibilityInstance below), for clients
        //     that still read that.
        //
        // Both views have to read the same thing, so they're driven from the
        // same list (Nodes()) and changed together (PageChanged).
        private List<Dictionary<string, object>> nodes = new List<Dictionary<string, object>>();
        private bool nodesStale = true;
        private int focusedNode = -1;

        // The nodes, fetched from the renderer the first time either view
        // asks (a page changing marks them stale, below).
        private List<Dictionary<string, object>> Nodes()
        {
            if (nodesStale)
            {
                nodesStale = false;
                var got = page?.Semantics() ?? new List<Dictionary<string, object>>();
                // Node ids have to be unique: a repeated id makes ToDictionary throw.
                var labels = got.ToDictionary(n => Fennec.Num(n, "id"), n => Fennec.Str(n, "label"));
                // Left out: the view itself, an empty holder, and a paragraph
                // that says the same thing its parent does.
                var holders = new HashSet<string> { "list", "table", "row", "form", "group" };
                nodes = got.Where(n =>
                {
                    var role = Fennec.Str(n, "role");
                    var label = Fennec.Str(n, "label");
                    // The view itself is never listed, and a list, table, row, form or group is
                    // listed only if it has a label.
                    if (role == "view" || (holders.Contains(role) && label.Length == 0)) return false;
                    // A paragraph is dropped only when its parent is known and carries exactly the
                    // same label; one without a parent, or whose parent isn't in the list, stays.
                    return role != "paragraph" || !n.ContainsKey("parent")
                        || !labels.TryGetValue(Fennec.Num(n, "parent"), out string p) || p != label;
                }).ToList();
            }
            return nodes;
        }
        private static bool Flag(Dictionary<string, object> n, string key) =>
            n.TryGetValue(key, out var v) && v is bool b && b;
        private static Rectangle BoundsOf(Dictionary<string, object> n)
        {
            // Bounds must be a list of exactly four numbers (x, y, width, height). Anything else
            // gives an empty rectangle at 0,0, a non-number entry counts as 0, and fractions are
            // truncated.
            var box = n.TryGetValue("bounds", out var b) && b is List<object> l && l.Count == 4
                ? l.Select(x => x is double d ? (int)d : 0).ToArray() : new int[4];
            return new Rectangle(box[0], box[1], box[2], box[3]);
        }

        // A new page (or a removed one): everything that was said about the
        // old one has to be withdrawn along with it.
        private void PageChanged()
        {
            nodesStale = true;
            focusedNode = -1;
            // Without a handle there is nobody to tell; the nodes are still marked stale for the
            // next read.
            if (!IsHandleCreated) return;
            // Old-style clients re-read the tree when told it's reordered.
            AccessibilityNotifyClients(AccessibleEvents.Reorder, -1);
            if (uia != null && AutomationInteropProvider.ClientsAreListening)
                AutomationInteropProvider.RaiseStructureChangedEvent(uia,
                    new StructureChangedEventArgs(StructureChangeType.ChildrenInvalidated, Array.Empty<int>()));
        }
        // The focus moving inside a page that's already being spoken: both
        // views are told which node has it now.
        private void FollowFocus()
        {
            // Reading the tree has a cost, so it's only done when someone is
            // listening to one of the two views.
            bool uiaOn = uia != null && AutomationInteropProvider.ClientsAreListening;
            // This returns when there is no handle, or when neither a UIA client nor a screen
            // reader is listening.
            if (!IsHandleCreated || !uiaOn && !ScreenReaderOn()) return;
            int now = Nodes().FindIndex(n => Flag(n, "focused"));
            // The same focused index isn't announced twice. PageChanged resets it to -1, so the
            // first focus on a new page is always announced.
            if (now == focusedNode) return;
            focusedNode = now;
            if (now < 0) return;
            AccessibilityNotifyClients(AccessibleEvents.Focus, now);
            // UIA clients are told it moved too: without this they keep
            // quoting the element they were reading, wherever the focus has
            // gone.
            if (uiaOn) AutomationInteropProvider.RaiseAutomationEvent(AutomationElementIdentifiers.AutomationFocusChangedEvent,
                new NodeProvider(this, uia, now), new AutomationEventArgs(AutomationElementIdentifiers.AutomationFocusChangedEvent));
        }

        // Whether a screen reader is running is asked of Windows.
        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint winIni);
        private static bool ScreenReaderOn()
        {
            bool on = false;
            // The answer only counts if the call itself succeeded.
            return SystemParametersInfo(0x0046 /*SPI_GETSCREENREADER*/, 0, ref on, 0) && on;
        }

        // WM_GETOBJECT asking for UI Automation: only the answer to that one
        // message builds the UIA tree, so a page isn't walked just because
        // WinForms's own accessibility was consulted.
        private PageProvider uia;
        protected override void WndProc(ref Message m)
        {
            // LParam goes through long so the cast works on 64-bit handles. Any other object id
            // falls through to WinForms, which answers with the MSAA object.
            if (m.Msg == 0x003D /*WM_GETOBJECT*/ && (int)(long)m.LParam == -25 /*UiaRootObjectId*/)
            {
                uia = uia ?? new PageProvider(this);
                m.Result = AutomationInteropProvider.ReturnRawElementProvider(Handle, m.WParam, m.LParam, uia);
                return;
            }
            base.WndProc(ref m);
        }

        // Tapping a node means tapping where it is: something outside the
        // visible part of the window is scrolled into view first, and the
        // page is asked again where the node ended up.
        private void TapNode(Dictionary<string, object> n)
        {
            var r = BoundsOf(n);
            // A node partly above or below the window is scrolled first, leaving a 16-pixel margin
            // at scale 1. A node with Top at -100 scrolls by -116 and ends up 16 pixels below the
            // top edge.
            if (r.Top < 0 || r.Bottom > ClientSize.Height)
            {
                float keep = 16 * C.Scale;
                Effects(page?.Input(5, 0, 0, r.Top < 0 ? r.Top - keep : r.Bottom - ClientSize.Height + keep, 0, 0, null, 0, 0, 0));
                // this node again, where it is now
                var now = Nodes().FirstOrDefault(x => Fennec.Num(x, "id") == Fennec.Num(n, "id"));
                if (now != null) r = BoundsOf(now);
            }
            Focus();
            // The tap is a press and release at the node's centre, the same as a left click there.
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            Effects(page?.Input(1 /*down*/, cx, cy, 0, 0, 0, null, 0, 0, 0));
            Effects(page?.Input(3 /*up*/, cx, cy, 0, 0, 0, null, 0, 0, 0));
            FollowFocus();
        }
        private void FocusNode(Dictionary<string, object> n)
        {
            if (page == null) return;
            Focus();
            Effects(page.FocusNode((uint)Fennec.Num(n, "id")));
            Invalidate();
            FollowFocus();
        }

        // One node of the page as an MSAA child of the page's own object,
        // with the node's role, name and state.
        private sealed class NodeAccessible : AccessibleObject
        {
            private readonly FennecView view;
            private readonly AccessibleObject page;
            private readonly int index;
            private readonly Dictionary<string, object> n;
            private string Kind => Fennec.Str(n, "role");
            public NodeAccessible(FennecView view, AccessibleObject page, int index, Dictionary<string, object> n)
            { this.view = view; this.page = page; this.index = index; this.n = n; }
            public override string Name => Fennec.Str(n, "label");
            public override string Value { get => Fennec.Str(n, "value"); set { } }
            public override AccessibleObject Parent => page;
            public override Rectangle Bounds => view.RectangleToScreen(BoundsOf(n));
            public override AccessibleRole Role
            {
                get
                {
                    switch (Kind)
                    {
                        case "link": return AccessibleRole.Link;
                        case "list": return AccessibleRole.List;
                        case "listitem": case "option": return AccessibleRole.ListItem;
                        case "table": return AccessibleRole.Table;
                        case "row": return AccessibleRole.Row;
                        case "cell": return AccessibleRole.Cell;
                        case "headercell": return AccessibleRole.ColumnHeader;
                        case "image": return AccessibleRole.Graphic;
                        case "textfield": return AccessibleRole.Text;
                        case "checkbox": return AccessibleRole.CheckButton;
                        case "combobox": return AccessibleRole.ComboBox;
                        case "button": return AccessibleRole.PushButton;
                        case "alert": return AccessibleRole.Alert;
                        case "separator": return AccessibleRole.Separator;
                        case "form": case "group": return AccessibleRole.Grouping;
                        default: return AccessibleRole.StaticText;
                    }
                }
            }
            public override string Description
            {
                get
                {
                    var parts = new List<string>();
                    if (Kind == "heading") parts.Add("heading level " + Fennec.Num(n, "level"));
                    if (Flag(n, "required")) parts.Add("required");
                    if (Flag(n, "invalid")) parts.Add("invalid entry");
                    return parts.Count > 0 ? string.Join(", ", parts) : null;
                }
            }
            public override AccessibleStates State
            {
                get
                {
                    var s = AccessibleStates.None;
                    if (Flag(n, "focusable")) s |= AccessibleStates.Focusable;
                    if (Flag(n, "focused")) s |= AccessibleStates.Focused;
                    if (Flag(n, "disabled")) s |= AccessibleStates.Unavailable;
                    if (Flag(n, "selected")) s |= AccessibleStates.Selected;
                    if (Flag(n, "password")) s |= AccessibleStates.Protected;
                    if (Flag(n, "checked")) s |= AccessibleStates.Checked;
                    // Expanded or collapsed is reported only when the page gave the flag; without
                    // it, neither is set.
                    if (n.TryGetValue("expanded", out var e) && e is bool on) s |= on ? AccessibleStates.Expanded : AccessibleStates.Collapsed;
                    if (Kind == "link") s |= AccessibleStates.Linked;
                    // A node counts as offscreen when its bounds don't touch the client area at
                    // all.
                    if (!view.ClientRectangle.IntersectsWith(BoundsOf(n))) s |= AccessibleStates.Offscreen;
                    return s;
                }
            }
            public override string DefaultAction
            {
                get
                {
                    switch (Kind)
                    {
                        case "link": return "Jump";
                        case "button": case "option": return "Press";
                        case "checkbox": return Flag(n, "checked") ? "Uncheck" : "Check";
                        case "textfield": case "combobox": return "Focus";
                        default: return null;
                    }
                }
            }
            /// <summary>
            /// Only roles with a default action can be tapped this way; others do nothing.
            /// </summary>
            public override void DoDefaultAction() { if (DefaultAction != null) view.TapNode(n); }
            public override void Select(AccessibleSelection flags)
            {
                if ((flags & AccessibleSelection.TakeFocus) != 0 && Flag(n, "focusable")) view.FocusNode(n);
            }
            public override AccessibleObject Navigate(AccessibleNavigation to)
            {
                switch (to)
                {
                    // Past the last node, GetChild's range check returns null.
                    case AccessibleNavigation.Down: case AccessibleNavigation.Next: return page.GetChild(index + 1);
                    case AccessibleNavigation.Up: case AccessibleNavigation.Previous: return index > 0 ? page.GetChild(index - 1) : null;
                    default: return null;
                }
            }
        }

        // The page as an accessibility object: the document a screen reader
        // reads, and the object reached from the nodes through Parent.
        private sealed class PageAccessible : Control.ControlAccessibleObject
        {
            private readonly FennecView view;
            public PageAccessible(FennecView v) : base(v) { view = v; }
            public override AccessibleRole Role => AccessibleRole.Document;
            /// <summary>
            /// Falls back to "Fennec page" when the current entry has no title.
            /// </summary>
            public override string Name => view.Current?.Title is string t && t.Length > 0 ? t : "Fennec page";
            public override int GetChildCount() => view.Nodes().Count;
            public override AccessibleObject GetChild(int index)
            {
                var all = view.Nodes();
                return index >= 0 && index < all.Count ? new NodeAccessible(view, this, index, all[index]) : null;
            }
            public override AccessibleObject HitTest(int x, int y)
            {
                var p = view.PointToClient(new Point(x, y));
                var all = view.Nodes();
                // Nodes are checked from the end of the list, so a later node wins where bounds
                // overlap.
                for (int i = all.Count - 1; i >= 0; i--)
                    if (BoundsOf(all[i]).Contains(p)) return GetChild(i);
                // A point inside the view but on no node answers with the page; outside the view,
                // null.
                return view.ClientRectangle.Contains(p) ? this : null;
            }
            public override AccessibleObject GetFocused()
            {
                var all = view.Nodes();
                int i = all.FindIndex(n => Flag(n, "focused"));
                // With no node focused, the page itself is focused only if the control has the
                // keyboard focus.
                return i >= 0 ? GetChild(i) : (view.Focused ? this : null);
            }
        }

        // The same tree, for UI Automation clients: the page is a Document
        // provider with the nodes below it, each node a provider that can be
        // invoked, set its value, toggled, or focused through whichever
        // pattern it implements.
        private sealed class PageProvider : IRawElementProviderSimple, IRawElementProviderFragment, IRawElementProviderFragmentRoot
        {
            private readonly FennecView view;
            public PageProvider(FennecView v) => view = v;
            public ProviderOptions ProviderOptions => ProviderOptions.ServerSideProvider | ProviderOptions.UseComThreading;
            public IRawElementProviderSimple HostRawElementProvider => AutomationInteropProvider.HostProviderFromHandle(view.Handle);
            public object GetPatternProvider(int pattern) => null;
            public object GetPropertyValue(int id)
            {
                if (id == AutomationElementIdentifiers.ControlTypeProperty.Id) return ControlType.Document.Id;
                // "Fennec page" when the page gave no title.
                if (id == AutomationElementIdentifiers.NameProperty.Id) return view.Current?.Title is string t && t.Length > 0 ? t : "Fennec page";
                if (id == AutomationElementIdentifiers.AutomationIdProperty.Id) return "FennecPage";
                if (id == AutomationElementIdentifiers.IsKeyboardFocusableProperty.Id) return true;
                return null;
            }
            public System.Windows.Rect BoundingRectangle => System.Windows.Rect.Empty;
            public IRawElementProviderFragmentRoot FragmentRoot => this;
            public IRawElementProviderSimple[] GetEmbeddedFragmentRoots() => null;
            public int[] GetRuntimeId() => null;
            public IRawElementProviderFragment Navigate(NavigateDirection to)
            {
                int count = view.Nodes().Count;
                if (count == 0) return null;
                // The nodes are a flat list under the page, so first and last child are its ends.
                if (to == NavigateDirection.FirstChild) return new NodeProvider(view, this, 0);
                if (to == NavigateDirection.LastChild) return new NodeProvider(view, this, count - 1);
                return null;
            }
            public void SetFocus() => view.Focus();
            public IRawElementProviderFragment ElementProviderFromPoint(double x, double y)
            {
                var p = view.PointToClient(new Point((int)x, (int)y));
                var all = view.Nodes();
                for (int i = all.Count - 1; i >= 0; i--)
                    if (BoundsOf(all[i]).Contains(p)) return new NodeProvider(view, this, i);
                // A point that hits no node answers with the page, even outside the view.
                return this;
            }
            public IRawElementProviderFragment GetFocus()
            {
                int i = view.Nodes().FindIndex(n => Flag(n, "focused"));
                return i >= 0 ? new NodeProvider(view, this, i) : null;
            }
        }
        private sealed class NodeProvider : IRawElementProviderSimple, IRawElementProviderFragment, IInvokeProvider, IValueProvider, IToggleProvider
        {
            private readonly FennecView view;
            private readonly PageProvider root;
            private readonly int index;
            private readonly Dictionary<string, object> n;
            public NodeProvider(FennecView view, PageProvider root, int index)
            {
                this.view = view; this.root = root; this.index = index;
                var all = view.Nodes();
                // An index out of range gives an empty node: no label, and the Text type.
                n = index >= 0 && index < all.Count ? all[index] : new Dictionary<string, object>();
            }
            private string Kind => Fennec.Str(n, "role");
            private Rectangle Box => BoundsOf(n);
            private ControlType Type
            {
                get
                {
                    switch (Kind)
                    {
                        case "link": return ControlType.Hyperlink;
                        case "list": return ControlType.List;
                        case "listitem": case "option": return ControlType.ListItem;
                        case "table": return ControlType.Table;
                        case "row": return ControlType.DataItem;
                        // A plain Custom for cells: the page doesn't lay its
                        // cells out as a grid a reader could be told about.
                        case "cell": case "headercell": return ControlType.Custom;
                        case "image": return ControlType.Image;
                        case "textfield": return ControlType.Edit;
                        case "checkbox": return ControlType.CheckBox;
                        case "combobox": return ControlType.ComboBox;
                        case "button": return ControlType.Button;
                        case "separator": return ControlType.Separator;
                        case "form": case "group": return ControlType.Group;
                        default: return ControlType.Text;
                    }
                }
            }
            public ProviderOptions ProviderOptions => ProviderOptions.ServerSideProvider | ProviderOptions.UseComThreading;
            public IRawElementProviderSimple HostRawElementProvider => null;
            public object GetPatternProvider(int pattern)
            {
                if (pattern == InvokePatternIdentifiers.Pattern.Id && (Kind == "link" || Kind == "button" || Kind == "option")) return this;
                if (pattern == ValuePatternIdentifiers.Pattern.Id && (Kind == "textfield" || Kind == "combobox" || Kind == "link")) return this;
                if (pattern == TogglePatternIdentifiers.Pattern.Id && Kind == "checkbox") return this;
                return null;
            }
            public object GetPropertyValue(int id)
            {
                if (id == AutomationElementIdentifiers.ControlTypeProperty.Id) return Type.Id;
                if (id == AutomationElementIdentifiers.NameProperty.Id) return Fennec.Str(n, "label");
                if (id == AutomationElementIdentifiers.AutomationIdProperty.Id) return "node" + Fennec.Num(n, "id");
                if (id == AutomationElementIdentifiers.LocalizedControlTypeProperty.Id)
                    return Kind == "heading" ? "heading" : Kind == "paragraph" ? "text" : Kind == "alert" ? "alert"
                        : Kind == "headercell" ? "column header" : Kind == "cell" ? "cell" : null;
                const int headingLevel = 30173; // HeadingLevelPropertyId
                // The level is clamped to 1..9 and added to 80050, so level 3 gives 80053 and a
                // heading with level 0 gives 80051. Anything that isn't a heading gets 80050
                // itself.
                if (id == headingLevel) return Kind == "heading" ? 80050 + (int)Math.Min(9, Math.Max(1, Fennec.Num(n, "level"))) : 80050;
                if (id == AutomationElementIdentifiers.IsKeyboardFocusableProperty.Id) return Flag(n, "focusable");
                if (id == AutomationElementIdentifiers.HasKeyboardFocusProperty.Id) return Flag(n, "focused");
                if (id == AutomationElementIdentifiers.IsEnabledProperty.Id) return !Flag(n, "disabled");
                if (id == AutomationElementIdentifiers.IsOffscreenProperty.Id)
                    return !view.ClientRectangle.IntersectsWith(Box);
                if (id == AutomationElementIdentifiers.IsPasswordProperty.Id) return Flag(n, "password");
                if (id == AutomationElementIdentifiers.IsRequiredForFormProperty.Id) return Flag(n, "required");
                if (id == AutomationElementIdentifiers.HelpTextProperty.Id && Flag(n, "invalid")) return "invalid entry";
                if (id == AutomationElementIdentifiers.IsControlElementProperty.Id || id == AutomationElementIdentifiers.IsContentElementProperty.Id) return true;
                return null;
            }
            public System.Windows.Rect BoundingRectangle
            {
                get
                {
                    var b = view.RectangleToScreen(Box);
                    return new System.Windows.Rect(b.X, b.Y, b.Width, b.Height);
                }
            }
            public IRawElementProviderFragmentRoot FragmentRoot => root;
            public IRawElementProviderSimple[] GetEmbeddedFragmentRoots() => null;
            /// <summary>
            /// The runtime id is built from the node's position in the list, not its page id. After
            /// the list is rebuilt, the same id can name a different node.
            /// </summary>
            public int[] GetRuntimeId() => new[] { 3 /*RuntimeIdBase*/, index };
            public IRawElementProviderFragment Navigate(NavigateDirection to)
            {
                int count = view.Nodes().Count;
                switch (to)
                {
                    case NavigateDirection.Parent: return root;
                    case NavigateDirection.NextSibling: return index + 1 < count ? new NodeProvider(view, root, index + 1) : null;
                    case NavigateDirection.PreviousSibling: return index > 0 ? new NodeProvider(view, root, index - 1) : null;
                    default: return null;
                }
            }
            public void SetFocus() { if (Flag(n, "focusable")) view.FocusNode(n); }
            // Setting a value on anything but an enabled text field is
            // refused.
            public void Invoke() => view.TapNode(n);
            public string Value => Fennec.Str(n, "value");
            public bool IsReadOnly => Kind != "textfield" || Flag(n, "disabled");
            public void SetValue(string value)
            {
                // IsReadOnly is false only for an enabled text field. Combo boxes and links expose
                // Value for reading, and a SetValue on them throws here.
                if (IsReadOnly) throw new ElementNotEnabledException();
                view.TapNode(n);
                // Setting a value goes through the page like typing does: tap the field to focus
                // it, press End, send one backspace for each letter of the old value, then send
                // the new text. For an old value "abc" and a new one "xy" that is End, three
                // backspaces, then "xy". An empty or null value only clears the field.
                view.Effects(view.page?.Input(6, 0, 0, 0, 12 /*end*/, 0, null, 0, 0, 0));
                // Value is read from the snapshot taken when this provider was made, so the number
                // of backspaces is the old value's length even after the tap has marked the nodes
                // stale.
                for (int i = Value.Length; i > 0; i--) view.Effects(view.page?.Input(6, 0, 0, 0, 5 /*backspace*/, 0, null, 0, 0, 0));
                if (!string.IsNullOrEmpty(value)) view.Effects(view.page?.Input(7, 0, 0, 0, 0, 0, value, 0, 0, 0));
            }
            public ToggleState ToggleState => Flag(n, "checked") ? ToggleState.On : ToggleState.Off;
            public void Toggle() => view.TapNode(n);
        }
        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new PageAccessible(this);
        }

        // What the renderer said should follow what just happened on the
        // page: this view keeps which page is on screen, which relay gets
        // asked, and what the address bar shows.
        public void Effects(List<Dictionary<string, object>> effects)
        {
            // A null list, which comes back when there is no page, does nothing.
            if (effects == null) return;
            // Any list of effects, even an empty one, marks the nodes for a re-read.
            nodesStale = true;
            foreach (var fx in effects)
            {
                switch (Fennec.Str(fx, "type"))
                {
                    case "redraw": Invalidate(); break;
                    case "view":
                        if (Current != null) { Current.Title = Fennec.Str(fx, "title"); Changed?.Invoke(this); }
                        PageChanged();
                        break;
                    case "navigate": OnNavigate(Fennec.Str(fx, "url"), Fennec.Str(fx, "to")); break;
                    case "submit": Submit(fx); break;
                    case "wake": Wake(Fennec.Num(fx, "at")); break;
                    case "request": OnRequest(fx); break;
                    case "log": Fennec.Log("page log: " + Fennec.Str(fx, "text")); break;
                }
            }
        }

        // The page asked its own relay for something: only the test site
        // is asked; any other page gets a refusal.
        private void OnRequest(Dictionary<string, object> fx)
        {
            // asker pins the reply to the page that asked. A page opened meanwhile gets nothing.
            var asker = page;
            if (asker == null) return;
            uint id = (uint)Fennec.Num(fx, "id");
            if (SiteName != Fennec.ChatSite)
            {
                // Deliver a refusal so the page doesn't wait the full wait.
                BeginInvoke((Action)(() => { if (page == asker && !closed) Effects(asker.Input(10 /*head*/, 0, 0, 0, 0, 0, null, 0, id, 404)); }));
                return;
            }
            string method = Fennec.Str(fx, "method"), path = Fennec.Str(fx, "path"), body = Fennec.Str(fx, "body");
            // The wait is clamped to 0..60000 ms; a missing value gives 0.
            int wait = (int)Math.Max(0, Math.Min(60000, Fennec.Num(fx, "wait")));
            Task.Run(() =>
            {
                var got = Fennec.Request(method.Length > 0 ? method : "get", path, body, wait);
                Fennec.Log($"script request {method} {path}: {Fennec.Num(got, "status")}");
                // BeginInvoke needs a window handle, so a view without one just drops the answer.
                if (!IsHandleCreated) return;
                BeginInvoke((Action)(() =>
                {
                    // A page that's been left doesn't hear about it.
                    if (page != asker || closed) return;
                    Effects(Fennec.Ok(got)
                        ? asker.Input(10 /*head*/, 0, 0, 0, 0, 0, Fennec.Str(got, "body"), 0, id, (uint)Fennec.Num(got, "status"))
                        : asker.Input(10 /*head*/, 0, 0, 0, 0, 0, "", 0, id, 0));
                }));
            });
        }

        private void OnNavigate(string url, string to)
        {
            if (to != "fennec") { LeaveTo?.Invoke(url); return; }
            string next = url.StartsWith("/", StringComparison.Ordinal) ? "fp://" + SiteName + url
                : Fennec.Split(url) != null ? url : null;
            if (next == null) { Note?.Invoke("That link leads nowhere: " + url); return; }
            if (Fennec.IsDownload(next)) { Download?.Invoke(Fennec.Normal(next)); return; }
            Navigate(next);
        }

        // A form with a method of get adds its fields to the address and
        // loads it.
        private void Submit(Dictionary<string, object> fx)
        {
            // Only two-item pairs are kept, and a name or value that isn't a string becomes "".
            var fields = (fx.TryGetValue("fields", out var v) && v is List<object> l ? l : new List<object>())
                .OfType<List<object>>().Where(p => p.Count == 2)
                .Select(p => (Name: p[0] as string ?? "", Value: p[1] as string ?? "")).ToList();
            if (Fennec.Str(fx, "method") == "get")
            {
                string action = Fennec.Str(fx, "action"); if (action.Length == 0) action = "/";
                action = action.Split('?')[0].Split('#')[0];
                if (!action.StartsWith("/", StringComparison.Ordinal)) { Note?.Invoke("That form leads nowhere: " + action); return; }
                string q = string.Join("&", fields.Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value)));
                Navigate("fp://" + SiteName + action + (q.Length > 0 ? "?" + q : ""));
                return;
            }
            // A form that posts: only the test chat has an endpoint to post
            // to, so any other site says so instead of pretending a send.
            if (SiteName != Fennec.ChatSite)
            { Note?.Invoke("Forms that post on Fennec sites don't send yet, except on the test chat."); return; }
            string postAction = Fennec.Str(fx, "action"), from = Url;
            // Two fields with the same name make ToDictionary throw.
            var posted = fields.ToDictionary(p => p.Name, p => (object)p.Value);
            Note?.Invoke("Sending over Fennec…");
            Task.Run(() =>
            {
                var got = Fennec.PostForm(postAction.Length > 0 ? postAction : "/", posted);
                if (!IsHandleCreated) return;
                BeginInvoke((Action)(() =>
                {
                    // Unlike a load, this answer is not tied to gen, only to the view being open.
                    if (closed) return;
                    if (!Fennec.Ok(got)) { Note?.Invoke("Not sent: " + (Fennec.Str(got, "error") is string e && e.Length > 0 ? e : "the site answered " + Fennec.Num(got, "status"))); return; }
                    // The page is reloaded only if the view still shows the address the form was
                    // sent from.
                    if (Url == from) Reload();
                }));
            });
        }

        // --- wake-ups -------------------------------------------------------

        // The page asked to be brought back no earlier than atMs (0 clears
        // the asking). One timer backs it, reset each time the page asks
        // again.
        private void Wake(long atMs)
        {
            wake.Stop();
            wakeAt = atMs;
            if (atMs <= 0) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A wake-up far off is capped at a minute, and set again at each tick until its time.
            wake.Interval = (int)Math.Max(1, Math.Min(60000, atMs - now));
            wake.Start();
        }
        private void Tick()
        {
            wake.Stop();
            if (wakeAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { Wake(wakeAt); return; }
            // The page is told the later of the clock and the time it asked
            // for.
            long now = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), wakeAt);
            // Cleared so a later tick without a fresh request reports the clock.
            wakeAt = 0;
            Effects(page?.Input(9 /*wake*/, 0, 0, 0, 0, 0, null, (ulong)now, 0, 0));
        }

        public string Url => Current?.Url ?? "";
        public string Title => Current?.Title ?? "";
        public string State => Current?.State ?? "loading";
        public bool Loading => State == "loading";
        public bool CanGoBack => at > 0;
        public bool CanGoForward => at < history.Count - 1;
        public long SignedAt => Current?.SignedAt ?? 0;
        public long SavedAt => Current?.SavedAt ?? 0;
        public string SiteName => Fennec.Split(Url)?.Host ?? "";
        private Entry Current => at >= 0 && at < history.Count ? history[at] : null;

        // --- navigation -----------------------------------------------------

        public void Navigate(string url)
        {
            if (closed) return;
            // Navigating from the middle of history drops everything forward of the current entry.
            if (at < history.Count - 1) history.RemoveRange(at + 1, history.Count - at - 1);
            history.Add(new Entry { Url = Fennec.Normal(url) });
            at = history.Count - 1;
            // History holds at most 50 entries. Dropping the oldest shifts at down to keep it on
            // the new entry.
            while (history.Count > 50) { history.RemoveAt(0); at--; }
            Load();
        }
        // Back/forward show the copy already here while it's in memory;
        // reload gets the live one.
        public void GoBack() { if (CanGoBack) { at--; ShowEntry(); } }
        public void GoForward() { if (CanGoForward) { at++; ShowEntry(); } }
        public void Reload() { if (Current != null) Load(); }
        public void Stop()
        {
            var e = Current;
            if (e == null || e.State != "loading") return;
            // Bumping gen makes the fetch still in flight land as stale in Loaded.
            gen++;
            // A page drawn earlier is what's behind it, so stopping keeps it.
            if (e.Body != null) e.State = e.BodyState;
            else { e.State = "failed"; e.Error = "Stopped before the page came."; }
            Notify();
        }

        // --- input ----------------------------------------------------------

        private static uint KeyCode(Keys k)
        {
            switch (k)
            {
                case Keys.Tab: return 1 /*tab*/;
                case Keys.Return: return 2 /*enter*/;
                case Keys.Escape: return 4 /*esc*/;
                case Keys.Back: return 5 /*backspace*/;
                case Keys.Delete: return 6 /*delete*/;
                case Keys.Left: return 7 /*left*/;
                case Keys.Right: return 8 /*right*/;
                case Keys.Up: return 9 /*up*/;
                case Keys.Down: return 10 /*down*/;
                case Keys.Home: return 11 /*home*/;
                case Keys.End: return 12 /*end*/;
                case Keys.PageUp: return 13 /*pageup*/;
                case Keys.PageDown: return 14 /*pagedown*/;
                default: return 0;
            }
        }

        // The whole client area draws the page, so it takes the keyboard
        // and the wheel straight.

        // Tab, Return and the arrows reach the page instead of moving the
        // focus off it; special keys go as keys (OnKeyDown), everything else
        // arrives as text (OnKeyPress).
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode) { case Keys.Tab: case Keys.Return:
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true; }
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            uint code = KeyCode(e.KeyCode);
            if (code != 0 && !e.Control)
            {
                // Shift and Alt travel as bits 1 and 4. Keys pressed with Control are left to the
                // form for its shortcuts.
                uint mods = (e.Shift ? 1u : 0) | (e.Alt ? 4u : 0);
                Effects(page?.Input(6 /*key*/, 0, 0, 0, code, mods, null, 0, 0, 0));
                FollowFocus();
                // SuppressKeyPress keeps the same key from also arriving as text in OnKeyPress.
                e.Handled = e.SuppressKeyPress = true;
            }
            base.OnKeyDown(e);
        }
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Control characters type nothing.
            if (e.KeyChar >= 32 && e.KeyChar != 127)
            {
                Effects(page?.Input(7 /*text*/, 0, 0, 0, 0, 0, e.KeyChar.ToString(), 0, 0, 0));
                e.Handled = true;
            }
            base.OnKeyPress(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (e.Button == MouseButtons.Left)
                Effects(page?.Input(1 /*down*/, e.X, e.Y, 0, 0, 0, null, 0, 0, 0));
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Effects(page?.Input(3 /*up*/, e.X, e.Y, 0, 0, 0, null, 0, 0, 0));
                FollowFocus();
            }
            base.OnMouseUp(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            Effects(page?.Input(2 /*move*/, e.X, e.Y, 0, 0, 0, null, 0, 0, 0));
            base.OnMouseMove(e);
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One wheel notch is 120 in Delta and scrolls 60 pixels times the scale. Scrolling up
            // gives a positive Delta, so it becomes a negative page scroll: one notch up sends -60
            // at scale 1.
            float clicks = e.Delta / 120f;
            Effects(page?.Input(5 /*scroll*/, 0, 0, -clicks * 60 * C.Scale, 0, 0, null, 0, 0, 0));
            base.OnMouseWheel(e);
        }

        // --- loading --------------------------------------------------------

        private void Notify()
        {
            problem.Visible = State == "failed";
            if (problem.Visible) { problemText.Text = Current?.Error ?? ""; LayoutProblem(); }
            Changed?.Invoke(this);
        }
        private void ShowEntry()
        {
            var e = Current;
            gen++;
            // A body trimmed from memory is fetched again instead of shown.
            if (e.Body == null) { Load(); return; }
            // A copy being shown again is a copy again; one read live is
            // shown as having just arrived.
            e.State = e.BodyState;
            e.Error = "";
            Display(e, e.Body);
            Notify();
        }
        private void Load()
        {
            var e = Current;
            // my is compared with gen in Loaded, so only the newest load can touch the entry.
            int my = ++gen;
            e.State = "loading";
            e.Error = "";
            Notify();
            string url = e.Url;
            Task.Run(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var got = Fennec.Fetch(url);
                Fennec.Log($"page {url} in {sw.ElapsedMilliseconds} ms: ok={Fennec.Ok(got)} " +
                    $"{(got.ContainsKey("copy") ? "copy " : "")}{Fennec.Str(got, "transport")}{(Fennec.Str(got, "gateway").Length > 0 ? " via gateway " + Fennec.Str(got, "gateway") : "")}{(Fennec.Str(got, "relay_addr").Length > 0 ? " at " + Fennec.Str(got, "relay_addr") : "")} {Fennec.Str(got, "error")}");
                if (!IsHandleCreated) return;
                BeginInvoke((Action)(() => Loaded(my, e, got)));
            });
        }
        private void Loaded(int my, Entry e, Dictionary<string, object> got)
        {
            // A result from a load that was superseded (a newer navigation, back/forward, Stop) or
            // that finished after the view closed is dropped.
            if (my != gen || closed) return;
            if (!Fennec.Ok(got))
            {
                e.State = "failed";
                e.Error = Explain(got);
                // The old page is closed on failure, so nothing of it stays on screen or in the
                // node tree behind the problem panel.
                Open(null);
                Notify();
                return;
            }
            // The body comes base64-encoded; text that isn't valid base64 makes FromBase64String
            // throw.
            var body = Convert.FromBase64String(Fennec.Str(got, "body"));
            bool copy = got.ContainsKey("copy");
            e.Body = body;
            e.BodyState = copy ? "saved" : "live";
            e.State = e.BodyState;
            e.SignedAt = Fennec.Num(got, "signed_at");
            e.SavedAt = copy ? Fennec.Num(got, "saved_at") : 0;
            e.Why = copy ? Fennec.Str(got, "why") : "";
            // Trim runs after the new body is stored, so that body counts toward the cap but is
            // never the one dropped.
            Trim();
            Display(e, body);
            Notify();
        }
        private static string Explain(Dictionary<string, object> got)
        {
            string step = Fennec.Str(got, "step"), error = Fennec.Str(got, "error");
            if (step == "discovery") return "No Fennec relay answered on this network, and this computer keeps no saved copy of the page.";
            if (step == "send") return "The site's relay answered, but the page didn't come (" + error + "). This computer keeps no saved copy of it.";
            if (step.Length == 0 && Fennec.Num(got, "status") != 0) return $"The site answered {Fennec.Num(got, "status")}.";
            return error.Length > 0 ? error : "The page didn't come.";
        }
        private void Display(Entry e, byte[] body)
        {
            // A wake-up the previous page asked for must not reach the new one.
            wake.Stop();
            Open(body);
            if (page == null)
            {
                // A document that isn't light PML says so.
                e.State = "failed";
                e.Error = "The page came, but it isn't light PML this browser can read.";
                return;
            }
            Effects(page.Effects());
        }

        // Open the page for the body just fetched: the page itself is the
        // renderer's (FennecPage), this keeps what goes with it - which one
        // is on screen, and the find the user has set.
        private void Open(byte[] body)
        {
            // The old page is disposed before the new one opens, so only one renderer is ever
            // held.
            page?.Dispose();
            page = null;
            if (body != null)
            {
                page = new FennecPage(body, C.Scale);
                // A body the renderer can't open leaves page null, which Display turns into the
                // "isn't light PML" failure.
                if (!page.Open) { page.Dispose(); page = null; }
                else page.Resize(ClientSize.Width, ClientSize.Height);
            }
            if (page == null || FindText.Length == 0) { FindAt = FindCount = 0; }
            else (FindAt, FindCount) = page.Find(FindText, 0);
            PageChanged();
            Invalidate();
        }

        // The bodies farthest back or forward from the current page come out
        // first.
        private void Trim()
        {
            long total = history.Sum(x => (long)(x.Body?.Length ?? 0));
            // Entries farthest from the current one go first, and among equal distances the lower
            // index goes first. With at = 2 of five entries the order is 0, 4, 1, 3, 2.
            foreach (int i in Enumerable.Range(0, history.Count).OrderByDescending(Distance))
            {
                if (total <= Memory) break;
                // The current page's body is never dropped, so the total can stay above Memory
                // when that page alone is larger.
                if (i == at || history[i].Body == null) continue;
                total -= history[i].Body.Length;
                history[i].Body = null;
            }
        }
        private int Distance(int i) => Math.Abs(i - at);

        // --- drawing and sizing ----------------------------------------------

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            page?.Resize(ClientSize.Width, ClientSize.Height);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            if (page == null || w <= 0 || h <= 0) { e.Graphics.Clear(C.Void); return; }
            // The frame bitmap is reused until the client size changes.
            if (frame == null || frame.Width != w || frame.Height != h) { frame?.Dispose(); frame = new Bitmap(w, h, PixelFormat.Format32bppPArgb); }
            // When the page draws nothing into the frame, the area is cleared rather than left
            // with the last frame.
            if (page.Draw(frame)) e.Graphics.DrawImageUnscaled(frame, 0, 0);
            else e.Graphics.Clear(C.Void);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Setting closed and bumping gen make fetches, requests and posts still in flight
                // drop their answers.
                closed = true; gen++;
                wake.Dispose();
                page?.Dispose();
                page = null;
                frame?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
