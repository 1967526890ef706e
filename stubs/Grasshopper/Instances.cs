// Stand-in for the host's application-wide state (Grasshopper.Instances) and its component server,
// which knows the stand-in's own objects and those of loaded plug-in assemblies.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_Canvas ActiveCanvas { get; set; }
        public static GH_DocumentEditor DocumentEditor { get; set; }
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();

        /// <summary>
        /// Repaints the active canvas, if any, on its own thread.
        /// </summary>
        public static void RedrawCanvas()
        {
            var canvas = ActiveCanvas;
            if (canvas == null || canvas.IsDisposed) return;
            if (canvas.InvokeRequired) canvas.BeginInvoke(new Action(canvas.Refresh));
            else canvas.Refresh();
        }
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Describes a plug-in assembly to the host.
    /// </summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual string Description => "";
        public virtual string Version => GetType().Assembly.GetName().Version?.ToString() ?? "";
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual Guid Id => Guid.Empty;
        public virtual Bitmap Icon => null;
    }

    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        IGH_InstanceDescription Desc { get; }
        Type Type { get; }
        GH_Exposure Exposure { get; }
        Bitmap Icon { get; }
        IGH_DocumentObject CreateInstance();
    }

    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        internal GH_ObjectProxy(IGH_DocumentObject prototype)
        {
            Guid = prototype.ComponentGuid;
            Type = prototype.GetType();
            Exposure = prototype.Exposure;
            Icon = prototype.Icon_24x24;
            Desc = new GH_InstanceDescription
            {
                Name = prototype.Name,
                NickName = prototype.NickName,
                Description = prototype.Description,
                Category = prototype.Category,
                SubCategory = prototype.SubCategory
            };
        }

        public Guid Guid { get; }
        public IGH_InstanceDescription Desc { get; }
        public Type Type { get; }
        public GH_Exposure Exposure { get; }
        public Bitmap Icon { get; }

        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    public class GH_ComponentServer
    {
        private readonly List<IGH_ObjectProxy> _proxies = new List<IGH_ObjectProxy>();
        private readonly List<GH_AssemblyInfo> _libraries = new List<GH_AssemblyInfo>();
        private readonly Dictionary<Guid, GH_AssemblyInfo> _libraryByObject = new Dictionary<Guid, GH_AssemblyInfo>();

        internal GH_ComponentServer()
        {
            AddProxies(typeof(GH_ComponentServer).Assembly.GetExportedTypes(), null);
        }

        /// <summary>
        /// Every object the palette can offer: the stand-in's own and those of loaded plug-ins.
        /// </summary>
        public IList<IGH_ObjectProxy> ObjectProxies => _proxies.AsReadOnly();

        public IList<GH_AssemblyInfo> Libraries => _libraries.AsReadOnly();

        /// <summary>
        /// Takes a plug-in's GH_AssemblyInfo and every public, non-abstract document object type with a
        /// parameterless constructor (each made once to read its description).
        /// </summary>
        public bool LoadAssembly(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null && t.IsPublic).ToArray();
            }
            var infoType = types.FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract);
            var info = infoType == null ? null : (GH_AssemblyInfo)Activator.CreateInstance(infoType);
            if (info != null) _libraries.Add(info);
            AddProxies(types, info);
            return true;
        }

        private void AddProxies(IEnumerable<Type> types, GH_AssemblyInfo library)
        {
            foreach (var type in types)
            {
                if (type.IsAbstract || !typeof(IGH_DocumentObject).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
                    continue;
                try
                {
                    var proxy = new GH_ObjectProxy((IGH_DocumentObject)Activator.CreateInstance(type));
                    if (_proxies.Any(p => p.Guid == proxy.Guid)) continue;
                    _proxies.Add(proxy);
                    if (library != null) _libraryByObject[proxy.Guid] = library;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Component server: {type.FullName} could not be loaded: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A proxy by name: exact, then ignoring case when asked, then by nickname when asked.
        /// </summary>
        public IGH_ObjectProxy FindObjectByName(string name, bool acceptNickname, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return _proxies.FirstOrDefault(p => p.Desc.Name == name)
                ?? _proxies.FirstOrDefault(p => string.Equals(p.Desc.Name, name, comparison))
                ?? (acceptNickname ? _proxies.FirstOrDefault(p => string.Equals(p.Desc.NickName, name, comparison)) : null);
        }

        public IGH_ObjectProxy EmitObjectProxy(Guid id) => _proxies.FirstOrDefault(p => p.Guid == id);

        /// <summary>
        /// A new instance of the object type with that component GUID, or null.
        /// </summary>
        public IGH_DocumentObject EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();

        /// <summary>
        /// The GH_AssemblyInfo of the plug-in that provides the object type, or null (the stand-in's own objects).
        /// </summary>
        public GH_AssemblyInfo FindAssemblyByObject(Guid id) =>
            _libraryByObject.TryGetValue(id, out var info) ? info : null;
    }
}
