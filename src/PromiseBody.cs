namespace PromiseSuit;

using System;
using ModelReplacement;
using UnityEngine;

/// <summary>
/// The body of one Promise suit. Its model is the bundle's prefab named for the character.
/// </summary>
public abstract class PromiseBody : BodyReplacementBase {
    public abstract string CharacterId { get; }

    protected override GameObject LoadAssetsAndReturnModel() {
        return PromiseSuitPlugin.Bundle.LoadAsset<GameObject>(CharacterId);
    }
}

public sealed class IRySBody : PromiseBody {
    public override string CharacterId => "IRyS";
}

public sealed class OuroKroniiBody : PromiseBody {
    public override string CharacterId => "OuroKronii";
}

public sealed class HakosBaelzBody : PromiseBody {
    public override string CharacterId => "HakosBaelz";
}

public sealed class NanashiMumeiBody : PromiseBody {
    public override string CharacterId => "NanashiMumei";
}

/// <summary>
/// A model's lantern. Copies follow the source's light, as the copies of PromiseOutfitState
/// follow the source's mask.
/// </summary>
public sealed class PromiseLanternLight : MonoBehaviour {
    [NonSerialized] public PromiseLanternLight SourceLantern;

    private void LateUpdate() {
        Light light = GetComponent<Light>();
        Light source = SourceLantern ? SourceLantern.GetComponent<Light>() : null;
        if (light && source) {
            light.enabled = source.enabled;
            light.intensity = source.intensity;
        }
    }
}

public static class PromiseLightingControl {
    /// <summary>
    /// The view's lanterns follow the lantern of the living model of the player's body. A player
    /// with no Promise body leaves the view as it is.
    /// </summary>
    public static void AttachView(GameObject playerObject, GameObject view) {
        PromiseBody body = playerObject.GetComponent<PromiseBody>();
        if (!body || !PromiseRuntimeMembers.TryRead(body, "replacementModel", out GameObject model) || !model) {
            return;
        }

        PromiseLanternLight source = model.GetComponent<PromiseLanternLight>();
        foreach (PromiseLanternLight lantern in view.GetComponentsInChildren<PromiseLanternLight>(true)) {
            lantern.SourceLantern = source;
        }
    }
}
