/*
 * Syncs per-player outfit toggles across a Netcode session and shows them on replacement models.
 * Each toggle is a bit in a small mask, and a set bit hides the matching material slots through a
 * shader property. PromiseOutfitProtocol decides which bits each character may use.
 * PromiseOutfitNetwork keeps one shared record store and relays owner changes through the server
 * on a named message channel. PromiseOutfitControl uses Harmony to hook body creation, destruction
 * and ragdolls, reads the configured keys each tick, publishes the owner's mask and applies it to
 * the source model. PromiseOutfitState writes the mask into renderer property blocks, and clone
 * models copy the source each LateUpdate.
 */
namespace PromiseSuit;

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public static class PromiseOutfitProtocol {
    /// <summary>
    /// The position of each name is the character byte sent on the wire. Controls is indexed in
    /// parallel with it.
    /// </summary>
    public static readonly string[] Characters = {
        "IRyS", "OuroKronii", "HakosBaelz", "NanashiMumei"
    };

    /// <summary>
    /// Entry i of an inner array is mask bit i in Next and matches keys[c][i] in
    /// PromiseOutfitControl.Configure. Only characters 1 and 3 have any toggles.
    /// </summary>
    public static readonly string[][] Controls = {
        Array.Empty<string>(),
        new[] { "Clock", "Cloak", "ClockSync" },
        Array.Empty<string>(),
        new[] { "Cape" }
    };

    public static int CharacterIndex(string id) {
        return Array.IndexOf(Characters, id);
    }

    public static bool Valid(byte c, byte mask) {
        // A mask is valid only when it has no bits outside the character's allowed set. Example:
        // c=3, mask=2 normalizes to 0, which is not 2, so it is rejected. For characters 0 and 2,
        // only mask 0 passes.
        return c < Characters.Length && Normalize(c, mask) == mask;
    }

    /// <summary>
    /// Character 1 keeps the low three bits and character 3 keeps bit 0. Every other index,
    /// including -1 from an unknown id, gives 0. Example: Normalize(1, 13) = 13 &amp; 7 = 5.
    /// </summary>
    public static byte Normalize(int c, byte mask) {
        return c switch {
            3 => (byte)(mask & 1),
            1 => (byte)(mask & 7),
            _ => 0
        };
    }

    /// <summary>
    /// The sender must be the owner, and the character and mask must also pass Valid.
    /// </summary>
    public static bool Authorized(ulong sender, ulong owner, byte c, byte mask) {
        return sender == owner && Valid(c, mask);
    }

    /// <summary>
    /// An out-of-range character or control returns the normalized state without toggling anything.
    /// Otherwise one bit is flipped. Example: Next(1, 2, 1) = 1 ^ 4 = 5.
    /// </summary>
    public static byte Next(int c, int control, byte state) {
        if (c < 0 || c >= Controls.Length || control < 0 || control >= Controls[c].Length) {
            return Normalize(c, state);
        }
        return (byte)(Normalize(c, state) ^ (1 << control));
    }
}

public static class PromiseOutfitNetwork {
    /// <summary>
    /// Receivers handle only this channel name, and they drop any packet whose first byte differs
    /// from Version.
    /// </summary>
    private const string Channel = "GarneNex.Promise.Outfits1";
    private const byte Version = 1;
    private const byte StateMessage = 0;
    private const byte SnapshotRequest = 1;
    private const byte OwnerRemoved = 2;
    /// <summary>
    /// The size is 1+1+8+8+1+1+4 bytes: version, kind, player, owner, character, mask and revision,
    /// in the order Send writes them.
    /// </summary>
    private const int PacketBytes = 24;
    /// <summary>
    /// Holds both local publishes and received records. Clear empties it whenever the cached
    /// manager is dropped.
    /// </summary>
    private static readonly PromiseOutfitStore store = new PromiseOutfitStore();
    private static NetworkManager manager;
    private static float nextCheck;

