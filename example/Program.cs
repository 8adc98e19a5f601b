// Does the game's part on the stand-in in stubs/SiteDirector: loads the mod, ticks, selects, unloads.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using SiteDirector;
using SiteDirector.Autoload;
using SiteDirector.ModSDK;
using SiteDirector.Staff;
using SiteDirector.UI;

// The mod assembly is loaded from the app's own directory into a separate named load context.
var context = new AssemblyLoadContext("RoleFix");
var asm = context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "RoleFix.dll"));
// Single throws unless exactly one type implements IMod; its ModInfo attribute is read from that
// same type.
var type = asm.GetTypes().Single(t => typeof(IMod).IsAssignableFrom(t));
var mod = (IMod)Activator.CreateInstance(type)!;
var info = type.GetCustomAttribute<ModInfoAttribute>()!;
Console.WriteLine($"mod: {info.Name} {info.Version} ({mod.ModId})");

// The mod writes rolefix.txt under this root, which is read back at the end.
var root = Directory.CreateTempSubdirectory("rolefix").FullName;
mod.OnLoad(new ModContext { ModRootPath = root, GameVersion = "17.28.0", ApiVersion = 1 });

var game = new GameState();
game.Stock[LogisticsKind.MaterialStock] = 5;
game.StageCosts["sawmill"] = 4;
game.StageCosts["quarry"] = 3;
// Sawmill #1 and quarry #2 reach progress 1 on tick 2 and #3 on tick 3; 5 MaterialStock against
// costs of 4 and 3 cannot pay for every finish.
game.Buildings.Add(new PlacedBuilding { Id = 1, DefId = "sawmill", Role = 6, FinishedRole = 1, BuildTime = 2f });
game.Buildings.Add(new PlacedBuilding { Id = 2, DefId = "quarry", Role = 6, FinishedRole = 2, BuildTime = 2f });
game.Buildings.Add(new PlacedBuilding { Id = 3, DefId = "sawmill", Role = 6, FinishedRole = 1, BuildTime = 3f });

var hud = new HudController();
for (int tick = 1; tick <= 3; tick++)
{
    game.TickConstruction(1f);
    Console.WriteLine($"tick {tick}: MaterialStock {game.Stock[LogisticsKind.MaterialStock]}");
    foreach (var b in game.Buildings)
    {
        // RoleText comes through the selection path while role= prints the stored Role, so the two
        // can be compared per tick.
        hud.OnMapSelection(b);
        Console.WriteLine($"  #{b.Id} {b.DefId} complete={b.IsComplete} HUD={hud.RoleText} role={StaffRoles.DisplayName(b.Role)}");
    }
}

// Unloading first means the printed log also holds the OnUnload entry.
mod.OnUnload();
Console.WriteLine("rolefix.txt:");
Console.Write(File.ReadAllText(Path.Combine(root, "rolefix.txt")));
