/*
 * On initialization, this package uses MEF to compose the add-on from the assemblies the loader
 * returns plus this assembly. It then initializes the exported IPowerGui and registers it as a
 * package service, along with the MEF-built debugger launcher and a key-mapping reader.
 * InstallPath forwards to the loader's static path, which ConfigLoader also combines with the
 * settings file name.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using LorleFen.PowerGUIVsx;
using Microsoft.VisualStudio.Shell;
using PowerGui.AddOn.Interfaces;
using PowerGuiVsx.Core;
using PowerGuiVsx.Interfaces;
using PowerGuiVsx.Module;

namespace PowerGUIVsx
{
	/// <summary>
	/// The package the IDE loads: it composes the add-on from the editor program's installation and
	/// offers its API among the package's services.
	/// </summary>
	[Guid("5E0F7D0C-6A2E-4B8B-9C3D-2F1A7E4B8C61")]
	public sealed class PowerGUIVsxPackage : Package, IPowerGUIExtPackage
	{
		public string InstallPath
		{
			get { return PowerGuiAssemblyLoader.InstallPath; }
			set { PowerGuiAssemblyLoader.InstallPath = value; }
		}

		protected override void Initialize()
		{
			base.Initialize();
			PowerGuiVsxCommand.Intialize(this);

			var catalog = new AggregateCatalog(new AssemblyCatalog(PowerGuiAssemblyLoader.LoadAssemblies()), new AssemblyCatalog(GetType().Assembly));
			var container = new CompositionContainer(catalog);
			var powerGui = container.GetExportedValue<IPowerGui>();
			powerGui.Initialize();

			IServiceContainer services = this;
			services.AddService(typeof(IPowerGui), powerGui);
			// The launcher comes from the same container, so MEF has already filled its Debugger
			// and ConfigLoader imports, and ConfigLoader is the one shared instance.
			services.AddService(typeof(IDebuggerLauncher), container.GetExportedValue<IDebuggerLauncher>());
			services.AddService(typeof(ICommandKeyMappings), new VisualStudioCommandKeyMappings());
		}
	}
}
