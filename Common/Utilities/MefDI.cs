/*
 * Builds a MEF container from the entry assembly and one directory catalog per mask, makes it
 * DILocator.Instance, and resolves contracts through one private Get that turns a type into a
 * contract-based import. One, New, Any and Many differ only in cardinality, creation policy and
 * how many results they accept. ManualMefExport is a hand-built part that offers one existing
 * object as an export and takes no imports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using Common.Interfaces;

namespace Common.Utilities
{
    /// <summary>
    /// The program's container: a MEF composition of the entry assembly (when asked) and of the
    /// assemblies in one folder whose names match IncludeMasks. Creating it makes it the
    /// DILocator instance.
    /// </summary>
    public class MefDI : IDI
    {
        /// <summary>
        /// Both settings are static and are read only when DirectoryCatalogContainer runs, so they
        /// must be set before it is called.
        /// </summary>
        public static bool IncludeEntryAssembly { get; set; }
        public static List<string> IncludeMasks { get; set; } = new List<string>();

        public CompositionContainer Container { get; private set; }

        /// <summary>
        /// The folder is taken relative to the current directory; a mask that matches no file adds
        /// nothing.
        /// </summary>
        public static IDI DirectoryCatalogContainer(string path)
        {
            var catalog = new AggregateCatalog();
            var entry = Assembly.GetEntryAssembly();
            if (IncludeEntryAssembly && entry != null)
            {
                catalog.Catalogs.Add(new AssemblyCatalog(entry));
            }
            var folder = Path.GetFullPath(path);
            foreach (var mask in IncludeMasks)
            {
                catalog.Catalogs.Add(new DirectoryCatalog(folder, mask));
            }
            // The second argument makes the container thread-safe.
            var di = new MefDI { Container = new CompositionContainer(catalog, true) };
            DILocator.Instance = di;
            return di;
        }

        public T One<T>() => (T)One(typeof(T));
        /// <summary>
        /// ExactlyOne makes GetExports throw unless exactly one export matches. CreationPolicy.Any
        /// accepts both shared and non-shared parts.
        /// </summary>
        public object One(Type t) => Get(t, ImportCardinality.ExactlyOne, CreationPolicy.Any).Single();

        public T New<T>() => (T)New(typeof(T));
        /// <summary>
        /// NonShared matches only parts that allow a fresh instance, so each call gets a new object
        /// and a part marked Shared does not match.
        /// </summary>
        public object New(Type t) => Get(t, ImportCardinality.ExactlyOne, CreationPolicy.NonShared).Single();

        public T Any<T>() => (T)Any(typeof(T));
        /// <summary>
        /// ZeroOrMore lets the container return nothing, and then First throws. With several
        /// exports, the first one returned is taken.
        /// </summary>
        public object Any(Type t) => Get(t, ImportCardinality.ZeroOrMore, CreationPolicy.Any).First();

        public IEnumerable<T> Many<T>() => Many(typeof(T)).Cast<T>();
        /// <summary>
        /// Get has already built a full list, so resolution happens on this call rather than on
        /// enumeration. No match gives an empty sequence.
        /// </summary>
        public IEnumerable<object> Many(Type t) => Get(t, ImportCardinality.ZeroOrMore, CreationPolicy.Any);

        public void Satisfy(object o)
        {
            Container.SatisfyImportsOnce(o);
        }

        private IEnumerable<object> Get(Type t, ImportCardinality cardinality, CreationPolicy policy)
        {
            var import = new ContractBasedImportDefinition(
                AttributedModelServices.GetContractName(t),
                AttributedModelServices.GetTypeIdentity(t),
                null, cardinality, false, false, policy);
            // ToList reads each export's Value now, which creates the parts.
            return Container.GetExports(import).Select(e => e.Value).ToList();
        }
    }

    /// <summary>
    /// A part that exports one existing object under the contract of the given type.
    /// </summary>
    public class ManualMefExport : ComposablePart
    {
        private readonly object Instance;
        private readonly ExportDefinition Definition;

        public ManualMefExport(Type contract, CreationPolicy policy, object instance)
        {
            Instance = instance;
            // Contract-based imports check this type identity and creation policy metadata, so a
            // Get for the contract type can match this part.
            Definition = new ExportDefinition(AttributedModelServices.GetContractName(contract), new Dictionary<string, object>
            {
                { CompositionConstants.ExportTypeIdentityMetadataName, AttributedModelServices.GetTypeIdentity(contract) },
                { CompositionConstants.PartCreationPolicyMetadataName, policy },
            });
        }

        public override IEnumerable<ExportDefinition> ExportDefinitions => new[] { Definition };

        public override IEnumerable<ImportDefinition> ImportDefinitions => Enumerable.Empty<ImportDefinition>();

        /// <summary>
        /// The same instance is returned for any definition, since the part has only one.
        /// </summary>
        public override object GetExportedValue(ExportDefinition definition) => Instance;

        public override void SetImport(ImportDefinition definition, IEnumerable<Export> exports)
        {
            throw new InvalidOperationException("A manual export takes no imports.");
        }
    }
}
