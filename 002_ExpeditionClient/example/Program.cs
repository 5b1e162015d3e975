/*
 * The short start of the game client: it does what the Unity player does for this client and no
 * more. The build list holds Bootstrap and every route's scene; the player boots on Bootstrap, which
 * runs the client's [RuntimeInitializeOnLoadMethod] hooks around that first scene (GameSession's hook
 * creates the core runtime), then drives frames until Application.Quit. The only addition is output:
 * each request the client sends and each scene it opens is printed. An optional first argument names
 * the folder that keeps the player prefs (the stored session), so a later run resumes it.
 */
using System;
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

internal static class Program
{
    private static void Main(string[] args)
    {
        StandInPlayer.BuildScenes = Enum.GetNames(typeof(GameRoute));
        if (args.Length > 0) StandInPlayer.PersistentDataPath = args[0];
        UnityWebRequest.Sent += request => Console.WriteLine("request: " + request);
        StandInPlayer.Boot(GameRouteCatalog.SceneName(GameRoute.Bootstrap), typeof(GameSession).Assembly);
        SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine("scene: " + scene.name);
        StandInPlayer.Run();
    }
}
