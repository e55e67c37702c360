/*
 * Binds the four Death's Grip settings in the DeathsGrip section of the BepInEx config; the static
 * entries stay null until Init has run, so Init must come before any code reads them.
 */
using BepInEx.Configuration;

namespace ObbeVio
{
    /// <summary>
    /// Settings for Death's Grip:
    /// ReplaceSpecialHolds - also replace special holds. Off by default.
    /// ExcludeNames - names of grabs that are never replaced.
    /// OnlyNames - when filled in, only grabs with these names are replaced.
    /// RequireVisibleModel - only replace grips that are visible, so invisible grips stay put.
    /// </summary>
    internal static class DeathsGripConfig
    {
        internal static ConfigEntry<bool> ReplaceSpecialHolds;
        internal static ConfigEntry<string> ExcludeNames;
        internal static ConfigEntry<string> OnlyNames;
        internal static ConfigEntry<bool> RequireVisibleModel;

        internal static void Init(ConfigFile c)
        {
            ReplaceSpecialHolds = c.Bind("DeathsGrip", "ReplaceSpecialHolds", false,
                "change special holds?");
            // A value already in the config file overrides this comma-separated default.
            ExcludeNames = c.Bind("DeathsGrip", "ExcludeNames",
                "rebar,rope,pipe,ladder,env,pole,beam,vine,chain,cable,lever,button,wheel,terrain,ground,wall,floor,cliff,ledge,structure",
                "names of grabs to NOT change");
            // Empty by default, so this filter starts off.
            OnlyNames = c.Bind("DeathsGrip", "OnlyNames", "",
                "Filling this in will make it change to only replacing these names.");
            RequireVisibleModel = c.Bind("DeathsGrip", "RequireVisibleModel", true,
                "will not change invisible grips to avoid invisible ones being changed!!");
        }
    }
}
