// Stands in for Windows's UI Automation provider side (UIAutomationProvider and UIAutomationTypes):
// only the members FennecView uses. No UI Automation client runs here, so nobody listens and the
// raised events go nowhere. The ids are UI Automation's own.
using System;

namespace System.Windows.Automation
{
    public abstract class AutomationIdentifier
    {
        protected AutomationIdentifier(int id, string name) { Id = id; ProgrammaticName = name; }
        public int Id { get; }
        public string ProgrammaticName { get; }
    }

    public sealed class AutomationProperty : AutomationIdentifier { internal AutomationProperty(int id, string name) : base(id, name) { } }
    public sealed class AutomationEvent : AutomationIdentifier { internal AutomationEvent(int id, string name) : base(id, name) { } }
    public sealed class AutomationPattern : AutomationIdentifier { internal AutomationPattern(int id, string name) : base(id, name) { } }

    public class ControlType : AutomationIdentifier
    {
        private ControlType(int id, string name) : base(id, name) { }
        public static readonly ControlType Button = new ControlType(50000, "ControlType.Button");
        public static readonly ControlType CheckBox = new ControlType(50002, "ControlType.CheckBox");
        public static readonly ControlType ComboBox = new ControlType(50003, "ControlType.ComboBox");
        public static readonly ControlType Edit = new ControlType(50004, "ControlType.Edit");
        public static readonly ControlType Hyperlink = new ControlType(50005, "ControlType.Hyperlink");
        public static readonly ControlType Image = new ControlType(50006, "ControlType.Image");
        public static readonly ControlType ListItem = new ControlType(50007, "ControlType.ListItem");
        public static readonly ControlType List = new ControlType(50008, "ControlType.List");
        public static readonly ControlType Text = new ControlType(50020, "ControlType.Text");
        public static readonly ControlType Custom = new ControlType(50025, "ControlType.Custom");
        public static readonly ControlType Group = new ControlType(50026, "ControlType.Group");
        public static readonly ControlType DataItem = new ControlType(50029, "ControlType.DataItem");
        public static readonly ControlType Document = new ControlType(50030, "ControlType.Document");
        public static readonly ControlType Table = new ControlType(50036, "ControlType.Table");
        public static readonly ControlType Separator = new ControlType(50038, "ControlType.Separator");
    }

    public static class AutomationElementIdentifiers
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(30003, "AutomationElementIdentifiers.ControlTypeProperty");
        public static readonly AutomationProperty LocalizedControlTypeProperty = new AutomationProperty(30004, "AutomationElementIdentifiers.LocalizedControlTypeProperty");
        public static readonly AutomationProperty NameProperty = new AutomationProperty(30005, "AutomationElementIdentifiers.NameProperty");
        public static readonly AutomationProperty HasKeyboardFocusProperty = new AutomationProperty(30008, "AutomationElementIdentifiers.HasKeyboardFocusProperty");
        public static readonly AutomationProperty IsKeyboardFocusableProperty = new AutomationProperty(30009, "AutomationElementIdentifiers.IsKeyboardFocusableProperty");
        public static readonly AutomationProperty IsEnabledProperty = new AutomationProperty(30010, "AutomationElementIdentifiers.IsEnabledProperty");
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty(30011, "AutomationElementIdentifiers.AutomationIdProperty");
        public static readonly AutomationProperty HelpTextProperty = new AutomationProperty(30013, "AutomationElementIdentifiers.HelpTextProperty");
        public static readonly AutomationProperty IsControlElementProperty = new AutomationProperty(30016, "AutomationElementIdentifiers.IsControlElementProperty");
        public static readonly AutomationProperty IsContentElementProperty = new AutomationProperty(30017, "AutomationElementIdentifiers.IsContentElementProperty");
        public static readonly AutomationProperty IsPasswordProperty = new AutomationProperty(30019, "AutomationElementIdentifiers.IsPasswordProperty");
        public static readonly AutomationProperty IsOffscreenProperty = new AutomationProperty(30022, "AutomationElementIdentifiers.IsOffscreenProperty");
        public static readonly AutomationProperty IsRequiredForFormProperty = new AutomationProperty(30025, "AutomationElementIdentifiers.IsRequiredForFormProperty");
        public static readonly AutomationEvent AutomationFocusChangedEvent = new AutomationEvent(20005, "AutomationElementIdentifiers.AutomationFocusChangedEvent");
    }

    public static class InvokePatternIdentifiers { public static readonly AutomationPattern Pattern = new AutomationPattern(10000, "InvokePatternIdentifiers.Pattern"); }
    public static class ValuePatternIdentifiers { public static readonly AutomationPattern Pattern = new AutomationPattern(10002, "ValuePatternIdentifiers.Pattern"); }
    public static class TogglePatternIdentifiers { public static readonly AutomationPattern Pattern = new AutomationPattern(10015, "TogglePatternIdentifiers.Pattern"); }

    public enum ToggleState { Off = 0, On = 1, Indeterminate = 2 }
    public enum StructureChangeType { ChildAdded, ChildRemoved, ChildrenInvalidated, ChildrenBulkAdded, ChildrenBulkRemoved, ChildrenReordered }

    public class AutomationEventArgs : EventArgs
    {
        public AutomationEventArgs(AutomationEvent eventId) { EventId = eventId; }
        public AutomationEvent EventId { get; }
    }

    public sealed class StructureChangedEventArgs : AutomationEventArgs
    {
        private readonly int[] runtimeId;
        /// <summary>
        /// The real class takes the shared AutomationElementIdentifiers.StructureChangedEvent. This
        /// stub has no such field, so each instance builds its own event object with the same id.
        /// </summary>
        public StructureChangedEventArgs(StructureChangeType structureChangeType, int[] runtimeId)
            : base(new AutomationEvent(20002, "AutomationElementIdentifiers.StructureChangedEvent"))
        { StructureChangeType = structureChangeType; this.runtimeId = runtimeId; }
        public StructureChangeType StructureChangeType { get; }
        public int[] GetRuntimeId() { return (int[])runtimeId.Clone(); }
    }

    public class ElementNotEnabledException : InvalidOperationException
    {
        public ElementNotEnabledException() : base("The element is not enabled.") { }
    }
}

