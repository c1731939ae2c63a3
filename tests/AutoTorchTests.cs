/*
 * The example's host loads the plug-in once, as BepInEx does, so tests do not run in parallel.
 * Each test starts with no fires or chests and every setting at its default.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RenlaBex.AutoTorch;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AutoTorchTests
{
    /// <summary>
    /// The config file is deleted before loading so that loading writes a fresh file holding only
    /// defaults, which later tests read back to check what gets saved.
    /// </summary>
    private const string CfgPath = "BepInEx/config/com.renlabex.autotorch.cfg";
    /// <summary>
    /// Console output is captured here for all tests, and the instance constructor empties it
    /// before each test, so each test's assertions see only its own log lines.
    /// </summary>
    private static readonly StringWriter s_out = new StringWriter();
    private static readonly string s_loadLog, s_newCfg;

    /// <summary>
    /// Runs once before the first test. The old config is deleted and the console redirected before
    /// Host.Load, so both the load log and the freshly written file can be snapshotted before any
    /// per-test reset clears the captured output.
    /// </summary>
    static AutoTorchTests()
    {
        if (File.Exists(CfgPath))
            File.Delete(CfgPath);
        System.Console.SetOut(s_out);
        Host.Load();
        (s_loadLog, s_newCfg) = (s_out.ToString(), File.ReadAllText(CfgPath));
    }

    /// <summary>
    /// Restores the state the header comment promises: each fire's and chest's game object is
    /// destroyed, both lists are emptied, every config entry is set back to its DefaultValue
    /// through BoxedValue, and captured output is cleared.
    /// </summary>
    public AutoTorchTests()
    {
        // ToList takes a snapshot of both lists before anything is destroyed, and the lists are
        // only cleared after the loop.
        Host.Fires.Concat<Component>(Host.Chests).ToList().ForEach(c => Object.Destroy(c.gameObject));
        Host.Fires.Clear();
        Host.Chests.Clear();
        foreach (ConfigEntryBase entry in Host.Plugin.Config.Values)
            entry.BoxedValue = entry.DefaultValue;
        s_out.GetStringBuilder().Clear();
    }

    /// <summary>
    /// The item defaults to "$item_resin", the name the tests expect resin to have inside an
    /// inventory.
    /// </summary>
    private static int Count(Container chest, string item = "$item_resin") => chest.GetInventory().CountItems(item);

    [Fact]
    public void LoadingWritesEveryEntryWithItsDefaultAndLogs()
    {
        Assert.Contains("[Info   :AutoTorch] AutoTorch v1.1.0 loaded.", s_loadLog);
        // The plug-in is expected to bind exactly 15 config entries.
        Assert.Equal(15, Host.Plugin.Config.Values.Count());
        foreach (ConfigEntryBase entry in Host.Plugin.Config.Values)
            Assert.Contains($"{entry.Key} = {entry.GetSerializedValue()}", s_newCfg);
    }

    [Fact]
    public void RefuelTakesFromTheNearestChestsInRangeFirstAndLeavesKeepInChest()
    {
        // DebugLog is turned on so the transfer log line checked below is written.
        AutoTorchPlugin.DebugLog.Value = true;
        Fireplace torch = Host.Fire("torch", "Resin", 6, 0, 0);
        // Trace: the empty torch holds 6. The chest at x=1 gives 4 and keeps 1, then the chest at
        // x=3 gives 2 and keeps 3. The chest at x=40 is out of range and keeps all 9.
        Container[] chests = { Host.Chest(3, 0, "Resin", 5), Host.Chest(1, 0, "Resin", 5), Host.Chest(40, 0, "Resin", 9) };
        Host.Wait(121);
        Assert.Equal(6f, Host.Fuel(torch));
        Assert.Equal(new[] { 3, 1, 9 }, chests.Select(c => Count(c)));
        Assert.Contains("AutoTorch: 4x $item_resin from chest 1 -> torch", s_out.ToString());
    }

    /// <summary>
    /// Each rule except "always lit" should block refuelling, so the fire stays at 0 and the chest
    /// keeps all 5. "always lit" fills the fire to 6 without taking anything from the chest.
    /// </summary>
    [Theory]
    [InlineData("fire not owned", 0)]
    [InlineData("never used", 0)]
    [InlineData("wood fire", 0)]
    [InlineData("daytime", 0)]
    [InlineData("chest in use", 0)]
    [InlineData("chest stale", 0)]
    [InlineData("chest private", 0)]
    [InlineData("tombstone", 0)]
    [InlineData("always lit", 6)]
    public void RefuelSkipsAndAlwaysLitLeavesTheChestAlone(string rule, float fuel)
    {
        // For the wood case the fire and the chest both use Wood, so only the WoodFires setting
        // can stop the transfer.
        string item = rule == "wood fire" ? "Wood" : "Resin";
        Fireplace fire = Host.Fire("fire", item, 6, 0, 0);
        Container chest = Host.Chest(1, 0, item, 5);
        switch (rule)
        {
            case "fire not owned": fire.GetComponent<ZNetView>().GetZDO().m_owner = 2; break;
            case "never used": AutoTorchPlugin.NeverUse.Value = "Coal, resin"; break;
            case "wood fire": AutoTorchPlugin.WoodFires.Value = false; break;
            case "daytime": AutoTorchPlugin.OnlyAtNight.Value = true; break;
            case "chest in use": chest.m_inUse = true; break;
            // Raising the chest's DataRevision is how this test makes the chest count as stale.
            case "chest stale": chest.GetComponent<ZNetView>().GetZDO().DataRevision++; break;
            case "chest private": chest.m_privateTo = 2; break;
            case "tombstone": chest.gameObject.AddComponent<TombStone>(); break;
            case "always lit": AutoTorchPlugin.AlwaysLit.Value = true; break;
        }
        Host.Wait(121);
        Assert.Equal(fuel, Host.Fuel(fire));
        // Lower-casing turns "Resin" or "Wood" into the inventory name, for example "$item_wood".
        Assert.Equal(5, Count(chest, "$item_" + item.ToLower()));
    }

    [Fact]
    public void DestroyedFiresAndChestsArePassedOver()
    {
        // A destroyed fire and a destroyed chest are left behind. A refuel pass has to pass over
        // them without logging an error.
        Object.Destroy(Host.Fire("gone", "Resin", 6, 0, 0).gameObject);
        Object.Destroy(Host.Chest(1, 0, "Resin", 9).gameObject);
        Fireplace torch = Host.Fire("torch", "Resin", 6, 0, 0);
        Host.Chest(2, 0, "Resin", 3);
        Host.Wait(121);
        // The live chest holds 3 and keeps 1, so the torch gets 2.
        Assert.Equal(2f, Host.Fuel(torch));
        Assert.DoesNotContain("[Error", s_out.ToString());
    }

    [Fact]
    public void AFailingPassIsLoggedOnce()
    {
        // Since the constructor empties Fires, Fires[0] is this fire. Its fuel item is replaced by
        // one whose shared item data is then set to null, which makes the refuel pass fail.
        Host.Fire("broken", "Resin", 6, 0, 0).m_fuelItem = new GameObject("Broken").AddComponent<ItemDrop>();
        Host.Fires[0].m_fuelItem.m_itemData.m_shared = null;
        Host.Wait(250);
        // Even over 250 seconds of waiting, exactly one error line is expected.
        Assert.Single(s_out.ToString().Split('\n'), line => line.StartsWith("[Error  :AutoTorch]"));
    }

    [Fact]
    public void FlameColorTintsTorchesLiveAndVanillaGivesTheirOwnColourBack()
    {
        Fireplace torch = Host.Fire("torch", "Resin", 6, 0, 0);
        // The torch's own colours are captured before any tint, so the Vanilla check at the end
        // can compare against them.
        Color light = Host.LightColor(torch), flame = Host.FlameColor(torch);
        AutoTorchPlugin.FlameColor.Value = "cybercyan";
        Assert.Equal(new Color(0.1f, 0.9f, 1f), Host.LightColor(torch));
        // A fire created after the setting changed must also start with the tint.
        Assert.Equal(new Color(0.1f, 0.9f, 1f), Host.FlameColor(Host.Fire("new", "Resin", 6, 0, 0)));
        AutoTorchPlugin.FlameColor.Value = "#FF0000";
        Assert.Equal(new Color(1f, 0f, 0f), Host.FlameColor(torch));
        AutoTorchPlugin.FlameColor.Value = "Vanilla";
        Assert.Equal((light, flame), (Host.LightColor(torch), Host.FlameColor(torch)));
    }

    [Fact]
    public void AWoodFireStaysUntintedUntilColorWoodFiresIsOn()
    {
        // With the default ColorWoodFires off, a wood fire ignores FlameColor.
        Fireplace hearth = Host.Fire("hearth", "Wood", 20, 0, 0);
        Color own = Host.LightColor(hearth);
        AutoTorchPlugin.FlameColor.Value = "Red";
        Assert.Equal(own, Host.LightColor(hearth));
        AutoTorchPlugin.ColorWoodFires.Value = true;
        Assert.Equal(new Color(1f, 0.15f, 0.1f), Host.LightColor(hearth));
    }

    [Theory]
    [InlineData("Pulse", true)]
    [InlineData("Rainbow", true)]
    [InlineData("Aurora", true)]
    [InlineData("Solid", false)]
    public void FlameEffectsMoveEveryFrameEvenWithEnabledOff(string effect, bool moves)
    {
        // Enabled is switched off to show that flame effects are still animated while it is off.
        AutoTorchPlugin.Enabled.Value = false;
        Fireplace torch = Host.Fire("torch", "Resin", 6, 0, 0);
        AutoTorchPlugin.FlameEffect.Value = effect;
        Color before = Host.LightColor(torch);
        // Only one frame passes, so any change in colour comes from the effect and not from a
        // refuel pass.
        Host.Wait(Host.FrameSeconds);
        Assert.Equal(moves, !before.Equals(Host.LightColor(torch)));
    }

    /// <summary>
    /// Presses F8 and reports the resulting colour and effect as one string, for example "Gold
    /// Solid".
    /// </summary>
    private static string PressHotkey()
    {
        Host.Press(KeyCode.F8);
        return AutoTorchPlugin.FlameColor.Value + " " + AutoTorchPlugin.FlameEffect.Value;
    }

    [Fact]
    public void TheHotkeyStepsToTheNextPresetSavesAndShowsIt()
    {
        // From Cyan the next preset is Gold. It is written to the config and shown top-left in its
        // own hex colour.
        AutoTorchPlugin.FlameColor.Value = "Cyan";
        Assert.Equal("Gold Solid", PressHotkey());
        Assert.Contains("FlameColor = Gold", File.ReadAllText(CfgPath));
        Assert.Contains("TopLeft: AutoTorch flame: <color=#FFCC33>Gold</color>", s_out.ToString());
        // From White the presets wrap to Vanilla and then step through the effects Rainbow, Aurora
        // and Solid.
        AutoTorchPlugin.FlameColor.Value = "White";
        Assert.Equal("Vanilla Rainbow", PressHotkey());
        Assert.Equal("Vanilla Aurora", PressHotkey());
        Assert.Equal("Vanilla Solid", PressHotkey());
        // A custom hex colour steps to Vanilla Solid.
        AutoTorchPlugin.FlameColor.Value = "#123456";
        Assert.Equal("Vanilla Solid", PressHotkey());
        // While the chat box is focused, the hotkey leaves both values unchanged.
        Chat.instance = new Chat { m_focused = true };
        Assert.Equal("Vanilla Solid", PressHotkey());
    }

    [Fact]
    public void TheHoverHintShowsOnATorchButNotOnAWoodFireOrWithNoKey()
    {
        Fireplace torch = Host.Fire("torch", "Resin", 6, 0, 0);
        AutoTorchPlugin.FlameEffect.Value = "Pulse";
        Assert.Matches(@"^torch \( 0/6 \)\n\[<color=yellow><b>F8</b></color>\] Flame color: <color=#\w{6}>Vanilla \(Pulse\)</color>$", torch.GetHoverText());
        Assert.Equal("hearth ( 0/20 )", Host.Fire("hearth", "Wood", 20, 0, 0).GetHoverText());
        // With no key bound, the hint line disappears and only the name and fuel remain.
        AutoTorchPlugin.CycleColorKey.Value = new KeyboardShortcut(KeyCode.None);
        Assert.Equal("torch ( 0/6 )", torch.GetHoverText());
    }

    [Fact]
    public void SetThemeAppliesAndSavesAThemeAndABlankColourKeepsFlameColor()
    {
        Fireplace hearth = Host.Fire("hearth", "Wood", 20, 0, 0);
        // The requested speed of 5 is expected to be saved as 3. The final true turns on tinting
        // of wood fires, which is why the hearth turns purple.
        AutoTorchPlugin.SetTheme("Purple", "Solid", 5f, true);
        Assert.Equal(new Color(0.7f, 0.3f, 1f), Host.LightColor(hearth));
        string cfg = File.ReadAllText(CfgPath);
        Assert.True(cfg.Contains("FlameColor = Purple") && cfg.Contains("FlameSpeed = 3") && cfg.Contains("ColorWoodFires = true"));
        // A colour that is only whitespace leaves FlameColor unchanged.
        AutoTorchPlugin.SetTheme(" ", "Rainbow", 1f, false);
        Assert.Equal("Purple", AutoTorchPlugin.FlameColor.Value);
    }
}
