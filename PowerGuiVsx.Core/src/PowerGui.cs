/*
 * Exported through MEF as the IPowerGui service, with the debugger injected by constructor;
 * install queries and settings loading go to static loader helpers.
 */
using System.ComponentModel.Composition;
using PowerGuiVsx.Interfaces;

namespace PowerGuiVsx.Core {
	[Export(typeof(IPowerGui))]
	public class PowerGui : IPowerGui {
		[ImportingConstructor]
		public PowerGui([Import]IPowerGuiDebugger debugger) {
			Debugger = debugger;
		}

		public string InstallPath {
			get { return PowerGuiAssemblyLoader.InstallPath; }
		}

		/// <summary>
		/// Calls GetInstallPath again on every read; nothing is cached here.
		/// </summary>
		public bool Installed { 
			get { return PowerGuiAssemblyLoader.GetInstallPath(); }
		}
		public IPowerGuiDebugger Debugger { get; private set; }

		public void Initialize() {
			ConfigLoader.LoadSettings();
		}

	}
}
