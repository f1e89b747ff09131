// Stand-in for System.Management.Automation, which has no build for Mono: the types that the
// module and the debugger name, and a plain pipeline that runs a typed command line of the cmdlets
// of an imported assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    public static class VerbsCommon
    {
        public const string Get = "Get";
    }

    public static class VerbsData
    {
        public const string Initialize = "Initialize";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; private set; }
        public string NounName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        public bool Mandatory { get; set; }
        public string ParameterSetName { get; set; }
        public bool ValueFromPipeline { get; set; }
        public int Position { get; set; } = int.MinValue;
    }

    public enum ErrorCategory
    {
        NotSpecified,
        InvalidArgument
    }

    public class ErrorRecord
    {
        /// <summary>
        /// A null exception is accepted here, unlike PowerShell's ErrorRecord, which throws
        /// ArgumentNullException.
        /// </summary>
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
            FullyQualifiedErrorId = errorId;
            Category = errorCategory;
            TargetObject = targetObject;
        }

        public Exception Exception { get; private set; }
        public string FullyQualifiedErrorId { get; private set; }
        public ErrorCategory Category { get; private set; }
        public object TargetObject { get; private set; }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    public class ProgressRecord
    {
        public ProgressRecord(int activityId, string activity, string statusDescription)
        {
            ActivityId = activityId;
            Activity = activity;
            StatusDescription = statusDescription;
        }

        public int ActivityId { get; private set; }
        public string Activity { get; private set; }
        public string StatusDescription { get; private set; }
    }

    public abstract class Cmdlet
    {
        internal Pipeline Pipeline { get; set; }

        public string ParameterSetName { get; internal set; }

        protected virtual void BeginProcessing()
        {
        }

        protected virtual void ProcessRecord()
        {
        }

        protected virtual void EndProcessing()
        {
        }

        internal void Begin() { BeginProcessing(); }
        internal void Process() { ProcessRecord(); }
        internal void End() { EndProcessing(); }

        public void WriteObject(object sendToPipeline)
        {
            Pipeline.Next.Add(sendToPipeline);
        }

        /// <summary>
        /// Verbose text is always collected in this stub, whereas PowerShell drops it unless
        /// verbose output is requested.
        /// </summary>
        public void WriteVerbose(string text)
        {
            Pipeline.Verbose.Add(text);
        }

        public void WriteError(ErrorRecord errorRecord)
        {
            Pipeline.Errors.Add(errorRecord);
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
    }

    /// <summary>
    /// Runs a command line such as "Get-Thing | Set-Thing -Name x" of the imported cmdlets; each
    /// command processes the objects the one before it wrote.
    /// </summary>
    public class Pipeline
    {
        /// <summary>
        /// PowerShell's Pipeline is an abstract class in the Runspaces namespace that a runspace
        /// creates. This one is built directly, imports cmdlets by their attribute and splits the
        /// line itself on every "|" and on spaces, keeping only quoted words together; scripts,
        /// variables and expressions are not run.
        /// </summary>
        private readonly Dictionary<string, Type> _cmdlets = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public List<object> Output { get; } = new List<object>();
        public List<string> Verbose { get; } = new List<string>();
        public List<ErrorRecord> Errors { get; } = new List<ErrorRecord>();
        internal List<object> Next { get; private set; }

        public void Import(Assembly module)
        {
            foreach (Type type in module.GetTypes().Where(t => typeof(Cmdlet).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var name = type.GetCustomAttribute<CmdletAttribute>();
                if (name != null) _cmdlets[name.VerbName + "-" + name.NounName] = type;
            }
        }

        /// <summary>
        /// Runs the line with the given objects as its input; what the last command writes goes to
        /// Output. A terminating error ends the line and is added to Errors.
        /// </summary>
        public void Invoke(string commandLine, params object[] input)
        {
            List<object> objects = input.ToList();
            bool first = input.Length == 0;
            try
            {
                foreach (string command in commandLine.Split('|'))
                {
                    string[] words = Regex.Matches(command, "\"[^\"]*\"|'[^']*'|\\S+").Cast<Match>().Select(m => m.Value.Trim('"', '\'')).ToArray();
                    Type type;
                    if (words.Length == 0 || !_cmdlets.TryGetValue(words[0], out type))
                        throw new ArgumentException("The term '" + command.Trim() + "' is not recognized as the name of a cmdlet.");
                    var cmdlet = (Cmdlet)Activator.CreateInstance(type);
                    cmdlet.Pipeline = this;
                    Next = new List<object>();
                    cmdlet.Begin();
                    foreach (object item in first ? new List<object> { null } : objects)
                    {
                        try
                        {
                            Bind(cmdlet, words.Skip(1).ToList(), !first, item);
                            cmdlet.Process();
                        }
                        catch (ArgumentException exception)
                        {
                            Errors.Add(new ErrorRecord(exception, "InputObjectNotBound", ErrorCategory.InvalidArgument, item));
                        }
                    }
                    cmdlet.End();
                    objects = Next;
                    first = false;
                }
                Output.AddRange(objects);
            }
            catch (Exception exception)
            {
                Errors.Add(new ErrorRecord(exception, exception.GetType().Name, ErrorCategory.NotSpecified, null));
            }
        }

        /// <summary>
        /// Sets the named, positional and piped values in the first parameter set that takes them all.
        /// </summary>
        private static void Bind(Cmdlet cmdlet, List<string> words, bool piped, object input)
        {
            var parameters = cmdlet.GetType().GetProperties()
                .SelectMany(p => p.GetCustomAttributes<ParameterAttribute>().Select(a => new { Property = p, Attribute = a, Set = a.ParameterSetName ?? "__AllParameterSets" }))
                .ToList();
            foreach (string set in parameters.Select(p => p.Set).DefaultIfEmpty("__AllParameterSets").Distinct())
            {
                var inSet = parameters.Where(p => p.Set == set).ToList();
                var values = new Dictionary<PropertyInfo, object>();
                var positional = new List<string>();
                bool bound = true;
                for (int i = 0; i < words.Count && bound; i++)
                {
                    if (!words[i].StartsWith("-")) { positional.Add(words[i]); continue; }
                    var named = inSet.FirstOrDefault(p => string.Equals("-" + p.Property.Name, words[i], StringComparison.OrdinalIgnoreCase));
                    object value;
                    // Every named parameter takes the following word as its value here, so a
                    // switch parameter given alone, which PowerShell accepts, fails the parameter
                    // set.
                    bound = named != null && i + 1 < words.Count && TryConvert(words[++i], named.Property.PropertyType, out value) && Add(values, named.Property, value);
                }
                var positions = inSet.Where(p => p.Attribute.Position != int.MinValue && !values.ContainsKey(p.Property)).OrderBy(p => p.Attribute.Position).ToList();
                bound &= positional.Count <= positions.Count;
                for (int i = 0; i < positional.Count && bound; i++)
                {
                    object value;
                    bound = TryConvert(positional[i], positions[i].Property.PropertyType, out value) && Add(values, positions[i].Property, value);
                }
                if (bound && piped)
                {
                    object value = null;
                    var target = inSet.FirstOrDefault(p => p.Attribute.ValueFromPipeline && !values.ContainsKey(p.Property) && TryConvert(input, p.Property.PropertyType, out value));
                    bound = target != null && Add(values, target.Property, value);
                }
                if (!bound || inSet.Any(p => p.Attribute.Mandatory && !values.ContainsKey(p.Property)))
                    continue;
                foreach (var value in values)
                    value.Key.SetValue(cmdlet, value.Value);
                cmdlet.ParameterSetName = set;
                return;
            }
            throw new ArgumentException("Parameter set cannot be resolved using the specified named parameters.");
        }

        private static bool Add(Dictionary<PropertyInfo, object> values, PropertyInfo property, object value)
        {
            values[property] = value;
            return true;
        }

        private static bool TryConvert(object value, Type type, out object result)
        {
            result = value;
            if (value == null || type.IsInstanceOfType(value))
                return value != null || !type.IsValueType;
            var text = value as string;
            Guid guid;
            if (type == typeof(Guid) && Guid.TryParse(text, out guid))
            {
                result = guid;
                return true;
            }
            try
            {
                result = Convert.ChangeType(text, type);
                return text != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// PowerShell's Runspace is abstract, made through RunspaceFactory and opened before use; this
    /// stub is created with new, and its proxy only stores variables by case-insensitive name.
    /// </summary>
    public class Runspace
    {
        public SessionStateProxy SessionStateProxy { get; } = new SessionStateProxy();
    }

    public class SessionStateProxy
    {
        /// <summary>
        /// The variables set, by name.
        /// </summary>
        public Dictionary<string, object> Variables { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void SetVariable(string name, object value)
        {
            Variables[name] = value;
        }

        public object GetVariable(string name)
        {
            object value;
            return Variables.TryGetValue(name, out value) ? value : null;
        }
    }
}
