// Stand-in for the host-side mod library (Jotunn), which is not served here: translations,
// the vanilla-prefabs event, custom items and the network-compatibility attribute.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        // Only read as the id in a dependency attribute.
        public const string ModGuid = "host.modlibrary";
    }
}

// Named only in using lines.
namespace Jotunn.Extensions { internal static class Unused { } }
namespace Jotunn.Configs { internal static class Unused { } }

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { Level = level; Strictness = strictness; }
    }
}

namespace Jotunn.Entities
{
    // Stores translations per language and key; a later text for the same key replaces the earlier.
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _texts = new Dictionary<string, Dictionary<string, string>>();
        public void AddTranslation(string language, string key, string text)
        {
            if (!_texts.TryGetValue(language, out Dictionary<string, string> map)) _texts[language] = map = new Dictionary<string, string>();
            map[key] = text;
        }
    }

    // An item made as a copy of a vanilla item prefab found in the game's item database.
    // ItemPrefab and ItemDrop stay null when the base prefab is not there.
    public class CustomItem
    {
        private static readonly MethodInfo ShallowCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName)
        {
            GameObject source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(basePrefabName) : null;
            if (source == null) return;
            ItemPrefab = UnityEngine.Object.Instantiate(source);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null && ItemDrop.m_itemData != null)
            {
                // The copy gets its own item data and shared data (all fields copied), so edits
                // to the copy never reach the base prefab.
                ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
                if (ItemDrop.m_itemData.m_shared != null)
                    ItemDrop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)ShallowCopy.Invoke(ItemDrop.m_itemData.m_shared, null);
            }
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

    // Keeps added items by prefab name and puts each into the game's item database if one exists.
    public class ItemManager
    {
        public static readonly ItemManager Instance = new ItemManager();
        private readonly Dictionary<string, Entities.CustomItem> _items = new Dictionary<string, Entities.CustomItem>();
        public bool AddItem(Entities.CustomItem item)
        {
            if (item?.ItemPrefab == null || _items.ContainsKey(item.ItemPrefab.name)) return false;
            _items[item.ItemPrefab.name] = item;
            if (ObjectDB.instance != null && !ObjectDB.instance.m_items.Contains(item.ItemPrefab))
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
            return true;
        }
    }
}

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
