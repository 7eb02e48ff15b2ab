// Does the host's part that the game and BepInEx play for the plug-in: sets up Steam, builds the
// main menu and a local player, loads the plug-in, opens character select and runs about two
// seconds of frames, then prints both names.
using System;
using Nessie.ATLYSS.EasySettings;
using SteamGlobalName;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

if (args.Length != 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <local nickname> <Steam name>");
    return 1;
}

SteamAPI.Running = true;
SteamManager.Initialized = true;
SteamFriends.PersonaName = args[1];

var input = new InputField { text = args[0] };
var mainMenu = new MainMenuManager { _characterSelectManager = new CharacterSelectManager { _globalNickanmeInput = input } };
var player = new Player { _globalNickname = args[0], _steamID = "76561198000000001", isLocalPlayer = true };

new GameObject().AddComponent<Plugin>();
Settings.OnInitialized.Invoke();
mainMenu.Set_MenuCondition(MainMenuCondition.CharacterSelect);
for (int frame = 0; frame < 120; frame++)
    MonoBehaviour.RunFrame(1f / 60f);

Console.WriteLine("Nickname input: " + input.text);
Console.WriteLine("Nameplate: " + player._globalNickname);
return 0;
