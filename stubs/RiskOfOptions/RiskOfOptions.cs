// Stand-in for the Risk of Options settings-page mod: it keeps each mod's options, description and icon as a page would show them.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.2")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public static class ModSettingsManager
    {
        /// <summary>One mod's page.</summary>
        public sealed class ModPage
        {
            public string Name, Description;
            public Sprite Icon;
            public readonly List<BaseOption> Options = new List<BaseOption>();
        }

        public static readonly Dictionary<string, ModPage> Pages = new Dictionary<string, ModPage>();

        private static ModPage Page(string modGuid, string modName)
        {
            if (!Pages.TryGetValue(modGuid, out var page)) Pages[modGuid] = page = new ModPage();
            page.Name = modName;
            return page;
        }

        public static void AddOption(BaseOption option, string modGuid, string modName) { Page(modGuid, modName).Options.Add(option); }
        public static void SetModDescription(string description, string modGuid, string modName) { Page(modGuid, modName).Description = description; }
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) { Page(modGuid, modName).Icon = iconSprite; }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig { public bool restartRequired; }
    public class CheckBoxConfig : BaseOptionConfig { }
    public class IntSliderConfig : BaseOptionConfig { public int min, max = 100; }
    public class StepSliderConfig : BaseOptionConfig
    {
        public float min, max = 100f, increment = 1f;
        public string FormatString { get; set; } = "{0}";
    }
    public class InputFieldConfig : BaseOptionConfig { }
    public class KeyBindConfig : BaseOptionConfig { }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config; }
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry) : this(entry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> entry, CheckBoxConfig config) : base(entry, config) { }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> entry) : this(entry, new IntSliderConfig()) { }
        public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) : base(entry, config) { }
    }

    public class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> entry) : this(entry, new StepSliderConfig()) { }
        public StepSliderOption(ConfigEntry<float> entry, StepSliderConfig config) : base(entry, config) { }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> entry) : this(entry, new InputFieldConfig()) { }
        public StringInputFieldOption(ConfigEntry<string> entry, InputFieldConfig config) : base(entry, config) { }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : this(entry, new KeyBindConfig()) { }
        public KeyBindOption(ConfigEntry<KeyboardShortcut> entry, KeyBindConfig config) : base(entry, config) { }
    }
}
