// Stand-in for Prism 5 (Microsoft.Practices.Prism.Modularity and .MefExtensions.Modularity): IModule and its MEF export.
using System;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Modularity;

namespace Microsoft.Practices.Prism.Modularity
{
    public interface IModule
    {
        void Initialize();
    }
}

namespace Microsoft.Practices.Prism.MefExtensions.Modularity
{
    /// <summary>Exports the class as an IModule, with its name and type as metadata.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ModuleExportAttribute : ExportAttribute
    {
        public ModuleExportAttribute(Type moduleType)
            : base(typeof(IModule))
        {
            ModuleType = moduleType;
            ModuleName = moduleType.Name;
        }

        public string ModuleName { get; private set; }

        public Type ModuleType { get; private set; }
    }
}
