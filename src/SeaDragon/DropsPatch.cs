/*
 * Before a drop list is generated, this replaces the drop table of this mod's dragons. A dragon
 * tagged Revenge gets the table parsed from DragonConfig.Drops, and any other dragon gets an empty
 * list. The parsed table is cached together with the setting text it came from, and it is rebuilt
 * only when that text changes. On any exception the drops are set to empty, so a failure means no
 * loot rather than a broken game.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SeaDragon.Core;
using UnityEngine;

namespace SeaDragon
{
    // Добыча дракона: только в режиме мести — по настройке Drops, иначе пусто.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    static class DropsPatch
    {
        /// <summary>
        /// _text starts as null while the setting is read through ?? "", so the first call always
        /// parses.
        /// </summary>
        static List<CharacterDrop.Drop> _drops = new List<CharacterDrop.Drop>();
        static string _text;

        // ошибка в моде не ломает игру: при сбое добычи просто нет
        static void Prefix(CharacterDrop __instance)
        {
            try
            {
                Character who = __instance.GetComponent<Character>();
                if (who == null || who.m_group != Prefab.Group) { return; }
                DragonTag tag = DragonTag.Of(who);
                // A missing tag counts as not Revenge, so that dragon drops nothing.
                __instance.m_drops = tag != null && tag.Mode == DragonMode.Revenge
                    ? Current() : new List<CharacterDrop.Drop>();
            }
            catch (Exception e)
            {
                __instance.m_drops = new List<CharacterDrop.Drop>();
                Plugin.Log.LogError("Морской дракон: добыча: " + e);
            }
        }

        /// <summary>Текущая таблица; при изменении настройки — пересобирается.</summary>
        static List<CharacterDrop.Drop> Current()
        {
            string text = DragonConfig.Drops.Value ?? "";
            // Matching text returns the same cached list instance for every dragon.
            if (text == _text) { return _drops; }

            List<string> errors = new List<string>();
            List<CharacterDrop.Drop> drops = new List<CharacterDrop.Drop>();
            // Problems are collected in errors instead of being thrown, so one bad entry never
            // drops the others.
            foreach (LootEntry entry in LootSpec.Parse(text, errors))
            {
                // If ObjectDB is not loaded yet, every entry is reported as missing. _text is
                // still updated below, so those entries stay out until the setting text changes.
                GameObject item = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(entry.Prefab) : null;
                if (item == null)
                {
                    errors.Add("«" + entry.Prefab + "»: такого предмета нет");
                    continue;
                }
                // For example, an entry with Min 1 and Max 3 becomes amountMin 1 and amountMax 4.
                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = entry.Min,
                    m_amountMax = entry.Max + 1,   // max exclusive, здесь запись «до» включительно
                    m_chance = entry.Chance,
                    m_levelMultiplier = false,     // не умножать на уровень
                    m_dontScale = true
                });
            }
            foreach (string problem in errors)
            {
                Plugin.Log.LogWarning("Морской дракон: [Dragon] Drops: " + problem + " — пропущено.");
            }
            // The cache is updated only after a full rebuild, so an exception partway through
            // leaves the previous table and text in place.
            _text = text;
            _drops = drops;
            return drops;
        }
    }
}
