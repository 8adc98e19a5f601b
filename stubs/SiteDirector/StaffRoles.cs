// Stand-in for the game's staff roles: the game itself is not on these machines.
namespace SiteDirector.Staff;

public static class StaffRoles
{
    private static readonly string[] Names = { "无", "伐木工", "采石工", "农夫", "铁匠", "搬运工", "建筑工", "仓管员" };

    public static string DisplayName(int role) => role >= 0 && role < Names.Length ? Names[role] : $"岗位 {role}";
}
