// The host's part, and no more: BepInEx loads the plugins, SideLoader loads the packs, the game puts a
// local player in Cierzo and runs a few seconds; then what the player would see is printed.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using NodeCanvas.DialogueTrees;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static void Main()
    {
        Chainloader.Start(typeof(CustomAttributes.CustomAttributesBase).Assembly, typeof(WhispererClass.WhispererBaseClass).Assembly,
            typeof(AscendedClass.AscendedBaseClass).Assembly, typeof(TrainersOfSelrerex.Plugin).Assembly);
        PlayerLoop.Step(0.02f);
        SL.LoadPacks(Path.Combine(AppContext.BaseDirectory, "plugins"));

        CharacterManager.Instance.SpawnCharacter("Player", true, new Vector3(1420f, 5f, 1800f));
        SceneManager.LoadScene("CierzoNewTerrain");
        PlayerLoop.Run(3f);

        foreach (DialogueTreeController trainer in UnityEngine.Object.FindObjectsOfType<DialogueTreeController>())
        {
            var actor = trainer.GetComponent<DialogueActor>();
            Console.WriteLine();
            Console.WriteLine(actor.name + " stands at " + trainer.transform.position + ":");
            Console.WriteLine("  \"" + ((StatementNodeExt)trainer.graph.primeNode).statement.text + "\"");
            var choices = trainer.graph.allNodes.OfType<MultipleChoiceNodeExt>().First().availableChoices;
            foreach (var choice in choices)
            {
                Console.WriteLine("  > " + choice.statement.text);
            }
        }
    }
}
