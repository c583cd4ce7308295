using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeastRunes;
using UnityEngine;
using Xunit;

namespace BeastRunes.Tests
{
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<World>
    {
    }

    /// <summary>
    /// The start as the mod loader makes it: the config folder, the plug-in on a GameObject, then the
    /// game's part: HUD, camera, the vanilla prefabs in ObjectDB and ZNetScene, and a local player.
    /// </summary>
    public sealed class World
    {
        public static readonly List<string> Log = new List<string>();
        public readonly BeastRunesPlugin Plugin;
        public readonly Player Player;
        /// <summary>The log as it stood when the start was done.</summary>
        public readonly string[] StartLog;

        public World()
        {
            BepInEx.Logging.Logger.Logged += (level, line) => { lock (Log) Log.Add(line); };
            Debug.Logged += line => { lock (Log) Log.Add(line); };
            BepInEx.Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "beastrunes-" + Guid.NewGuid().ToString("N"))).FullName;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<BeastRunesPlugin>();

            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            GameObject[] scenePrefabs = { Prefab("forge", typeof(CraftingStation)), Prefab("blackforge", typeof(CraftingStation)), Prefab("sfx_build_cultivator") };
            Wake<ObjectDB>(db => db.m_items.AddRange(new[] { "Coins", "KnifeChitin", "KnifeSkollAndHati", "Stone", "BeltStrength", "TrophyGoblinKing", "Silver" }.Select(n => Prefab(n, typeof(ItemDrop)))));
            Wake<ZNetScene>(scene => scene.m_prefabs.AddRange(scenePrefabs));

            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = Player;
            lock (Log) StartLog = Log.ToArray();
        }

        /// <summary>Makes a scene object as the game loads one: fields first, then Awake.</summary>
        public static T Wake<T>(Action<T> setUp) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            setUp(component);
            go.SetActive(true);
            return component;
        }

        public static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        /// <summary>An item of the given kind, carried by the player unless said otherwise.</summary>
        public ItemDrop.ItemData Give(string prefab, Skills.SkillType skill, HitData.DamageTypes damages = default, bool carry = true)
        {
            var drop = Prefab(prefab, typeof(ItemDrop)).GetComponent<ItemDrop>();
            ItemDrop.ItemData item = drop.m_itemData;
            item.m_dropPrefab = drop.gameObject;
            item.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            item.m_shared.m_skillType = skill;
            item.m_shared.m_damages = damages;
            item.m_shared.m_attack.m_attackAnimation = "swing";
            item.m_shared.m_attack.m_attackStamina = 0f;
            if (carry) Player.GetInventory().AddItem(item);
            return item;
        }

        public static void Frame(float seconds = 0.05f)
        {
            EngineDriver.SetTime(Time.time + seconds);
            EngineDriver.RunFrame();
        }

        public static void Frames(float seconds, float step = 0.05f)
        {
            for (float t = 0f; t < seconds; t += step) Frame(step);
        }

        /// <summary>Presses the key for one frame, then releases it over the next.</summary>
        public static void Tap(KeyCode key)
        {
            EngineDriver.Press(key);
            Frame();
            EngineDriver.Release(key);
            Frame();
        }

        public static bool Logged(string text)
        {
            lock (Log) return Log.Any(l => l.Contains(text));
        }

        /// <summary>Empties the player's hands and bag and puts it back at the origin.</summary>
        public void ResetPlayer()
        {
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems().ToArray()) Player.GetInventory().RemoveItem(item);
            Player.UnequipItem(Player.GetCurrentWeapon());
            Player.transform.position = Vector3.zero;
            Player.SetMoveDir(Vector3.zero);
            Player.m_hovering = null;
            MessageHud.instance.m_messages.Clear();
            Frames(2.5f);
        }
    }
}