    /// <summary>
    /// Returns the fallback when the character is unknown or no record exists. Callers pass a
    /// model's own mask here to keep it until a record arrives.
    /// </summary>
    public static byte Mask(ulong player, string character, byte fallback = 0) {
        int c = PromiseOutfitProtocol.CharacterIndex(character);
        return c >= 0 && store.TryGet(player, (byte)c, out PromiseOutfitRecord record)
            ? record.Mask
            : fallback;
    }

    /// <summary>
    /// Runs at most every 0.25 s of unscaled time. It keeps the current registration while the
    /// singleton is unchanged and still listening. Otherwise it resets, then hooks the new manager.
    /// </summary>
    public static void Tick() {
        if (Time.unscaledTime < nextCheck) {
            return;
        }

        nextCheck = Time.unscaledTime + 0.25f;
        NetworkManager current = NetworkManager.Singleton;
        if (current == manager && current && current.IsListening) {
            return;
        }

        // Unhooks the old manager and drops records from the previous session. If nothing is
        // listening yet, manager stays null and the check repeats after the next interval.
        Clear();
        if (!current || !current.IsListening || current.CustomMessagingManager == null) {
            return;
        }

        manager = current;
        manager.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive);
        manager.OnClientConnectedCallback += Connected;
        manager.OnClientDisconnectCallback += Disconnected;
        if (!manager.IsServer) {
            // A fresh client asks the server, at NetworkManager.ServerClientId, for every stored
            // record. The record fields are left at their defaults.
            Send(SnapshotRequest, default, 0);
        }
    }

    /// <summary>
    /// The server sends a newcomer the full store. The host's own client id is skipped.
    /// </summary>
    private static void Connected(ulong client) {
        if (manager && manager.IsServer && client != NetworkManager.ServerClientId) {
            Snapshot(client);
        }
    }

    /// <summary>
    /// Every peer drops the departed owner's records. The server then tells each remaining remote
    /// client to do the same.
    /// </summary>
    private static void Disconnected(ulong client) {
        store.RemoveOwner(client);
        if (!manager || !manager.IsServer) {
            return;
        }

        foreach (ulong id in manager.ConnectedClientsIds) {
            if (id != NetworkManager.ServerClientId && id != client) {
                Send(OwnerRemoved, new PromiseOutfitRecord { Owner = client }, id);
            }
        }
    }

    /// <summary>
    /// Scans allPlayerScripts for a matching playerClientId. Returns null when no round exists or
    /// nothing matches.
    /// </summary>
    private static PlayerControllerB Player(ulong id) {
        StartOfRound round = StartOfRound.Instance;
        if (!round || round.allPlayerScripts == null) {
            return null;
        }

        foreach (PlayerControllerB player in round.allPlayerScripts) {
            if (player && player.playerClientId == id) {
                return player;
            }
        }

        return null;
    }

    /// <summary>
    /// TryBeginRead reserves all 24 bytes up front, so a short packet is dropped before any field
    /// is read. The read order must mirror Send.
    /// </summary>
    private static void Receive(ulong sender, FastBufferReader reader) {
        if (!manager || !reader.TryBeginRead(PacketBytes)) {
            return;
        }

        reader.ReadValueSafe(out byte version);
        reader.ReadValueSafe(out byte kind);
        reader.ReadValueSafe(out ulong player);
        reader.ReadValueSafe(out ulong owner);
        reader.ReadValueSafe(out byte character);
        reader.ReadValueSafe(out byte mask);
        reader.ReadValueSafe(out uint revision);
        if (version != Version) {
            return;
        }

        // Only the server answers snapshot requests, and only for a sender it lists as connected.
        if (kind == SnapshotRequest) {
            if (manager.IsServer && manager.ConnectedClients.ContainsKey(sender)) {
                Snapshot(sender);
            }
            return;
        }

        // Clients accept removals only from the server. Only the owner field of the packet is
        // used.
        if (kind == OwnerRemoved) {
            if (!manager.IsServer && sender == NetworkManager.ServerClientId) {
                store.RemoveOwner(owner);
            }
            return;
        }

        // Unknown kinds, and state with a bad character or mask, are dropped here.
        if (kind != StateMessage || !PromiseOutfitProtocol.Valid(character, mask)) {
            return;
        }

        PromiseOutfitRecord record = new PromiseOutfitRecord {
            PlayerId = player,
            Owner = owner,
            Character = character,
            Mask = mask,
            Revision = revision
        };
        // The server resolves the player itself and requires the claimed owner to equal that
        // player's OwnerClientId. It then gives the real sender to the store and rebroadcasts only
        // what the store accepts.
        if (manager.IsServer) {
            PlayerControllerB known = Player(player);
            if (known && owner == known.OwnerClientId && store.Accept(sender, known.OwnerClientId, record)) {
                Broadcast(record);
            }
        } else if (sender == NetworkManager.ServerClientId) {
            PlayerControllerB known = Player(player);
            if (known && known.OwnerClientId == owner) {
                store.Accept(owner, owner, record);
            }
        }
    }

    /// <summary>
    /// Does nothing without a listening manager. The writer is disposed at the end of scope.
    /// ReliableSequenced delivers messages on this channel in order.
    /// </summary>
    private static void Send(byte kind, PromiseOutfitRecord record, ulong client) {
        if (!manager || !manager.IsListening || manager.CustomMessagingManager == null) {
            return;
        }

        using FastBufferWriter writer = new FastBufferWriter(PacketBytes, Allocator.Temp);
        byte version = Version;
        writer.WriteValueSafe(in version);
        writer.WriteValueSafe(in kind);
        writer.WriteValueSafe(in record.PlayerId);
        writer.WriteValueSafe(in record.Owner);
        writer.WriteValueSafe(in record.Character);
        writer.WriteValueSafe(in record.Mask);
        writer.WriteValueSafe(in record.Revision);
        manager.CustomMessagingManager.SendNamedMessage(Channel, client, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// The server itself is skipped because its store already holds the record.
    /// </summary>
    private static void Broadcast(PromiseOutfitRecord record) {
        foreach (ulong client in manager.ConnectedClientsIds) {
            if (client != NetworkManager.ServerClientId) {
                Send(StateMessage, record, client);
            }
        }
    }

    /// <summary>
    /// Sends one state message per stored record to a single client.
    /// </summary>
    private static void Snapshot(ulong client) {
        foreach (PromiseOutfitRecord record in store.Snapshot()) {
            Send(StateMessage, record, client);
        }
    }

    /// <summary>
    /// Only the owning client publishes. The revision is reused when nothing changed and
    /// incremented on a change. Example: stored revision 4 with changed gives 5, while a periodic
    /// republish keeps 4. The record goes into the local store first, so Mask reflects it even with
    /// no session. After that the server broadcasts it and a client sends it to the server.
    /// </summary>
    public static void Publish(PlayerControllerB player, string character, byte mask, bool changed) {
        Tick();
        if (!player || !player.IsOwner) {
            return;
        }

        int index = PromiseOutfitProtocol.CharacterIndex(character);
        if (index < 0 || !PromiseOutfitProtocol.Valid((byte)index, mask)) {
            return;
        }

        uint revision = store.TryGet(player.playerClientId, (byte)index, out PromiseOutfitRecord previous)
            ? previous.Revision
            : 0;
        if (changed) {
            revision++;
        }
        PromiseOutfitRecord record = new PromiseOutfitRecord {
            PlayerId = player.playerClientId,
            Owner = player.OwnerClientId,
            Character = (byte)index,
            Mask = mask,
            Revision = revision
        };
        store.Accept(player.OwnerClientId, player.OwnerClientId, record);

        if (!manager) {
            return;
        }

        if (manager.IsServer) {
            Broadcast(record);
        } else {
            Send(StateMessage, record, NetworkManager.ServerClientId);
        }
    }

    /// <summary>
    /// Unsubscribes the callbacks and handler from the cached manager before forgetting it, so a
    /// later Tick can register again cleanly.
    /// </summary>
    public static void Clear() {
        if (manager) {
            manager.OnClientConnectedCallback -= Connected;
            manager.OnClientDisconnectCallback -= Disconnected;
            if (manager.CustomMessagingManager != null) {
                manager.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            }
        }

        manager = null;
        store.Clear();
    }
}

public static class PromiseOutfitControl {
    /// <summary>
    /// Maps each controller to its current body. Stale entries are gathered separately and removed
    /// after the loop, because removing from a dictionary during foreach throws.
    /// </summary>
    private static readonly Dictionary<PlayerControllerB, Entry> players = new Dictionary<PlayerControllerB, Entry>();
    private static readonly List<PlayerControllerB> stale = new List<PlayerControllerB>();
    /// <summary>
    /// Reads private BodyReplacementBase fields by name. A field that is not found stays null, and
    /// Attach reads it through ?. instead.
    /// </summary>
    private static readonly FieldInfo sourceField = AccessTools.Field(
        typeof(BodyReplacementBase), "replacementModel");
    private static readonly FieldInfo shadowField = AccessTools.Field(
        typeof(BodyReplacementBase), "replacementModelShadow");
    private static readonly FieldInfo viewField = AccessTools.Field(
        typeof(BodyReplacementBase), "replacementViewModel");
    /// <summary>
    /// A jagged array shaped like PromiseOutfitProtocol.Controls. It is null until Configure runs,
    /// and Tick skips input while it is null.
    /// </summary>
    private static ConfigEntry<Key>[][] keys;

    public static void Configure(ConfigFile config) {
        // Each row is sized from Controls so that keys[c][i] lines up with bit i. The hard-coded
        // rows 1 and 3 depend on the order of Characters. Both characters default to F6 without
        // clashing, because Tick reads only the current body's row.
        keys = new ConfigEntry<Key>[PromiseOutfitProtocol.Characters.Length][];
        for (int i = 0; i < keys.Length; i++) {
            keys[i] = new ConfigEntry<Key>[PromiseOutfitProtocol.Controls[i].Length];
        }

        keys[1][0] = config.Bind("Outfits.OuroKronii", "ClockKey", Key.F6,
            "Toggle the source-authored clock accessory. None disables this shortcut.");
        keys[1][1] = config.Bind("Outfits.OuroKronii", "CloakKey", Key.F7,
            "Toggle the complete cloak, including lining and metal trim. None disables this shortcut.");
        keys[1][2] = config.Bind("Outfits.OuroKronii", "ClockSyncKey", Key.F8,
            "Toggle game-time clock syncing. Off restores the original model pose; starts off. None disables this shortcut.");
        keys[3][0] = config.Bind("Outfits.NanashiMumei", "CapeKey", Key.F6,
            "Toggle the source-authored cape. None disables this shortcut.");
    }

    /// <summary>
    /// The Awake postfix is required. The OnDestroy prefix and the ragdoll postfix are added only
    /// when those methods are found.
    /// </summary>
    public static void Install(Harmony harmony) {
        harmony.Patch(
            AccessTools.Method(typeof(BodyReplacementBase), "Awake"),
            postfix: new HarmonyMethod(typeof(PromiseOutfitControl), nameof(Created)));
        MethodInfo destroy = AccessTools.Method(typeof(BodyReplacementBase), "OnDestroy");
        if (destroy != null) {
            harmony.Patch(destroy, prefix: new HarmonyMethod(typeof(PromiseOutfitControl), nameof(Destroyed)));
        }

        MethodInfo ragdoll = AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement");
        if (ragdoll != null) {
            harmony.Patch(
                ragdoll,
                postfix: new HarmonyMethod(typeof(PromiseOutfitControl), nameof(Ragdoll)));
        }
    }

    /// <summary>
    /// Requires a source model carrying PromiseOutfitState. The starting mask is this player's
    /// stored record, falling back to the source's serialized mask. The source, shadow and view
    /// models are all bound with it and the entry is recorded. The owner then publishes it without
    /// a revision bump.
    /// </summary>
    public static void Attach(PromiseBody body) {
        if (!body || !body.controller) {
            return;
        }

        PlayerControllerB player = body.controller;
        GameObject source = sourceField?.GetValue(body) as GameObject;
        GameObject shadow = shadowField?.GetValue(body) as GameObject;
        GameObject view = viewField?.GetValue(body) as GameObject;
        if (!source) {
            return;
        }

        PromiseOutfitState sourceState = source.GetComponent<PromiseOutfitState>();
        if (!sourceState) {
            return;
        }

        byte mask = PromiseOutfitNetwork.Mask(player.playerClientId, body.CharacterId, sourceState.AlternateMask);
        // Shadow or view may be null. Bind returns early for those.
        foreach (GameObject model in new[] { source, shadow, view }) {
            Bind(model, player.playerClientId, body.CharacterId, mask);

            // Living clones mirror the source, while the corpse copy owns itself.
            if (model && model != source) {
                if (model.GetComponent<PromiseOutfitState>() is PromiseOutfitState state) {
                    state.SourceState = sourceState;
                }

                if (model.GetComponent<PromiseLanternLight>() is PromiseLanternLight lantern) {
                    lantern.SourceLantern = source.GetComponent<PromiseLanternLight>();
                }
            }
        }

        // Replaces any earlier entry for this controller, so only the newest body is ticked.
        players[player] = new Entry {
            Body = body,
            Player = player,
            Source = sourceState,
            Character = body.CharacterId
        };
        if (player.IsOwner) {
            PromiseOutfitNetwork.Publish(player, body.CharacterId, mask, false);
        }
    }

    /// <summary>
    /// BindPlayer sets CharacterId before Rebind. This lets the cloak-bit choice and the
    /// normalization in Apply use the new character. Rebind first reapplies the old mask, then
    /// Apply sets the requested one.
    /// </summary>
    public static void Bind(GameObject model, ulong player, string character, byte mask) {
        if (!model || !(model.GetComponent<PromiseOutfitState>() is PromiseOutfitState state)) {
            return;
        }

        state.BindPlayer(player, character);
        state.Rebind();
        state.Apply(mask);
    }

    private static void Created(BodyReplacementBase __instance) {
        if (__instance is PromiseBody body) {
            Attach(body);
        }
    }

    /// <summary>
    /// The entry is removed only when it belongs to this body, so a newer body already attached for
    /// the player survives.
    /// </summary>
    private static void Destroyed(BodyReplacementBase __instance) {
        if (!(__instance is PromiseBody body) || !body.controller) {
            return;
        }

        if (players.TryGetValue(body.controller, out Entry entry) && entry.Body == body) {
            players.Remove(body.controller);
        }
    }

    /// <summary>
    /// The corpse is bound to the stored mask, with a fallback of 0. It is then marked Corpse and
    /// unlinked from the source, so LateUpdate keeps the mask it had when the ragdoll was made.
    /// </summary>
    private static void Ragdoll(BodyReplacementBase __instance, GameObject __result) {
        if (__instance is PromiseBody body && body.controller) {
            Bind(__result, body.controller.playerClientId, body.CharacterId,
                PromiseOutfitNetwork.Mask(body.controller.playerClientId, body.CharacterId));
            if (__result && __result.GetComponent<PromiseOutfitState>() is PromiseOutfitState state) {
                state.Corpse = true;
                state.SourceState = null;
                state.Apply(state.AlternateMask);
            }
        }
    }

    /// <summary>
    /// Handles view models created after Attach. Lighting is linked first, and the outfit is bound
    /// only if the player already has an entry.
    /// </summary>
    public static void AttachView(GameObject playerObject, GameObject view) {
        if (!playerObject || !view) {
            return;
        }

        PromiseLightingControl.AttachView(playerObject, view);
        PlayerControllerB player = playerObject.GetComponent<PlayerControllerB>();
        if (player && players.TryGetValue(player, out Entry entry)) {
            Bind(view, player.playerClientId, entry.Character,
                PromiseOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask));
            if (view.GetComponent<PromiseOutfitState>() is PromiseOutfitState state) {
                state.SourceState = entry.Source;
            }
            if (view.GetComponent<PromiseLanternLight>() is PromiseLanternLight lantern) {
                lantern.SourceLantern = entry.Source.GetComponent<PromiseLanternLight>();
            }
        }
    }

    /// <summary>
    /// Input is accepted only for a live, controlled local owner who is not chatting or using the
    /// terminal. If the quick menu flag can't be read, the menu counts as closed.
    /// </summary>
    private static bool CanInput(PlayerControllerB player) {
        if (!player || !player.IsOwner || !player.isPlayerControlled ||
            player.isPlayerDead || player.isTypingChat || player.inTerminalMenu) {
            return false;
        }

        return !PromiseRuntimeMembers.TryRead(PromiseRuntimeMembers.Read(player, "quickMenuManager"),
                   "isMenuOpen", out bool menu) ||
               !menu;
    }

    /// <summary>
    /// Each entry starts from the stored mask, with the source's own mask as fallback, and toggles
    /// one bit per pressed key. Example: with OuroKronii at mask 0, pressing F6 and F8 together
    /// gives 0^1 = 1, then 1^4 = 5.
    /// </summary>
    public static void Tick() {
        PromiseOutfitNetwork.Tick();
        Keyboard keyboard = Keyboard.current;
        stale.Clear();
        foreach (KeyValuePair<PlayerControllerB, Entry> item in players) {
            Entry entry = item.Value;
            PlayerControllerB player = item.Key;
            // A destroyed player, body or source marks the entry for removal after the loop.
            if (!player || !entry.Body || !entry.Source) {
                stale.Add(player);
                continue;
            }

            byte mask = PromiseOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask);
            bool changed = false;
            int c = PromiseOutfitProtocol.CharacterIndex(entry.Character);
            if (keys != null && keyboard != null && c >= 0 && CanInput(player)) {
                for (int i = 0; i < keys[c].Length; i++) {
                    if (keys[c][i] != null && keys[c][i].Value != Key.None &&
                        keyboard[keys[c][i].Value].wasPressedThisFrame) {
                        mask = PromiseOutfitProtocol.Next(c, i, mask);
                        changed = true;
                    }
                }
            }

            // On a change, or once per second otherwise, the owner publishes. The periodic
            // republish keeps the same revision.
            if (player.IsOwner && (changed || Time.unscaledTime >= entry.NextPublish)) {
                PromiseOutfitNetwork.Publish(player, entry.Character, mask, changed);
                entry.NextPublish = Time.unscaledTime + 1f;
            }

            // Applied for non-owners as well, so the source shows received records, and clones
            // then copy it.
            entry.Source.Apply(mask);
        }

        foreach (PlayerControllerB player in stale) {
            players.Remove(player);
        }
    }

    public static void Clear() {
        players.Clear();
        stale.Clear();
        PromiseOutfitNetwork.Clear();
    }

    /// <summary>
    /// A class rather than a struct, so setting NextPublish inside the dictionary loop persists.
    /// </summary>
    private sealed class Entry {
        public PromiseBody Body;
        public PlayerControllerB Player;
        public PromiseOutfitState Source;
        public string Character;
        public float NextPublish;
    }
}

