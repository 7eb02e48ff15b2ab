using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Nessie.ATLYSS.EasySettings;
using Steamworks;

namespace SteamGlobalName
{
    /// <summary>
    /// Bootstraps the mod. BepInEx discovers this class by its attribute,
    /// creates an instance, and calls Awake() once when the plugin loads.
    /// </summary>
    [BepInPlugin(ModInfo.GUID, ModInfo.NAME, ModInfo.VERSION)]
    // Load EasySettings before this plugin when it is installed; it provides
    // the settings page and tab creation.
    [BepInDependency("Nessie.ATLYSS.EasySettings", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        // A static reference to this instance lets the patch methods in
        // GameStatePatches.cs reach this object. Patch methods must be static
        // because Harmony calls them from outside any instance context.
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>Controls whether the Steam name is applied globally.</summary>
        public static ConfigEntry<bool> UseSteamName;

        // Persist both values. Steam may not be ready on the first menu entry,
        // and the game can still be running when the player quits.
        private ConfigEntry<string> savedOriginalNickname;
        private ConfigEntry<bool> hasSavedOriginalNickname;

        // Harmony manages all our patches. Keeping a Harmony instance lets us
        // patch manually and, if needed, remove patches later.
        private Harmony harmony;

        /// <summary>
        /// Seconds accumulated since the last label refresh; reset to zero at each refresh.
        /// </summary>
        private float labelTimer;
        private static readonly DateTime DeprecationDateUtc = new DateTime(2026, 10, 31, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Keyed by Player component; a destroyed player compares equal to null under Unity's
        /// operator, which RefreshLabels relies on to prune entries.
        /// </summary>
        private readonly Dictionary<Player, string> originals = new Dictionary<Player, string>();
        /// <summary>
        /// Each Steam ID is asked for at most once per session, even if the name never arrives.
        /// </summary>
        private readonly HashSet<ulong> requested = new HashSet<ulong>();
        /// <summary>
        /// Set false only by DisableForDeprecation; every entry point checks it so queued
        /// coroutines and settings callbacks become no-ops afterwards.
        /// </summary>
        private bool isActive = true;

        // Awake() is the BepInEx equivalent of Unity's Awake(): BepInEx calls it
        // when the plugin DLL is loaded, before any scene-specific logic.
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Checked before any config entry or patch exists, so on or after the cutoff nothing
            // is bound or patched and DisableForDeprecation only logs and turns the component off.
            if (DateTime.UtcNow >= DeprecationDateUtc)
            {
                DisableForDeprecation();
                return;
            }

            Log.LogWarning(
                $"{ModInfo.NAME} will disable itself on {DeprecationDateUtc:yyyy-MM-dd} UTC. " +
                "Uninstall it and use RPNames instead: https://thunderstore.io/c/atlyss/p/ModAuthor/RPNames/");

            UseSteamName = Config.Bind(
                "General",
                "Use Steam Name",
                true,
                "Set the global name from your Steam username. Off = use the local name.");
            savedOriginalNickname = Config.Bind("Internal", "Original Nickname", "",
                "Nickname saved before applying the Steam name.");
            hasSavedOriginalNickname = Config.Bind("Internal", "Has Original Nickname", false,
                "Whether an original nickname is available to restore.");

            // Create a Harmony instance and ask it to apply every patch marked
            // with HarmonyPatch attributes anywhere in this assembly.
            harmony = new Harmony(ModInfo.GUID);
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            // Make patch installation visible during launch.
            string[] installedPatches = harmony.GetPatchedMethods()
                .Select(method => method.DeclaringType?.Name + "." + method.Name)
                .ToArray();
            Log.LogInfo("Installed Harmony patches: " + string.Join(", ", installedPatches));
            if (installedPatches.Length == 0)
                Log.LogError("Harmony did not install any patches");

            // EasySettings fires OnInitialized once its menu system is ready.
            // Subscribing avoids a race where we try to add our tab too early.
            Settings.OnInitialized.AddListener(AddSettings);
            // Config.Save runs before RefreshLabels so the toggle value just applied is on disk
            // even if the later work fails.
            Settings.OnApplySettings.AddListener(() =>
            {
                if (!isActive) return;
                Log.LogInfo("Settings applied; refreshing labels and queuing nickname update");
                Config.Save();
                RefreshLabels();
                // EasySettings performs its menu-state rebuild after its own
                // OnApplySettings handlers return. Queue our write after that
                // rebuild instead of patching EasySettings' private methods.
                var characterSelect = FindObjectOfType<CharacterSelectManager>();
                // May pass null when character select is not loaded; the coroutine searches again
                // after its delay.
                QueueApplySteamName(characterSelect);
            });
            Log.LogInfo(ModInfo.NAME + " " + ModInfo.VERSION + " loaded");
        }

        // --- EasySettings ---
        private void AddSettings()
        {
            if (!isActive) return;
            // GetOrAddCustomTab creates a settings page with the given ID if it
            // does not already exist, then returns it for us to populate.
            SettingsTab tab = Settings.GetOrAddCustomTab(ModInfo.NAME);
            tab.AddHeader("Global Name");
            tab.AddToggle(UseSteamName);
        }

        // ===============================================================
        // Nickname logic — applied when the character select screen opens
        // ===============================================================

        // --- Per-frame work: refresh visible name labels so that
        //     flipping the toggle in EasySettings takes effect immediately.
        //     Runs ~1/sec only. ---
        private void Update()
        {
            if (!isActive) return;
            // Also checked every frame, so a session that crosses the cutoff unpatches itself and
            // restores names without a restart.
            if (DateTime.UtcNow >= DeprecationDateUtc)
            {
                DisableForDeprecation();
                return;
            }

            labelTimer += Time.deltaTime;
            if (labelTimer >= 1f)
            {
                labelTimer = 0f;
                RefreshLabels();
            }
        }

        // Apply the toggle. When on, set the global nickname (persisted in the
        // character select input) to the persona name reported by Steam. When
        // toggled off, restore the original nickname saved when toggled on.
        // When no original nickname has been saved, leave the input unchanged.
        internal void ApplySteamName(CharacterSelectManager characterSelect)
        {
            if (!isActive) return;
            if (characterSelect == null)
            {
                Log.LogWarning("Cannot apply Steam name: CharacterSelectManager was not found");
                return;
            }

            // The member name is spelled as the game declares it.
            var input = characterSelect._globalNickanmeInput;
            if (input == null)
            {
                Log.LogWarning("Character select nickname input is not available");
                return;
            }

            // Both entries are bound only after the deprecation check in Awake, so they are null
            // when Awake returned early.
            if (savedOriginalNickname == null || hasSavedOriginalNickname == null)
            {
                Log.LogError("Original nickname configuration is not initialized");
                return;
            }

            if (!UseSteamName.Value)
            {
                Log.LogInfo("Steam global nickname setting is disabled");
                // Off = restore the local name stored in BepInEx. Read that
                // long-lived value first because the character file input may
                // have been refreshed by an earlier Steam name application.
                if (hasSavedOriginalNickname.Value)
                {
                    string restore = savedOriginalNickname.Value;
                    Log.LogInfo("Restoring nickname to '" + restore + "' (input currently '" + input.text + "')");
                    // Restore via the input itself (the same path the game uses
                    // when you type a name), which updates _characterFile and
                    // sets the global nickname — not just the visible label.
                    SetInputText(input, restore, false);
                    // Clearing the saved name after restoring means the next switch back on
                    // captures whatever name the player has then.
                    savedOriginalNickname.Value = "";
                    hasSavedOriginalNickname.Value = false;
                    Config.Save();
                }
                else
                {
                    Log.LogInfo("Steam name is disabled, but no original nickname is stored");
                }
                return;
            }

            string steamName = LocalSteamName();
            if (string.IsNullOrWhiteSpace(steamName))
            {
                Log.LogWarning("Steam persona name is unavailable; cannot set the character select nickname");
                return;
            }

            // The original is captured only once; later applications with a stale input never
            // overwrite it. An input already equal to the Steam name is not saved, so there is
            // nothing to restore.
            if (!hasSavedOriginalNickname.Value && input.text != steamName)
            {
                savedOriginalNickname.Value = input.text;
                hasSavedOriginalNickname.Value = true;
                Config.Save();
                Log.LogInfo("Saved original global nickname '" + input.text + "'");
            }
            else if (!hasSavedOriginalNickname.Value)
            {
                Log.LogInfo("Input already matches the Steam name; no original nickname was captured");
            }

            // Apply through the input so the game writes the value into
            // _characterFile and treats it as "globally set" in its native sense.
            SetInputText(input, steamName, true);
            Log.LogInfo("Set character select global nickname to '" + steamName + "'");
        }

        internal void QueueApplySteamName(CharacterSelectManager characterSelect)
        {
            if (!isActive) return;
            StartCoroutine(ApplySteamNameAfterMenuUpdate(characterSelect));
        }

        private IEnumerator ApplySteamNameAfterMenuUpdate(CharacterSelectManager characterSelect)
        {
            // Let Unity finish SetActive and any EasySettings menu work first.
            yield return null;
            // The last Profile_Delete sequence can make Load_CharacterFileData run
            // again after this mod's immediate attempt. Retain a final attempt.
            yield return new WaitForSeconds(0.25f);
            if (!isActive) yield break;
            // A Unity object destroyed during the wait also compares equal to null, so it is
            // looked up again.
            if (characterSelect == null)
            {
                characterSelect = FindObjectOfType<CharacterSelectManager>();
                if (characterSelect == null)
                {
                    Log.LogWarning("CharacterSelectManager not found after waiting for the main menu to update");
                    yield break;
                }
            }

            ApplySteamName(characterSelect);
        }

        private void DisableForDeprecation()
        {
            if (!isActive) return;
            isActive = false;
            // Null-conditional because Awake can call this before the Harmony instance is created.
            harmony?.UnpatchSelf();
            foreach (var entry in originals)
                if (entry.Key != null) entry.Key._globalNickname = entry.Value;
            originals.Clear();

            if (savedOriginalNickname != null && hasSavedOriginalNickname != null && hasSavedOriginalNickname.Value)
            {
                var characterSelect = FindObjectOfType<CharacterSelectManager>();
                var input = characterSelect == null ? null : characterSelect._globalNickanmeInput;
                if (input != null)
                {
                    // Restores the saved name only while the input exists; otherwise the saved
                    // values stay in config for a later run.
                    SetInputText(input, savedOriginalNickname.Value, false);
                    savedOriginalNickname.Value = "";
                    hasSavedOriginalNickname.Value = false;
                    Config.Save();
                }
            }

            Log.LogWarning(
                $"{ModInfo.NAME} reached its deprecation date ({DeprecationDateUtc:yyyy-MM-dd} UTC). " +
                "Harmony patches have been removed and this mod is now disabled. Uninstall it and use RPNames instead: https://thunderstore.io/c/atlyss/p/ModAuthor/RPNames/");
            // Disabling the component stops Update; coroutines already started keep running but
            // exit on isActive.
            enabled = false;
        }

        // Apply text through the input so ProfileListController (and anything
        // else listening to changes) is notified the same way the game does it.
        private static void SetInputText(InputField input, string text, bool activate)
        {
            // Skipping an unchanged value avoids firing change listeners and activating the field
            // for nothing.
            if (input.text == text) return;
            // Activation is used only when applying the Steam name; restoring sets the text
            // without focusing the field.
            if (activate) input.ActivateInputField();
            input.text = text;
        }

        // ===============================================================
        // Nameplates / player name labels (every nearby player)
        // ===============================================================

        internal void RefreshLabels()
        {
            foreach (var p in FindObjectsOfType<Player>())
            {
                if (p == null) continue;
                UpdateLabel(p);
            }

            // Forget destroyed players so the dictionary does not grow forever.
            foreach (var key in originals.Keys.Where(k => k == null).ToList())
                originals.Remove(key);
        }

        private void UpdateLabel(Player p)
        {
            if (!UseSteamName.Value)
            {
                // Restore whatever _globalNickname held before we took over.
                if (originals.TryGetValue(p, out string original))
                {
                    p._globalNickname = original;
                    originals.Remove(p);
                }
                return;
            }

            // Players whose Steam ID is empty or not numeric keep their own name.
            if (!ulong.TryParse(p._steamID, out ulong steamId)) return;

            string steamName = p.isLocalPlayer ? LocalSteamName() : SteamNameFor(steamId);
            if (string.IsNullOrWhiteSpace(steamName)) return;

            // Remember the original so it can be restored if the toggle is off.
            if (!originals.ContainsKey(p))
            {
                string orig = p._globalNickname;
                // A player whose nickname is still empty is skipped until the game fills it, so an
                // empty string is never saved as the original to restore.
                if (string.IsNullOrEmpty(orig)) return;
                originals[p] = orig;
            }

            if (p._globalNickname != steamName)
                p._globalNickname = steamName;
        }

        // ===============================================================
        // Steam helpers
        // ===============================================================

        private static string LocalSteamName()
        {
            if (!SteamManager.Initialized) return null;
            // Returns null when the Steam manager is not initialized; callers treat null and
            // whitespace as unavailable.
            return SteamFriends.GetPersonaName();
        }

        private string SteamNameFor(ulong id)
        {
            if (!SteamAPI.IsSteamRunning()) return null;
            var cid = new CSteamID(id);
            string name = SteamFriends.GetFriendPersonaName(cid);
            // A placeholder or empty name means Steam has not cached this user yet; null is
            // returned and the next refresh, about a second later, tries again.
            if (string.IsNullOrWhiteSpace(name) || name == "[unknown]")
            {
                // Steam will fill this in shortly; ask once and check again at the next refresh.
                if (requested.Add(id))
                    SteamFriends.RequestUserInformation(cid, true);
                return null;
            }
            return name;
        }
    }
}
