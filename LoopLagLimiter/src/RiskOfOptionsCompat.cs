/*
 * Registers this plugin's config entries on the Risk of Options settings page when that plugin is
 * loaded, using only reflection. TryRegister finds the Risk of Options assembly and its
 * ModSettingsManager.AddOption. It then turns each Plugin.Options entry into an option object
 * through Create and registers it under the plugin's GUID and name. A description and an icon are
 * added as optional extras. rooAsm is set by TryRegister and read by Create, so Create only works
 * after TryRegister has resolved it.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LoopLagLimiter
{
    /// <summary>
    /// Optional Risk of Options integration. Everything speaks to Risk of Options through
    /// reflection on plugin Config entries, so there is no compile or load time dependency
    /// on RoO.
    /// </summary>
    internal static class RiskOfOptionsCompat
    {
        private const string ROO = "com.rune580.riskofoptions";
        private static Assembly rooAsm;

        /// <summary>Quietly does nothing without Risk of Options.</summary>
        public static void TryRegister()
        {
            // A missing key in BepInEx's loaded plugin table means Risk of Options is not
            // installed, so nothing is logged.
            if (!Chainloader.PluginInfos.TryGetValue(ROO, out PluginInfo info)) return;

            if (info != null && info.Instance != null)
                rooAsm = info.Instance.GetType().Assembly;
            // If no plugin instance is available, loaded non-dynamic assemblies are scanned by
            // simple name and the first match wins.
            if (rooAsm == null)
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (!a.IsDynamic && a.GetName().Name == "RiskOfOptions")
                    { rooAsm = a; break; }

            if (rooAsm == null)
            { Plugin.Log.LogWarning("Risk of Options assembly not found; skipping settings page."); return; }
            Type modSettings = TypeFinder.FindIn(rooAsm, "RiskOfOptions.ModSettingsManager");
            if (modSettings == null)
            { Plugin.Log.LogWarning("Risk of Options found but ModSettingsManager is missing; skipping settings page."); return; }
            Type baseOption = TypeFinder.FindIn(rooAsm, "RiskOfOptions.Options.BaseOption");
            // AddOption is matched by its exact (BaseOption, string, string) signature, so a
            // changed API shape yields null here.
            MethodInfo addOption = modSettings.GetMethod(
                "AddOption",
                new[] { baseOption, typeof(string), typeof(string) });
            if (addOption == null)
            { Plugin.Log.LogWarning("Risk of Options API mismatch (AddOption); skipping settings page."); return; }

            int n = 0;
            foreach (var o in Plugin.Options)
            {
                // Each entry gets its own try, so one failing option is logged at debug level and
                // skipped without stopping the others.
                try
                {
                    object opt = Create(o);
                    // A null result means the setting type or option class is unsupported; such
                    // entries are skipped silently and not counted in n.
                    if (opt == null) continue;
                    addOption.Invoke(null, new object[] { opt, Plugin.GUID, Plugin.NAME });
                    n++;
                }
                catch (Exception e) { Plugin.Log.LogDebug($"Risk of Options: skipped {o.Entry.Definition.Key}: {e.Message}"); }
            }

            // Description and icon share one try, so an exception from SetModDescription also
            // skips the icon.
            try
            {
                MethodInfo setDescription = modSettings.GetMethod(
                    "SetModDescription", new[] { typeof(string), typeof(string), typeof(string) });
                setDescription?.Invoke(null, new object[] {
                    "Performance fixes for long, heavily looped runs: caps runaway Meat Hook pulls, dead orbs, "
                    + "post-teleporter waves and the physics catch-up spiral, plus optional proc limits and a "
                    + "lag diagnostics tool.",
                    Plugin.GUID, Plugin.NAME
                });
                Sprite icon = LoadIcon();
                MethodInfo setIcon = modSettings.GetMethod(
                    "SetModIcon", new[] { typeof(Sprite), typeof(string), typeof(string) });
                if (icon != null && setIcon != null)
                    setIcon.Invoke(null, new object[] { icon, Plugin.GUID, Plugin.NAME });
            }
            catch (Exception e) { Plugin.Log.LogDebug($"Risk of Options icon/description skipped: {e.Message}"); }
            // This is logged even when n is zero.
            Plugin.Log.LogInfo($"Risk of Options page registered ({n} settings).");
        }

        /// <summary>
        /// Maps the entry's setting type to a Risk of Options option/config class pair. For
        /// example, a float entry with Min 0, Max 2 and Step 0.1 gets a StepSliderConfig with min
        /// 0, max 2, increment 0.1 and a two-decimal format. Unlisted setting types return null.
        /// </summary>
        private static object Create(Plugin.OptionInfo o)
        {
            Type setting = o.Entry.SettingType;
            string optionName, configName;
            if (setting == typeof(bool)) { optionName = "CheckBoxOption"; configName = "CheckBoxConfig"; }
            else if (setting == typeof(int)) { optionName = "IntSliderOption"; configName = "IntSliderConfig"; }
            else if (setting == typeof(float)) { optionName = "StepSliderOption"; configName = "StepSliderConfig"; }
            else if (setting == typeof(string)) { optionName = "StringInputFieldOption"; configName = "InputFieldConfig"; }
            else if (setting == typeof(KeyboardShortcut)) { optionName = "KeyBindOption"; configName = "KeyBindConfig"; }
            else return null;

            Type optType = TypeFinder.FindIn(rooAsm, "RiskOfOptions.Options." + optionName);
            Type cfgType = TypeFinder.FindIn(rooAsm, "RiskOfOptions.OptionConfigs." + configName);
            if (optType == null) return null;
            // Without a config class the option is built from the entry alone, so the restart flag
            // and range are not applied.
            if (cfgType == null) return Activator.CreateInstance(optType, new object[] { o.Entry });

            object cfg = Activator.CreateInstance(cfgType);
            Set(cfg, "restartRequired", o.Restart);
            // Ranges apply only when Max > Min, so equal bounds (for example, both zero) leave the
            // defaults of Risk of Options. Int bounds are truncated: Min 1.9 becomes 1.
            if (setting == typeof(int) && o.Max > o.Min) { Set(cfg, "min", (int)o.Min); Set(cfg, "max", (int)o.Max); }
            else if (setting == typeof(float) && o.Max > o.Min)
            {
                Set(cfg, "min", o.Min);
                Set(cfg, "max", o.Max);
                Set(cfg, "increment", o.Step);
                PropertyInfo fmt = AccessTools.Property(cfgType, "FormatString");
                if (fmt != null && fmt.CanWrite) fmt.SetValue(cfg, "{0:0.00}", null);
            }
            return Activator.CreateInstance(optType, new object[] { o.Entry, cfg });
        }

        /// <summary>
        /// A missing field is ignored, so a config class lacking a field just keeps its default.
        /// </summary>
        private static void Set(object target, string field, object value)
        {
            FieldInfo f = AccessTools.Field(target.GetType(), field);
            if (f != null) f.SetValue(target, value);
        }

        /// <summary>
        /// Loads the embedded PNG into a texture whose 2x2 starting size LoadImage replaces, then
        /// centres the sprite pivot. It returns null if the resource is absent or fails to decode.
        /// </summary>
        private static Sprite LoadIcon()
        {
            var asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("LoopLagLimiter.icon.png"))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(ms.ToArray())) return null;
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }
    }
}
