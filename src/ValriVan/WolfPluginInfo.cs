using System;
using Grasshopper.Kernel;

namespace ValriVan
{
    public class WolfPluginInfo : GH_AssemblyInfo
    {
        public override string Name => "Wolf";
        //Return a short string describing the purpose of this GHA library.
        public override string Description => "Transform natural language into Grasshopper scripts instantly. WOLF AI assistant for Rhino 8 creates, organizes, and shares parametric designs.";
        
        public override string Version => "1.0.0";
        
        public override string AuthorName => "Jordan Vale";
        
        public override string AuthorContact => "jordan.vale@mail.example";
        
        public override Guid Id => new Guid("A1B2C3D4-E5F6-7890-ABCD-123456789ABC");
    }
} // End ValriVan namespace