/// <summary>
/// ExecuteAlways lets OnEnable rebuild bindings in edit mode. DefaultExecutionOrder 550 runs this
/// LateUpdate after scripts at the default order.
/// </summary>
[ExecuteAlways]
[DefaultExecutionOrder(550)]
public sealed class PromiseOutfitState : MonoBehaviour {
    /// <summary>
    /// Written per material slot: 1 shows the slot and 0 hides it.
    /// </summary>
    private static readonly int Visibility = Shader.PropertyToID("_PromiseOutfitVisibility");
    /// <summary>
    /// A set bit hides its slots. Apply stores only the normalized value here.
    /// </summary>
    [SerializeField] private byte alternateMask;
    public string CharacterId;
    public string[] ClockMaterialNames = Array.Empty<string>();
    public string[] CloakMaterialNames = Array.Empty<string>();
    public bool HasPlayerBinding;
    public bool Corpse;
    public ulong PlayerClientId;
    [NonSerialized] public PromiseOutfitState SourceState;
    /// <summary>
    /// Cached renderer, slot and bit triples, built once by Initialize until Rebind clears them.
    /// </summary>
    private readonly List<Draw> draws = new List<Draw>();

    private struct Draw {
        public SkinnedMeshRenderer Renderer;
        public int Slot;
        public int Bit;
    }

