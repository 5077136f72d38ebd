/*
 * Describes a mod package: its identity, target map, required build range and extension documents,
 * defaulting to schema 2.
 */
namespace BRIROREL.Distribution
{
    public sealed class ModRequirement
    {
        public string id;
        public string version;
        public int minimumBuild;
        public int maximumBuild;
    }

    public sealed class ModExtension
    {
        public string api;
        public string document;
    }

    public sealed class ModPackage
    {
        public int schemaVersion = 2;
        public string id;
        public string name;
        public string version;
        public string publisher;
        public string map = "demo-02";
        public ModRequirement requires;
        /// <summary>
        /// An empty array, not null, when no extensions are given.
        /// </summary>
        public ModExtension[] extensions = new ModExtension[0];
    }
}
