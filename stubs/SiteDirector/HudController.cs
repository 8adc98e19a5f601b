// Stand-in for the game's HUD: the game itself is not on these machines.
using System.Runtime.CompilerServices;
using SiteDirector.Staff;

namespace SiteDirector.UI;

public sealed class HudController
{
    /// <summary>The role name shown for the selected building.</summary>
    public string RoleText { get; private set; } = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapSelection(PlacedBuilding building) => RoleText = StaffRoles.DisplayName(building.Role);
}
