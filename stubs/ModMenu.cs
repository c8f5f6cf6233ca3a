// Stand-in for the ModMenu plug-in's API (ModMenu): keeps each entry by category and name. Press
// and Set play a player using the menu and answer with the text that the plug-in's code returned.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ModMenu
{
    public static class MenuApi
    {
        public class Entry
        {
            public string Category, Name;
            public Func<string> OnClick, Disabled;
            public bool MasterOnly;
            public Func<bool, string> Setter;
            public ConfigEntryBase Setting;
        }

        public static readonly List<Entry> Entries = new();   // stand-in: what was registered

        public static void Button(string category, string name, Func<string> onClick, bool deferred = false, bool masterOnly = false, Func<string> disabled = null, string description = null) =>
            Entries.Add(new Entry { Category = category, Name = name, OnClick = onClick, MasterOnly = masterOnly, Disabled = disabled });

        public static void Toggle(string category, string name, Func<bool> getter, Func<bool, string> setter, string description = null) =>
            Entries.Add(new Entry { Category = category, Name = name, Setter = setter });

        public static void Setting(string category, ConfigEntryBase entry, string label = null, bool livePreview = false, string description = null) =>
            Entries.Add(new Entry { Category = category, Name = label ?? entry.Definition.Key, Setting = entry });

        // The settings that build adds go on the advanced page.
        public static void Tuning(Action build) => build();

        // Stand-in: a player presses a button; the answer is the disabled reason or onClick's text.
        public static string Press(string category, string name)
        {
            var e = Entries.Single(x => x.Category == category && x.Name == name && x.OnClick != null);
            if (e.Disabled?.Invoke() is { } reason) return reason;
            if (e.MasterOnly && NetworkManager.Singleton?.IsServer != true) return "host only";
            return e.OnClick();
        }

        // Stand-in: a player flips a toggle.
        public static string Set(string category, string name, bool on) =>
            Entries.Single(x => x.Category == category && x.Name == name && x.Setter != null).Setter(on);
    }
}
