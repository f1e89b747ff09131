/*
 * Holds one registered package's values as Get-VsPackage reads them from the registry; the
 * internal setters let only this assembly fill them.
 */
using System;

namespace PowerGuiVsx.Module.Objects
{
  public class VsPackage
  {
    public Guid Id { get; internal set; }                    
    public string AssemblyName { get; internal set; }        
    public string Class { get; internal set; }               
    public string ProductName { get; internal set; }         
    public string CompanyName { get; internal set; }         
    public string MinVersion { get; internal set; }          
    /// <summary>
    /// Null when the registry value is missing or is not a parsable version.
    /// </summary>
    public Version ProductVersion { get; internal set; }     
    public string CodeBase { get; internal set; }            
    public string Description { get; internal set; }         
  }
}
