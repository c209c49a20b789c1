// Stand-in for the host-side mod library (Jotunn), which is not served here: translations,
// the vanilla-prefabs event, custom items and the network-compatibility attribute.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Extensions { internal static class Unused { } }
namespace Jotunn.Configs { internal static class Unused { } }

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _texts = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(string language, string key, string text)
        {
            if (!_texts.TryGetValue(language, out Dictionary<string, string> map)) _texts[language] = map = new Dictionary<string, string>();
            map[key] = text;
        }
        public string TryTranslate(string language, string key) =>
            _texts.TryGetValue(language, out Dictionary<string, string> map) && map.TryGetValue(key, out string text) ? text : null;
    }

    // An item made as a copy of a vanilla item prefab.
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomItem(string name, string basePrefabName)
        {
            GameObject source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(basePrefabName) : null;
            if (source == null) return;
            ItemPrefab = UnityEngine.Object.Instantiate(source);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null) { ItemDrop.m_itemData = ItemDrop.m_itemData.Clone(); ItemDrop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_icons = ItemDrop.m_itemData.m_shared.m_icons }; }
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static readonly LocalizationManager Instance = new LocalizationManager();
        private readonly Entities.CustomLocalization _localization = new Entities.CustomLocalization();
        public Entities.CustomLocalization GetLocalization() => _localization;
    }

    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;
        // The host raises this once the game's prefabs exist.
        public static void RaiseVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }
    }

    public class ItemManager
    {
        public static readonly ItemManager Instance = new ItemManager();
        private readonly Dictionary<string, Entities.CustomItem> _items = new Dictionary<string, Entities.CustomItem>();
        public bool AddItem(Entities.CustomItem item)
        {
            if (item?.ItemPrefab == null || _items.ContainsKey(item.ItemPrefab.name)) return false;
            _items[item.ItemPrefab.name] = item;
            ObjectDB.instance?.m_items.Add(item.ItemPrefab);
            return true;
        }
    }
}

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
