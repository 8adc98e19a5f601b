/*
 * Loads a Harmony assembly embedded in the mod into the mod's load context, then patches two game
 * methods. In HudController.OnMapSelection, a transpiler swaps every PlacedBuilding.Role getter
 * call for EffectiveRole, which reports FinishedRole for buildings that are complete but still
 * carry the builder role. After each GameState.TickConstruction, a postfix gathers such stalled
 * buildings, charges StageMaterialCost from the material stock and invokes CompleteConstruction; a
 * building whose charge fails is scanned again on the next tick. Harmony must be loaded before
 * Patches.Apply, and Shutdown removes the patches registered under the mod's Harmony id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using System.Text;
using HarmonyLib;
using SiteDirector;
using SiteDirector.Autoload;
using SiteDirector.Staff;
using SiteDirector.UI;
using SiteDirector.ModSDK;

namespace RoleFix;

// ============================================================================
// 岗位显示修正 Role Label Fix v1.1（适配 17.28.0）
//
//   · 显示：HudController.OnMapSelection 里对 PlacedBuilding.Role 的读取
//     换成 EffectiveRole（已完工但仍标建筑工的建筑按 FinishedRole 显示）。
//   · 收尾：GameState.TickConstruction 之后，扫出已完工但岗位仍是建筑工的建筑，
//     按 StageMaterialCost 从建材库存扣费，扣到了就调 CompleteConstruction 收尾；
//     扣不到就等下一帧再扫。
// ============================================================================

[ModInfo(
    Name = "岗位显示修正 Role Label Fix",
    Version = "1.1.0",
    Author = "Workshop",
    Description = "新建建筑在施工后半段被判定完成但岗位还显示建筑工；本模组只修显示，按完工后岗位显示。适配 17.28.0。",
    ApiVersion = 1,
    GameVersionMin = "17.28.0",
    LoadPriority = 110,
    Tags = new[] { "界面", "修复" }
)]
public sealed class Entry : IMod
{
    public string ModId => "role-fix";

    public void OnLoad(ModContext ctx)
    {
        // Root is set before the first Write so the log lands in the mod folder; with a null
        // context or path it falls back to the temp directory.
        Log.Root = ctx?.ModRootPath;
        Log.Write($"OnLoad: game={ctx?.GameVersion ?? "?"} api={ctx?.ApiVersion ?? 0}");
        // A failure here is only logged, so any patch applied before the exception stays active.
        try
        {
            // Harmony must be in the load context before Patches.Apply constructs a Harmony
            // instance.
            Hook.EnsureHarmonyLoaded();
            Patches.Apply();
        }
        catch (Exception ex)
        {
            Log.Write("FAILED: " + ex);
        }
    }

    public void OnUnload()
    {
        // Shutdown errors are swallowed so the unload line is always logged.
        try { Patches.Shutdown(); } catch { }
        Log.Write("OnUnload");
    }
}

/// <summary>把嵌在模组程序集里的 0Harmony 交给模组所在的 AssemblyLoadContext 加载。</summary>
internal static class Hook
{
    private const string ResourceName = "RoleFix.0Harmony.dll";

    /// <summary>把嵌入的 0Harmony 交给模组的加载上下文（任何 patch 前调用）。</summary>
    public static void EnsureHarmonyLoaded()
    {
        var asm = typeof(Entry).Assembly;
        // If the assembly has no load context of its own, the default context is used.
        var ctx = AssemblyLoadContext.GetLoadContext(asm) ?? AssemblyLoadContext.Default;
        using var s = asm.GetManifestResourceStream(ResourceName) ?? throw new InvalidOperationException("embedded 0Harmony.dll not found");
        ctx.LoadFromStream(s);
    }
}

/// <summary>调试日志：写到模组根目录（没有则临时目录）下的文件。</summary>
internal static class Log
{
    public static string? Root;

    // 写日志带锁，避免并发写入撕裂。
    private static readonly object Gate = new();
    /// <summary>
    /// Recomputed on every write, so setting Root after earlier writes redirects the following
    /// lines.
    /// </summary>
    private static string FilePath => Path.Combine(string.IsNullOrEmpty(Root) ? Path.GetTempPath() : Root, "rolefix.txt");
    public static void Write(string line)
    {
        // Write failures are swallowed so logging can never throw into callers such as the tick
        // postfix.
        try
        {
            lock (Gate)
                File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
        }
    }
}

internal static class Patches
{
    private const string HarmonyId = "council.role-fix";
    // 建筑工岗位的编号。
    private const int BuilderRole = 6;
    private static Harmony? _harmony;
    // GameState.CompleteConstruction 以 Reflection 直调；
    // StageMaterialCost 同理（收尾前要扣的建材数）。
    private static MethodInfo? _completeConstruction;
    private static MethodInfo? _stageMaterialCost;
    // 每建筑只记一次收尾日志。
    private static readonly HashSet<int> _logged = new();

    public static void Apply()
    {
        _harmony = new Harmony(HarmonyId);

        // ① 显示点：HudController.OnMapSelection 的岗位读取换成 EffectiveRole。
        var select = AccessTools.Method(typeof(HudController), "OnMapSelection");
        // A missing method skips only the display patch; the completion patch below is still
        // attempted.
        if (select == null) Log.Write("ABORT: HudController.OnMapSelection 找不到");
        else
        {
            _harmony.Patch(select,
                transpiler: new HarmonyMethod(typeof(Patches), nameof(ReplaceRoleRead)));
            Log.Write("patch ok: HudController.OnMapSelection（岗位需求 按完工后岗位显示）");
        }

        // ② 收尾点：GameState.TickConstruction 之后扫描并收尾卡住的已完工建筑。
        _completeConstruction = AccessTools.Method(typeof(GameState), "CompleteConstruction",
            new[] { typeof(PlacedBuilding) });
        // A missing StageMaterialCost does not abort; FinishStalled then treats the cost as 0.
        _stageMaterialCost = AccessTools.Method(typeof(GameState), "StageMaterialCost",
            new[] { typeof(PlacedBuilding) });
        var tick = AccessTools.Method(typeof(GameState), "TickConstruction", new[] { typeof(float) });
        // Without either method only the display patch remains in place.
        if (_completeConstruction == null || tick == null)
        {
            Log.Write("ABORT: CompleteConstruction / TickConstruction 找不到");
            return;
        }
        _harmony.Patch(tick,
            postfix: new HarmonyMethod(typeof(Patches), nameof(FinishStalled)));
        Log.Write("patch ok: GameState.TickConstruction（完工判定后收尾，把岗位写回 FinishedRole）");
    }

    public static void Shutdown()
    {
        // Unpatching by id removes only patches registered under this mod's Harmony id.
        try { _harmony?.UnpatchAll(HarmonyId); }
        catch { }
        _harmony = null;
    }

    // ---- 显示用岗位：已完工但仍标建筑工的建筑按 FinishedRole 读 ----
    public static int EffectiveRole(PlacedBuilding b)
    {
        try
        {
            // -1 is returned for a null building and for any exception while reading its
            // properties.
            if (b == null) return -1;
            // Example: Role 6, FinishedRole 3, IsComplete true gives 3; the same building with
            // IsComplete false gives 6, and FinishedRole 6 always leaves 6.
            if (b.Role == BuilderRole
                && b.FinishedRole != BuilderRole
                && b.IsComplete)
                return b.FinishedRole;
            return b.Role;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>TickConstruction 之后：找出已完工、岗位仍是建筑工且有完工后岗位的建筑，
    /// 扣掉 StageMaterialCost 的建材后调 CompleteConstruction 收尾；建材不够则跳过。</summary>
    private static void FinishStalled(GameState __instance)
    {
        try
        {
            if (__instance == null) return;
            // Candidates are collected first and completed in a second pass, so
            // CompleteConstruction does not run while Buildings is being enumerated; the list
            // stays null on ticks with no candidates.
            List<PlacedBuilding>? stalled = null;
            foreach (var b in __instance.Buildings)
            {
                if (b == null) continue;
                // Only complete buildings still on role 6 whose FinishedRole is non-negative and
                // not 6 qualify.
                if (!b.IsComplete || b.Role != BuilderRole
                    || b.FinishedRole < 0 || b.FinishedRole == BuilderRole)
                    continue;
                (stalled ??= new List<PlacedBuilding>()).Add(b);
            }
            if (stalled == null) return;
            foreach (var b in stalled)
            {
                try
                {
                    // The reflected result is unboxed to int; a failed call or cast is caught by
                    // the per-building handler.
                    int mat = _stageMaterialCost != null ? (int)_stageMaterialCost.Invoke(__instance, new object[] { b })! : 0;
                    // Example: a cost of 12 that the stock cannot supply skips the building, which
                    // is scanned again on the next tick; a cost of 0 or less completes without
                    // charging.
                    if (mat > 0 && !__instance.TryConsumeLogistics(LogisticsKind.MaterialStock, mat)) continue; // 建材不够：别收
                    _completeConstruction!.Invoke(__instance, new object[] { b });
                    // HashSet.Add returns false for an id already present, so each id is logged
                    // once for the life of the process.
                    if (_logged.Add(b.Id))
                        Log.Write($"收尾完工 #{b.Id} {b.DefId} → 岗位 {StaffName(b.FinishedRole)}（补付建材 {mat}）");
                }
                catch (Exception ex)
                {
                    // The inner catch keeps one failing building from stopping the rest of the
                    // list.
                    Log.Write($"收尾失败 #{b.Id}: {ex.GetType().Name} {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("FinishStalled: " + ex.Message);
        }
    }

    private static string StaffName(int role) => StaffRoles.DisplayName(role);

    // ---- 视图 Hook：换掉 OnMapSelection 里的岗位读取 ----

    /// <summary>
    /// 把 OnMapSelection 里所有 call/callvirt PlacedBuilding::get_Role
    /// 换成对 EffectiveRole 的静态调用（栈形一致：实例进，int 出）。
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceRoleRead(IEnumerable<CodeInstruction> instructions)
    {
        var effective = AccessTools.Method(typeof(Patches), nameof(EffectiveRole));
        var src = instructions.ToList();
        var result = new List<CodeInstruction>(src.Count);
        int swapped = 0;
        foreach (var c in src)
        {
            // Both call and callvirt forms are matched; the static replacement pops the same
            // instance and pushes an int, so the surrounding IL keeps its stack shape.
            if ((c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Call) &&
                c.operand is MethodInfo m &&
                m.DeclaringType == typeof(PlacedBuilding) && m.Name == "get_Role")
            {
                result.Add(new CodeInstruction(OpCodes.Call, effective));
                swapped++;
            }
            else result.Add(c);
        }
        // A count of 0 means OnMapSelection contained no direct Role reads.
        Log.Write($"transpiler: 替换 get_Role {swapped} 处");
        return result;
    }
}
