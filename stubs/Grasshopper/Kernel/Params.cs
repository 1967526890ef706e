// Stand-in for the host's parameters (Grasshopper.Kernel, .Parameters): wires (sources and recipients),
// persistent and volatile data, and the primitive and geometry parameter types.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        GH_DataMapping DataMapping { get; set; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        Type Type { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
    }

    /// <summary>
    /// What the kernel needs of a parameter beyond its public face: output writes and wires to relink after loading.
    /// </summary>
    internal interface IGH_ParamInternals
    {
        bool SetVolatileItem(object data);
        List<Guid> PendingSources { get; }
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamInternals where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        private readonly List<Guid> _pendingSources = new List<Guid>();
        protected GH_Structure<T> m_data = new GH_Structure<T>();

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory)
        {
            Access = access;
        }

        /// <summary>
        /// The parameters this one takes data from. Change them with AddSource / RemoveSource.
        /// </summary>
        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => _sources.Count;
        public IGH_Structure VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;
        /// <summary>
        /// Stored and saved, but never applied to the data in this stub; Grasshopper flattens or
        /// grafts the collected data as this setting asks.
        /// </summary>
        public GH_DataMapping DataMapping { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public Type Type => typeof(T);

        /// <summary>
        /// The component this parameter belongs to, or null for a parameter on its own.
        /// </summary>
        private IGH_Component OwnerComponent => (m_attributes as GH_LinkedParamAttributes)?.Parent?.DocObject as IGH_Component;

        List<Guid> IGH_ParamInternals.PendingSources => _pendingSources;

        bool IGH_ParamInternals.SetVolatileItem(object data)
        {
            m_data.Clear();
            if (data == null) return true;
            var goo = GH_Convert.ToGoo<T>(data);
            if (goo == null) return false;
            m_data.Append(goo);
            return true;
        }

        public override void CreateAttributes()
        {
            m_attributes = new GH_FloatingParamAttributes(this);
        }

        public void AddSource(IGH_Param source)
        {
            if (source == null || ReferenceEquals(source, this) || _sources.Contains(source)) return;
            _sources.Add(source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (!_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            foreach (var source in _sources.ToList()) RemoveSource(source);
        }

        /// <summary>
        /// A parameter of a component expires the component; one on its own expires itself.
        /// </summary>
        public override void ExpireSolution(bool recompute)
        {
            var owner = OwnerComponent;
            if (owner != null) owner.ExpireSolution(recompute);
            else base.ExpireSolution(recompute);
        }

        protected override void ExpireDownStreamObjects()
        {
            foreach (var recipient in _recipients.ToList()) recipient.ExpireSolution(false);
        }

        public override void ClearData()
        {
            base.ClearData();
            m_data.Clear();
        }

        /// <summary>
        /// Takes the data of the sources, converted to this parameter's type; without sources, its own data.
        /// </summary>
        public override void CollectData()
        {
            m_data.Clear();
            if (_sources.Count == 0)
            {
                CollectVolatileData_Custom();
                return;
            }
            // All source items go into one flat list through AllData(true), while Grasshopper
            // keeps each item's branch path, so any tree structure from the sources is lost here.
            foreach (var goo in _sources.SelectMany(s => s.VolatileData.AllData(true)))
            {
                var converted = GH_Convert.ToGoo<T>(goo);
                if (converted != null) m_data.Append(converted);
                else AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo.GetType().Name} to {typeof(T).Name}");
            }
        }

        protected virtual void CollectVolatileData_Custom() { }

        public override void ComputeData()
        {
            Phase = GH_SolutionPhase.Computed;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Mapping", (int)DataMapping);
            writer.SetInt32("SourceCount", _sources.Count);
            for (int i = 0; i < _sources.Count; i++)
                writer.SetString("Source", i, _sources[i].InstanceGuid.ToString());
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            DataMapping = (GH_DataMapping)reader.GetInt32("Mapping");
            _pendingSources.Clear();
            for (int i = 0; i < reader.GetInt32("SourceCount"); i++)
                if (Guid.TryParse(reader.GetString("Source", i), out var id)) _pendingSources.Add(id);
            return true;
        }
    }

    /// <summary>
    /// A parameter with data of its own, used when no wire feeds it.
    /// </summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
        public int PersistentDataCount => PersistentData.DataCount;

        public void SetPersistentData(params object[] values)
        {
            SetPersistentData(values.Select(GH_Convert.ToGoo<T>).Where(v => v != null));
        }

        public void SetPersistentData(IEnumerable<T> values)
        {
            PersistentData.Clear();
            PersistentData.AppendRange(values.ToList());
            ExpireSolution(false);
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.AppendRange(PersistentData.get_DataList(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var items = PersistentData.get_DataList(0);
            writer.SetInt32("PersistentCount", items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                var chunk = writer.CreateChunk("PersistentItem", i);
                chunk.SetString("Type", items[i].GetType().FullName);
                items[i].Write(chunk);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            PersistentData.Clear();
            for (int i = 0; i < reader.GetInt32("PersistentCount"); i++)
            {
                var chunk = reader.FindChunk("PersistentItem", i);
                var type = chunk == null ? null : typeof(IGH_Goo).Assembly.GetType(chunk.GetString("Type"));
                if (type == null || !typeof(T).IsAssignableFrom(type)) continue;
                var goo = (T)Activator.CreateInstance(type);
                if (goo.Read(chunk)) PersistentData.Append(goo);
            }
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a1001");
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a1002");
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a1003");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a1004");
    }

    public class Param_Interval : GH_PersistentParam<GH_Interval>
    {
        public Param_Interval() : base("Domain", "Dom", "Contains a collection of numeric domains", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a1005");
    }

    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Generic Data", "Generic", "Contains a collection of generic data", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a1006");
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a1007");
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a1008");
    }

    public class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base("Plane", "Pln", "Contains a collection of three-dimensional axis-systems", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a1009");
    }

    /// <summary>
    /// Curves are not modelled; the parameter passes on whatever it receives.
    /// </summary>
    public class Param_Curve : GH_Param<IGH_Goo>
    {
        /// <summary>
        /// Unlike Grasshopper's curve parameter, this one has no persistent data, so with no wire
        /// CollectData leaves it empty.
        /// </summary>
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry", GH_ParamAccess.item) { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a100a");
        /// <summary>
        /// Only stored here and never read; in Grasshopper, setting it makes the parameter
        /// reparameterize the curves it passes on.
        /// </summary>
        public bool Reparameterize { get; set; }
    }

    /// <summary>
    /// Surfaces are not modelled; the parameter passes on whatever it receives.
    /// </summary>
    public class Param_Surface : GH_Param<IGH_Goo>
    {
        public Param_Surface() : base("Surface", "Srf", "Contains a collection of generic surfaces", "Params", "Geometry", GH_ParamAccess.item) { }
        public override Guid ComponentGuid => new Guid("3e1a0b6c-5d2f-4a7e-9c41-0f2d8b6a100b");
        /// <summary>
        /// As on the curve parameter, only stored here, while Grasshopper reparameterizes the
        /// surfaces it passes on.
        /// </summary>
        public bool Reparameterize { get; set; }
    }
}
