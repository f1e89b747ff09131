/*
 * Combines service lookup via System.IServiceProvider with a readable, writable install path
 * string.
 */
namespace LorleFen.PowerGUIVsx
{
    public interface IPowerGUIExtPackage : System.IServiceProvider
    {
        string InstallPath { get; set; }
    }
}