    private bool ready;
    private MaterialPropertyBlock block;

    public byte AlternateMask => alternateMask;
    /// <summary>
    /// Reading this builds the cache first if needed.
    /// </summary>
    public int BoundDraws {
        get {
            Initialize();
            return draws.Count;
        }
    }

    /// <summary>
    /// Scans every child skinned renderer, inactive ones included, and matches each material slot
    /// by name prefix. Clock matches use bit 0. Cloak matches use bit 1 for OuroKronii and bit 0
    /// otherwise. A slot matching both lists gets two draws.
    /// </summary>
    private void Initialize() {
        if (ready) {
            return;
        }

        ready = true;
        block ??= new MaterialPropertyBlock();
        SkinnedMeshRenderer[] renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (SkinnedMeshRenderer renderer in renderers) {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++) {
                Material material = materials[i];
                if (!material) {
                    continue;
                }

                foreach (string name in ClockMaterialNames ?? Array.Empty<string>()) {
                    if (material.name.StartsWith(name, StringComparison.Ordinal)) {
                        draws.Add(new Draw { Renderer = renderer, Slot = i, Bit = 0 });
                        break;
                    }
                }

                foreach (string name in CloakMaterialNames ?? Array.Empty<string>()) {
                    if (material.name.StartsWith(name, StringComparison.Ordinal)) {
                        draws.Add(new Draw {
                            Renderer = renderer, Slot = i,
                            Bit = CharacterId == "OuroKronii" ? 1 : 0
                        });
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears the ready flag so material or name changes are picked up, then reapplies the current
    /// mask.
    /// </summary>
    public void Rebind() {
        ready = false;
        draws.Clear();
        Initialize();
        Apply(alternateMask);
    }

    public void BindPlayer(ulong player, string character) {
        HasPlayerBinding = true;
        PlayerClientId = player;
        CharacterId = character;
    }

    /// <summary>
    /// Normalizes by character, so an unknown character gives 0 and every slot is shown. Example:
    /// OuroKronii with state 5 hides clock slots (bit 0) and shows cloak slots (bit 1 is clear).
    /// GetPropertyBlock runs first so other values in each slot's block are kept.
    /// </summary>
    public void Apply(byte state) {
        alternateMask = PromiseOutfitProtocol.Normalize(
            PromiseOutfitProtocol.CharacterIndex(CharacterId), state);
        Initialize();
        foreach (Draw draw in draws) {
            if (!draw.Renderer) {
                continue;
            }
            draw.Renderer.GetPropertyBlock(block, draw.Slot);
            block.SetFloat(Visibility, (alternateMask & (1 << draw.Bit)) != 0 ? 0f : 1f);
            draw.Renderer.SetPropertyBlock(block, draw.Slot);
        }
    }

    /// <summary>
    /// At runtime, the serialized mask is shown from the start.
    /// </summary>
    private void Awake() {
        if (Application.isPlaying) {
            Apply(alternateMask);
        }
    }

    /// <summary>
    /// In edit mode, rebinding on enable reflects edited material name lists.
    /// </summary>
    private void OnEnable() {
        if (!Application.isPlaying) {
            Rebind();
        }
    }

    private void LateUpdate() {
        // Clones follow the source's mask. While playing, a network record for the bound player
        // takes priority, except on corpses, which have a null SourceState and keep their own mask.
        byte mask = SourceState ? SourceState.AlternateMask : alternateMask;
        if (Application.isPlaying && HasPlayerBinding && !Corpse) {
            mask = PromiseOutfitNetwork.Mask(PlayerClientId, CharacterId, mask);
        }

        // Runs every frame and rewrites every bound slot's property block.
        Apply(mask);
    }
}
