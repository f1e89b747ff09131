/*
 * Base for the module's cmdlets, holding one static package reference that they all share;
 * Intialize must run before any cmdlet, or their Package.GetService calls have no package to use.
 */
using System.Management.Automation;
using PowerGuiVsx.Module.Objects;
using LorleFen.PowerGUIVsx;

namespace PowerGuiVsx.Module
{
  public abstract class PowerGuiVsxCommand : PSCmdlet
  {
    private static IPowerGUIExtPackage _package;
    
    public static void Intialize(IPowerGUIExtPackage package)
    {
      Package = package;
    }
   
    protected static IPowerGUIExtPackage Package 
    { 
      get
      {
        return _package;
      }
      private set
      {
        _package = value;
      }
    }
  }
}
