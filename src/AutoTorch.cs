/*
 * Keeps fires fuelled from chests. On a timer in Update, Tick goes through the shared Fires list
 * and tops up each fire this client owns with fuel from nearby chests, taking from the nearest
 * chest first. A postfix on Fireplace.Awake fills Fires, and Tick reads chests from the shared
 * Containers list. Each frame, Update first removes destroyed entries from both lists. The colour
 * hotkey and flame animation run every frame whether or not Enabled is on, and changes to the
 * visual config entries re-apply colours to every tracked fire. A second postfix adds the hotkey
 * hint to fireplace hover text.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RenlaBex.AutoTorch
{
    /// <summary>
    /// Keeps every torch and every fireplace on your base fuelled by pulling
    /// fuel from chests within range, handing it to the fire one unit at a time.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class AutoTorchPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.renlabex.autotorch";
        public const string PluginName = "AutoTorch";
        public const string PluginVersion = "1.1.0";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<bool> WoodFires;
        public static ConfigEntry<bool> OnlyAtNight;
        public static ConfigEntry<bool> AlwaysLit;
        public static ConfigEntry<bool> ColorWoodFires;
        public static ConfigEntry<bool> ShowColorHintInHover;
        public static ConfigEntry<float> Radius;
        public static ConfigEntry<float> CheckSeconds;
        public static ConfigEntry<float> FlameSpeed;
        public static ConfigEntry<int> KeepInChest;
        public static ConfigEntry<string> NeverUse;
        public static ConfigEntry<string> FlameColor;
        public static ConfigEntry<string> FlameEffect;
        public static ConfigEntry<KeyboardShortcut> CycleColorKey;
        /// <summary>
        /// Starts at 110 rather than zero so the first pass comes soon after load: with the default
        /// CheckSeconds of 120, Update reaches the threshold after about 10 seconds.
        /// </summary>
        private float _timer = 110f;
        /// <summary>
        /// Set after the first Tick failure, so later failures are logged only when DebugLog is on
        /// and a repeating error does not flood the log.
        /// </summary>
        private bool _errorLogged;
        /// <summary>
        /// Parsed, case-insensitive form of NeverUse. _neverRaw holds the string the set was built
        /// from, so Blocked rebuilds the set only when the config text changes.
        /// </summary>
        private HashSet<string> _never = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _neverRaw;
        /// <summary>
        /// Scratch list reused for each fire in Tick to hold eligible chests. It is cleared before
        /// every fire, so nothing carries over between fires.
        /// </summary>
        private readonly List<Container> _near = new List<Container>();
        public static AutoTorchPlugin Instance { get; private set; }

        /// <summary>
        /// Shared registries read by Tick and the colouring calls. Entries can become destroyed
        /// Unity objects, which compare equal to null and are pruned in Update every frame.
        /// </summary>
        internal static readonly List<Fireplace> Fires = new List<Fireplace>();
        internal static readonly List<Container> Containers = new List<Container>();

        /// <summary>
        /// Accessors to private game members, resolved once. CanWrite and Tick read the network
        /// view and revision through them, and CheckAccess is called as a plain delegate taking the
        /// container and a player id.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireNView =
            AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, uint> ContainerLastRevision =
            AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
        private static readonly Func<Container, long, bool> ContainerCheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), "CheckAccess"));

        private void Awake()
        {
            Instance = this;
            Enabled = Config.Bind("General", "Enabled", true, "Keep fires fuelled from nearby chests.");
            Radius = Config.Bind("General", "Radius", 32f,
                new ConfigDescription(
                    "How far (meters) from each torch or fire to look for a chest with fuel. One floor tile = 2 m, so 32 m = 16 tiles.",
                    new AcceptableValueRange<float>(1f, 64f)));
            CheckSeconds = Config.Bind("General", "CheckSeconds", 120f,
                new ConfigDescription(
                    "Seconds between checks. Fires burn slowly, so a check every couple of minutes is plenty.",
                    new AcceptableValueRange<float>(5f, 600f)));
            OnlyAtNight = Config.Bind("General", "RefuelOnlyAtNight", false,
                "Only top fires up while it is night. During the day they burn what they have and are not refilled.");
            DebugLog = Config.Bind("General", "Debug", false, "Write a log line for every refuel.");
            WoodFires = Config.Bind("Fuel", "IncludeWoodFires", true,
                "Also feed fires that burn wood (campfire, hearth, bonfire, hot tub). Turn off to feed only torches, sconces and braziers.");
            KeepInChest = Config.Bind("Fuel", "KeepInChest", 1,
                new ConfigDescription(
                    "Always leave at least this many of the fuel item in each chest, so the chest still counts as the home for that item when sorting.",
                    new AcceptableValueRange<int>(0, 500)));
            NeverUse = Config.Bind("Fuel", "NeverUseTheseItems", "",
                "Comma-separated fuel items that are never taken from chests, by in-game name or prefab name (for example: Coal, Guck).");

            AlwaysLit = Config.Bind("Cheat", "AlwaysLitNoFuel", false,
                "Keep every fire full without using any fuel at all.");
            FlameColor = Config.Bind("Visual", "FlameColor", "Vanilla",
                "Tint torch and brazier flames and light. Presets: Vanilla, Cyan (CyberCyan), Gold, Green, Purple, Red, Blue, Orange, Pink, White, or any #RRGGBB hex code. Client-only, applies live.");
            FlameEffect = Config.Bind("Visual", "FlameEffect", "Solid",
                "Animation mode for torch flames and lights: Solid, Pulse (breathing), Rainbow (RGB wave), or Aurora (Northern Lights wave). Client-only, applies live.");
            FlameSpeed = Config.Bind("Visual", "FlameSpeed", 1f,
                new ConfigDescription(
                    "Animation speed multiplier for Pulse, Rainbow, and Aurora effects (0.2 = very slow, 1 = normal, 3 = fast). Client-only.",
                    new AcceptableValueRange<float>(0.2f, 3f)));
            ColorWoodFires = Config.Bind("Visual", "ColorWoodFires", false,
                "Also tint wood-burning fires (campfires, hearths, bonfires, hot tubs) when FlameColor is set. Off by default so hearths stay warm orange.");
            CycleColorKey = Config.Bind("Visual", "CycleColorKey",
                new KeyboardShortcut(KeyCode.F8),
                "In-game hotkey to cycle AutoTorch flame color and RGB modes live (client-only, saves to config). Set to None to disable.");
            ShowColorHintInHover = Config.Bind("Visual", "ShowColorHintInHover", true,
                "Show the flame color hotkey hint when hovering over a torch or brazier. Client-only.");

            // Any change to these visual settings re-applies colours to every tracked fire at
            // once.
            FlameColor.SettingChanged += (_, __) => FireColorizer.ApplyAll(Fires);
            FlameEffect.SettingChanged += (_, __) => FireColorizer.ApplyAll(Fires);
            FlameSpeed.SettingChanged += (_, __) => FireColorizer.ApplyAll(Fires);
            ColorWoodFires.SettingChanged += (_, __) => FireColorizer.ApplyAll(Fires);

            // Patching runs after every config entry is bound, because the postfixes below read
            // these static entries.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        /// <summary>
        /// Apply a cosmetic theme (colors and animation). Does not touch other
        /// AutoTorch options.
        /// </summary>
        public static void SetTheme(string color, string effect, float speed, bool colorWoodFires)
        {
            // A blank colour or effect leaves the current value alone, but speed and the wood-fire
            // flag are always written. Speed is clamped to the range the config accepts, so 5
            // becomes 3. The null checks let this run before Awake has bound the entries.
            if (!string.IsNullOrWhiteSpace(color) && FlameColor != null)
                FlameColor.Value = color.Trim();
            if (!string.IsNullOrWhiteSpace(effect) && FlameEffect != null)
                FlameEffect.Value = effect.Trim();
            if (FlameSpeed != null)
                FlameSpeed.Value = Mathf.Clamp(speed, 0.2f, 3f);
            if (ColorWoodFires != null)
                ColorWoodFires.Value = colorWoodFires;

            // Saving makes the theme persist. Instance is null before Awake, and then nothing is
            // saved.
            FireColorizer.ApplyAll(Fires);
            Instance?.Config.Save();
        }

        private void Update()
        {
            Fires.RemoveAll(f => f == null);
            Containers.RemoveAll(c => c == null);

            // Each stage has its own try block, so a failure in the hotkey or the animation cannot
            // stop the refuel timer below. These exceptions are logged only when DebugLog is on.
            try
            {
                CheckColorHotkey();
            }
            catch (Exception e)
            {
                if (DebugLog.Value)
                    Logger.LogWarning(e);
            }

            // Animated flame rainbow runs even when Enabled is false
            try
            {
                FireColorizer.TickAnimated(Fires, Time.unscaledDeltaTime);
            }
            catch (Exception e)
            {
                if (DebugLog.Value)
                    Logger.LogWarning(e);
            }

            if (!Enabled.Value)
                return;
            // Uses scaled game time, so the countdown slows with the game's time scale, while the
            // animation above uses unscaled time. The timer is reset before Tick, so a pass that
            // throws still waits a full interval before the next try.
            _timer += Time.deltaTime;
            if (_timer < CheckSeconds.Value)
                return;
            _timer = 0f;
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                if (DebugLog.Value || !_errorLogged)
                    Logger.LogError(e);
                _errorLogged = true;
            }
        }

        private void CheckColorHotkey()
        {
            // The hotkey does nothing when unbound, with no local player, or while chat, console,
            // menu, text input or the map is open.
            if (CycleColorKey == null || CycleColorKey.Value.MainKey == KeyCode.None)
                return;
            if (Player.m_localPlayer == null)
                return;
            if (Chat.instance != null && Chat.instance.HasFocus())
                return;
            if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen())
                return;
            if (!CycleColorKey.Value.IsDown())
                return;

            // The chosen preset goes into both config entries and is saved, so it survives a
            // restart. The on-screen message shows the colour name tinted in the current label
            // colour.
            FireColorizer.CycleHotkeyPreset(out var color, out var effect);
            FlameColor.Value = color;
            FlameEffect.Value = effect;
            FireColorizer.ApplyAll(Fires);
            Config.Save();

            if (MessageHud.instance != null)
            {
                var hex = FireColorizer.CurrentLabelHex();
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"AutoTorch flame: <color=#{hex}>{FireColorizer.CurrentColorLabel()}</color>", 0, null, false, true);
            }
        }

        /// <summary>
        /// A chest counts as writable only when this client owns it, nobody has it open, it has an
        /// inventory, and its last loaded revision equals the network object's current data
        /// revision. The revision check means items are removed only from an inventory that matches
        /// the latest synced data.
        /// </summary>
        private static bool CanWrite(Container c)
        {
            if (!c.IsOwner() || c.IsInUse() || c.GetInventory() == null)
                return false;
            ZNetView nview = ContainerNView(c);
            return nview != null && nview.IsValid() && ContainerLastRevision(c) == nview.GetZDO().DataRevision;
        }

        /// <summary>
        /// Matches the fuel against the NeverUse set by three names: the game object name, the
        /// localized display name and the raw name token. For example, the entry " coal " trims to
        /// "coal" and, since matching ignores case, blocks a fuel whose localized name is Coal. An
        /// empty or all-comma setting gives an empty set, so nothing is blocked.
        /// </summary>
        private bool Blocked(ItemDrop fuel)
        {
            if (NeverUse.Value != _neverRaw)
            {
                _neverRaw = NeverUse.Value;
                _never = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in (_neverRaw ?? "").Split(','))
                {
                    if (entry.Trim().Length > 0)
                        _never.Add(entry.Trim());
                }
            }
            if (_never.Count == 0)
                return false;

            string name = fuel.m_itemData.m_shared.m_name;
            string local = Localization.instance != null ? Localization.instance.Localize(name) : name;
            return _never.Contains(fuel.gameObject.name) || _never.Contains(local) || _never.Contains(name);
        }

        private void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            // With RefuelOnlyAtNight on, daytime passes do nothing unless AlwaysLitNoFuel is also
            // on.
            if (OnlyAtNight.Value && !AlwaysLit.Value && !EnvMan.IsNight())
                return;

            long playerId = player.GetPlayerID();
            float radiusSq = Radius.Value * Radius.Value;

            // Only fires whose network object this client owns are changed. Fires with infinite
            // fuel, no refill or no fuel item are skipped.
            foreach (Fireplace fp in Fires)
            {
                ZNetView nview = FireNView(fp);
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                    continue;
                if (fp.m_infiniteFuel || !fp.m_canRefill || fp.m_fuelItem == null)
                    continue;

                // Stored fuel is a float and is rounded up before subtracting. A fire with max 6
                // holding 4.2 counts as 5 and gets 1 unit, so a fire is refilled only when a whole
                // unit fits.
                int missing = (int)fp.m_maxFuel - Mathf.CeilToInt(nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
                if (missing <= 0)
                    continue;

                if (AlwaysLit.Value)
                {
                    // Sets fuel straight to maximum without touching any chest, so the wood and
                    // NeverUse filters below never apply in this mode.
                    fp.SetFuel(fp.m_maxFuel);
                    if (DebugLog.Value)
                        Logger.LogInfo($"{PluginName}: {fp.name} kept full (AlwaysLitNoFuel)");
                    continue;
                }

                string fuelName = fp.m_fuelItem.m_itemData.m_shared.m_name;
                // Wood fires are recognised by their fuel item's name token, and only that exact
                // token is skipped.
                if (!WoodFires.Value && fuelName == "$item_wood")
                    continue;

                if (Blocked(fp.m_fuelItem))
                    continue;

                Vector3 pos = fp.transform.position;
                _near.Clear();
                // Distance is compared as a squared length against the squared radius, which
                // avoids a square root. Chests that fail the access check, belong to a TombStone
                // or hold no more than KeepInChest of this fuel are left out.
                foreach (Container c in Containers)
                {
                    if ((c.transform.position - pos).sqrMagnitude > radiusSq || !CanWrite(c))
                        continue;
                    if (!ContainerCheckAccess(c, playerId))
                        continue;
                    if (c.GetComponentInParent<TombStone>() != null)
                        continue;
                    if (c.GetInventory().CountItems(fuelName, -1, true) <= KeepInChest.Value)
                        continue;
                    _near.Add(c);
                }
                if (_near.Count == 0)
                    continue;

                // Sorting by squared distance makes the nearest chests give fuel first.
                _near.Sort((a, b) => (a.transform.position - pos).sqrMagnitude
                    .CompareTo((b.transform.position - pos).sqrMagnitude));

                foreach (Container c in _near)
                {
                    if (missing <= 0)
                        break;
                    Inventory inv = c.GetInventory();
                    int count = inv.CountItems(fuelName, -1, true);
                    // Takes at most what the fire lacks and never goes below KeepInChest. For
                    // example, with 3 missing, 2 in the chest and keep 1, take is 1 and the loop
                    // moves on to the next chest for the rest.
                    int take = Math.Min(missing, count - KeepInChest.Value);
                    if (take <= 0)
                        continue;

                    inv.RemoveItem(fuelName, take, -1, true);
                    // The amount removed is measured by recounting rather than trusting take, so
                    // the fire only receives fuel the chest really lost.
                    int taken = count - inv.CountItems(fuelName, -1, true);
                    // Add fuel one unit at a time.
                    for (int i = 0; i < taken; i++)
                        nview.InvokeRPC("RPC_AddFuel");
                    // missing drops by what was taken, so the check at the top of the loop stops
                    // once the fire is full.
                    missing -= taken;

                    if (DebugLog.Value && taken > 0)
                        Logger.LogInfo($"{PluginName}: {taken}x {fuelName} from {c.name} -> {fp.name}");
                }
            }
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class Fireplace_Awake_Patch
    {
        /// <summary>
        /// Registers and colours a fireplace only when its network view has a ZDO.
        /// </summary>
        private static void Postfix(Fireplace __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null)
            {
                AutoTorchPlugin.Fires.Add(__instance);
                FireColorizer.Apply(__instance, true);
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class Container_Awake_Patch
    {
        /// <summary>
        /// Registers a chest only when its network view has a ZDO.
        /// </summary>
        private static void Postfix(Container __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() != null)
                AutoTorchPlugin.Containers.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
    internal static class Fireplace_GetHoverText_Patch
    {
        /// <summary>
        /// Appends the hotkey and the current colour name to the fire's tooltip. Nothing is added
        /// to an empty tooltip, when the hint is turned off or the key is unbound, or for wood
        /// fires unless ColorWoodFires is on.
        /// </summary>
        private static void Postfix(Fireplace __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result))
                return;
            if (AutoTorchPlugin.ShowColorHintInHover == null || !AutoTorchPlugin.ShowColorHintInHover.Value)
                return;
            if (AutoTorchPlugin.CycleColorKey == null || AutoTorchPlugin.CycleColorKey.Value.MainKey == KeyCode.None)
                return;
            if (FireColorizer.IsWoodFire(__instance) && (AutoTorchPlugin.ColorWoodFires == null || !AutoTorchPlugin.ColorWoodFires.Value))
                return;

            var hex = FireColorizer.CurrentLabelHex();
            var label = FireColorizer.CurrentColorLabel();
            __result += $"\n[<color=yellow><b>{AutoTorchPlugin.CycleColorKey.Value}</b></color>] Flame color: <color=#{hex}>{label}</color>";
        }
    }
}
