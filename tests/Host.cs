[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PromiseSuit.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using PromiseSuit.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The host's part for every test: the plugin started once, since Harmony patches once per
/// process, and a new session for each test.
/// </summary>
internal static class Host {
    private const string Channel = "GarneNex.Promise.Outfits1";
    public static readonly PromiseSuitPlugin Plugin = Start();
    private static PlayerControllerB[] players = Array.Empty<PlayerControllerB>();

    private static PromiseSuitPlugin Start() {
        Program.PutPlaceholders();
        StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        return new GameObject("PromiseSuit").AddComponent<PromiseSuitPlugin>();
    }

    /// <summary>
    /// A new session as the server with clients 1 and 2, or as client 1, with players 0 to 2,
    /// each owned by the client of its id; the last session's players go. The frame moves the
    /// clock past the network's next check, so it takes the new manager.
    /// </summary>
    public static PlayerControllerB[] Session(bool server) {
        foreach (PlayerControllerB player in players) {
            UnityEngine.Object.Destroy(player.gameObject);
        }

        NetworkManager.Singleton = new NetworkManager();
        if (server) {
            NetworkManager.Singleton.StartHost();
            NetworkManager.Singleton.Connect(1);
            NetworkManager.Singleton.Connect(2);
        } else {
            NetworkManager.Singleton.StartClient();
        }

        players = new ulong[] { 0, 1, 2 }.Select(id => {
            PlayerControllerB player = new GameObject($"Player{id}").AddComponent<PlayerControllerB>();
            player.playerClientId = player.OwnerClientId = id;
            player.IsOwner = id == (server ? 0UL : 1UL);
            return player;
        }).ToArray();
        StartOfRound.Instance.allPlayerScripts = players;
        Engine.Frame(1f);
        return players;
    }

    public static BodyReplacementBase Wear(PlayerControllerB player, string suit) {
        ModelReplacementAPI.SetPlayerSuit(player, suit);
        return player.GetComponent<BodyReplacementBase>();
    }

    public static GameObject Model(string character) {
        return UnityEngine.Object.Instantiate(PromiseSuitPlugin.Bundle.LoadAsset<GameObject>(character));
    }

    public static GameObject[] Copies(BodyReplacementBase body) {
        return new[] { body.replacementModel, body.replacementModelShadow, body.replacementViewModel };
    }

    public static void Press(params Key[] keys) {
        Array.ForEach(keys, Keyboard.current.Press);
        Engine.Frame(0.1f);
    }

    /// <summary>A packet as PromiseOutfitNetwork writes it, in hex.</summary>
    public static string Packet(byte kind, ulong player, ulong owner, byte character, byte mask, uint revision, byte version = 1) {
        MemoryStream stream = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(stream)) {
            writer.Write(version);
            writer.Write(kind);
            writer.Write(player);
            writer.Write(owner);
            writer.Write(character);
            writer.Write(mask);
            writer.Write(revision);
        }
        return Convert.ToHexString(stream.ToArray());
    }

    public static void Deliver(ulong sender, string packet) {
        NetworkManager.Singleton.CustomMessagingManager.Deliver(Channel, sender, Convert.FromHexString(packet));
    }

    /// <summary>The packets sent since the last call, as client and hex.</summary>
    public static List<(ulong, string)> Sent() {
        List<(string Channel, ulong Client, byte[] Bytes)> sent = NetworkManager.Singleton.CustomMessagingManager.Sent;
        List<(ulong, string)> packets = sent.Select(item => (item.Client, Convert.ToHexString(item.Bytes))).ToList();
        sent.Clear();
        return packets;
    }
}
