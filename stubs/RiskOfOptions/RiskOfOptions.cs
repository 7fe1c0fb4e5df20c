// Stand-in for the Risk of Options menu mod (RiskOfOptions.dll): it keeps what a mod registers
// instead of drawing a settings menu. Not the real mod.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        // Registered descriptions and icons by mod GUID, and every option added.
        public static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>();
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        public static readonly List<BaseOption> Options = new List<BaseOption>();

        public static void SetModDescription(string description, string modGuid, string modName)
        {
            Descriptions[modGuid] = description;
        }

        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName)
        {
            Icons[modGuid] = iconSprite;
        }

        public static void AddOption(BaseOption option)
        {
            Options.Add(option);
        }
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(object configEntry)
        {
            ConfigEntry = configEntry;
        }

        // The setting the option edits.
        public object ConfigEntry { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry)
        {
        }
    }

    public class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry)
        {
            Config = config;
        }

        public StepSliderConfig Config { get; }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry)
        {
            Config = config;
        }

        public IntSliderConfig Config { get; }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class StepSliderConfig
    {
        public float min;
        public float max;
        public float increment;
    }

    public class IntSliderConfig
    {
        public int min;
        public int max;
    }
}
