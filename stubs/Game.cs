/*
 * Stand-in for the game's own classes, which cannot be had here: plain classes with the fields and
 * methods the plug-in reads, and what the host needs to build a scene. Private members stay
 * private, as the plug-in reaches them through AccessTools.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owned here when its owner is this client's session id.
/// </summary>
public class ZDO
{
    public static readonly long s_localSessionID = 1;
    public long m_owner = s_localSessionID;
    public uint DataRevision;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public float GetFloat(int hash, float defaultValue) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetHashCode();
}

/// <summary>
/// Makes its ZDO when it wakes; its RPCs run on this client.
/// </summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long>> m_rpcs = new Dictionary<string, Action<long>>();

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.m_owner == ZDO.s_localSessionID;
    public ZDO GetZDO() => m_zdo;
    public void Register(string name, Action<long> method) => m_rpcs[name] = method;
    public void InvokeRPC(string method) => m_rpcs[method](ZDO.s_localSessionID);
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel, m_canRefill = true;
    public ItemDrop m_fuelItem;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private float Fuel => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    public string GetHoverText() => $"{name} ( {Fuel}/{m_maxFuel} )";
    private void RPC_AddFuel(long sender) => SetFuel(Fuel + 1f);
}

/// <summary>
/// Only m_privateTo may open the chest, or anyone when it is 0.
/// </summary>
public class Container : MonoBehaviour
{
    public long m_privateTo;
    public bool m_inUse;
    private ZNetView m_nview;
    private uint m_lastRevision;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public bool IsOwner() => m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    public Inventory GetInventory() => m_inventory;
    private bool CheckAccess(long playerID) => m_privateTo == 0 || m_privateTo == playerID;
}

public class Inventory
{
    public readonly Dictionary<string, int> m_items = new Dictionary<string, int>();

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_items.TryGetValue(name, out int count) ? count : 0;

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true) =>
        m_items[name] = Math.Max(0, CountItems(name) - amount);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public long GetPlayerID() => 1;
}

public class TombStone : MonoBehaviour
{
}

public class Chat
{
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() => m_focused;
}

/// <summary>
/// Open while its flag is set, as are the menu, text input and map.
/// </summary>
public static class Console
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Menu
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class TextInput
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Minimap
{
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public static class EnvMan
{
    public static bool s_night;
    public static bool IsNight() => s_night;
}

public class MessageHud
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft
    }

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool queue, bool notify) =>
        System.Console.WriteLine($"{type}: {text}");
}

/// <summary>
/// Turns item tokens into words: $item_resin reads Resin.
/// </summary>
public class Localization
{
    public static Localization instance = new Localization();

    public string Localize(string text) => text.StartsWith("$item_") ? char.ToUpperInvariant(text[6]) + text.Substring(7) : text;
}