namespace System.Windows.Automation.Provider
{
    [Flags]
    public enum ProviderOptions { ClientSideProvider = 1, ServerSideProvider = 2, NonClientAreaProvider = 4, OverrideProvider = 8, ProviderOwnsSetFocus = 16, UseComThreading = 32 }
    public enum NavigateDirection { Parent, NextSibling, PreviousSibling, FirstChild, LastChild }

    public interface IRawElementProviderSimple
    {
        ProviderOptions ProviderOptions { get; }
        object GetPatternProvider(int patternId);
        object GetPropertyValue(int propertyId);
        IRawElementProviderSimple HostRawElementProvider { get; }
    }

    public interface IRawElementProviderFragment : IRawElementProviderSimple
    {
        IRawElementProviderFragment Navigate(NavigateDirection direction);
        int[] GetRuntimeId();
        System.Windows.Rect BoundingRectangle { get; }
        IRawElementProviderSimple[] GetEmbeddedFragmentRoots();
        void SetFocus();
        IRawElementProviderFragmentRoot FragmentRoot { get; }
    }

    public interface IRawElementProviderFragmentRoot : IRawElementProviderFragment
    {
        IRawElementProviderFragment ElementProviderFromPoint(double x, double y);
        IRawElementProviderFragment GetFocus();
    }

    public interface IInvokeProvider { void Invoke(); }
    public interface IValueProvider { void SetValue(string value); string Value { get; } bool IsReadOnly { get; } }
    public interface IToggleProvider { void Toggle(); ToggleState ToggleState { get; } }

    public static class AutomationInteropProvider
    {
        /// <summary>No UI Automation client runs here.</summary>
        public static bool ClientsAreListening => false;

        /// <summary>With no client asking, there is no element to hand back: zero, as the host returns then.</summary>
        public static IntPtr ReturnRawElementProvider(IntPtr hwnd, IntPtr wParam, IntPtr lParam, IRawElementProviderSimple el)
        {
            if (el == null) throw new ArgumentNullException(nameof(el));
            return IntPtr.Zero;
        }

        /// <summary>No host provider exists without a UI Automation host.</summary>
        public static IRawElementProviderSimple HostProviderFromHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) throw new ArgumentException("The window handle is zero.", nameof(hwnd));
            return null;
        }

        /// <summary>
        /// Only the argument checks are kept here. The real method also hands the event on to
        /// listening clients.
        /// </summary>
        public static void RaiseAutomationEvent(AutomationEvent eventId, IRawElementProviderSimple provider, AutomationEventArgs e)
        {
            if (eventId == null || provider == null || e == null) throw new ArgumentNullException(eventId == null ? nameof(eventId) : provider == null ? nameof(provider) : nameof(e));
        }

        public static void RaiseStructureChangedEvent(IRawElementProviderSimple provider, StructureChangedEventArgs e)
        {
            if (provider == null || e == null) throw new ArgumentNullException(provider == null ? nameof(provider) : nameof(e));
        }
    }
}
