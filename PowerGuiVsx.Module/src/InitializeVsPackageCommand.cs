/*
 * Loads a Visual Studio package by GUID through the IVsShell service. The GUID comes from a
 * VsPackage, such as one from Get-VsPackage, or from a bare Guid in the pipeline. Each problem
 * becomes a non-terminating error, so later pipeline records are still processed.
 */
using System;
using System.Management.Automation;
using Microsoft.VisualStudio.Shell.Interop;
using PowerGuiVsx.Module.Objects;

namespace PowerGuiVsx.Module
{
  [Cmdlet(VerbsData.Initialize, "VsPackage")]
  public class InitializeVsPackageCommand : PowerGuiVsxCommand
  {
    [Parameter(Mandatory=true, ParameterSetName="Package", ValueFromPipeline=true, Position=1)]
    public VsPackage VsPackage {get; set;}
    [Parameter(Mandatory=true, ParameterSetName="Guid", ValueFromPipeline=true, Position=1)]
    public Guid Guid {get; set;}

    protected override void ProcessRecord()
    {
      if (ParameterSetName.Equals("Package"))
      {
        if (VsPackage == null)
        {
          WriteError(new ErrorRecord(new ArgumentNullException("VsPackage cannot be null"), string.Empty, ErrorCategory.InvalidArgument,null));
          return;
        }
        
        // Both parameter sets end up in Guid, which the load below uses.
        Guid = VsPackage.Id;
      }

      var service = Package.GetService(typeof(SVsShell)) as IVsShell;
      
      if (service == null)
      {
        WriteError(new ErrorRecord(new NullReferenceException("Could not get a reference to IVsShell"), string.Empty, ErrorCategory.InvalidArgument,null));
        return;
      }

      IVsPackage initPackage;
      // LoadPackage takes the GUID by ref, and a property cannot be passed that way, so a local
      // copy is used.
      var packageGuid = Guid;
      service.LoadPackage(ref packageGuid, out initPackage);
      
      if (initPackage == null)
        WriteError(new ErrorRecord(new NullReferenceException(string.Format("Failed to load package [{0}].", Guid)), string.Empty, ErrorCategory.InvalidArgument, null));
    }   
  }
}
