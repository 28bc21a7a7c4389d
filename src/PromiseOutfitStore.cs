namespace PromiseSuit;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

/// <summary>
/// One player's outfit state for one character, as it goes over the network.
/// </summary>
public struct PromiseOutfitRecord {
    public ulong PlayerId;
    public ulong Owner;
    public byte Character;
    public byte Mask;
    public uint Revision;
}

/// <summary>
/// Holds one record per player and character.
/// </summary>
public sealed class PromiseOutfitStore {
    private readonly Dictionary<(ulong, byte), PromiseOutfitRecord> records = new Dictionary<(ulong, byte), PromiseOutfitRecord>();

    public bool TryGet(ulong player, byte character, out PromiseOutfitRecord record) {
        return records.TryGetValue((player, character), out record);
    }

    /// <summary>
    /// An equal revision is a resend and is taken, so peers that missed a message converge. Only
    /// a lower revision from the same owner is refused; a new owner of the player starts afresh.
    /// </summary>
    public bool Accept(ulong sender, ulong owner, PromiseOutfitRecord record) {
        if (!PromiseOutfitProtocol.Authorized(sender, owner, record.Character, record.Mask) ||
            (TryGet(record.PlayerId, record.Character, out PromiseOutfitRecord stored) &&
             stored.Owner == record.Owner && record.Revision < stored.Revision)) {
            return false;
        }

        records[(record.PlayerId, record.Character)] = record;
        return true;
    }

    public void RemoveOwner(ulong owner) {
        // The records are copied first, since the dictionary cannot change while it is enumerated.
        foreach (KeyValuePair<(ulong, byte), PromiseOutfitRecord> item in records.ToList()) {
            if (item.Value.Owner == owner) {
                records.Remove(item.Key);
            }
        }
    }

    public List<PromiseOutfitRecord> Snapshot() {
        return new List<PromiseOutfitRecord>(records.Values);
    }

    public void Clear() {
        records.Clear();
    }
}

/// <summary>
/// Reads the game's members by name, so a member that a game update renames or drops gives
/// nothing instead of breaking the mod.
/// </summary>
public static class PromiseRuntimeMembers {
    public static object Read(object target, string name) {
        if (target == null) {
            return null;
        }

        FieldInfo field = AccessTools.Field(target.GetType(), name);
        return field != null ? field.GetValue(target) : AccessTools.Property(target.GetType(), name)?.GetValue(target);
    }

    public static bool TryRead<T>(object target, string name, out T value) {
        if (Read(target, name) is T found) {
            value = found;
            return true;
        }

        value = default;
        return false;
    }
}
