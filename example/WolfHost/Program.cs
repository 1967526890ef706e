using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;

namespace WolfHost
{
    /// <summary>
    /// Does the host's part: loads the plug-in assembly from the exe's folder into the component server
    /// and opens the document editor.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            Instances.ComponentServer.LoadAssembly(Assembly.LoadFrom(Path.Combine(folder, "Wolf.dll")));
            Application.Run(new GH_DocumentEditor());
        }
    }
}
