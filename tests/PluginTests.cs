/*
 * Tests for the SteamGlobalName plug-in, run against the stub engine, Steam, BepInEx and
 * EasySettings. Before each test the constructor resets the shared static state and sends console
 * output into a StringWriter, so log lines can be checked; Dispose puts the console back. Start
 * builds a plug-in without running Awake, binding its config entries and patching by reflection.
 * Tests then drive the plug-in through hooked game methods, direct calls and RunFrame, and read
 * back nameplates, input text, the log and the saved config file.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Nessie.ATLYSS.EasySettings;
using SteamGlobalName;
using Steamworks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in, the engine and Steam keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SteamGlobalName.Tests
{
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Reaches Plugin's private fields and the Awake lambda by reflection.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temporary folder;
        /// once that folder is the working directory, the config path lands inside it and no
        /// earlier test's file is read back.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Taken before the constructor calls SetOut, so Dispose can restore the real console.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        // Each test starts from an empty world: no live objects, no patches, a fresh config folder.
        public PluginTests()
        {
            // FindObjectsOfType returns an array copy, so removing objects from the live list
            // inside this loop is safe; leftovers then equal null and get no Update.
            foreach (var obj in Object.FindObjectsOfType<Object>())
                Object.Destroy(obj);
            // Harmony's patches are process-wide, so patches left by an earlier test must be
            // removed here.
            new Harmony(ModInfo.GUID).UnpatchAll(ModInfo.GUID);
            // The toggle is static; the expiry test asserts that it stays null.
            Plugin.UseSteamName = null;
            Directory.SetCurrentDirectory(folder);
            // ManualLogSource writes through Console.WriteLine, so every log line ends up in log.
            Console.SetOut(log);
            SteamAPI.Running = true;
            SteamManager.Initialized = true;
            SteamFriends.PersonaName = "SteamMe";
        }

        public void Dispose()
        {
            Console.SetOut(console);
        }

        // The expiry date has passed, so this builds what Awake makes after its date check. The
        // component is disabled so that frames do not run Update, whose own date check would turn
        // the plug-in off; its coroutines still run, as in the engine.
        private static Plugin Start()
        {
            // The BaseUnityPlugin constructor opens the config file under the current directory,
            // so the constructor's SetCurrentDirectory must come first.
            var plugin = new Plugin { enabled = false };
            Plugin.Instance = plugin;
            Plugin.Log = plugin.Logger;
            Plugin.UseSteamName = plugin.Config.Bind("General", "Use Steam Name", true, "");
            // Bind takes up any value already in the file, so a second Start on the same folder
            // reads back what the first saved.
            Set(plugin, "savedOriginalNickname", plugin.Config.Bind("Internal", "Original Nickname", "", ""));
            Set(plugin, "hasSavedOriginalNickname", plugin.Config.Bind("Internal", "Has Original Nickname", false, ""));
            var harmony = new Harmony(ModInfo.GUID);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Set(plugin, "harmony", harmony);
            return plugin;
        }

        private static void Set(Plugin plugin, string field, object value)
        {
            // A renamed field makes GetField return null, and SetValue then throws
            // NullReferenceException.
            typeof(Plugin).GetField(field, Private).SetValue(plugin, value);
        }

        private static MainMenuManager MainMenu(string nickname)
        {
            // The input, the character select and the menu are all live objects, so the engine
            // stub's FindObjectOfType can return them.
            var input = new InputField { text = nickname };
            return new MainMenuManager { _characterSelectManager = new CharacterSelectManager { _globalNickanmeInput = input } };
        }

        // One frame to pass `yield return null`, then the 0.25 s wait.
        private static void RunQueuedApply()
        {
            // With the stub's counting, this frame takes the null wait to -0.1 and steps on to the
            // 0.25 s wait.
            MonoBehaviour.RunFrame(0.1f);
            // 0.25 - 0.25 = 0, which counts as over, so the routine finishes; any shorter frame
            // would leave it pending.
            MonoBehaviour.RunFrame(0.25f);
        }

        private string SavedConfig()
        {
            // Throws FileNotFoundException if nothing has been saved yet.
            return File.ReadAllText(Path.Combine(folder, "BepInEx", "config", ModInfo.GUID + ".cfg"));
        }

        [Fact]
        public void LoadAfterExpiryTurnsItselfOffAndChangesNothing()
        {
            var mainMenu = MainMenu("Local");
            var player = new Player { _globalNickname = "Local", _steamID = "11", isLocalPlayer = true };

            // AddComponent runs the real Awake, so this test depends on the clock being past the
            // expiry date.
            var plugin = new GameObject().AddComponent<Plugin>();
            mainMenu.Set_MenuCondition(MainMenuCondition.CharacterSelect);
            for (int frame = 0; frame < 3; frame++)
                MonoBehaviour.RunFrame(1f);

            // The format is "[Level:SourceName] message", where the source name is taken from the
            // plug-in's BepInPlugin attribute.
            Assert.Contains("[Warning:SteamGlobalName] SteamGlobalName reached its deprecation date (2026-10-31 UTC)", log.ToString());
            Assert.Null(Plugin.UseSteamName);
            Assert.False(Harmony.HasAnyPatches(ModInfo.GUID));
            Assert.False(plugin.enabled);
            Assert.Equal("Local", mainMenu._characterSelectManager._globalNickanmeInput.text);
            Assert.Equal("Local", player._globalNickname);
        }

        [Fact]
        public void SettingsPageHasHeaderAndToggle()
        {
            var plugin = Start();
            // Binds the private AddSettings by name. Settings' events and tabs are static and
            // never reset, so a second Invoke anywhere would run this listener again on the same
            // tab.
            Settings.OnInitialized.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), plugin, "AddSettings"));

            Settings.OnInitialized.Invoke();

            var tab = Settings.GetOrAddCustomTab("SteamGlobalName");
            // Order matters: the header string first, then the very entry object that Start bound.
            Assert.Equal(new object[] { "Global Name", Plugin.UseSteamName }, tab.Elements);
        }

        [Fact]
        public void EachPatchPutsSteamNameIntoNicknameAndSavesOriginalOnce()
        {
            Start();
            var mainMenu = MainMenu("Local");
            var input = mainMenu._characterSelectManager._globalNickanmeInput;
            Action[] hooks =
            {
                () => mainMenu.Set_MenuCondition(MainMenuCondition.CharacterSelect),
                mainMenu.Load_HostSettings,
                new ProfileDataSender().OnSend_CharacterFileData,
            };

            // The name typed between hooks is not saved over the first one.
            foreach (var hook in hooks)
            {
                hook();
                RunQueuedApply();
                Assert.Equal("SteamMe", input.text);
                input.text = "Typed later";
            }
            // After Lobby and its wait, the typed name must survive; only the hooks queue the
            // Steam name.
            mainMenu.Set_MenuCondition(MainMenuCondition.Lobby);
            RunQueuedApply();

            Assert.Equal("Typed later", input.text);
            // The stub's Save writes "Key = Value", and a bool is written as "True" or "False".
            Assert.Contains("Original Nickname = Local", SavedConfig());
            Assert.Contains("Has Original Nickname = True", SavedConfig());
        }

        [Fact]
        public void ToggleOffRestoresSavedNicknameAfterRestart()
        {
            var plugin = Start();
            var mainMenu = MainMenu("Local");
            var input = mainMenu._characterSelectManager._globalNickanmeInput;
            // A direct call applies at once, with no wait, and is expected to focus the input.
            plugin.ApplySteamName(mainMenu._characterSelectManager);
            Assert.True(input.isFocused);

            // A restart: a new plug-in on the same config file.
            Object.Destroy(plugin);
            new Harmony(ModInfo.GUID).UnpatchAll(ModInfo.GUID);
            Start();
            Plugin.UseSteamName.Value = false;
            mainMenu.Set_MenuCondition(MainMenuCondition.CharacterSelect);
            RunQueuedApply();

            Assert.Equal("Local", input.text);
            Assert.Contains("Has Original Nickname = False", SavedConfig());
            // The entry is expected to be emptied. Removing "\r" makes the check hold with Windows
            // line endings from WriteAllLines.
            Assert.Contains("Original Nickname = \n", SavedConfig().Replace("\r", ""));
        }

        [Fact]
        public void NameplatesShowSteamNamesAndComeBackWhenToggledOff()
        {
            var plugin = Start();
            var local = new Player { _globalNickname = "Local", _steamID = "11", isLocalPlayer = true };
            var remote = new Player { _globalNickname = "Remote", _steamID = "22" };
            var late = new Player { _globalNickname = "Late", _steamID = "33" };
            // In the Steam stub, a first request for 22 marks it fetched and returns true, but the
            // name shows only on the next refresh; 33 is still unknown, so its request returns
            // false.
            SteamFriends.Users[22] = "SteamFriend";

            plugin.RefreshLabels();
            Assert.Equal(new[] { "SteamMe", "Remote", "Late" }, new[] { local, remote, late }.Select(p => p._globalNickname));

            // Each user is asked for once: one Steam did not know then stays unnamed.
            SteamFriends.Users[33] = "SteamLate";
            plugin.RefreshLabels();
            Assert.Equal(new[] { "SteamMe", "SteamFriend", "Late" }, new[] { local, remote, late }.Select(p => p._globalNickname));

            Object.Destroy(remote);
            plugin.RefreshLabels();
            // Local and remote had been renamed; once remote is destroyed, the refresh is expected
            // to keep one entry.
            Assert.Single((IDictionary)typeof(Plugin).GetField("originals", Private).GetValue(plugin));

            Plugin.UseSteamName.Value = false;
            plugin.RefreshLabels();
            Assert.Equal("Local", local._globalNickname);
        }

        [Fact]
        public void SettingsAppliedSavesConfigRefreshesNameplatesAndQueuesNickname()
        {
            var plugin = Start();
            var mainMenu = MainMenu("Local");
            var input = mainMenu._characterSelectManager._globalNickanmeInput;
            var player = new Player { _globalNickname = "Local", _steamID = "11", isLocalPlayer = true };
            // The one lambda that Awake adds to OnApplySettings.
            var applied = typeof(Plugin).GetMethods(Private).Single(m => m.Name.StartsWith("<Awake>"));

            applied.Invoke(plugin, null);

            Assert.Contains("Use Steam Name = True", SavedConfig());
            Assert.Equal("SteamMe", player._globalNickname);
            // The input changes only after the queued wait.
            Assert.Equal("Local", input.text);
            RunQueuedApply();
            Assert.Equal("SteamMe", input.text);
        }

        [Fact]
        public void ExpiryCrossedInSessionUnpatchesAndRestoresNames()
        {
            var plugin = Start();
            var mainMenu = MainMenu("Local");
            var input = mainMenu._characterSelectManager._globalNickanmeInput;
            var player = new Player { _globalNickname = "Local", _steamID = "11", isLocalPlayer = true };
            plugin.ApplySteamName(mainMenu._characterSelectManager);
            plugin.RefreshLabels();

            // Lets RunFrame call Update, whose date check turns the plug-in off.
            plugin.enabled = true;
            MonoBehaviour.RunFrame(0.1f);

            Assert.False(plugin.enabled);
            Assert.False(Harmony.HasAnyPatches(ModInfo.GUID));
            Assert.Equal("Local", player._globalNickname);
            Assert.Equal("Local", input.text);
            Assert.Contains("Has Original Nickname = False", SavedConfig());
        }

        [Fact]
        public void NothingChangesWithoutSteam()
        {
            var plugin = Start();
            var mainMenu = MainMenu("Local");
            var local = new Player { _globalNickname = "Local", _steamID = "11", isLocalPlayer = true };
            // A user of its own: Steam's fetched users outlive a test.
            var remote = new Player { _globalNickname = "Remote", _steamID = "44" };
            // The stub's fetched set is static and never cleared, so this test uses an ID of its
            // own.
            SteamFriends.Users[44] = "SteamFriend";
            SteamManager.Initialized = false;
            SteamAPI.Running = false;

            plugin.ApplySteamName(mainMenu._characterSelectManager);
            plugin.RefreshLabels();
            // Two refreshes, because with Steam up the second one would give a fetched name.
            plugin.RefreshLabels();

            Assert.Equal("Local", mainMenu._characterSelectManager._globalNickanmeInput.text);
            Assert.Equal("Local", local._globalNickname);
            Assert.Equal("Remote", remote._globalNickname);
        }

        [Fact]
        public void MissingCharacterSelectIsReportedAfterTheWait()
        {
            Start();

            // No menu was built, so no CharacterSelectManager is live when the wait ends.
            new ProfileDataSender().OnSend_CharacterFileData();
            RunQueuedApply();

            Assert.Contains("CharacterSelectManager not found after waiting for the main menu to update", log.ToString());
        }

        [Fact]
        public void InputAlreadyHoldingSteamNameSavesNothingToRestore()
        {
            var plugin = Start();
            // The input already holds the persona name "SteamMe", so the first call finds no other
            // name to keep.
            var mainMenu = MainMenu("SteamMe");

            plugin.ApplySteamName(mainMenu._characterSelectManager);
            Plugin.UseSteamName.Value = false;
            // The toggle is now off, yet nothing is stored, so the input keeps "SteamMe" and the
            // log explains why.
            plugin.ApplySteamName(mainMenu._characterSelectManager);

            Assert.Equal("SteamMe", mainMenu._characterSelectManager._globalNickanmeInput.text);
            Assert.Contains("no original nickname is stored", log.ToString());
        }

        [Fact]
        public void PlayersWithoutNicknameOrNumericSteamIdAreLeftAlone()
        {
            var plugin = Start();
            var unnamed = new Player { _globalNickname = "", _steamID = "11", isLocalPlayer = true };
            // "guest" does not parse as a number.
            var noId = new Player { _globalNickname = "Guest", _steamID = "guest", isLocalPlayer = true };

            plugin.RefreshLabels();

            Assert.Equal("", unnamed._globalNickname);
            Assert.Equal("Guest", noId._globalNickname);
        }
    }
}
