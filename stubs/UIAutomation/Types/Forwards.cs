// Stands in for Windows's UIAutomationTypes: the types FennecView takes from it live in the
// UIAutomationProvider stand-in, and this assembly sends those references there.
using System.Runtime.CompilerServices;
using System.Windows.Automation;

[assembly: TypeForwardedTo(typeof(AutomationIdentifier))]
[assembly: TypeForwardedTo(typeof(AutomationProperty))]
[assembly: TypeForwardedTo(typeof(AutomationEvent))]
[assembly: TypeForwardedTo(typeof(AutomationPattern))]
[assembly: TypeForwardedTo(typeof(ControlType))]
[assembly: TypeForwardedTo(typeof(AutomationElementIdentifiers))]
[assembly: TypeForwardedTo(typeof(InvokePatternIdentifiers))]
[assembly: TypeForwardedTo(typeof(ValuePatternIdentifiers))]
[assembly: TypeForwardedTo(typeof(TogglePatternIdentifiers))]
[assembly: TypeForwardedTo(typeof(ToggleState))]
[assembly: TypeForwardedTo(typeof(StructureChangeType))]
[assembly: TypeForwardedTo(typeof(AutomationEventArgs))]
[assembly: TypeForwardedTo(typeof(StructureChangedEventArgs))]
[assembly: TypeForwardedTo(typeof(ElementNotEnabledException))]
