/*
 * Exposes the Windows Forms key combination for toggling a breakpoint, under a fixed interface
 * GUID.
 */
using System.Windows.Forms;

namespace PowerGui.AddOn.Interfaces
{
    [System.Runtime.InteropServices.Guid("1D6A9B3E-7C42-4E85-A0F3-62B8D1E4C975")]
    public interface ICommandKeyMappings
    {
        Keys ToggleBreakpoint { get; }
    }
}
