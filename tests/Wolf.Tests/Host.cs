using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using ValriVan;
using ValriVan.Components.Search;
using WolfServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wolf.Tests
{
    /// <summary>
    /// Does the host's part for the tests: a private application-data folder, the service stand-in
    /// with the settings that point the plug-in at it, the plug-in loaded into the component server,
    /// an editor window per test, and a message pump for scheduled solutions and dialogs.
    /// </summary>
    public static class Host
    {
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "wolf-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly StubServer Services;

        static Host()
        {
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Services = new StubServer(0, Path.Combine(AppData, "services"));
            Services.Start();
            Environment.SetEnvironmentVariable("WOLF_HF_URL", Services.BaseUrl.TrimEnd('/'));
            Environment.SetEnvironmentVariable("WOLF_CHATBOT_URL", Services.BaseUrl + "v1/chat/completions");
            Instances.ComponentServer.LoadAssembly(typeof(WolfPluginInfo).Assembly);
            Instances.ComponentServer.LoadAssembly(typeof(Host).Assembly);
        }

        public static string LibraryFolder => Path.Combine(AppData, "Grasshopper", "Libraries", "Wolf", "JsonLibrary");

        /// <summary>A shown editor window with an empty document, the active one for the plug-in, and nothing pending from an earlier one.</summary>
        public static GH_DocumentEditor NewEditor()
        {
            if (Instances.ActiveCanvas?.Document != null) DropScheduled(Instances.ActiveCanvas.Document);
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var editor = new GH_DocumentEditor();
            editor.Show();
            Pump(50);
            return editor;
        }

        /// <summary>Drops what the document still has scheduled (a chat window's retried open, say), so that no later test sees it.</summary>
        public static void DropScheduled(GH_Document document)
        {
            ((System.Collections.IList)Get(document, "_scheduled")).Clear();
            ((System.Windows.Forms.Timer)Get(document, "_timer"))?.Stop();
        }

        /// <summary>An empty script library, with no search remembering an earlier one.</summary>
        public static void ClearLibrary()
        {
            if (Directory.Exists(LibraryFolder)) Directory.Delete(LibraryFolder, true);
            HuggingFaceSearchEngine.ClearCache();
            typeof(ScriptSearchEngine).GetField("_cachedScripts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public static GH_Document Document => Instances.ActiveCanvas.Document;

        /// <summary>Places an object the way the editor's menu does, at the given pivot.</summary>
        public static T Place<T>(T obj, float x = 100, float y = 100) where T : IGH_DocumentObject
        {
            obj.CreateAttributes();
            obj.Attributes.Pivot = new System.Drawing.PointF(x, y);
            Document.AddObject(obj, false);
            Document.NewSolution(false);
            return obj;
        }

        /// <summary>Runs the message loop for ms milliseconds, or until the condition holds.</summary>
        public static bool Pump(int ms, Func<bool> until = null)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (until != null && until()) return true;
                Thread.Sleep(5);
            }
            return until?.Invoke() ?? true;
        }

        /// <summary>Waits for the task, keeping this thread's message loop running.</summary>
        public static void Wait(System.Threading.Tasks.Task task) => Assert.True(Pump(40000, () => task.IsCompleted));

        public static T Wait<T>(System.Threading.Tasks.Task<T> task)
        {
            Wait((System.Threading.Tasks.Task)task);
            return task.Result;
        }

        /// <summary>Answers the next form of type T that opens (a modal dialog included) with the action; disposing the timer returned stops waiting.</summary>
        public static System.Windows.Forms.Timer Answer<T>(Action<T> answer, string typeName = null) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (typeName == null || f.GetType().Name == typeName));
                if (form == null) return;
                timer.Dispose();
                answer(form);
            };
            timer.Start();
            return timer;
        }

        /// <summary>Closes the next message box that opens.</summary>
        public static void CloseMessageBox() => Answer<Form>(box => box.Close(), "MessageBoxForm");

        public static object Get(object target, string name)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return field.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        public static void Set(object target, string name, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) { field.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        public static object Call(object target, string name, params object[] args)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(target, args);
        }

        public static string Output(IGH_Component component, int index = 0)
        {
            return component.Params.Output[index].VolatileData.AllData(true).FirstOrDefault()?.ToString();
        }
    }
}
