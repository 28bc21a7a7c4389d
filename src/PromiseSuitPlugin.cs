namespace PromiseSuit;

using System.IO;
using BepInEx;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

/// <summary>
/// The mod's start, which BepInEx loads: it loads the model bundle, binds the keys, installs the
/// patches, registers the suits and drives the outfits each frame.
/// </summary>
[BepInPlugin(Id, "PromiseSuit", "1.0.0")]
[BepInDependency("meow.ModelReplacementAPI")]
public sealed class PromiseSuitPlugin : BaseUnityPlugin {
    public const string Id = "GarneNex.PromiseSuit";
    public static AssetBundle Bundle;

    private void Awake() {
        // The bundle lies beside the mod's assembly.
        Bundle = AssetBundle.LoadFromFile(Path.Combine(
            Path.GetDirectoryName(typeof(PromiseSuitPlugin).Assembly.Location), "promisesuit"));
        PromiseOutfitControl.Configure(Config);
        PromiseOutfitControl.Install(new Harmony(Id));
        ModelReplacementAPI.RegisterSuitModelReplacement("IRyS", typeof(IRySBody));
        ModelReplacementAPI.RegisterSuitModelReplacement("OuroKronii", typeof(OuroKroniiBody));
        ModelReplacementAPI.RegisterSuitModelReplacement("HakosBaelz", typeof(HakosBaelzBody));
        ModelReplacementAPI.RegisterSuitModelReplacement("NanashiMumei", typeof(NanashiMumeiBody));
    }

    private void Update() {
        PromiseOutfitControl.Tick();
    }

    private void OnDestroy() {
        PromiseOutfitControl.Clear();
    }
}
