using System.Windows.Forms;
using System.Management.Automation;
using System.Management.Automation.Host;

namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Lets add-ons read the host's shortcut key bindings.
    /// </summary>
    public interface ICommandKeyMappings
    {
        /// <summary>
        /// Key combination that toggles a breakpoint, as a Keys value.
        /// </summary>
        Keys ToggleBreakpoint { get; }
    }
}
