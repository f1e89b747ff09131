/*
 * Builds the environment all test classes share: it starts the IDE with the package as the example
 * program does, takes the PowerGui service from the package, and makes a scratch folder under the
 * temp path. Script writes files into that folder. Run subscribes to every debugger event, starts
 * a run, collects the events as "Kind:text" strings until completion and then unsubscribes.
 * CloseForm closes dialogs from a background thread while a modal call blocks the test.
 * IdeCollection gives this one instance to each class in the "ide" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PowerGui.AddOn.Interfaces;
using PowerGuiVsx.Core;
using PowerGuiVsx.Example;
using Quest.PowerGUI.ScriptEditor.Shared.Debugger;
using VisualStudio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-in IDE with the package loaded once, as the example loads it.
    /// </summary>
    public class IdeFixture
    {
        public IdeFixture()
        {
            // Package is set through the out parameter, which is why it is a readonly field rather
            // than a property.
            Ide = Program.StartIde(out Package);
            PowerGui = (IPowerGui)Package.GetService(typeof(IPowerGui));
            // The same folder is reused between runs: CreateDirectory does nothing when it already
            // exists, and Script overwrites a file of the same name.
            Folder = Path.Combine(Path.GetTempPath(), "powerguivsx-tests");
            Directory.CreateDirectory(Folder);
        }

        public readonly IServiceProvider Package;
        public Ide Ide { get; private set; }
        public IPowerGui PowerGui { get; private set; }
        public string Folder { get; private set; }

        public DebuggerManager Manager
        {
            // The cast throws if the debugger is not a PowerShellDebugger.
            get { return ((PowerShellDebugger)PowerGui.Debugger).Debugger; }
        }

        public string Script(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Calls start and records the debugger's events as "Kind:text" until the run completes;
        /// during is called once with the list after each event.
        /// </summary>
        public List<string> Run(Action start, Action<List<string>> during = null)
        {
            // Waits for an earlier run to stop, so that its late events do not land in this run's
            // list.
            while (Manager.State == Quest.PowerGUI.Engine.Shell.ShellExecutingState.Running)
                Thread.Sleep(50);
            var events = new List<string>();
            var done = new ManualResetEvent(false);
            IDebugger d = PowerGui.Debugger;
            // Events may be raised on the run's thread, so adding is locked; during is called
            // after the lock is released and gets the same list.
            Action<string> add = e => { lock (events) events.Add(e); if (during != null) during(events); };
            // Only ScriptCompleted sets done. The started, completed and resumed entries have
            // nothing after the colon.
            EventHandler started = (s, e) => add("Started:"), completed = (s, e) => { add("Completed:"); done.Set(); }, resumed = (s, e) => add("Resumed:");
            EventHandler<EventArgs<string>> write = (s, e) => add("Write:" + e.Value), warning = (s, e) => add("Warning:" + e.Value),
                error = (s, e) => add("Error:" + e.Value), verbose = (s, e) => add("Verbose:" + e.Value), debug = (s, e) => add("Debug:" + e.Value);
            // Gives entries such as "Progress:7|act|half" for activity id 7, activity "act" and
            // status "half".
            EventHandler<EventArgs<System.Management.Automation.ProgressRecord>> progress = (s, e) => add("Progress:" + e.Value.ActivityId + "|" + e.Value.Activity + "|" + e.Value.StatusDescription);
            EventHandler<EventArgs<IPipelineStateInfo>> failed = (s, e) => add("Failed:" + e.Value.ScriptFileName + "|" + e.Value.LineNumber + "|" + e.Value.Message + "|" + e.Value.StopExecutionError);
            EventHandler<EventArgs<IScriptPosition>> suspended = (s, e) => add("Suspended:" + e.Value.FileName + "|" + e.Value.Line + "|" + e.Value.Column + "|" + e.Value.Offset);
            d.ScriptStarted += started; d.ScriptCompleted += completed; d.ScriptResumed += resumed; d.Write += write; d.WriteWarning += warning;
            d.WriteError += error; d.WriteVerbose += verbose; d.WriteDebug += debug; d.WriteProgress += progress; d.ScriptFailed += failed; d.ScriptSuspended += suspended;
            try
            {
                start();
                // Waits at most 60 seconds; on failure the message lists the events received so
                // far.
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)), "the run did not complete: " + string.Join(", ", events));
            }
            finally
            {
                // Unsubscribing in finally keeps this run's handlers from adding to a later run's
                // list, even when start throws or the wait fails.
                d.ScriptStarted -= started; d.ScriptCompleted -= completed; d.ScriptResumed -= resumed; d.Write -= write; d.WriteWarning -= warning;
                d.WriteError -= error; d.WriteVerbose -= verbose; d.WriteDebug -= debug; d.WriteProgress -= progress; d.ScriptFailed -= failed; d.ScriptSuspended -= suspended;
            }
            return events;
        }

        /// <summary>
        /// Closes the first form with one of the titles that opens within the wait; tells whether one did.
        /// </summary>
        public static Thread CloseForm(Action<bool> found, params string[] titles)
        {
            // Polls Application.OpenForms 200 times, once every 100 ms. The form is closed through
            // Invoke because a form must be closed on the thread that owns it.
            var thread = new Thread(() =>
            {
                for (int i = 0; i < 200; i++)
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => titles.Contains(f.Text));
                    if (form != null)
                    {
                        form.Invoke((Action)form.Close);
                        found(true);
                        return;
                    }
                    Thread.Sleep(100);
                }
                found(false);
            });
            thread.Start();
            return thread;
        }
    }

    /// <summary>
    /// Ties the name "ide" to IdeFixture, so xUnit creates the fixture once for every class marked
    /// with that collection.
    /// </summary>
    [CollectionDefinition("ide")]
    public class IdeCollection : ICollectionFixture<IdeFixture>
    {
    }
}
