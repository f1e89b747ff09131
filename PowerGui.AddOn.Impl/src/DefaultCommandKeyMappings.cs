/*
 * Supplies a fixed default key mapping, binding the breakpoint toggle to F9.
 */
namespace PowerGui.AddOn.Impl {
	using System.ComponentModel.Composition;
	
	using global::PowerGui.AddOn.Interfaces;
	using System.Windows.Forms;

	class DefaultCommandKeyMappings : ICommandKeyMappings
	{
		public Keys ToggleBreakpoint
		{
			// Constant on every read; no setter or state allows remapping.
			get { return Keys.F9; }
		}
	}
}
