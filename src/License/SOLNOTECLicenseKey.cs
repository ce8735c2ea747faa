/*
 * Derives an activation key from a DLL name and the controller's MAC address. Both are uppercased
 * and joined with a separator string, encoded as UTF-16 and hashed with CPLLCMD5.computeHex. The
 * first 28 characters of the hash are then formatted as seven dash-separated groups of four.
 * Errors are reported through onException and turn into an empty string.
 */
using System;
using System.Text;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
    //  --- Generazione del corrente license key ---
    public static class SOLNOTECLicenseKey {
        // Chiamate di ritorno opzionali, per distinguere eventuali problemi da anomalie di installazione
        public static Action<String>            onConsole;
        public static Action<String, Exception> onException;

        // --- Codice MAC del sistema ---

        // Restituisce un MAC, base del codice di attivazione
        public static string MAC() {
            if (onConsole != null) onConsole("MAC");
            try {
                // Reads adapter 0; null becomes empty, and the value is trimmed and uppercased so
                // the key does not depend on formatting.
                string mac  = (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty).Trim().ToUpperInvariant();
                if ("" == mac) {
                    if (onConsole != null) onConsole("no ethernet 0 id");
                }
                return mac;
            }
            catch (Exception ex) {
                if (onException != null) onException("MAC", ex);
                return string.Empty;
            }
        }

        // Codice per attivazione licenza
        public static string getKey(string dll, string mac) {
            if (onConsole != null) onConsole("getKey " + dll);
            // A null dll or mac, or a hash shorter than 28 characters, throws inside and ends here
            // with an empty result.
            try             { return _dashes(_md5(dll, mac));
            }
            catch (Exception ex) {
                if (onException != null) onException("getKey()", ex);
            }
            return string.Empty;
        }

        // Hash esadecimale di dll e MAC, entrambi in maiuscolo
        private static string _md5(string dll, string mac) {
            if (onConsole != null) onConsole("_md5 " + dll);
            string val  = dll.ToUpperInvariant() + ResourceStrings.lq(-298939700) + mac.ToUpperInvariant();
            var converter   = Encoding.Unicode.GetEncoder();

            // Encoding.Unicode is UTF-16 little-endian, two bytes per character, so the buffer is
            // exactly twice the string length; flush true writes everything in one call.
            byte[] bytes    = new byte[val.Length * 2];
            converter.GetBytes(val.ToCharArray(), 0, val.Length, bytes, 0, true);

            return CPLLCMD5.computeHex(bytes, true);      // License Key: 28 caratteri esadecimali + ('-' x 6)
        }

        // 28 caratteri esadecimali in 7 gruppi da 4 separati da trattini (SOLNOTEC License Key format)
        private static string _dashes(string key) {
            if (onConsole != null) onConsole("_dashes");
            var _dashes = new StringBuilder();
            // k runs 0, 4, …, 24; after each group of four a dash follows unless i reached 28. The
            // result is 28 characters plus 6 dashes, 34 in all, and anything beyond character 28
            // is ignored.
            for (int k = 0; k < 28; k+=4) {         // quattro simboli
                int i = 0;
                i=k; for(; i < 4+k   ; i++)         _dashes.Append(key[i]);
                     if  (i==28)                    break;
                     else                           _dashes.Append('-');
            }

            return _dashes.ToString();
        }
    }
}
