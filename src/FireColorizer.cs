/*
 * Tints the lights and flames under each tracked fire from the Visual config entries. Unknown
 * colour names count as Vanilla and unknown effects as Solid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RenlaBex.AutoTorch
{
    /// <summary>
    /// Flame colours and effects, and the names the hotkey and the hover hint show for them.
    /// </summary>
    internal static class FireColorizer
    {
        /// <summary>
        /// The presets in hotkey order. Vanilla keeps each part's own colour; its label is orange.
        /// </summary>
        private static readonly string[] Names =
            { "Vanilla", "Cyan", "Gold", "Green", "Purple", "Red", "Blue", "Orange", "Pink", "White" };
        private static readonly Color[] Colors =
        {
            new Color(1f, 0.62f, 0.25f), new Color(0.1f, 0.9f, 1f), new Color(1f, 0.8f, 0.2f), new Color(0.2f, 1f, 0.3f),
            new Color(0.7f, 0.3f, 1f), new Color(1f, 0.15f, 0.1f), new Color(0.2f, 0.4f, 1f), new Color(1f, 0.5f, 0.1f),
            new Color(1f, 0.45f, 0.8f), new Color(1f, 1f, 1f)
        };
        private static readonly string[] Effects = { "Solid", "Pulse", "Rainbow", "Aurora" };
        private static readonly Color[] AuroraColors =
            { new Color(0.2f, 1f, 0.5f), new Color(0.1f, 0.8f, 0.9f), new Color(0.6f, 0.3f, 1f) };
        /// <summary>
        /// Each light's and flame's own colour, and frame seconds scaled by FlameSpeed.
        /// </summary>
        private static readonly Dictionary<Component, Color> _own = new Dictionary<Component, Color>();
        private static float _clock;

        public static void ApplyAll(List<Fireplace> fires)
        {
            foreach (Fireplace fp in fires)
            {
                if (fp != null)
                    Apply(fp, false);
            }
        }

        /// <summary>
        /// Colours the lights and flames under the fire, first recording their own colours, and
        /// forgetting destroyed parts', when the fire is first seen. A wood fire keeps its own
        /// unless ColorWoodFires is on.
        /// </summary>
        public static void Apply(Fireplace fp, bool firstSeen)
        {
            if (firstSeen)
                new List<Component>(_own.Keys).FindAll(k => k == null).ForEach(k => _own.Remove(k));
            bool tint = !IsWoodFire(fp) || AutoTorchPlugin.ColorWoodFires.Value;
            foreach (Light light in fp.GetComponentsInChildren<Light>())
                light.color = Pick(light, light.color, firstSeen, tint);
            foreach (Renderer flame in fp.GetComponentsInChildren<Renderer>())
                flame.material.color = Pick(flame, flame.material.color, firstSeen, tint);
        }

        public static void TickAnimated(List<Fireplace> fires, float deltaTime)
        {
            if (CurrentEffect() == "Solid")
                return;
            _clock += deltaTime * AutoTorchPlugin.FlameSpeed.Value;
            ApplyAll(fires);
        }

        /// <summary>
        /// The ten colours as Solid, then Rainbow, then Aurora; from anything else, the first.
        /// </summary>
        public static void CycleHotkeyPreset(out string color, out string effect)
        {
            string current = CurrentEffect();
            int step = current == "Rainbow" ? Names.Length : current == "Aurora" ? Names.Length + 1
                : current == "Solid" ? PresetIndex(AutoTorchPlugin.FlameColor.Value) : -1;
            int next = (step + 1) % (Names.Length + 2);
            color = next < Names.Length ? Names[next] : Names[0];
            effect = next < Names.Length ? "Solid" : next == Names.Length ? "Rainbow" : "Aurora";
        }

        /// <summary>
        /// Rainbow or Aurora, else the colour's name, marked when it pulses.
        /// </summary>
        public static string CurrentColorLabel()
        {
            string effect = CurrentEffect();
            if (effect == "Rainbow" || effect == "Aurora")
                return effect;
            string color = AutoTorchPlugin.FlameColor.Value;
            string name = TryParseHex(color, out _) ? color : Names[Math.Max(PresetIndex(color), 0)];
            return effect == "Pulse" ? name + " (Pulse)" : name;
        }

        /// <summary>
        /// The colour shown now as RRGGBB.
        /// </summary>
        public static string CurrentLabelHex()
        {
            Color c = Shade(Colors[0]);
            return $"{(int)(c.r * 255f + 0.5f):X2}{(int)(c.g * 255f + 0.5f):X2}{(int)(c.b * 255f + 0.5f):X2}";
        }

        /// <summary>
        /// As in Tick: the fuel's name token is $item_wood.
        /// </summary>
        public static bool IsWoodFire(Fireplace fp) =>
            fp.m_fuelItem != null && fp.m_fuelItem.m_itemData.m_shared.m_name == "$item_wood";

        private static Color Pick(Component part, Color current, bool firstSeen, bool tint)
        {
            if (firstSeen)
                _own[part] = current;
            return tint ? Shade(_own[part]) : _own[part];
        }

        private static Color Shade(Color own)
        {
            switch (CurrentEffect())
            {
                case "Pulse":
                    return Color.Lerp(Color.black, BaseColor(own), 0.65f + 0.35f * Mathf.Sin(_clock * 3f));
                case "Rainbow":
                    return new Color(Wave(_clock), Wave(_clock + 2.1f), Wave(_clock + 4.2f));
                case "Aurora":
                    float at = _clock * 0.5f % AuroraColors.Length;
                    int from = (int)at;
                    return Color.Lerp(AuroraColors[from], AuroraColors[(from + 1) % AuroraColors.Length], at - from);
                default:
                    return BaseColor(own);
            }
        }

        private static float Wave(float at) => 0.5f + 0.5f * Mathf.Sin(at);

        private static Color BaseColor(Color own)
        {
            string color = AutoTorchPlugin.FlameColor.Value;
            if (TryParseHex(color, out Color hex))
                return hex;
            int preset = PresetIndex(color);
            return preset > 0 ? Colors[preset] : own;
        }

        private static bool TryParseHex(string text, out Color color)
        {
            int rgb = 0;
            bool parsed = text.Length == 7 && text[0] == '#'
                && int.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
            color = new Color((rgb >> 16) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
            return parsed;
        }

        /// <summary>
        /// Ignores case and reads CyberCyan as Cyan; -1 when no preset matches.
        /// </summary>
        private static int PresetIndex(string color)
        {
            if (string.Equals(color, "CyberCyan", StringComparison.OrdinalIgnoreCase))
                color = "Cyan";
            return Array.FindIndex(Names, n => string.Equals(n, color, StringComparison.OrdinalIgnoreCase));
        }

        private static string CurrentEffect() =>
            Array.Find(Effects, e => string.Equals(e, AutoTorchPlugin.FlameEffect.Value, StringComparison.OrdinalIgnoreCase)) ?? "Solid";
    }
}
