/*
 * Builds MEF composition containers, either from directory catalogs given as path and file-mask
 * pairs or from the assembly that defines a given type. Separately, it loads every top-level DLL
 * in a folder and extracts DLL resources from assemblies marked for embedded assemblies. It then
 * registers an AssemblyResolve handler that returns those embedded assemblies by full name.
 */
namespace NonWindowsCommon
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.ComponentModel.Composition.Primitives;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public class MefUtility
    {
        protected MefUtility() { }
        public MefUtility(params string[] dllPathMaskPairs)
        {
            // Arguments are consumed two at a time, so an odd count would leave a path without its
            // mask.
            if (dllPathMaskPairs.Length % 2 != 0)
            {
                throw new ArgumentException("MefUtility constructor parameters must be in (<path>,<filemask>) pairs!");
            }
            var catalogs = new List<ComposablePartCatalog>();
            for (int i = 0; i < dllPathMaskPairs.Length; i += 2)
            {
                var path = dllPathMaskPairs[i].Trim();
                // A bracketed value such as "[PluginDir]" is replaced by the appSettings entry
                // keyed "PluginDir"; a missing key gives null.
                if (path.StartsWith("[") && path.EndsWith("]"))
                    path = System.Configuration.ConfigurationManager.AppSettings[path.Substring(1, path.Length - 2)];
                var mask = dllPathMaskPairs[i + 1].Trim();
                if (mask.StartsWith("[") && mask.EndsWith("]"))
                    mask = System.Configuration.ConfigurationManager.AppSettings[mask.Substring(1, mask.Length - 2)];
                // Pairs whose path or mask resolved to null are skipped, so the aggregate catalog
                // can end up empty.
                if (path != null && mask != null)
                    catalogs.Add(new DirectoryCatalog(path, mask));                
            }
            var catalog = new AggregateCatalog(catalogs);
            Ioc = new CompositionContainer(catalog);
        }
        public CompositionContainer Ioc { get; protected set; }

        /// <summary>
        /// Uses the protected constructor and sets Ioc directly to a catalog of the one assembly
        /// containing theType.
        /// </summary>
        public static MefUtility FromAssemblyByType(Type theType, params string[] filters)
        {
            return new MefUtility()
            {
                Ioc = new CompositionContainer(new AssemblyCatalog(System.Reflection.Assembly.GetAssembly(theType)))
            };
        }

        public static IEnumerable<Assembly> DirectoryCatalogPlusEmbeddedAssemblies(string basepath)
        {
            var all = Directory.GetFiles(basepath, "*.dll", SearchOption.TopDirectoryOnly);
            Dictionary<string, Assembly> embeddedAssemblies = new Dictionary<string, Assembly>();
            
            var diskAssemblies = new List<Assembly>();
            foreach (var file in all)
            {
                // GetFiles returns paths that already include basepath, so a relative basepath is
                // anchored to the current directory to give LoadFile an absolute path.
                string path = Path.GetFullPath(Path.Combine(System.IO.Directory.GetCurrentDirectory(), file));
                try
                {
                    var diskAssembly = Assembly.LoadFile(path);
                    diskAssemblies.Add(diskAssembly);
                    // The metadata attribute is matched on formatted constructor arguments, which
                    // keep their quotes; FirstOrDefault yields false when no such attribute
                    // exists.
                    if (diskAssembly.CustomAttributes.Where(attribute => attribute.AttributeType == typeof(AssemblyMetadataAttribute) && attribute.ConstructorArguments[0].ToString() == "\"EmbeddedAssemblies\"")
                        .Select(attribute => attribute.ConstructorArguments[1].ToString() == "\"true\"").FirstOrDefault())
                    {
                        var embeddedResources = diskAssembly.GetManifestResourceNames();
                        foreach (var emres in embeddedResources)
                        {
                            if (emres.ToLower().EndsWith(".dll"))
                            {
                                using (var stream = diskAssembly.GetManifestResourceStream(emres))
                                {
                                    byte[] assemblyData = new byte[stream.Length];
                                    stream.Read(assemblyData, 0, assemblyData.Length);
                                    try
                                    {
                                        // A load failure, or a duplicate full name making Add
                                        // throw, is swallowed here, so the first assembly with a
                                        // given name is kept.
                                        var embeddedAssembly = Assembly.Load(assemblyData);
                                        embeddedAssemblies.Add(embeddedAssembly.FullName, embeddedAssembly);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                catch (BadImageFormatException)
                {
                    // Native or otherwise non-managed DLLs are skipped; other load exceptions
                    // leave the method.
                    continue;
                }
            }

            // Each call adds another handler capturing its own dictionary; returning null for
            // unknown names lets resolution fall through to other handlers.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
                
                if (!embeddedAssemblies.ContainsKey(args.Name))
                {
                    return null;
                }

                return embeddedAssemblies[args.Name];

            };
            // Union drops assemblies that appear in both lists, disk assemblies first.
            return diskAssemblies.Union(embeddedAssemblies.Values);
        }
    }
}
