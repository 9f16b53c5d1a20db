// Stands in for MelonLoader's assembly attributes MelonInfo (which class is the mod, its name,
// version, author) and MelonGame (which game it is for). A loader finds the mod's class by
// reading MelonInfo from the assembly.
using System;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        // The loader's game check is not played here, so the names are not kept.
        public MelonGameAttribute(string developer, string name) { }
    }
}
