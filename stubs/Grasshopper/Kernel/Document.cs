// Stand-in for the host's document (Grasshopper.Kernel.GH_Document): the objects on the canvas, selection,
// scheduled and immediate solutions, and saving to / loading from a chunk or file.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();
        private System.Windows.Forms.Timer _timer;
        private DateTime _due;
        private bool _solving;

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();

        /// <summary>
        /// Where the document was last saved or loaded; null for a new one.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Adds an object (at the end when index is out of range), then calls its AddedToDocument;
        /// update runs a new solution.
        /// </summary>
        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (obj == null || _objects.Contains(obj)) return false;
            if (index < 0 || index > _objects.Count) _objects.Add(obj);
            else _objects.Insert(index, obj);
            ((GH_DocumentObject)obj).SetDocument(this);
            obj.Attributes.PerformLayout();
            obj.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>
        /// Removes an object and its wires, then calls its RemovedFromDocument.
        /// </summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (obj == null || !_objects.Remove(obj)) return false;
            foreach (var param in ParamsOf(obj))
            {
                param.RemoveAllSources();
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            }
            obj.RemovedFromDocument(this);
            ((GH_DocumentObject)obj).SetDocument(null);
            if (update) NewSolution(false);
            return true;
        }

        public void RemoveObjects(IEnumerable<IGH_DocumentObject> objects, bool update)
        {
            foreach (var obj in objects.ToList()) RemoveObject(obj, false);
            if (update) NewSolution(false);
        }

        public List<IGH_DocumentObject> SelectedObjects() => _objects.Where(o => o.Attributes.Selected).ToList();

        /// <summary>
        /// An object by its InstanceGuid; with topLevelOnly false, the parameters of components too.
        /// </summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            var candidates = topLevelOnly ? _objects : _objects.Concat(_objects.OfType<IGH_Component>().SelectMany(ParamsOf));
            return candidates.FirstOrDefault(o => o.InstanceGuid == id);
        }

        private static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component component) return component.Params.Input.Concat(component.Params.Output);
            if (obj is IGH_Param param) return new[] { param };
            return Enumerable.Empty<IGH_Param>();
        }

        public void ScheduleSolution(int delay)
        {
            ScheduleSolution(delay, null);
        }

        /// <summary>
        /// After delay ms on the UI thread (a Windows Forms timer; Application.DoEvents pumps it), runs
        /// every pending callback and then a new solution. Calls made before it fires share that one
        /// solution, which comes at the earliest time asked for.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            var editor = Instances.DocumentEditor;
            if (editor != null && !editor.IsDisposed && editor.IsHandleCreated && editor.InvokeRequired)
            {
                editor.BeginInvoke(new Action(() => ScheduleSolution(delay, callback)));
                return;
            }
            if (callback != null) _scheduled.Add(callback);
            delay = Math.Max(1, delay);
            var due = DateTime.Now.AddMilliseconds(delay);
            if (_timer == null)
            {
                _timer = new System.Windows.Forms.Timer();
                _timer.Tick += OnScheduleTick;
            }
            if (_timer.Enabled && due >= _due) return;
            _due = due;
            _timer.Stop();
            _timer.Interval = delay;
            _timer.Start();
        }

        private void OnScheduleTick(object sender, EventArgs e)
        {
            _timer.Stop();
            if (_solving)
            {
                // A solution is running (for instance behind a modal dialog); come back after it.
                _timer.Interval = 10;
                _timer.Start();
                return;
            }
            var callbacks = _scheduled.ToList();
            _scheduled.Clear();
            foreach (var callback in callbacks)
            {
                try
                {
                    callback(this);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Scheduled callback failed: " + ex.Message);
                }
            }
            NewSolution(false);
        }

        /// <summary>
        /// Solves every expired object, sources before recipients, then redraws the canvas.
        /// Ignored while a solution is already running.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (_solving) return;
            _solving = true;
            try
            {
                if (expireAllObjects)
                    foreach (var obj in _objects.ToList()) obj.ExpireSolution(false);
                var visited = new HashSet<IGH_DocumentObject>();
                foreach (var obj in _objects.ToList()) Solve(obj, visited);
            }
            finally
            {
                _solving = false;
            }
            Instances.RedrawCanvas();
        }

        private void Solve(IGH_DocumentObject obj, HashSet<IGH_DocumentObject> visited)
        {
            if (!(obj is IGH_ActiveObject active) || active.Phase != GH_SolutionPhase.Blank) return;
            if (!_objects.Contains(obj) || !visited.Add(obj)) return;
            var inputs = obj is IGH_Component component ? component.Params.Input : ParamsOf(obj);
            foreach (var source in inputs.SelectMany(p => p.Sources).ToList())
                Solve(source.Attributes.GetTopLevel.DocObject, visited);
            active.CollectData();
            active.ComputeData();
        }

        /// <summary>
        /// Stores every object: its type GUID under "GUID" and what its Write stores in a "Container" chunk
        /// (InstanceGuid, position, wires as source InstanceGuids, its own values).
        /// </summary>
        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ObjectCount", _objects.Count);
            for (int i = 0; i < _objects.Count; i++)
            {
                var chunk = writer.CreateChunk("Object", i);
                chunk.SetGuid("GUID", _objects[i].ComponentGuid);
                chunk.SetString("Name", _objects[i].Name);
                _objects[i].Write(chunk.CreateChunk("Container"));
            }
            return true;
        }

        /// <summary>
        /// Adds the stored objects (made through Instances.ComponentServer) to this document, restores
        /// their wires, calls AddedToDocument on each, and runs a new solution. Unknown types are skipped.
        /// </summary>
        public bool Read(GH_IReader reader)
        {
            var loaded = new List<IGH_DocumentObject>();
            for (int i = 0; i < reader.GetInt32("ObjectCount"); i++)
            {
                var chunk = reader.FindChunk("Object", i);
                var obj = chunk == null ? null : Instances.ComponentServer.EmitObject(chunk.GetGuid("GUID"));
                if (obj == null)
                {
                    Console.WriteLine($"Document load: object {chunk?.GetString("Name")} could not be created");
                    continue;
                }
                var container = chunk.FindChunk("Container");
                if (container != null) obj.Read(container);
                _objects.Add(obj);
                ((GH_DocumentObject)obj).SetDocument(this);
                obj.Attributes.PerformLayout();
                loaded.Add(obj);
            }
            foreach (var param in loaded.SelectMany(ParamsOf))
            {
                var pending = ((IGH_ParamInternals)param).PendingSources;
                foreach (var id in pending)
                    if (FindObject(id, false) is IGH_Param source) param.AddSource(source);
                pending.Clear();
            }
            foreach (var obj in loaded) obj.AddedToDocument(this);
            NewSolution(false);
            return true;
        }

        public bool SaveToFile(string path)
        {
            var chunk = new GH_Chunk("Definition");
            Write(chunk);
            chunk.WriteToFile(path);
            FilePath = path;
            return true;
        }

        /// <summary>
        /// Loads a saved file into this document. Make it the canvas document first when its objects
        /// should find it there from AddedToDocument.
        /// </summary>
        public bool ReadFromFile(string path)
        {
            var chunk = new GH_Chunk("Definition");
            chunk.ReadFromFile(path);
            FilePath = path;
            return Read(chunk);
        }

        public static GH_Document LoadFromFile(string path)
        {
            var doc = new GH_Document();
            doc.ReadFromFile(path);
            return doc;
        }
    }
}
