using System;
using System.Collections.Generic;

namespace SeaDragon.Core
{
    /// <summary>
    /// Вещи надгробия (ZDOVars.s_items) в том виде, в каком их пишет Inventory.Save:
    /// int version; int count; then per item: string prefab; int stack; float durability;
    /// int gridX; int gridY; bool equipped; int quality; int variant; long crafterId;
    /// string crafterName; int customCount, then customCount pairs of string key, string value;
    /// int worldLevel; bool pickedUp.
    /// </summary>
    public static class InventoryPackage
    {
        /// <summary>The Event Rewards mark in an item's custom data, the same key Loss counts.</summary>
        public const string RewardKey = "elralix.EventRewards.id";

        /// <summary>Durability is not kept in SeizedItem, so Write puts this.</summary>
        public const float Durability = 100f;

        /// <summary>
        /// Never null. On empty, cut or odd data the defect says so, and the items read before it
        /// are returned.
        /// </summary>
        public static List<SeizedItem> Parse(byte[] data, out string defect)
        {
            List<SeizedItem> items = new List<SeizedItem>();
            defect = null;
            if (data == null || data.Length == 0) { defect = "данных инвентаря нет"; return items; }
            ZPackage pkg = new ZPackage(data);
            int count = -1;
            try
            {
                pkg.ReadInt(); // version
                count = pkg.ReadInt();
                if (count < 0) { defect = "в данных инвентаря число предметов " + count; return items; }
                for (int i = 0; i < count; i++)
                {
                    SeizedItem item = new SeizedItem();
                    item.Prefab = pkg.ReadString();
                    item.PrefabHash = item.Prefab.GetStableHashCode();
                    item.Stack = pkg.ReadInt();
                    pkg.ReadSingle(); // durability
                    item.X = pkg.ReadInt();
                    item.Y = pkg.ReadInt();
                    item.Equipped = pkg.ReadBool();
                    item.Quality = pkg.ReadInt();
                    item.Variant = pkg.ReadInt();
                    item.CrafterId = pkg.ReadLong();
                    item.CrafterName = pkg.ReadString();
                    item.CustomCount = pkg.ReadInt();
                    for (int k = 0; k < item.CustomCount; k++)
                    {
                        string key = pkg.ReadString();
                        string value = pkg.ReadString();
                        if (key == RewardKey) item.RewardId = value;
                    }
                    pkg.ReadInt(); // world level
                    pkg.ReadBool(); // picked up
                    items.Add(item);
                }
            }
            catch (Exception)
            {
                defect = count < 0
                    ? "данные инвентаря оборваны до числа предметов"
                    : "данные инвентаря оборваны: прочитано предметов " + items.Count + " из " + count;
            }
            return items;
        }

        public static byte[] Write(List<SeizedItem> items, int version)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(items.Count);
            foreach (SeizedItem item in items)
            {
                pkg.Write(item.Prefab);
                pkg.Write(item.Stack);
                pkg.Write(Durability);
                pkg.Write(item.X);
                pkg.Write(item.Y);
                pkg.Write(item.Equipped);
                pkg.Write(item.Quality);
                pkg.Write(item.Variant);
                pkg.Write(item.CrafterId);
                pkg.Write(item.CrafterName);
                // The reward mark is the only custom pair SeizedItem keeps.
                bool reward = !string.IsNullOrEmpty(item.RewardId);
                pkg.Write(reward ? 1 : 0);
                if (reward) { pkg.Write(RewardKey); pkg.Write(item.RewardId); }
                pkg.Write(0); // world level
                pkg.Write(false); // picked up
            }
            return pkg.GetArray();
        }
    }
}
