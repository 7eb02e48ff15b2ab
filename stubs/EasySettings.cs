// Stand-in for the EasySettings mod: the two events its host raises and settings tabs whose
// elements (header labels and toggled config entries, in order) the host can read back. It draws
// no menu.
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine.Events;

namespace Nessie.ATLYSS.EasySettings
{
    public static class Settings
    {
        private static readonly Dictionary<string, SettingsTab> tabs = new Dictionary<string, SettingsTab>();

        public static UnityEvent OnInitialized { get; } = new UnityEvent();
        public static UnityEvent OnApplySettings { get; } = new UnityEvent();

        public static SettingsTab GetOrAddCustomTab(string label)
        {
            if (!tabs.TryGetValue(label, out SettingsTab tab))
                tabs[label] = tab = new SettingsTab();
            return tab;
        }
    }

    public class SettingsTab
    {
        public List<object> Elements { get; } = new List<object>();

        public void AddHeader(string label)
        {
            Elements.Add(label);
        }

        public void AddToggle(ConfigEntry<bool> entry)
        {
            Elements.Add(entry);
        }
    }
}
