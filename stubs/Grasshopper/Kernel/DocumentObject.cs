// Stand-in for the host's document-object base classes (Grasshopper.Kernel): identity, attributes,
// document membership, expiry, runtime messages, menus and serialization.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }

    /// <summary>
    /// Only three phases exist here; Grasshopper's own enum also has Collecting, Collected and
    /// Computing, so code written against this stub never sees an object in the middle of a
    /// solution.
    /// </summary>
    public enum GH_SolutionPhase { Blank, Computed, Failed }

    /// <summary>
    /// Only four exposure levels exist here; Grasshopper's own enum also has quarternary and
    /// further levels and an obscure flag.
    /// </summary>
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }

    public enum GH_ParamAccess { item, list, tree }

    public enum GH_DataMapping { None, Flatten, Graft }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        Bitmap Icon_24x24 { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        void ExpireSolution(bool recompute);
        bool AppendMenuItems(ToolStripDropDown menu);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    /// <summary>
    /// An object that takes part in solutions: it collects and computes data and carries messages.
    /// </summary>
    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ClearRuntimeMessages();
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        private GH_Document _document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        /// <summary>
        /// Created on first use through <see cref="CreateAttributes"/>.
        /// </summary>
        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set { m_attributes = value; }
        }

        public abstract void CreateAttributes();

        /// <summary>
        /// The document this object (or the component owning this parameter) belongs to.
        /// </summary>
        public virtual GH_Document OnPingDocument()
        {
            if (_document != null) return _document;
            var top = m_attributes?.GetTopLevel?.DocObject;
            return top != null && !ReferenceEquals(top, this) ? top.OnPingDocument() : null;
        }

        internal void SetDocument(GH_Document document)
        {
            _document = document;
        }

        public virtual void AddedToDocument(GH_Document document) { }

        public virtual void RemovedFromDocument(GH_Document document) { }

        public virtual void ExpireSolution(bool recompute)
        {
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        public virtual bool AppendMenuItems(ToolStripDropDown menu) => false;

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetDouble("PivotX", Attributes.Pivot.X);
            writer.SetDouble("PivotY", Attributes.Pivot.Y);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("InstanceGuid")) InstanceGuid = reader.GetGuid("InstanceGuid");
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            if (reader.ItemExists("PivotX"))
                Attributes.Pivot = new PointF((float)reader.GetDouble("PivotX"), (float)reader.GetDouble("PivotY"));
            return true;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }
    }

    /// <summary>
    /// Solution state and runtime messages; expiring clears the data and expires what is downstream.
    /// </summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;

        public GH_RuntimeMessageLevel RuntimeMessageLevel =>
            _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            _messages.Add((level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        public void ClearRuntimeMessages()
        {
            _messages.Clear();
        }

        public virtual void ClearData()
        {
            ClearRuntimeMessages();
        }

        public abstract void CollectData();

        public abstract void ComputeData();

        public override void ExpireSolution(bool recompute)
        {
            if (Phase != GH_SolutionPhase.Blank)
            {
                Phase = GH_SolutionPhase.Blank;
                ClearData();
                ExpireDownStreamObjects();
            }
            base.ExpireSolution(recompute);
        }

        protected virtual void ExpireDownStreamObjects() { }
    }
}
