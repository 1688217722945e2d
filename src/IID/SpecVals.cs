using System.Collections.Generic;

namespace Evrivo
{
    /// <summary>
    /// The default lists that each run copies; all values are lower-case, as the names they are
    /// compared with are lower-cased.
    /// </summary>
    public static class SpecVals
    {
        /// <summary>
        /// Keys whose values are entity names to be replaced.
        /// </summary>
        public static List<string> namekvs = new List<string>()
        {
            "targetname",
            "parentname",
            "target",
            "damagefilter",
            "filtername",
            "lightingorigin",
            "attach1",
            "attach2",
            "constraintsystem",
            "measurereference",
            "measuretarget",
            "template01", "template02", "template03", "template04",
            "template05", "template06", "template07", "template08",
            "template09", "template10", "template11", "template12",
            "template13", "template14", "template15", "template16",
            "filter01", "filter02", "filter03", "filter04", "filter05",
            "cpoint1", "cpoint2", "cpoint3", "cpoint4", "cpoint5", "cpoint6", "cpoint7"
        };

        /// <summary>
        /// Values that are never replaced; an empty name must stay, or every empty parameter
        /// override would be replaced with it.
        /// </summary>
        public static List<string> ignorednames = new List<string>()
        {
            "",
            "!activator",
            "!caller",
            "!self",
            "!player",
            "!pvsplayer",
            "!picker",
            "!speechtarget",
            "player"
        };

        /// <summary>
        /// Classes whose names must match another map's, so their names are not collected.
        /// </summary>
        public static List<string> excludedents = new List<string>()
        {
            "info_landmark",
            "trigger_transition"
        };
    }
}
