// The start: does the mod loader's part and no more. It points the config folder at a folder of its
// own, creates the plug-in on a GameObject (the engine stand-in calls Awake), lets the game's
// stand-in wake its scene (ObjectDB, then ZNetScene) and prints the plug-in's log.
using System;
using System.IO;
using BeastRunes;
using UnityEngine;

BepInEx.Logging.Logger.Logged += (level, line) => Console.WriteLine(line);
Debug.Logged += Console.WriteLine;
BepInEx.Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "config")).FullName;

new GameObject("BepInEx_Manager").AddComponent<BeastRunesPlugin>();

var objectDb = new GameObject("ObjectDB");
objectDb.SetActive(false);
objectDb.AddComponent<ObjectDB>();
objectDb.SetActive(true);
new GameObject("_NetScene").AddComponent<ZNetScene>();
EngineDriver.RunFrame();
