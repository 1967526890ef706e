/*
 * Declares a small plug-in outside Wolf that Host loads into the component server. Wolf's export,
 * database and chat code then meets a third-party component with a fixed GUID and a known name and
 * version.
 */
using System;
using Grasshopper.Kernel;

namespace Wolf.Tests
{
    /// <summary>A third-party plug-in for the tests: its info and one component that adds two numbers.</summary>
    public class TestPluginInfo : GH_AssemblyInfo
    {
        public override string Name => "Test Tools";
        /// <summary>
        /// The chat reports this as "Version: v2.1.0" when it lists the plug-ins a script needs.
        /// </summary>
        public override string Version => "2.1.0";
    }

    public class AddNumbers : GH_Component
    {
        public AddNumbers() : base("Add Numbers", "Add", "Adds two numbers", "Test", "Math") { }

        /// <summary>
        /// This GUID is asserted literally in the export tests and stored in the plug-in database.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5d9d1b0e-7a54-4c1e-9a55-2f9a8f0b1c01");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("A", "A", "First", GH_ParamAccess.item);
            pManager.AddNumberParameter("B", "B", "Second", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Result", "R", "A + B", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double a = 0, b = 0;
            // If either input has no data, the output stays empty rather than falling back to the
            // zero defaults.
            if (!DA.GetData(0, ref a) || !DA.GetData(1, ref b)) return;
            DA.SetData(0, a + b);
        }
    }
}
