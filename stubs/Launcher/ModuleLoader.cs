// The stand-in launcher: finds the modules by their SubModule.xml, orders them by their dependencies,
// loads the DLL each names from the module's bin folder and creates its SubModule classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Xml.Linq;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.MountAndBlade;

namespace Launcher
{
    internal static class ModuleLoader
    {
        private sealed class ModuleInfo
        {
            public string Id;
            public string Folder;
            public List<string> DependedModules;
            public List<(string DllName, string ClassType)> SubModules;
        }

        private static readonly List<string> BinFolders = new List<string>();

        /// <summary>The repository root: the first folder up from the launcher's own that holds BannerlordTogether.sln.</summary>
        public static string FindModulesRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "BannerlordTogether.sln"))) return dir.FullName;
            }
            throw new DirectoryNotFoundException("No folder holding BannerlordTogether.sln above " + AppContext.BaseDirectory + ".");
        }

        /// <summary>Loads every module under the root, dependencies first, and creates their SubModule classes.</summary>
        public static List<MBSubModuleBase> LoadAll(string root)
        {
            List<ModuleInfo> modules = Directory.GetDirectories(root)
                .Where(dir => File.Exists(Path.Combine(dir, "SubModule.xml")))
                .Select(Read)
                .ToList();
            AssemblyLoadContext.Default.Resolving += ResolveFromModuleBins;

            var subModules = new List<MBSubModuleBase>();
            foreach (ModuleInfo module in InDependencyOrder(modules))
            {
                GauntletLayer.ModuleFolders.Add(module.Folder);
                string bin = Path.Combine(module.Folder, "bin");
                foreach ((string dllName, string classType) in module.SubModules)
                {
                    string dll = Directory.Exists(bin)
                        ? Directory.GetFiles(bin, dllName, SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                        : null;
                    if (dll == null) throw new FileNotFoundException("Module " + module.Id + ": " + dllName + " is not built under " + bin);
                    BinFolders.Add(Path.GetDirectoryName(dll));
                    Assembly assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(dll);
                    Type type = assembly.GetType(classType, true);
                    subModules.Add((MBSubModuleBase)Activator.CreateInstance(type));
                    Console.WriteLine("[launcher] Loaded module " + module.Id + ": " + classType + " from " + dll);
                }
            }
            return subModules;
        }

        private static ModuleInfo Read(string folder)
        {
            XElement root = XDocument.Load(Path.Combine(folder, "SubModule.xml")).Root;
            return new ModuleInfo
            {
                Id = Value(root.Element("Id")),
                Folder = folder,
                DependedModules = root.Element("DependedModules")?.Elements("DependedModule").Select(d => (string)d.Attribute("Id")).ToList() ?? new List<string>(),
                SubModules = root.Element("SubModules")?.Elements("SubModule")
                    .Select(s => (Value(s.Element("DLLName")), Value(s.Element("SubModuleClassType")))).ToList() ?? new List<(string, string)>()
            };
        }

        private static string Value(XElement element) => (string)element?.Attribute("value");

        /// <summary>Each module after the modules it depends on (dependencies that are not here are skipped).</summary>
        private static IEnumerable<ModuleInfo> InDependencyOrder(List<ModuleInfo> modules)
        {
            var ordered = new List<ModuleInfo>();
            void Visit(ModuleInfo module, HashSet<ModuleInfo> visiting)
            {
                if (ordered.Contains(module) || !visiting.Add(module)) return;
                foreach (string id in module.DependedModules)
                {
                    ModuleInfo dependency = modules.FirstOrDefault(m => m.Id == id);
                    if (dependency != null) Visit(dependency, visiting);
                }
                ordered.Add(module);
            }
            foreach (ModuleInfo module in modules.OrderBy(m => m.Folder, StringComparer.Ordinal)) Visit(module, new HashSet<ModuleInfo>());
            return ordered;
        }

        /// <summary>A module's own dependencies (Harmony, LiteNetLib): beside its DLL, else where its
        /// .deps.json places them in the NuGet packages folder.</summary>
        private static Assembly ResolveFromModuleBins(AssemblyLoadContext context, AssemblyName name)
        {
            string packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            foreach (string folder in BinFolders)
            {
                string path = Path.Combine(folder, name.Name + ".dll");
                if (File.Exists(path)) return context.LoadFromAssemblyPath(path);
                foreach (string depsFile in Directory.GetFiles(folder, "*.deps.json"))
                {
                    using JsonDocument deps = JsonDocument.Parse(File.ReadAllText(depsFile));
                    JsonElement libraries = deps.RootElement.GetProperty("libraries");
                    foreach (JsonProperty target in deps.RootElement.GetProperty("targets").EnumerateObject())
                    foreach (JsonProperty library in target.Value.EnumerateObject())
                    {
                        if (!library.Value.TryGetProperty("runtime", out JsonElement runtime)
                            || !libraries.TryGetProperty(library.Name, out JsonElement info)
                            || !info.TryGetProperty("path", out JsonElement libraryPath)) continue;
                        foreach (JsonProperty file in runtime.EnumerateObject())
                        {
                            path = Path.Combine(packages, libraryPath.GetString(), file.Name);
                            if (Path.GetFileNameWithoutExtension(file.Name) == name.Name && File.Exists(path)) return context.LoadFromAssemblyPath(path);
                        }
                    }
                }
            }
            return null;
        }
    }
}
