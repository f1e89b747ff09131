using System.ComponentModel.Composition;
using System.IO;
using Quest.PowerGUI;

namespace PowerGuiVsx.Core
{
    /// <summary>
    /// Loads the editor program's settings into the settings manager the debugger runs with.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class ConfigLoader
    {
        private const string SettingsFileName = "ScriptEditor.settings";

        public ConfigLoader()
        {
            SettingsManager = new SettingsManager();
        }

        public SettingsManager SettingsManager { get; private set; }

        public void LoadSettings()
        {
            // The settings file sits in the installation, which is the current directory when no
            // installation was located.
            SettingsManager.ConsoleSettings.Settings.Load(Path.Combine(PowerGuiAssemblyLoader.InstallPath ?? string.Empty, SettingsFileName));
        }
    }
}
