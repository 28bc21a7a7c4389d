// Stand-in for ModelReplacementAPI: a body component that makes the replacement model, its shadow,
// view and corpse copies, and the suit registry with the library's side of a suit change.
namespace ModelReplacement;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public abstract class BodyReplacementBase : MonoBehaviour {
    public PlayerControllerB controller;
    public GameObject replacementModel;
    public GameObject replacementModelShadow;
    public GameObject replacementViewModel;
    /// <summary>The last corpse made, for the host to read.</summary>
    public GameObject replacementDeadBody;
    private bool dead;

    protected abstract GameObject LoadAssetsAndReturnModel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake() {
        controller = GetComponent<PlayerControllerB>();
        replacementModel = Instantiate(LoadAssetsAndReturnModel());
        replacementModelShadow = Instantiate(replacementModel);
        replacementViewModel = Instantiate(replacementModel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy() {
        Destroy(replacementModel);
        Destroy(replacementModelShadow);
        Destroy(replacementViewModel);
    }

    private void LateUpdate() {
        if (controller.isPlayerDead && !dead) {
            replacementDeadBody = LoadRagdollReplacement();
        }
        dead = controller.isPlayerDead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject LoadRagdollReplacement() => Instantiate(replacementModel);
}

public static class ModelReplacementAPI {
    private static readonly Dictionary<string, Type> suits = new();

    public static void RegisterSuitModelReplacement(string suitName, Type bodyReplacementClass) {
        suits[suitName] = bodyReplacementClass;
    }

    /// <summary>
    /// The host's part: the player puts on a suit. Its body replaces the current one, which goes
    /// after the new one woke, as the engine destroys at the end of the frame.
    /// </summary>
    public static void SetPlayerSuit(PlayerControllerB player, string suitName) {
        BodyReplacementBase current = player.GetComponent<BodyReplacementBase>();
        if (suits.TryGetValue(suitName, out Type body)) {
            player.gameObject.AddComponent(body);
        }
        UnityEngine.Object.Destroy(current);
    }
}
