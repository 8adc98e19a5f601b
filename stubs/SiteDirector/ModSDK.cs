// Stand-in for the game's mod SDK: the game itself is not on these machines.
namespace SiteDirector.ModSDK;

/// <summary>What the game calls on a mod it loads.</summary>
public interface IMod
{
    string ModId { get; }
    void OnLoad(ModContext ctx);
    void OnUnload();
}

/// <summary>What the game hands a mod on load.</summary>
public sealed class ModContext
{
    public string? ModRootPath { get; init; }
    public string? GameVersion { get; init; }
    public int ApiVersion { get; init; }
}
