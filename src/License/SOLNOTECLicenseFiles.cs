/*
 * Static helpers for license flag files. They create the working folders and build and parse file
 * names of the form key~sku[~id[~version[~bundle]]]. They write and delete empty flag files, list
 * a folder as SkuKey values, and read driver metadata from an embedded resource. Every file
 * operation catches its own exceptions and reports them through onException, so callers get empty,
 * false or no-op results instead. Name building normalises each part first: the key to uppercase
 * hex with dashes, the id to ASCII letters and digits, and the version to digits and dots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
    //  --- Inizializza i file .flag per le licenze ---
    public static class SOLNOTECLicenseFiles {
        // Chiamate di ritorno opzionali, per tracciare eventuali eccezioni non critiche nel console di sistema
        public static Action<String>            onConsole;
        public static Action<String, Exception> onException;

        //  --- Cartelle di lavoro ---

        // Crea la struttura di lavoro, ignora cartelle già esistenti
        public static void ensureDirs() {
            if (onConsole != null) onConsole("ensureDirs()");
            try {
                // The root is created before its subfolders, and the single try means a failure
                // skips the remaining folders.
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cRoot);
                SOLNOTECFile.EnsureDirectory(ResourceStrings.lq(-298938182));
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
            }
            catch (Exception ex) {
                if (onException != null) onException("ensureDirs()", ex);
            }
        }

        // Svuota una cartella dei flag, pronta per essere riscritta
        public static void clearFolder(string folder) {
            if (onConsole != null) onConsole("clearFolder " + folder);
            try {
                // delete catches its own errors, so one undeletable file does not stop the loop;
                // only a listing error reaches this catch.
                foreach (var item in SOLNOTECFile.List(folder, ResourceStrings.lq(-298938545))) delete(folder, item);
            }
            catch (Exception ex) {       // errore tra i più plausibili file in uso
                if (onException != null) onException("clearFolder()", ex);
            }
        }

        // --- Nomi dei file di licenza ---

        // Nome del file di licenza per sku e chiave
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "") {
            if (onConsole != null) onConsole("packageFlagNames " + sku + '~' + id + '~' + version + '~' + bundle);
            // The key goes through fileKey first, so a missing or invalid key becomes a marker
            // value and the name always has a key part.
            return _packageFlagNames(fileKey(key), sku, id, version, bundle);
        }

        // Nome del file di licenza a partire dalla chiave già normalizzata
        private static string _packageFlagNames(string fileKey, string sku, string id, string version, string bundle) {
            if (onConsole != null) onConsole("_packageFlagNames " + sku + '~' + id + '~' + version + '~' + bundle);
            // The sku is used as given, without normalising.
            string designated = string.Format("{0}{1}{2}", fileKey, '~', sku);
            string suffix     = fileId(id);
            string _version   = fileVersion(version);
            string _bundle    = isBundle(bundle) ? bundle : string.Empty;               // lo stesso package, distinto per bundle
            // Trailing empty parts are dropped, but a later non-empty part keeps the earlier ones
            // as empty fields: version "1.2" alone gives "KEY~sku~~1.2", and a valid bundle alone
            // gives "KEY~sku~~~bundle".
            if (_bundle != string.Empty)      return string.Format("{0}{1}{2}{3}{4}{5}{6}", designated, '~', suffix, '~', _version, '~', _bundle);
            if (_version != string.Empty)     return string.Format("{0}{1}{2}{3}{4}",    designated, '~', suffix, '~', _version);
            if (suffix != string.Empty) return string.Format("{0}{1}{2}",          designated, '~', suffix);
            return designated;
        }

        // Numero di versione del file: solo cifre e punti, al più 16 caratteri
        public static string fileVersion(String version) {
            if (onConsole != null) onConsole("fileVersion");
            string sku  = string.Empty;
            string val  = (version ?? string.Empty).Trim();

            foreach (char c in val.ToCharArray()) {
                // The result is capped at 16 characters; " v1.2-rc3 " becomes "1.23" because
                // letters and dashes are skipped.
                if      (sku.Length == 16) break;
                else if (c == '.' || (c >= '0' && c <= '9')) sku += c;
            }
            return sku;
        }

        // --- Interpretazione dei nomi dei file di licenza ---

        // Identificativo account, string.Empty se mancante
        public static string fileId(string id) {
            if (onConsole != null) onConsole("fileId");
            string sku  = string.Empty;
            string val  = (id ?? string.Empty).Trim();

            foreach (char c in val.ToCharArray()) {
                // The result is capped at 32 characters of ASCII letters and digits; "ab-12_CD"
                // becomes "ab12CD".
                if      (sku.Length == 32) break;
                else if ((c >= '0' && c <= '9') ||
                         (c >= 'A' && c <= 'Z') ||
                         (c >= 'a' && c <= 'z')) sku += c;
            }
            return sku;
        }

        // Chiave del proprietario di licenza come nel file
        public static string fileKey(String key) {
            if (onConsole != null) onConsole("fileKey");
            // A null key is treated as empty; the key is trimmed and uppercased before checking.
            string chkey = ((string.IsNullOrEmpty(key) ? string.Empty : key)).Trim().ToUpper();
            // An empty key and an over-long key return different marker values, so a file name
            // shows which case occurred.
            if      ("" == chkey)                   return ResourceStrings.lq(-298938790);   // chiave mancante
            else if (64 < chkey.Length)             return ResourceStrings.lq(-298938833);   // chiave troppo lunga

            foreach (char c in chkey) {
                // Only digits, A–F and '-' pass: "ab12-cd" is returned as "AB12-CD", while "G1"
                // gets the invalid marker.
                if (c == '-' || (
                    (c >= '0' && c <= '9') ||
                    (c >= 'A' && c <= 'F') )) continue;
                else                                return ResourceStrings.lq(-298938833);   // carattere non valido
             }
            return chkey;
        }

        // Nome del file di licenza con chiave libera
        public static string freeName(string sku, string id = "", string version = "") {
            if (onConsole != null) onConsole("freeFlagNames " + sku + '~' + id + '~' + version);
            // The free marker is used as the key part without going through fileKey, and a bundle
            // is never added.
            return _packageFlagNames(ResourceStrings.lq(-298938853), sku, id, version, string.Empty);
        }

        // Entry a chiave libera, se descrive l’uso senza licenza
        public static bool isFree(SkuKey sk) {
            if (onConsole != null) onConsole("isFree " + sk.sku);
            // The comparison is ordinal, so the parsed key must match the marker exactly,
            // including case.
            return sk.isEntry && string.Equals(sk.key, ResourceStrings.lq(-298938853), StringComparison.Ordinal);
        }

        // Nome del file di licenza di sito per la chiave
        public static string siteName(String key) {
            if (onConsole != null) onConsole("siteFlagName");
            // A site license uses the sku from ResourceStrings.lq(-298938705) with no id, version
            // or bundle.
            return entryName(ResourceStrings.lq(-298938705), key);
        }

        // Riconosce un nome di bundle tra quelli noti
        public static bool isBundle(string bundle) {
            if (onConsole != null) onConsole("isBundle " + bundle);
            // Matching is exact and case-sensitive against cBundles; null or empty is never a
            // bundle.
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        // --- Licenze di bundle ---
        public static string bundleSku(string bundle) {
            if (onConsole != null) onConsole("bundleSku " + bundle);
            // With cBundlePrefix, bundle "X" gives "SOLNOTEC.SOLNOTEC.X"; an unknown bundle gives
            // an empty sku.
            return isBundle(bundle) ? SOLNOTECLicensePaths.cBundlePrefix + bundle : string.Empty;
        }

        // Bundle dello sku, string.Empty se non appartiene ad alcuno
        public static string bundleOfSku(String sku) {
            if (onConsole != null) onConsole("bundleOfSku " + sku);
            foreach (var bundle in SOLNOTECLicensePaths.cBundles) {
                // This is the inverse of bundleSku: the sku must equal prefix plus bundle exactly.
                if (string.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + bundle, StringComparison.Ordinal)) return bundle;
            }
            return string.Empty;        // sku non appartenente ad alcun bundle
        }

        // Nome del file di licenza bundle per chiave e bundle indicati
        public static string bundleName(string bundle, string key) {
            if (onConsole != null) onConsole("bundleName " + bundle);
            // An unknown bundle yields an empty sku, so the name is the normalised key followed by
            // "~".
            return entryName(bundleSku(bundle), key);
        }

        //  --- Scrittura silenziosa dei flag file ---

        // Scrive un flag file vuoto, se non esiste già
        public static void writeFlag(string folder, string name) {
            if (onConsole != null) onConsole("writeFlag " + folder + '~' + name);
            _writeFlag(folder, name);
        }

        // Il flag vuoto viene scritto con percorso e nome ben indicati
        private static void _writeFlag(string folder, string name) {
            if (onConsole != null) onConsole("call _writeFlag " + folder + '~' + name);
            try {
                // An existing file is left untouched, so repeated calls are no-ops and never
                // rewrite content.
                if (SOLNOTECFile.Exists(folder, name)) return;
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception ex) {
                if (onException != null) onException("_writeFlag()", ex);
            }
        }

        //  --- Rimozione silenziosa ---

        // Cancella silenziosamente, ignora la mancanza del file
        public static void delete(string folder, string name) {
            if (onConsole != null) onConsole("exec delete " + folder + '~' + name);
            try             { SOLNOTECFile.Delete(folder, name); }
            catch (Exception ex) {
                if (onException != null) onException("delete()", ex);
            }
        }

        // --- Lettura dei risultati salvati ---

        // Scompone il nome di un file di licenza nei suoi costituenti
        public static SkuKey parse(string name) {
            if (onConsole != null) onConsole("parse " + name);
            // Splitting on Separator, two to five parts make an entry: "ABCD~SkuA~u1" gives key
            // "ABCD", sku "SkuA" and id "u1". A name without '~' or with six or more parts is not
            // an entry, and the whole name becomes its sku.
            string[] parts = (name ?? string.Empty).Split(new char[]{SOLNOTECLicensePaths.Separator});
            bool isEntry = (2 <= parts.Length && parts.Length <= 5);
            return new SkuKey {                                                     // "key~sku[~id[~version[~bundle]]]"
                sku     = isEntry ? parts[1]                                        : (name ?? string.Empty),
                key     = isEntry && parts[0] != ResourceStrings.lq(-298938790) ? parts[0]   : string.Empty,                     // "key~"
                id      = isEntry && 3 <= parts.Length ? parts[2]                   : string.Empty,                                     // "~id"
                version = isEntry && 4 <= parts.Length ? parts[3]                   : string.Empty,                                     // "~version"
                bundle  = isEntry && 5 == parts.Length ? parts[4]                   : string.Empty,                                     // "~bundle"
                isEntry = isEntry,
            };
        }

        // Elenco strutturato dei file di licenza in cartella
        public static List<SkuKey> list(string folder) {
            if (onConsole != null) onConsole("list " + folder);
            var _list = new List<SkuKey>();
            try {
                // If listing fails partway, the entries parsed so far are kept and returned.
                foreach (string name in SOLNOTECFile.List(folder, ResourceStrings.lq(-298938545))) {
                    _list.Add(parse(name));
                }
            }
            catch (Exception ex) {
                if (onException != null) onException("list()", ex);
            }
            return _list;
        }

        //  --- Meta-dati del driver di licenza ---

        // Versione del driver ricavata dal "DriverVersion: x.y.z" della descrizione nel driver del dispositivo
        public static String driverVersion(Assembly assembly) {
            if (onConsole != null) onConsole("driverVersion");
            // "DriverVersion: 1.4.2" yields "1.4.2"; the capture stops at the first character that
            // is not a letter, digit, '.' or '-'.
            Match match     = Regex.Match(_description(assembly), @"DriverVersion\s*:\s*([0-9A-Za-z.\-]+)");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        // Indicatore licenza richiesta nella descrizione del driver, null se non determinato
        public static Nullable<bool> licenseRequired(Assembly assembly) {
            if (onConsole != null) onConsole("licenseRequired");
            // The pattern needs the leading "- "; null is returned when no entry is found, so
            // callers can tell unknown from No.
            Match match     = Regex.Match(_description(assembly), @"- LicenseRequired\s*:\s*(Yes|No)",
                                          RegexOptions.IgnoreCase);
            return match.Success ? string.Equals(match.Groups[1].Value, "Yes", StringComparison.OrdinalIgnoreCase) : (bool?)null;
        }

        // Estrae la descrizione dalle risorse dell’assembly, vuota se non riesce
        private static string _description(Assembly b) {
            if (onConsole != null) onConsole("_description");
            try {
                // The first resource whose name ends with the assembly name plus this suffix,
                // ignoring case, is read in full; the using blocks dispose both stream and reader.
                string expected = b.GetName().Name + ".home.declaration.org.xml";
                foreach (string name in b.GetManifestResourceNames()) {
                    if (name.EndsWith(expected, StringComparison.OrdinalIgnoreCase)) {
                        using (Stream stream = b.GetManifestResourceStream(name))
                        using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex) {
                if (onException != null) onException("_description", ex);
            }
            return string.Empty;        // descrizione non determinata
        }

        // Riconosce un ambiente di development tramite flag
        public static bool isDevelopment() {
            if (onConsole != null) onConsole("isDevelopment");
            // The folder and file name come from ResourceStrings.lq; any error counts as not
            // development.
            try                         { return SOLNOTECFile.Exists(ResourceStrings.lq(-298939623), ResourceStrings.lq(-298939397));
            }
            catch (Exception ex) {
                if (onException != null) onException("isDevelopment", ex);
            }
            return false;
        }

        // Attivazione esterna rilevata via flag file
        public static bool flagExists(String folder, string sku) {
            if (onConsole != null) onConsole("flagExists '" + folder + "' '" + sku + "'");
            try {
                // The driver's own flag is checked before the library-wide development flag in the
                // same folder; either one returns true.
                if (SOLNOTECFile.Exists(folder, sku)) return true;     // destinata al driver corrente
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cDevelopment)) return true;       // per tutta la libreria
            }
            catch (Exception ex) {
                if (onException != null) onException("flagExists()", ex);
            }
            return false;
        }
    }
}
