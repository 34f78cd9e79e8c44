using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the plugins once, as the example does: BepInEx's chainloader, a frame for Start, then
/// SideLoader's packs. Harmony patches and the managers are process-wide.
/// </summary>
public sealed class GameFixture
{
    public static readonly List<string> Logs = new List<string>();

    public GameFixture()
    {
        Application.logMessageReceived += (text, stack, type) => Logs.Add(text);
        Chainloader.Start(typeof(CustomAttributes.CustomAttributesBase).Assembly, typeof(WhispererClass.WhispererBaseClass).Assembly,
            typeof(AscendedClass.AscendedBaseClass).Assembly, typeof(TrainersOfSelrerex.Plugin).Assembly);
        PlayerLoop.Step(0.02f);
        SL.LoadPacks(Path.Combine(AppContext.BaseDirectory, "plugins"));
    }

    /// <summary>
    /// Clears the world of characters, puts a new local player (the host) at the position and loads
    /// the scene, so gameplay resumes as after any load.
    /// </summary>
    public static Character StartScene(string scene, Vector3 position)
    {
        foreach (Character c in CharacterManager.Instance.Characters.Where(c => c).ToList())
        {
            UnityEngine.Object.Destroy(c.gameObject);
        }
        Character player = CharacterManager.Instance.SpawnCharacter("Player", true, position);
        SceneManager.LoadScene(scene);
        return player;
    }
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
