// Stand-in for the game's own classes that PromiseSuit reads: the player, its quick menu and the round.
namespace GameNetcodeStuff {
    using Unity.Netcode;

    public class PlayerControllerB : NetworkBehaviour {
        public ulong playerClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public QuickMenuManager quickMenuManager;
    }
}

public class QuickMenuManager : UnityEngine.MonoBehaviour {
    public bool isMenuOpen;
}

public class StartOfRound : Unity.Netcode.NetworkBehaviour {
    public static StartOfRound Instance;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts;
}
