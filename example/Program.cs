/*
 * The host's part: loads the plug-in as BepInEx does, then runs one command a line from standard
 * input, building fires and chests as the game's prefabs come and running frames as Unity does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenlaBex.AutoTorch;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// Wait splits its time into frames this long and rounds to the nearest count. "wait 1" runs 10
    /// frames, while "wait 0.04" runs none, since 0.4 rounds to 0.
    /// </summary>
    public const float FrameSeconds = 0.1f;
    private const string Usage = "fire NAME FUELITEM MAXFUEL X Z | chest X Z ITEM COUNT | wait SECONDS | key KEYCODE | hover N"
        + " | set SECTION KEY VALUE | theme COLOR EFFECT SPEED WOOD | night true|false | destroy fire|chest N | show | quit";
    /// <summary>
    /// Item prefabs by name, so a fire's fuel and a chest's stock with the same name share one
    /// prefab and one token.
    /// </summary>
    private static readonly Dictionary<string, ItemDrop> s_items = new Dictionary<string, ItemDrop>();
    /// <summary>
    /// The fires and chests made here, by number; destroyed ones keep their place.
    /// </summary>
    public static readonly List<Fireplace> Fires = new List<Fireplace>();
    /// <summary>
    /// Chests are numbered the same way as Fires: by index, with destroyed ones keeping their
    /// place.
    /// </summary>
    public static readonly List<Container> Chests = new List<Container>();
    public static AutoTorchPlugin Plugin { get; private set; }

    public static void Main()
    {
        Load();
        // Reading stops at the end of input or at a line that is quit once trimmed. A blank line
        // splits into no words, so it only prints the usage.
        for (string line; (line = System.Console.ReadLine()) != null && line.Trim() != "quit";)
            Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Creates the plug-in on a game object, which wakes it, and the local player.
    /// </summary>
    public static void Load()
    {
        // The plug-in wakes inside AddComponent, before the player and message HUD below exist.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<AutoTorchPlugin>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        MessageHud.instance = new MessageHud();
    }

    private static void Run(string[] w)
    {
        // Any exception from a command prints the usage line and reading goes on. This includes a
        // missing word, a bad number, an index out of range or an error raised during the frames
        // the command runs.
        try
        {
            switch (w[0])
            {
                case "fire": Fire(w[1], w[2], Number(w[3]), Number(w[4]), Number(w[5])); break;
                case "chest": Chest(Number(w[1]), Number(w[2]), w[3], int.Parse(w[4])); break;
                case "wait": Wait(Number(w[1])); break;
                case "key": Press(Enum.Parse<KeyCode>(w[1], true)); break;
                case "hover": System.Console.WriteLine(Fires[int.Parse(w[1])].GetHoverText()); break;
                // The value is every word after the key, joined by single spaces. It changes the
                // entry and raises its event, but does not rewrite the config file.
                case "set": Plugin.Config[w[1], w[2]].SetSerializedValue(string.Join(" ", w.Skip(3))); break;
                case "theme": AutoTorchPlugin.SetTheme(w[1], w[2], Number(w[3]), bool.Parse(w[4])); break;
                case "night": EnvMan.s_night = bool.Parse(w[1]); break;
                case "destroy":
                    // The object stays in its list so later numbers still hold. Show skips it
                    // because it then compares equal to null.
                    UnityEngine.Object.Destroy((w[1] == "fire" ? Fires[int.Parse(w[2])]
                        : w[1] == "chest" ? (Component)Chests[int.Parse(w[2])] : throw new FormatException()).gameObject);
                    break;
                case "show": Show(); break;
                default: throw new FormatException();
            }
        }
        catch (Exception)
        {
            System.Console.WriteLine("usage: " + Usage);
        }
    }

    /// <summary>
    /// Invariant culture, so "2.5" parses the same whatever the machine's locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds an empty fire as the game's prefab comes: a network view, a light and a flame
    /// child in warm colours of their own, then the Fireplace, all woken together.
    /// </summary>
    public static Fireplace Fire(string name, string fuelItem, float maxFuel, float x, float z)
    {
        var go = new GameObject(name);
        // The object is kept inactive so nothing wakes as it is added. SetActive(true) then wakes
        // the view first and the Fireplace after it, once its fuel item and maximum are set.
        go.SetActive(false);
        go.transform.position = new Vector3(x, 0f, z);
        go.AddComponent<ZNetView>();
        Child(go, "light").AddComponent<Light>().color = new Color(1f, 0.6f, 0.25f);
        Child(go, "flame").AddComponent<Renderer>().material.color = new Color(1f, 0.45f, 0.1f);
        Fireplace fire = go.AddComponent<Fireplace>();
        fire.m_fuelItem = Item(fuelItem);
        fire.m_maxFuel = maxFuel;
        go.SetActive(true);
        Fires.Add(fire);
        return fire;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    public static Container Chest(float x, float z, string item, int count)
    {
        // Counted before the add, so the number in the name is the chest's index.
        var go = new GameObject("chest " + Chests.Count);
        go.transform.position = new Vector3(x, 0f, z);
        go.AddComponent<ZNetView>();
        Container chest = go.AddComponent<Container>();
        // The object is active, so the Container has already woken and made its inventory. For
        // example, "chest 0 0 Resin 5" stores 5 under $item_resin.
        chest.GetInventory().m_items[Item(item).m_itemData.m_shared.m_name] = count;
        Chests.Add(chest);
        return chest;
    }

    /// <summary>
    /// The item prefab of that name, made once: Resin has the token $item_resin.
    /// </summary>
    private static ItemDrop Item(string name)
    {
        if (!s_items.TryGetValue(name, out ItemDrop item))
        {
            item = s_items[name] = new GameObject(name).AddComponent<ItemDrop>();
            // Lower-cased, so Wood and wood both give $item_wood, the token the colorizer treats
            // as a wood fire.
            item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        }
        return item;
    }

    public static void Wait(float seconds)
    {
        for (int frame = (int)Math.Round(seconds / FrameSeconds); frame > 0; frame--)
            MonoBehaviour.RunFrame(FrameSeconds);
    }

    public static void Press(KeyCode key)
    {
        // The key counts as down only for the one frame run here, because each frame clears
        // pressed keys after the Updates.
        Input.Press(key);
        Wait(FrameSeconds);
    }

    /// <summary>
    /// Reads the fuel float straight from the fire's ZDO, giving 0 when it was never set.
    /// </summary>
    public static float Fuel(Fireplace fire) => fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    /// <summary>
    /// The first light on the fire or under it; for fires built here that is the light child.
    /// </summary>
    public static Color LightColor(Fireplace fire) => fire.GetComponentsInChildren<Light>()[0].color;
    public static Color FlameColor(Fireplace fire) => fire.GetComponentsInChildren<Renderer>()[0].material.color;

    private static void Show()
    {
        // Destroyed fires compare equal to null and are skipped, and IndexOf still gives each
        // remaining fire its original number.
        foreach (Fireplace f in Fires.Where(f => f != null))
            System.Console.WriteLine($"fire {Fires.IndexOf(f)} {f.name}: fuel {Fuel(f)}/{f.m_maxFuel}, light {LightColor(f)}, flame {FlameColor(f)}");
        foreach (Container c in Chests.Where(c => c != null))
            System.Console.WriteLine($"chest {Chests.IndexOf(c)}: " + string.Join(", ", c.GetInventory().m_items.Select(i => $"{i.Value} {i.Key}")));
    }
}
