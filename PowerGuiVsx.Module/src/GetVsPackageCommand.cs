/*
 * Lists the Visual Studio packages registered in the current user's configuration hive as
 * VsPackage objects. The shared Package supplies the local registry service, whose root names the
 * hive. The cmdlet opens that root plus "_Config" under HKEY_CURRENT_USER, then its Packages key,
 * and writes one object per subkey. All the work happens in BeginProcessing, so one invocation
 * emits the list once, whatever the pipeline input.
 */
using System;
using System.Management.Automation;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PowerGuiVsx.Module.Objects;

namespace PowerGuiVsx.Module
{
  [Cmdlet(VerbsCommon.Get, "VsPackage")]
  public class GetVsPackageCommand : PowerGuiVsxCommand
  {
    protected override void BeginProcessing()
    {
      var serviceLocal = Package.GetService(typeof(SLocalRegistry)) as ILocalRegistry2;

      if (serviceLocal == null)
        throw new NullReferenceException("Failed to retreive local registry service.");

      string localRegistryRoot;
      if (serviceLocal.GetLocalRegistryRoot(out localRegistryRoot) != VSConstants.S_OK)
        throw new ArgumentException("Cannot access local registry root.");


      // The configuration hive sits beside the local root: for a root R, the key opened is
      // R_Config.
      var rootKey = Registry.CurrentUser.OpenSubKey(localRegistryRoot + "_Config");

      if (rootKey == null)
        throw new NullReferenceException("Failed to open local registry root key.");


      var packagesKey = rootKey.OpenSubKey("Packages");

      if (packagesKey == null)
        throw new NullReferenceException("Failed to open packages key.");

      foreach(var subkeyname in packagesKey.GetSubKeyNames())
      {
        var subkey = packagesKey.OpenSubKey(subkeyname);

        // An unreadable subkey is skipped with a verbose message, and the listing goes on.
        if(subkey == null)
        {
          WriteVerbose(string.Format("Failed to open subkey [{0}].", subkeyname));  
          continue;
        }

        Guid parsedGuid;

        // When parsing fails, parsedGuid is Guid.Empty, and the package is still written with that
        // Id.
        if(!Guid.TryParse(subkeyname, out parsedGuid))
          WriteVerbose(string.Format("Sub key [{0}] was not a valid Guid.", subkeyname));
               
        Version productVersion;
        
        // A missing or malformed value leaves productVersion null, and the parse result is
        // ignored.
        Version.TryParse((string)subkey.GetValue("ProductVersion"), out productVersion);

        // Falls back to the key's unnamed default value when no Description exists.
        var description = (string)subkey.GetValue("Description") ?? (string)subkey.GetValue("");

        var vsPackage = new VsPackage
        {
          Id = parsedGuid, 
          AssemblyName = (string)subkey.GetValue("Assembly"),
          Class = (string)subkey.GetValue("Class"),
          ProductName = (string)subkey.GetValue("ProductName"),
          CompanyName  = (string)subkey.GetValue("CompanyName"),
          MinVersion = (string)subkey.GetValue("MinVersion"),
          ProductVersion = productVersion,
          CodeBase = (string)subkey.GetValue("CodeBase"),
          Description = description
        };

        subkey.Close();
        WriteObject(vsPackage);
      }

      packagesKey.Close();
      rootKey.Close();

    }
  }
}
