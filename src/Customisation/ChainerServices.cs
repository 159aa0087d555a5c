using System.Collections.Generic;

namespace Garletor.Tools.Chainer.Customisation
{
    /// <summary>What the running suite offers custom UI assemblies and suite expressions.</summary>
    public static class ChainerServices
    {
        public static UserInterfaceLevel UILevel { get; internal set; }

        public static SymbolTable DataStore { get; internal set; }

        /// <summary>The suite's packages by name.</summary>
        public static IDictionary<string, InstallerPackageInterface> Packages { get; } = new Dictionary<string, InstallerPackageInterface>();
    }
}
