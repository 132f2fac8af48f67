// The host's part, as BepInEx and the game do it: load the plug-in, start a world with a local
// player, then shut down. Files go under ./BepInEx (config/ravn.valheim.heimvoxtr.cfg).
using System.IO;
using BepInEx;
using UnityEngine;

Paths.BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

// BepInEx: one GameObject, the [BepInPlugin] class added to it, so its Awake runs.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<MellaTor.Plugin>();

// The game: a world starts, then the local player spawns in it.
var world = new GameObject("_GameMain");
world.AddComponent<ZNet>();
world.AddComponent<ZoneSystem>();
world.AddComponent<EnvMan>();
world.AddComponent<Game>().StartWorld();
var player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
player.OnSpawned();
Time.time += 1f;
player.Update();

// The game quits: the plug-in's object goes with it.
Object.Destroy(world);
Object.Destroy(loader);
