/*
 * Holds the user-scoped language choice; Default is one synchronized instance, and "auto" leaves
 * the system language in place, as App checks.
 */
using System;
using System.Configuration;

namespace NKnxUpdateV4Gui.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        // "auto": die Sprache des Systems
        [UserScopedSetting]
        [DefaultSettingValue("auto")]
        public String Language
        {
            get => (String)this["Language"];
            set => this["Language"] = value;
        }
    }
}
