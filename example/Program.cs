namespace PromiseSuit.Example;

using System;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Does the host's part through the stand-ins: a session as the server with one remote client,
/// the plugin started as BepInEx starts it, a suit put on, and a key pressed in each frame.
/// </summary>
public static class Program {
    private static readonly int Visibility = Shader.PropertyToID("_PromiseOutfitVisibility");

    public static void Main(string[] args) {
        PutPlaceholders();
        NetworkManager.Singleton = new NetworkManager();
        NetworkManager.Singleton.StartHost();
        NetworkManager.Singleton.Connect(1);
        StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        StartOfRound.Instance.allPlayerScripts = new[] { Player(0, true), Player(1, false) };
        PlayerControllerB local = StartOfRound.Instance.allPlayerScripts[0];
        new GameObject("PromiseSuit").AddComponent<PromiseSuitPlugin>();

        string suit = args.FirstOrDefault() ?? "";
        if (PromiseOutfitProtocol.CharacterIndex(suit) < 0) {
            Console.WriteLine($"unknown suit '{suit}'");
        } else {
            ModelReplacementAPI.SetPlayerSuit(local, suit);
        }
        Frame(local, suit, $"suit {suit}");
        foreach (string name in args.Skip(1)) {
            if (Enum.TryParse(name, out Key key) && Enum.IsDefined(key)) {
                Keyboard.current.Press(key);
            } else {
                Console.WriteLine($"unknown key '{name}'");
            }
            Frame(local, suit, $"key {name}");
        }

        local.isPlayerDead = true;
        Engine.Frame(0.1f);
        GameObject corpse = local.GetComponent<BodyReplacementBase>()?.replacementDeadBody;
        if (corpse) {
            Console.WriteLine($"died: corpse mask {corpse.GetComponent<PromiseOutfitState>().AlternateMask}");
        }
    }

    /// <summary>
    /// The model bundle is art made in the Unity editor, so each character gets a placeholder
    /// prefab: a renderer with a material for the body and one for each part, the state that
    /// names the part materials, and a lantern.
    /// </summary>
    public static void PutPlaceholders() {
        Put("IRyS", Array.Empty<string>(), Array.Empty<string>());
        Put("OuroKronii", new[] { "Clock" }, new[] { "Cloak" });
        Put("HakosBaelz", Array.Empty<string>(), Array.Empty<string>());
        Put("NanashiMumei", Array.Empty<string>(), new[] { "Cape" });
    }

    private static void Put(string character, string[] clock, string[] cloak) {
        GameObject prefab = new GameObject(character);
        prefab.AddComponent<SkinnedMeshRenderer>().sharedMaterials =
            clock.Concat(cloak).Prepend("Body").Select(name => new Material(name)).ToArray();
        PromiseOutfitState state = prefab.AddComponent<PromiseOutfitState>();
        state.CharacterId = character;
        state.ClockMaterialNames = clock;
        state.CloakMaterialNames = cloak;
        prefab.AddComponent<Light>();
        prefab.AddComponent<PromiseLanternLight>();
        AssetBundle.Put("promisesuit", prefab);
    }

    public static PlayerControllerB Player(ulong id, bool local) {
        PlayerControllerB player = new GameObject($"Player{id}").AddComponent<PlayerControllerB>();
        player.playerClientId = player.OwnerClientId = id;
        player.IsOwner = local;
        return player;
    }

    /// <summary>
    /// Runs a frame, then prints the player's mask, each copy's material slots and the packets
    /// sent to the remote client.
    /// </summary>
    private static void Frame(PlayerControllerB local, string suit, string what) {
        Engine.Frame(0.1f);
        Console.WriteLine($"{what}: mask {PromiseOutfitNetwork.Mask(local.playerClientId, suit)}");
        if (local.GetComponent<BodyReplacementBase>() is BodyReplacementBase body) {
            Console.WriteLine($"  body: {Slots(body.replacementModel)}");
            Console.WriteLine($"  shadow: {Slots(body.replacementModelShadow)}");
            Console.WriteLine($"  view: {Slots(body.replacementViewModel)}");
        }

        CustomMessagingManager messages = NetworkManager.Singleton.CustomMessagingManager;
        foreach ((string _, ulong client, byte[] bytes) in messages.Sent.Where(sent => sent.Client == 1)) {
            Console.WriteLine($"  packet to client {client}: {Convert.ToHexString(bytes)}");
        }
        messages.Sent.Clear();
    }

    /// <summary>Each material slot of a model with its visibility, - where none was set.</summary>
    public static string Slots(GameObject model) {
        SkinnedMeshRenderer renderer = model.GetComponent<SkinnedMeshRenderer>();
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        return string.Join(", ", renderer.sharedMaterials.Select((material, slot) => {
            renderer.GetPropertyBlock(block, slot);
            return $"{material.name} {(block.HasFloat(Visibility) ? block.GetFloat(Visibility) : "-")}";
        }));
    }
}
