[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PromiseSuit.Tests;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using PromiseSuit.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public sealed class PromiseSuitTests {
    /// <summary>
    /// What Slots prints for an OuroKronii model once its mask is 2 (as F7 makes it): the Body slot
    /// gets no visibility value, the Clock slot 1 and the Cloak slot 0.
    /// </summary>
    private const string Hidden = "Body -, Clock 1, Cloak 0";

    [Fact]
    public void SuitAttachesBoundCopiesAndPublishesTheOwner() {
        PlayerControllerB[] players = Host.Session(true);
        // Player 0 is the server's own player and player 2 belongs to client 2, so both the owned
        // and the remote case are bound.
        foreach (PlayerControllerB player in new[] { players[0], players[2] }) {
            BodyReplacementBase body = Host.Wear(player, "OuroKronii");
            PromiseOutfitState source = body.replacementModel.GetComponent<PromiseOutfitState>();
            foreach (GameObject model in Host.Copies(body)) {
                PromiseOutfitState state = model.GetComponent<PromiseOutfitState>();
                Assert.Equal((true, player.playerClientId, "OuroKronii"), (state.HasPlayerBinding, state.PlayerClientId, state.CharacterId));
                // The living model's state is the source, so its SourceState is null; the shadow
                // and view copies point at it.
                Assert.Equal(model == body.replacementModel ? null : source, state.SourceState);
            }
        }

        // Only the server's own player is published: kind 0, player 0, owner 0, character 1, mask
        // 0, revision 0, sent once to each client. Player 2's suit adds no packet, since the
        // server doesn't own it.
        string published = Host.Packet(0, 0, 0, 1, 0, 0);
        Assert.Equal(new[] { (1UL, published), (2UL, published) }, Host.Sent());
    }

    [Fact]
    public void KeyHidesThePartOnEveryCopy() {
        BodyReplacementBase body = Host.Wear(Host.Session(true)[0], "OuroKronii");
        // F7 flips the OuroKronii part at bit 1, so the mask goes from 0 to 2 and every copy shows
        // Hidden.
        Host.Press(Key.F7);
        Assert.Equal(2, PromiseOutfitNetwork.Mask(0, "OuroKronii"));
        Assert.All(Host.Copies(body), model => Assert.Equal(Hidden, Program.Slots(model)));
    }

    [Fact]
    public void KeyDoesNothingWhileTheOwnerCannotActOrTheKeyIsNone() {
        PlayerControllerB player = Host.Session(true)[0];
        Host.Wear(player, "OuroKronii");
        player.quickMenuManager = player.gameObject.AddComponent<QuickMenuManager>();
        // Binding the same section and key again returns the plugin's own entry, so setting its
        // Value rebinds the plugin's key.
        ConfigEntry<Key> cloak = Host.Plugin.Config.Bind("Outfits.OuroKronii", "CloakKey", Key.F7, "");
        foreach (Action<bool> block in new Action<bool>[] {
                     on => player.isTypingChat = on, on => player.inTerminalMenu = on, on => player.isPlayerDead = on,
                     on => player.quickMenuManager.isMenuOpen = on, on => cloak.Value = on ? Key.None : Key.F7 }) {
            block(true);
            // Key.None is pressed as well, so the case where the binding is None checks that a
            // None binding never fires, even on a None press.
            Host.Press(Key.F7, Key.None);
            // Each blocker is lifted before the assertion, so a later case starts with the player
            // able to act.
            block(false);
            Assert.Equal(0, PromiseOutfitNetwork.Mask(0, "OuroKronii"));
        }

        // A quick menu that cannot be read lets the key through.
        player.quickMenuManager = null;
        Host.Press(Key.F7);
        Assert.Equal(2, PromiseOutfitNetwork.Mask(0, "OuroKronii"));
    }

    [Fact]
    public void ServerStoresAndRelaysAClientsOwnState() {
        Host.Session(true);
        // Client 1 reports its own player 1: owner 1, character 1, mask 2, revision 1.
        string state = Host.Packet(0, 1, 1, 1, 2, 1);
        Host.Deliver(1, state);
        Assert.Equal(2, PromiseOutfitNetwork.Mask(1, "OuroKronii"));
        // The server relays the state to every client, the sender included.
        Assert.Equal(new[] { (1UL, state), (2UL, state) }, Host.Sent());
        // The same revision again is a resend, and it is taken.
        Host.Deliver(1, state);
        // Count 2 means the resend was stored and relayed to both clients again.
        Assert.Equal(2, Host.Sent().Count);
    }

    [Fact]
    public void ServerDropsStatesItMustNotTrust() {
        Host.Session(true);
        Host.Deliver(1, Host.Packet(0, 1, 1, 1, 2, 5));
        // Drains the relay of the accepted revision 5, so the final assertion sees only what the
        // refused packets caused.
        Host.Sent();
        // Refused in turn: player 1's state sent by client 2, a claim of owner 2 for player 1,
        // mask 8, outside character 1's range, revision 4 below the stored 5 from the same owner,
        // a packet one byte short (two hex digits cut), and version 2.
        Host.Deliver(2, Host.Packet(0, 1, 1, 1, 0, 6));
        Host.Deliver(1, Host.Packet(0, 1, 2, 1, 0, 6));
        Host.Deliver(1, Host.Packet(0, 1, 1, 1, 8, 6));
        Host.Deliver(1, Host.Packet(0, 1, 1, 1, 0, 4));
        Host.Deliver(1, Host.Packet(0, 1, 1, 1, 0, 6)[..^2]);
        Host.Deliver(1, Host.Packet(0, 1, 1, 1, 0, 6, version: 2));
        // The mask is still the 2 from revision 5, and nothing was relayed.
        Assert.Equal(2, PromiseOutfitNetwork.Mask(1, "OuroKronii"));
        Assert.Empty(Host.Sent());
    }

    [Fact]
    public void ClientAsksForSnapshotTakesRelaysAndForgetsGoneOwners() {
        Host.Session(false);
        // On joining, a client asks the server for a snapshot: a kind 1 packet with all other
        // fields zero, sent to client 0.
        Assert.Equal(new[] { (0UL, Host.Packet(1, 0, 0, 0, 0, 0)) }, Host.Sent());
        Host.Deliver(0, Host.Packet(0, 2, 2, 3, 1, 3));
        Assert.Equal(1, PromiseOutfitNetwork.Mask(2, "NanashiMumei"));
        // A kind 2 packet names an owner, here 2, whose records are dropped.
        Host.Deliver(0, Host.Packet(2, 0, 2, 0, 0, 0));
        // Passing 9 as the fallback and getting 9 back shows that no record for player 2 remains.
        Assert.Equal(9, PromiseOutfitNetwork.Mask(2, "NanashiMumei", 9));
    }

    [Fact]
    public void ServerSendsSnapshotsAndTellsOfLeavers() {
        Host.Session(true);
        string state = Host.Packet(0, 1, 1, 1, 2, 1);
        Host.Deliver(1, state);
        Host.Sent();
        NetworkManager.Singleton.Connect(3);
        Host.Deliver(2, Host.Packet(1, 0, 0, 0, 0, 0));
        // The newly connected client 3 gets the snapshot on connecting, then client 2 gets it in
        // answer to its kind 1 request.
        Assert.Equal(new[] { (3UL, state), (2UL, state) }, Host.Sent());

        NetworkManager.Singleton.Disconnect(1);
        // Disconnecting client 1 drops the records it owned.
        Assert.Equal(9, PromiseOutfitNetwork.Mask(1, "OuroKronii", 9));
        string gone = Host.Packet(2, 0, 1, 0, 0, 0);
        // The leave is announced as kind 2 with owner 1 to the clients still connected, 2 and 3;
        // the server itself gets none.
        Assert.Equal(new[] { (2UL, gone), (3UL, gone) }, Host.Sent());
    }

    [Fact]
    public void OwnerResendsEachSecondAndSendsAKeyAtOnce() {
        Host.Wear(Host.Session(true)[0], "OuroKronii");
        Engine.Frame(0.1f);
        // The first frame after wearing sends the initial state; draining it starts the resend
        // clock from here.
        Host.Sent();
        Engine.Frame(0.5f);
        // Only 0.5 s have passed, so nothing is resent.
        Assert.Empty(Host.Sent());
        Engine.Frame(0.6f);
        string resend = Host.Packet(0, 0, 0, 1, 0, 0);
        // After 1.1 s in all, the same state goes out again with the unchanged revision 0.
        Assert.Equal(new[] { (1UL, resend), (2UL, resend) }, Host.Sent());

        Host.Press(Key.F7);
        // A key press is sent at once, with the mask 2 and the revision raised to 1.
        string pressed = Host.Packet(0, 0, 0, 1, 2, 1);
        Assert.Equal(new[] { (1UL, pressed), (2UL, pressed) }, Host.Sent());
    }

    [Fact]
    public void CorpseKeepsTheMaskItHadAtDeath() {
        PlayerControllerB remote = Host.Session(true)[1];
        BodyReplacementBase body = Host.Wear(remote, "OuroKronii");
        // Client 1 sets its player's mask to 2 before the death.
        Host.Deliver(1, Host.Packet(0, 1, 1, 1, 2, 1));
        remote.isPlayerDead = true;
        Engine.Frame(0.1f);
        // The corpse is made in the frame of the death; the mask 0 with revision 2 arrives only
        // afterwards.
        Host.Deliver(1, Host.Packet(0, 1, 1, 1, 0, 2));
        Engine.Frame(0.1f);
        // The corpse keeps the mask 2 from the moment of death, not the later 0.
        Assert.Equal(2, body.replacementDeadBody.GetComponent<PromiseOutfitState>().AlternateMask);
        Assert.Equal(Hidden, Program.Slots(body.replacementDeadBody));
    }

    [Fact]
    public void ReplacedBodyKeepsTheNewerOneAndARemovedBodyGoes() {
        PlayerControllerB player = Host.Session(true)[0];
        Host.Wear(player, "OuroKronii");
        BodyReplacementBase body = Host.Wear(player, "NanashiMumei");
        Host.Press(Key.F6);
        // F6 changes the NanashiMumei mask from 0 to 1, so the new body still takes input.
        Assert.Equal(1, PromiseOutfitNetwork.Mask(0, "NanashiMumei"));

        UnityEngine.Object.Destroy(body);
        GameObject view = Host.Model("NanashiMumei");
        // With the body destroyed, the player has no Promise body, so the view is left unbound.
        PromiseOutfitControl.AttachView(player.gameObject, view);
        Assert.False(view.GetComponent<PromiseOutfitState>().HasPlayerBinding);
    }

    [Fact]
    public void LaterViewFollowsTheMaskAndTheLantern() {
        PlayerControllerB player = Host.Session(true)[0];
        BodyReplacementBase body = Host.Wear(player, "OuroKronii");
        GameObject view = Host.Model("OuroKronii");
        PromiseOutfitControl.AttachView(player.gameObject, view);
        // Changed after AttachView, so the view must follow the source's light each frame rather
        // than copy it once.
        body.replacementModel.GetComponent<Light>().intensity = 0.25f;
        Host.Press(Key.F7);
        // The frame that Press runs brings both the mask and the lantern's intensity over to the
        // view.
        Assert.Equal(Hidden, Program.Slots(view));
        Assert.Equal(0.25f, view.GetComponent<Light>().intensity);
    }

    [Fact]
    public void EditModeInstanceShowsThePrefabsMask() {
        GameObject prefab = Host.Model("OuroKronii");
        // Apply sets the mask on a copy made by Model, so the bundle's prefab stays unchanged for
        // other tests.
        prefab.GetComponent<PromiseOutfitState>().Apply(2);
        Application.isPlaying = false;
        try {
            Assert.Equal(Hidden, Program.Slots(UnityEngine.Object.Instantiate(prefab)));
        } finally {
            // Application.isPlaying is static, so it is restored even when the assertion fails.
            Application.isPlaying = true;
        }
    }

    [Fact]
    public void ProtocolNormalizesValidatesAndFlips() {
        // Bits beyond character 1's parts are dropped: 0b1101 keeps only 0b0101.
        Assert.Equal(0b0101, PromiseOutfitProtocol.Normalize(1, 0b1101));
        // Character 0 has no parts, so every bit is dropped; character 3 keeps one bit, so 0b11
        // becomes 1.
        Assert.Equal(0, PromiseOutfitProtocol.Normalize(0, 0xFF));
        Assert.Equal(1, PromiseOutfitProtocol.Normalize(3, 0b11));
        // Character 1 takes masks 0 to 7, character 2 no nonzero mask, and character 4 is unknown,
        // so even 0 is invalid.
        Assert.True(PromiseOutfitProtocol.Valid(1, 7));
        Assert.False(PromiseOutfitProtocol.Valid(1, 8));
        Assert.False(PromiseOutfitProtocol.Valid(2, 1));
        Assert.False(PromiseOutfitProtocol.Valid(4, 0));
        // Next flips the given part: part 2 of 0b001 gives 0b101.
        Assert.Equal(0b101, PromiseOutfitProtocol.Next(1, 2, 0b001));
        Assert.Equal(0, PromiseOutfitProtocol.Next(0, 0, 0));
        // Part 3 is outside character 1, so nothing is flipped and the mask is only normalized,
        // 0b1101 to 0b0101; unknown character 9 gives 0.
        Assert.Equal(0b0101, PromiseOutfitProtocol.Next(1, 3, 0b1101));
        Assert.Equal(0, PromiseOutfitProtocol.Next(9, 0, 5));
    }
}

/// <summary>
/// The host's part for every test: the plugin started once, since Harmony patches once per
/// process, and a new session for each test.
/// </summary>
internal static class Host {
    private const string Channel = "GarneNex.Promise.Outfits1";
    /// <summary>
    /// Starting the plugin here runs once, on the first use of Host, because Harmony patches once
    /// per process.
    /// </summary>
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
            // Destroying the old players takes their bodies, and with them the bodies' copies, out
            // of the engine's frame, so they stop ticking and sending.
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

        // The local player is 0 on the server and 1 on a client; every player is owned by the
        // client of its own id.
        players = new ulong[] { 0, 1, 2 }.Select(id => Program.Player(id, id == (server ? 0UL : 1UL))).ToArray();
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
        return Convert.ToHexString([version, kind, .. BitConverter.GetBytes(player), .. BitConverter.GetBytes(owner),
            character, mask, .. BitConverter.GetBytes(revision)]);
    }

    public static void Deliver(ulong sender, string packet) {
        NetworkManager.Singleton.CustomMessagingManager.Deliver(Channel, sender, Convert.FromHexString(packet));
    }

    /// <summary>The packets sent since the last call, as client and hex.</summary>
    public static List<(ulong, string)> Sent() {
        List<(string Channel, ulong Client, byte[] Bytes)> sent = NetworkManager.Singleton.CustomMessagingManager.Sent;
        List<(ulong, string)> packets = sent.Select(item => (item.Client, Convert.ToHexString(item.Bytes))).ToList();
        // Clearing the list makes each call report only what was sent since the previous one.
        sent.Clear();
        return packets;
    }
}
