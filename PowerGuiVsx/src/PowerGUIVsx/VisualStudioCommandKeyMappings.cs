using System;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using PowerGui.AddOn.Interfaces;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PowerGUIVsx
{
	/// <summary>
	/// Actual implementation of ICommandKeyMappings interface for VisualStudio IDE
	/// It connects to DTE2 (Development Tools Environment 2) and accesses commands using DTE.Commands API
	/// </summary>
	class VisualStudioCommandKeyMappings : ICommandKeyMappings
	{
		/// <summary>
		/// Reads the bindings anew on every access, so a shortcut the user remaps in the
		/// environment shows up without a restart.
		/// </summary>
		public System.Windows.Forms.Keys ToggleBreakpoint { get { return GetKeys("Debug.ToggleBreakpoint"); } }
		
		/// <summary>
		/// Gets actual key bindings from the VisualStudio
		/// </summary>
		/// <param name="name">Command name starts with mnemonic for example "Debug.ToggleBreakpoint"</param>
		/// <returns>Keys combination representing the key binding</returns>
		private static Keys GetKeys(string name)
		{
			var dte2 = Package.GetGlobalService(typeof(DTE)) as DTE2;
			
			if (dte2 != null)
			{
				try
				{
					foreach (Command command in dte2.Commands)
					{
						if (command.Name == name)
						{
							var bindings = command.Bindings as object[];
							
							if (bindings != null && bindings.Length > 0)
							{
								Keys keys = Keys.None;
								foreach (var binding in GetBindings(bindings))
								{
									Keys key;
									// Case-insensitive parse; a part that isn't a Keys name is
									// skipped rather than failing the whole lookup.
									if (Enum.TryParse(binding, true, out key))
									{
										// All bindings are OR-ed into one value, so two different
										// shortcuts would merge into a single combined key set.
										keys |= key;
									}
								}
	
								// Only the first command with a matching name and at least one
								// binding is used.
								return keys;
							}
						}
					}
				}
				catch (System.Runtime.InteropServices.InvalidComObjectException)
				{
					//ignore - an object is disconnected from the client
				}
			}

			// No environment, no matching command, no bindings or a disconnected COM object all
			// give Keys.None.
			return Keys.None;
		}

		private static List<string> GetBindings(IEnumerable<object> bindings)
		{
			// Drops the scope prefix before "::" and splits the rest into its keys, so
			// "Global::Ctrl+F9" becomes "Control" and "F9"; "Ctrl" is the IDE's name for Control.
			return bindings.Select(binding => binding.ToString().IndexOf("::") >= 0 ? binding.ToString().Substring(binding.ToString().IndexOf("::") + 2) : binding.ToString())
				.SelectMany(binding => binding.Replace("Ctrl", "Control").Split('+')).ToList();
		}
	}
}
