/*
 * Each test loads Entry in the constructor and unloads it in Dispose, then drives GameState and
 * HudController directly and checks both their state and the rolefix.txt log the mod writes under
 * its root path. Site builds a one-building game whose single tick of 1f finishes construction, so
 * a test can see the role, the stock and the log at completion. Load and unload are also called
 * inside tests to check the null-context fallback and that unloading undoes both patches.
 */
using System;
using System.IO;
using RoleFix;
using SiteDirector;
using SiteDirector.ModSDK;
using SiteDirector.Staff;
using SiteDirector.UI;
using Xunit;

namespace RoleFix.Tests;

// Harmony patches are process-wide, so every test stays in this class: each loads the mod and unloads it.
public sealed class EntryTests : IDisposable
{
    /// <summary>
    /// Every fixture building starts in this role, so a test can tell a building left unchanged
    /// from one given its FinishedRole.
    /// </summary>
    private const int Builder = 6;
    private readonly string _dir = Directory.CreateTempSubdirectory("rolefix").FullName;
    private readonly Entry _mod = new();

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own log directory and a freshly
    /// loaded mod.
    /// </summary>
    public EntryTests() => _mod.OnLoad(new ModContext { ModRootPath = _dir, GameVersion = "17.28.0", ApiVersion = 1 });

    public void Dispose() => _mod.OnUnload();

    private string LogText => File.ReadAllText(Path.Combine(_dir, "rolefix.txt"));

    /// <summary>
    /// ToolStock is set to 9 only so a test can show that completion charges MaterialStock and
    /// leaves it alone; BuildTime keeps its default of 1.
    /// </summary>
    private static (GameState, PlacedBuilding) Site(int id, int finishedRole, int cost, int stock)
    {
        var game = new GameState();
        var b = new PlacedBuilding { Id = id, DefId = "def" + id, Role = Builder, FinishedRole = finishedRole };
        game.Buildings.Add(b);
        game.StageCosts[b.DefId] = cost;
        game.Stock[LogisticsKind.MaterialStock] = stock;
        game.Stock[LogisticsKind.ToolStock] = 9;
        return (game, b);
    }

    [Fact]
    public void Load_LogsAndAppliesBothPatchesFromEmbeddedHarmony()
    {
        // No loose 0Harmony.dll may sit beside the test binaries, so the patches seen in the log
        // came from a Harmony carried inside the mod.
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "0Harmony.dll")));
        var log = LogText;
        Assert.Contains("OnLoad: game=17.28.0 api=1", log);
        Assert.Contains("patch ok: HudController.OnMapSelection", log);
        Assert.Contains("patch ok: GameState.TickConstruction", log);
        Assert.DoesNotContain("FAILED", log);

        // With a null context the log goes to the system temp folder; only the text after the
        // earlier length is checked, since that shared file may hold older runs.
        _mod.OnUnload();
        var temp = Path.Combine(Path.GetTempPath(), "rolefix.txt");
        var before = File.Exists(temp) ? File.ReadAllText(temp).Length : 0;
        _mod.OnLoad(null!);
        Assert.Contains("OnLoad: game=? api=0", File.ReadAllText(temp)[before..]);
    }

    [Fact]
    public void Display_ShowsFinishedBuilderUnderFinishedRole()
    {
        var hud = new HudController();
        // IsComplete decides what is shown: complete with FinishedRole 2 shows role 2, incomplete
        // still shows the builder name.
        hud.OnMapSelection(new PlacedBuilding { Id = 1, Role = Builder, FinishedRole = 2, IsComplete = true });
        Assert.Equal(StaffRoles.DisplayName(2), hud.RoleText);
        hud.OnMapSelection(new PlacedBuilding { Id = 2, Role = Builder, FinishedRole = 2 });
        Assert.Equal(StaffRoles.DisplayName(Builder), hud.RoleText);
    }

    [Fact]
    public void Finish_ChargesStageCostAndLogsOnce()
    {
        var (game, b) = Site(10, 3, 4, 5);
        // One tick completes the site: role becomes 3 and MaterialStock goes 5 - 4 = 1; later
        // ticks skip complete buildings, so the finish line is logged once.
        game.TickConstruction(1f);
        Assert.Equal(3, b.Role);
        Assert.Equal(1, game.Stock[LogisticsKind.MaterialStock]);
        Assert.Equal(9, game.Stock[LogisticsKind.ToolStock]);
        game.TickConstruction(1f);
        game.TickConstruction(1f);
        Assert.Single(LogText.Split('\n'), l => l.Contains("收尾完工 #10 "));
    }

    [Fact]
    public void Finish_WaitsForStockAndLeavesNegativeFinishedRole()
    {
        var (game, b) = Site(20, 3, 4, 3);
        var none = new PlacedBuilding { Id = 21, DefId = "def20", Role = Builder, FinishedRole = -1 };
        game.Buildings.Add(none);
        // Stock 3 is below cost 4, so the finish is held and both role and stock stay as they
        // were.
        game.TickConstruction(1f);
        Assert.Equal(Builder, b.Role);
        Assert.Equal(3, game.Stock[LogisticsKind.MaterialStock]);

        // With 4 in stock the held finish is charged, 4 - 4 = 0, so the building with FinishedRole
        // -1 took nothing and keeps the builder role.
        game.Stock[LogisticsKind.MaterialStock] = 4;
        game.TickConstruction(1f);
        Assert.Equal(3, b.Role);
        Assert.Equal(0, game.Stock[LogisticsKind.MaterialStock]);
        Assert.True(none.IsComplete);
        Assert.Equal(Builder, none.Role);
    }

    [Fact]
    public void Unload_RemovesBothPatches()
    {
        // Cost and stock are both 0, so stock cannot be what holds the role back after unloading.
        var (game, b) = Site(30, 3, 0, 0);
        _mod.OnUnload();
        game.TickConstruction(1f);
        Assert.Equal(Builder, b.Role);
        var hud = new HudController();
        hud.OnMapSelection(b);
        Assert.Equal(StaffRoles.DisplayName(Builder), hud.RoleText);
        Assert.EndsWith("OnUnload", LogText.TrimEnd());
    }
}
