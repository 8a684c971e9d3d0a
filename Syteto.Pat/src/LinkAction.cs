namespace Syteto.Pat
{
    /// <summary>What LinkRules makes of an address: open it here, here within a flow, in the usual browser, or nowhere.</summary>
    public enum LinkAction { Here, HereInFlow, Outside, Block }
}
