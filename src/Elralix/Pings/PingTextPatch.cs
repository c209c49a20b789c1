/*
 * On clients with graphics, patches the game method that adds in-world chat text, so a ping's
 * label shows the text sent with it. The distance token in that text is replaced by the local
 * player's flat distance to the ping. The prefix saves the incoming text of ping calls. The
 * postfix runs after the game has created the world text, finds that sender's entry and rewrites
 * its text.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Elralix.Pings
{
    /// <summary>
    /// Текст пинга серверного канала вместо подписи «PING»; марка расстояния заменяется
    /// расстоянием от локального игрока до точки пинга.
    /// </summary>
    public static class PingTextPatch
    {
        public const string HarmonyId = "elralix.Pings.text";
        public static ManualLogSource Log;
        static bool _failLogged;

        public static void Ensure()
        {
            try
            {
                // Headless processes show no world text, so nothing is patched there.
                if (Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
                // An existing patch under this id stops a second one, so repeated calls do nothing
                // more.
                if (Harmony.HasAnyPatches(HarmonyId)) return;
                MethodInfo target = AccessTools.Method(typeof(Chat), "AddInworldText");
                if (target == null)
                {
                    Error("Каналы пингов: метода Chat.AddInworldText нет в игре — у пингов сервера останется подпись PING.");
                    return;
                }
                new Harmony(HarmonyId).Patch(target,
                    prefix: new HarmonyMethod(typeof(PingTextPatch), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(PingTextPatch), nameof(Postfix)));
            }
            catch (Exception e) { Error("Каналы пингов: патч текста пинга не применён (останется PING): " + e); }
        }

        static void Prefix(Talker.Type type, string text, out string __state)
            => __state = type == Talker.Type.Ping ? text : null;

        static void Postfix(Chat __instance, long senderID, Vector3 position, Talker.Type type, string __state)
        {
            if (type != Talker.Type.Ping || string.IsNullOrWhiteSpace(__state)) return;
            try
            {
                Player local = Player.m_localPlayer;
                // With no local player the distance is NaN, so Expand removes the token together
                // with its part.
                double metres = local != null ? Utils.DistanceXZ(local.transform.position, position) : double.NaN;
                string text = PingChannels.Expand(__state, metres);
                if (text == "") return;
                foreach (Chat.WorldTextInstance w in __instance.WorldTexts)
                {
                    // Only the first world text of this sender is rewritten, and the visible mesh
                    // keeps the "name: text" form.
                    if (w.m_talkerID != senderID) continue;
                    w.m_text = text;
                    if (w.m_textMeshField != null) w.m_textMeshField.text = w.m_name + ": " + text;
                    return;
                }
            }
            catch (Exception e) { if (!_failLogged) { _failLogged = true; Error("Каналы пингов: текст пинга не показан (дальше такие ошибки не пишутся): " + e); } }
        }

        static void Error(string text)
        {
            if (Log != null) Log.LogError(text);
            else Debug.LogError(text);
        }
    }
}
