// Stand-in for the game's construction state: the game itself is not on these machines.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SiteDirector;

public enum LogisticsKind { ToolStock, MaterialStock }

public sealed class PlacedBuilding
{
    public int Id { get; init; }
    public string DefId { get; init; } = "";
    public int Role { get; set; }
    public int FinishedRole { get; init; }
    public bool IsComplete { get; set; }
    /// <summary>Construction progress, 0 to 1; BuildTime is the seconds it takes.</summary>
    public float Progress { get; set; }
    public float BuildTime { get; init; } = 1f;
}

public sealed class GameState
{
    public List<PlacedBuilding> Buildings { get; } = new();
    public Dictionary<LogisticsKind, int> Stock { get; } = new();
    /// <summary>Final-stage material cost by DefId.</summary>
    public Dictionary<string, int> StageCosts { get; } = new();

    // As in game version 17.28.0: a finished building keeps the builder role.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickConstruction(float dt)
    {
        foreach (var b in Buildings)
        {
            if (b.IsComplete) continue;
            b.Progress = Math.Min(1f, b.Progress + dt / b.BuildTime);
            if (b.Progress >= 1f) b.IsComplete = true;
        }
    }

    public int StageMaterialCost(PlacedBuilding b) => StageCosts.TryGetValue(b.DefId, out var cost) ? cost : 0;

    public void CompleteConstruction(PlacedBuilding b) => b.Role = b.FinishedRole;

    public bool TryConsumeLogistics(LogisticsKind kind, int amount)
    {
        Stock.TryGetValue(kind, out var held);
        if (held < amount) return false;
        Stock[kind] = held - amount;
        return true;
    }
}
