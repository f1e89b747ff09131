/*
 * Finds an installed product through the Windows Installer COM object and loads its script editor
 * and referenced assemblies from its install folder. GetInstallPath fills the shared static
 * InstallPath, and LoadAssemblies reads it, calling GetInstallPath first when it is empty. A
 * product qualifies when its major and minor version equal the supported version from the
 * resources.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using log4net;

namespace PowerGuiVsx.Core
{
    internal class PowerGuiAssemblyLoader
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PowerGuiAssemblyLoader));

        /// <summary>
        /// Empty or null means no qualifying product was found. Set only by GetInstallPath.
        /// </summary>
        public static string InstallPath { get; set; }

        public static bool GetInstallPath()
        {
            Log.Debug("Entering GetInstallPath()");
            // Reset first so the result reflects only this search, since the return value is
            // derived solely from this property.
            InstallPath = string.Empty;

            try
            {
                // Load the Windows Installer assembly to iterate the installed products and PowerGUI's Upgrade ID.
                var installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                // Declared dynamic so the COM methods RelatedProducts and ProductInfo are bound
                // late, at run time.
                dynamic installer = Activator.CreateInstance(installerType);

                Log.Debug("Finding PowerGUI installing location...");

                // iterate related products.
                foreach (var product in installer.RelatedProducts("{FCD94F6A-60AA-4E61-A27B-6344C59938AD}"))
                {
                    var productVersionString = (string)installer.ProductInfo(product, "VersionString");
                    Version productVersion;
                    
                    // verify
                    if (Version.TryParse(productVersionString, out productVersion))
                    {
                        Log.InfoFormat("Located product version [{0}]", productVersionString);

                        // A malformed resource value makes Version.Parse throw, and the catch
                        // below turns that into a false return.
                        Version supportedVersion = Version.Parse(Properties.Resources.SupportedVersion);
                        
                        // specifically only check against the major / minor version (2.0.x.x == 2.0.*.*)
                        if (productVersion.Major.Equals(supportedVersion.Major))
                        {
                            if (productVersion.Minor.Equals(supportedVersion.Minor))
                            {
                                Log.InfoFormat("Version matches supported version [{0}]. Locating installation path.", supportedVersion);
                                InstallPath = (string) installer.ProductInfo(product, "InstallLocation");
                                Log.InfoFormat("Installation path [{0}].", InstallPath);
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(InstallPath))
                {
                    Log.Error("Unable to locate a valid PowerGUI version.");
                    // Thrown inside the try, so the catch below logs it and the method returns
                    // false instead of propagating it.
                    throw new ArgumentException(
                        "Unable to locate a valid PowerGUI version. The supported version is " +
                        Properties.Resources.SupportedVersion);
                }
            }
            catch (Exception exception)
            {
                Log.Error("Error locating PowerGUI installation path.", exception);
                Trace.WriteLine(exception.Message);
            }

            // False when no matching product was found or the search failed.
            return !string.IsNullOrEmpty(InstallPath);
        }

        public static Assembly LoadAssemblies()
        {
            Log.Debug("Entering LoadAssemblies().");

            if (string.IsNullOrEmpty(InstallPath))
            {
                // Fills InstallPath on first use. The boolean result is not checked here.
                GetInstallPath();
            }

            // load the root PowerGUI assembly.
            Assembly script = Assembly.LoadFrom(Path.Combine(InstallPath, "ScriptEditor.exe"));

            AssemblyName[] assemblyNames = script.GetReferencedAssemblies();

            // iterate referenced assemblies, attempting to load them.
            foreach (AssemblyName assemblyName in assemblyNames)
            {
                try
                {
                    // Each reference is looked for as Name.dll in the install folder. References
                    // not present there fail and are logged only at debug level.
                    Assembly.LoadFrom(Path.Combine(InstallPath, assemblyName.Name + ".dll"));
                }
                catch (Exception exception)
                {
                    Log.Debug(string.Format("Failed to load assembly [{0}]. This may not be an error.", assemblyName), exception);
                }
            }

            // Load the dependencies.

            // locate the location for this assembly.
            string thisAssemblyLocation = Assembly.GetExecutingAssembly().Location;

            var fi = new FileInfo(thisAssemblyLocation);
            // The returned assembly is loaded from this assembly's own directory, not from the
            // install folder.
            return Assembly.LoadFrom(Path.Combine(fi.Directory.ToString(), "PowerGuiVsx.Core.dll"));
        }
    }
}
