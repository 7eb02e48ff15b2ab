// Stand-in for the game's own classes that the plug-in reads and hooks. It holds their state and
// nothing of the game; the hooked methods are kept out of line so that Harmony's patches fire.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public enum MainMenuCondition
{
    Lobby,
    CharacterSelect,
}

public class MainMenuManager : MonoBehaviour
{
    public MainMenuCondition _mainMenuCondition;
    public CharacterSelectManager _characterSelectManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set_MenuCondition(MainMenuCondition condition)
    {
        _mainMenuCondition = condition;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load_HostSettings()
    {
    }
}

public class CharacterSelectManager : MonoBehaviour
{
    public InputField _globalNickanmeInput;
}

public class ProfileDataSender : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSend_CharacterFileData()
    {
    }
}

public class Player : MonoBehaviour
{
    public string _globalNickname;
    public string _steamID;
    public bool isLocalPlayer;
}

public static class SteamManager
{
    public static bool Initialized;
}
