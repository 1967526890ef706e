// Stand-in for the host's component base (Grasshopper.Kernel.GH_Component): parameter registration,
// the solve cycle with its data access, context menu and saving of the parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    /// <summary>
    /// The library's data access also has list and tree getters and setters and an iteration
    /// counter; this stub offers item access only.
    /// </summary>
    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool SetData(int paramIndex, object data);
    }

    public class GH_ComponentParamServer
    {
        private readonly IGH_Component _owner;

        internal GH_ComponentParamServer(IGH_Component owner)
        {
            _owner = owner;
        }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param param) => RegisterInputParam(param, Input.Count);

        public bool RegisterInputParam(IGH_Param param, int index)
        {
            if (param == null || Input.Contains(param)) return false;
            param.Attributes = new GH_LinkedParamAttributes(param, _owner);
            Input.Insert(Math.Min(Math.Max(index, 0), Input.Count), param);
            return true;
        }

        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);

        public bool RegisterOutputParam(IGH_Param param, int index)
        {
            if (param == null || Output.Contains(param)) return false;
            param.Attributes = new GH_LinkedParamAttributes(param, _owner);
            Output.Insert(Math.Min(Math.Max(index, 0), Output.Count), param);
            return true;
        }

        public bool UnregisterInputParameter(IGH_Param param)
        {
            if (!Input.Contains(param)) return false;
            param.RemoveAllSources();
            Input.Remove(param);
            return true;
        }

        public bool UnregisterOutputParameter(IGH_Param param)
        {
            if (!Output.Contains(param)) return false;
            foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            Output.Remove(param);
            return true;
        }

        public void OnParametersChanged()
        {
            _owner.Attributes.PerformLayout();
        }
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }

        /// <summary>
        /// Text shown under the component.
        /// </summary>
        public string Message { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }

        public override void CreateAttributes()
        {
            m_attributes = new GH_ComponentAttributes(this);
        }

        /// <summary>
        /// Only the component's additional items go on the menu here, whereas the library's
        /// component menu also carries its standard items, such as preview, enable and bake.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var param in Params.Input.Concat(Params.Output)) param.ClearData();
        }

        protected override void ExpireDownStreamObjects()
        {
            foreach (var recipient in Params.Output.SelectMany(p => p.Recipients).ToList()) recipient.ExpireSolution(false);
        }

        public override void CollectData()
        {
            foreach (var param in Params.Input)
            {
                param.CollectData();
                param.ComputeData();
            }
        }

        /// <summary>
        /// Runs SolveInstance once, unless a required input has no data.
        /// </summary>
        public override void ComputeData()
        {
            foreach (var param in Params.Output) param.ClearData();
            Phase = GH_SolutionPhase.Computed;
            try
            {
                // The library runs SolveInstance once per iteration over the input data and then
                // calls AfterSolveInstance; this stub makes a single call and has no after-step.
                BeforeSolveInstance();
                var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileDataCount == 0);
                if (missing != null)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
                else
                    SolveInstance(new GH_DataAccess(this));
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
                Phase = GH_SolutionPhase.Failed;
            }
            foreach (var param in Params.Output) param.Phase = Phase;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            for (int i = 0; i < Params.Input.Count; i++)
            {
                var chunk = reader.FindChunk("param_input", i);
                if (chunk != null) Params.Input[i].Read(chunk);
            }
            for (int i = 0; i < Params.Output.Count; i++)
            {
                var chunk = reader.FindChunk("param_output", i);
                if (chunk != null) Params.Output[i].Read(chunk);
            }
            return true;
        }

        /// <summary>
        /// Registers parameters on one side of a component.
        /// </summary>
        public abstract class GH_ParamManager
        {
            private readonly Func<IGH_Param, int> _register;

            internal GH_ParamManager(Func<IGH_Param, int> register)
            {
                _register = register;
            }

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name;
                param.NickName = nickname;
                param.Description = description;
                param.Access = access;
                return _register(param);
            }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_String(), name, nickname, description, access);

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Number(), name, nickname, description, access);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner)
                : base(param => { owner.Params.RegisterInputParam(param); return owner.Params.Input.Count - 1; })
            {
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
            {
                var param = new Param_Boolean();
                int index = AddParameter(param, name, nickname, description, access);
                param.SetPersistentData(@default);
                return index;
            }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner)
                : base(param => { owner.Params.RegisterOutputParam(param); return owner.Params.Output.Count - 1; })
            {
            }
        }
    }

    /// <summary>
    /// Item access to a component's parameters during (and, for outputs, after) its solve.
    /// </summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;

        internal GH_DataAccess(GH_Component component)
        {
            _component = component;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= _component.Params.Input.Count) return false;
            // This always takes the first item of the whole input; the library gives the item that
            // belongs to the current iteration.
            var goo = _component.Params.Input[index].VolatileData.AllData(true).FirstOrDefault();
            if (goo == null) return false;
            if (goo is T same)
            {
                destination = same;
                return true;
            }
            if (goo.CastTo(ref destination)) return true;
            _component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {goo.GetType().Name} » {typeof(T).Name}");
            return false;
        }

        public bool SetData(int paramIndex, object data)
        {
            if (paramIndex < 0 || paramIndex >= _component.Params.Output.Count) return false;
            return ((IGH_ParamInternals)_component.Params.Output[paramIndex]).SetVolatileItem(data);
        }
    }
}
