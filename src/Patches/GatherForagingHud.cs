/*
 * Lazily creates a single persistent GameObject carrying GatherForagingHudBehaviour and forwards
 * Show, Hide and progress calls to it. Show, SetProgress and Preload create it on demand, while
 * Hide never does.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BeastRunes.Patches
{
    internal static class GatherForagingHud
    {
        private static GatherForagingHudBehaviour _behaviour;

        public static void Show()
        {
            EnsureCreated();
            if (_behaviour != null)
                _behaviour.Show();
        }

        public static void Hide()
        {
            if (_behaviour != null)
                _behaviour.Hide();
        }

        public static void SetProgress(float progress)
        {
            EnsureCreated();
            if (_behaviour != null)
                _behaviour.SetProgress(progress);
        }

        public static void Preload()
        {
            EnsureCreated();
        }

        private static void EnsureCreated()
        {
            if (_behaviour != null)
                return;

            GameObject go = new GameObject("BeastRunes_GatherForagingHud");
            // The object survives scene loads so one instance serves every later session. If Unity
            // destroys it anyway, the null check in EnsureCreated recreates it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _behaviour = go.AddComponent<GatherForagingHudBehaviour>();
        }
    }
}
