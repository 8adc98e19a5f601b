// Stand-in for the game's mod loader attribute: the game itself is not on these machines.
using System;

namespace SiteDirector.Autoload;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ModInfoAttribute : Attribute
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public int ApiVersion { get; set; }
    public string GameVersionMin { get; set; } = "";
    public int LoadPriority { get; set; }
    public string[] Tags { get; set; } = Array.Empty<string>();
}
