// Stand-in for the IDE that hosts the package: its OLE service provider with the activity log, the
// local registry root, the shell that loads registered packages, the debugger, the UI shell and the
// automation model's commands, and the registration of a package as the IDE's setup writes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace VisualStudio
{
    public class Ide : IOleServiceProvider
    {
        private readonly Dictionary<Guid, IVsPackage> _packages = new Dictionary<Guid, IVsPackage>();
        private readonly List<IDebugEventCallback2> _debugCallbacks = new List<IDebugEventCallback2>();

        public Ide(string registryRoot)
        {
            RegistryRoot = registryRoot;
            Services[typeof(SVsActivityLog).GUID] = Forwarder.Create(typeof(IVsActivityLog), this);
            Services[typeof(SLocalRegistry).GUID] = Forwarder.Create(typeof(ILocalRegistry2), this);
            Services[typeof(SVsShell).GUID] = Shell = (IVsShell)Forwarder.Create(typeof(IVsShell), this);
            Services[typeof(SVsShellDebugger).GUID] = Debugger = (IVsDebugger)Forwarder.Create(typeof(IVsDebugger), this);
            Services[typeof(SVsUIShell).GUID] = UIShell = (IVsUIShell)Forwarder.Create(typeof(IVsUIShell), this);
            Services[typeof(EnvDTE.DTE).GUID] = Forwarder.Create(typeof(EnvDTE.DTE), this);
        }

        /// <summary>
        /// Registry key of this IDE under the current user, such as Software\Microsoft\VisualStudio\10.0.
        /// </summary>
        public string RegistryRoot { get; set; }

        /// <summary>
        /// The IDE's services by their Guid.
        /// </summary>
        public Dictionary<Guid, object> Services { get; } = new Dictionary<Guid, object>();

        public IVsShell Shell { get; private set; }
        public IVsDebugger Debugger { get; private set; }
        public IVsUIShell UIShell { get; private set; }

        /// <summary>
        /// The key bindings of the IDE's commands, by command name.
        /// </summary>
        public Dictionary<string, object[]> CommandBindings { get; } = new Dictionary<string, object[]>();

        /// <summary>
        /// The targets the debugger was asked to launch.
        /// </summary>
        public List<VsDebugTargetInfo> LaunchedTargets { get; } = new List<VsDebugTargetInfo>();

        public List<string> ActivityLog { get; } = new List<string>();

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            object service;
            // riid is ignored in this stub, and the stored object itself is returned as IUnknown,
            // whereas the IDE returns the interface that riid asks for.
            ppvObject = Services.TryGetValue(guidService, out service) ? Marshal.GetIUnknownForObject(service) : IntPtr.Zero;
            return service != null ? VSConstants.S_OK : VSConstants.E_NOINTERFACE;
        }

        /// <summary>
        /// Writes the package's entry under _Config\Packages as setup does.
        /// </summary>
        public void Register(Type packageType)
        {
            Assembly assembly = packageType.Assembly;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryRoot + @"_Config\Packages\" + packageType.GUID.ToString("B")))
            {
                key.SetValue(string.Empty, packageType.Name);
                key.SetValue("Assembly", assembly.FullName);
                key.SetValue("Class", packageType.FullName);
                key.SetValue("CodeBase", assembly.Location);
                key.SetValue("ProductName", assembly.GetCustomAttribute<AssemblyProductAttribute>().Product);
                key.SetValue("CompanyName", assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company);
                key.SetValue("ProductVersion", assembly.GetName().Version.ToString());
                key.SetValue("Description", assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? packageType.Name);
            }
        }

        // IVsActivityLog
        public int LogEntry(uint actType, string pszSource, string pszDescription)
        {
            // actType is dropped in this stub, and only the source and the description are kept,
            // whereas the IDE's activity log records the type of each entry.
            ActivityLog.Add(pszSource + ": " + pszDescription);
            return VSConstants.S_OK;
        }

        // ILocalRegistry2
        public int GetLocalRegistryRoot(out string pbstrRoot)
        {
            pbstrRoot = RegistryRoot;
            return VSConstants.S_OK;
        }

        // IVsShell: creates, sites and keeps the package registered under the Guid.
        public int LoadPackage(ref Guid guidPackage, out IVsPackage ppPackage)
        {
            if (!_packages.TryGetValue(guidPackage, out ppPackage))
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryRoot + @"_Config\Packages\" + guidPackage.ToString("B")))
                {
                    if (key == null)
                        return VSConstants.E_FAIL;
                    ppPackage = (IVsPackage)Assembly.LoadFrom((string)key.GetValue("CodeBase")).CreateInstance((string)key.GetValue("Class"));
                }
                ppPackage.SetSite(this);
                _packages[guidPackage] = ppPackage;
            }
            return VSConstants.S_OK;
        }

        // IVsDebugger
        public int AdviseDebugEventCallback(object punkDebuggerEvents)
        {
            _debugCallbacks.Add((IDebugEventCallback2)punkDebuggerEvents);
            return VSConstants.S_OK;
        }

        public int InsertBreakpointByName(ref Guid guidLanguage, string pszCodeLocationText)
        {
            // This stub sets no breakpoint and records nothing, yet returns S_OK; the IDE's
            // debugger places a breakpoint at the named location.
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reads the targets and sends the advised callbacks each target's program-create event.
        /// </summary>
        public int LaunchDebugTargets(uint cTargets, IntPtr rgDebugTargetInfo)
        {
            int size = Marshal.SizeOf(typeof(VsDebugTargetInfo));
            // No process starts in this stub. Each target is only read into LaunchedTargets, and
            // every advised callback gets a program-create event with null engine, process,
            // program and thread; the IDE's debugger launches the target and passes the real
            // objects.
            for (int i = 0; i < cTargets; i++)
            {
                LaunchedTargets.Add(ReadTarget(rgDebugTargetInfo + i * size));
                Guid created = typeof(IDebugProgramCreateEvent2).GUID;
                foreach (IDebugEventCallback2 callback in _debugCallbacks)
                    callback.Event(null, null, null, null, new ProgramCreateEvent(), ref created, 0);
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reads a target field by field: Mono cannot turn the structure's BSTRs back into strings.
        /// </summary>
        private static VsDebugTargetInfo ReadTarget(IntPtr pointer)
        {
            object info = new VsDebugTargetInfo();
            foreach (FieldInfo field in typeof(VsDebugTargetInfo).GetFields())
            {
                IntPtr at = pointer + (int)Marshal.OffsetOf(typeof(VsDebugTargetInfo), field.Name);
                Type type = field.FieldType;
                if (type == typeof(string))
                    field.SetValue(info, Marshal.ReadIntPtr(at) == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(Marshal.ReadIntPtr(at)));
                else if (type == typeof(Guid))
                    field.SetValue(info, new Guid(Enumerable.Range(0, 16).Select(i => Marshal.ReadByte(at, i)).ToArray()));
                else if (type == typeof(IntPtr))
                    field.SetValue(info, Marshal.ReadIntPtr(at));
                else
                {
                    int value = Marshal.ReadInt32(at);
                    field.SetValue(info, type.IsEnum ? Enum.ToObject(type, value) : type == typeof(uint) ? (object)(uint)value : value);
                }
            }
            return (VsDebugTargetInfo)info;
        }

        // IVsUIShell
        public int GetErrorInfo(out string pbstrErrText)
        {
            // This stub always gives null text with S_OK, whereas the IDE's UI shell returns the
            // text of the last error that was set.
            pbstrErrText = null;
            return VSConstants.S_OK;
        }

        // DTE: the commands with their bindings.
        public IEnumerable Commands
        {
            get
            {
                return (IEnumerable)Forwarder.Create(typeof(IEnumerable), CommandBindings
                    .Select(c => Forwarder.Create(typeof(EnvDTE.Command), new Command { Name = c.Key, Bindings = c.Value })).ToList());
            }
        }

        private class Command
        {
            public string Name { get; set; }
            public object Bindings { get; set; }
        }

        private class ProgramCreateEvent : IDebugEvent2, IDebugProgramCreateEvent2
        {
            public int GetAttributes(out uint pdwAttrib)
            {
                pdwAttrib = (uint)enum_EVENTATTRIBUTES.EVENT_ASYNCHRONOUS;
                return VSConstants.S_OK;
            }
        }
    }

    /// <summary>
    /// Answers an interface, or a cast to any other, by calling the target's public method of the
    /// called member's name; a member the target lacks throws.
    /// </summary>
    public class Forwarder : RealProxy, IRemotingTypeInfo
    {
        private readonly object _target;

        private Forwarder(Type type, object target) : base(type)
        {
            _target = target;
        }

        public static object Create(Type type, object target)
        {
            return new Forwarder(type, target).GetTransparentProxy();
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            MethodInfo method = _target.GetType().GetMethods().FirstOrDefault(m => m.Name == call.MethodName && m.GetParameters().Length == call.ArgCount);
            if (method == null)
                return new ReturnMessage(new NotImplementedException(call.MethodName), call);
            object[] args = call.Args;
            try
            {
                return new ReturnMessage(method.Invoke(_target, args), args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException exception)
            {
                return new ReturnMessage(exception.InnerException, call);
            }
        }
    }
}
