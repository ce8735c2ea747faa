/*
 * Constants shared by the license and debug code: working folders under the controller's user data
 * area, flag file names, key markers and the '~' separator in flag file names. cBundles is filled
 * from ResourceStrings.lq when the class is first used.
 */
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
    // --- Struttura di lavoro e riconoscimento dei file di licenza ---
    public static class SOLNOTECLicensePaths {
        /// <summary>
        /// A bundle sku is this prefix followed by a name from cBundles.
        /// </summary>
        public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
        public const string cToolkit      = "Toolkit";
        public const string cRoot         = "/user/Data/ThirdParty/SOLNOTEC";
        public const string cExtensions   = "/user/Data/ThirdParty/SOLNOTEC/extensions";
        public const string cForce        = "/user/Data/ThirdParty/SOLNOTEC/force";
        public const string cDebug        = "/user/Data/ThirdParty/SOLNOTEC/debug";
        public const string cDevelopment  = "SOLNOTEC.Development.flag";
        public const string cSiteSku      = "SOLNOTEC.SOLNOTEC.Site";
        public const string cAll          = "ALL";
        /// <summary>
        /// parse splits on this constant while name building writes a literal '~', so the two must
        /// stay equal.
        /// </summary>
        public const char   Separator     = '~';
        public const string cBadKey       = "INVALID-KEY";
        public const string cNoKey        = "NO-KEY";
        public const string cFreeKey      = "FREE";
        public static readonly string[] cBundles = new string[]{ResourceStrings.lq(-298939723)};
    }
}
