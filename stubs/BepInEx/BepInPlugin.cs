// A plain stand-in for the BepInEx loader's plug-in attribute, written from the plug-in's callers.
using System;

namespace BepInEx
{
    /// <summary>Names a plug-in class for the loader: its id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    /// <summary>What the loader knows of a loaded plug-in.</summary>
    public sealed class PluginInfo
    {
        /// <summary>The file of the assembly the plug-in was loaded from.</summary>
        public string Location { get; }

        public PluginInfo(string location)
        {
            Location = location;
        }
    }
}
