// Stand-in for Grasshopper's component server and library loading (Grasshopper.Instances, GH_ComponentServer, GH_AssemblyInfo): plain bookkeeping, not the real product.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static GH_Canvas ActiveCanvas { get; set; }
    }
}

namespace Grasshopper.Kernel
{
    [Flags]
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, obscure = 65536 }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        IGH_InstanceDescription Desc { get; }
        GH_Exposure Exposure { get; set; }
        Type Type { get; }
        IGH_DocumentObject CreateInstance();
    }

    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(Type type, Guid guid, IGH_InstanceDescription desc, GH_Exposure exposure) { Type = type; Guid = guid; Desc = desc; Exposure = exposure; }
        public Guid Guid { get; }
        public IGH_InstanceDescription Desc { get; }
        public GH_Exposure Exposure { get; set; }
        public Type Type { get; }
        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string Version => GetType().Assembly.GetName().Version.ToString();
    }

    public class GH_ComponentServer
    {
        readonly HashSet<Assembly> _loaded = new HashSet<Assembly>();
        public List<IGH_ObjectProxy> ObjectProxies { get; } = new List<IGH_ObjectProxy>();
        public List<GH_AssemblyInfo> Libraries { get; } = new List<GH_AssemblyInfo>();

        public IGH_ObjectProxy FindObjectProxy(Guid componentGuid) => ObjectProxies.FirstOrDefault(p => p.Guid == componentGuid);
        public IGH_ObjectProxy FindObjectProxy(string name) => ObjectProxies.FirstOrDefault(p => p.Desc.Name == name || p.Desc.NickName == name);

        // Loads a component library: every GH_AssemblyInfo in it is created (its constructor may register things), then every public
        // concrete document object with a parameterless constructor gets a proxy whose exposure is read from a created instance.
        // Returns the number of proxies added; an assembly is loaded once.
        public int LoadLibrary(Assembly assembly)
        {
            if (!_loaded.Add(assembly)) return 0;
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                Libraries.Add((GH_AssemblyInfo)Activator.CreateInstance(t));
            int added = 0;
            foreach (var t in types.Where(t => t.IsPublic && !t.IsAbstract && !t.IsGenericTypeDefinition && typeof(IGH_DocumentObject).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
            {
                IGH_DocumentObject obj;
                try { obj = (IGH_DocumentObject)Activator.CreateInstance(t); } catch { continue; }
                if (FindObjectProxy(obj.ComponentGuid) != null) continue;
                ObjectProxies.Add(new GH_ObjectProxy(t, obj.ComponentGuid, new GH_InstanceDescription(obj), obj.Exposure));
                added++;
            }
            return added;
        }
        public int LoadLibrary(string path) => LoadLibrary(Assembly.LoadFrom(path));

        // Loads every *.gha and *.dll in a folder that holds a GH_AssemblyInfo (the mark of a Grasshopper library); other files are skipped.
        public int LoadLibraries(string folder)
        {
            int added = 0;
            foreach (var file in Directory.GetFiles(folder, "*.gha").Concat(Directory.GetFiles(folder, "*.dll")))
            {
                Assembly a;
                try { a = Assembly.LoadFrom(file); } catch { continue; }
                if (a == typeof(GH_ComponentServer).Assembly || !HasAssemblyInfo(a)) continue;
                added += LoadLibrary(a);
            }
            return added;
        }
        static bool HasAssemblyInfo(Assembly a)
        {
            try { return a.GetTypes().Any(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract); }
            catch (ReflectionTypeLoadException e) { return e.Types.Any(t => t != null && typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract); }
            catch { return false; }
        }
    }
}
