using HarmonyLib;
using UnityEngine;

namespace SteamGlobalName
{
    /// <summary>
    /// Harmony patches for game methods we need to hook.
    ///
    /// [HarmonyPatch] applied to the class (with no arguments) tells Harmony to
    /// look for patch prototypes anywhere inside this class when PatchAll runs.
    /// </summary>
    [HarmonyPatch]
    public static class GameStatePatches
    {
        /// <summary>
        /// Apply the toggle as soon as the main menu enters character select.
        /// Loading the profile and refreshing the nickname input is async work;
        /// the host settings and character file patches below also cover the
        /// later transitions after that setup.
        ///
        /// Uses a Postfix so the original method runs first, then our code.
        /// </summary>
        [HarmonyPatch(typeof(MainMenuManager), "Set_MenuCondition")]
        [HarmonyPostfix]
        public static void OnSetMenuCondition(MainMenuManager __instance)
        {
            // Runs on every menu state change; only the character select state triggers an update.
            if (__instance._mainMenuCondition != MainMenuCondition.CharacterSelect)
                return;

            Plugin.Log.LogInfo("Main menu entered character select");
            CharacterSelectManager characterSelect = __instance._characterSelectManager;
            if (Plugin.Instance == null)
            {
                Plugin.Log.LogWarning("Plugin.Instance is null; cannot apply Steam name");
                return;
            }

            if (characterSelect == null)
                Plugin.Log.LogWarning("MainMenuManager._characterSelectManager is null; will search after a delay");
            // Always queued rather than applied at once, so the apply runs after the menu has
            // settled.
            Plugin.Instance.QueueApplySteamName(characterSelect);
        }

        [HarmonyPatch(typeof(MainMenuManager), "Load_HostSettings")]
        [HarmonyPostfix]
        public static void OnLoadHostSettings(MainMenuManager __instance)
        {
            if (Plugin.Instance == null)
            {
                Plugin.Log.LogWarning("Plugin.Instance is null after host settings loaded");
                return;
            }
            CharacterSelectManager characterSelect = __instance._characterSelectManager;
            // The character select manager is passed even when null; the queued coroutine searches
            // for it after its delay.
            Plugin.Instance.QueueApplySteamName(characterSelect);
        }

        [HarmonyPatch(typeof(ProfileDataSender), "OnSend_CharacterFileData")]
        [HarmonyPostfix]
        public static void OnSendCharacterFileData()
        {
            // Looked up by search because this patch has no MainMenuManager instance; a null
            // result is searched for again after the delay.
            CharacterSelectManager characterSelect = Object.FindObjectOfType<CharacterSelectManager>();
            if (Plugin.Instance == null)
            {
                Plugin.Log.LogWarning("Plugin.Instance is null after character file data was sent");
                return;
            }
            // Let Plugin manage a delayed update so we do not race the menu
            // rebuild and accidentally overwrite the player's original name.
            Plugin.Instance.QueueApplySteamName(characterSelect);
        }
    }
}
