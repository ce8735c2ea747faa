/*
 * Reads the control system firmware version through a console command and caches it for the
 * process. Both public methods take the same lock, so reads are serialised. After one successful
 * read no further command is sent. After three failed reads, a new attempt is made at most once a
 * minute.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License {
    // SOLNOTEC.License — versione del firmware del sistema di controllo Crestron in uso
    public static class SOLNOTECHomeVersion {
        // Chiamate di ritorno opzionali: console di diagnostica e messaggi non critici al console di sistema
        public static Action<string>            onConsole;
        public static Action<string, Exception> onException;

        private static readonly object lock_value = new object();

        private static string _version      = string.Empty;     // versione del firmware, o stringa vuota se non determinata
        private static int    _versionMajor;                    // firmware major (esempio 2 di 2.0009.00084)
        private static int    _versionMinor;                    // firmware minor (esempio 0 di 2.0009.00084)

        // Errori di lettura consecutivi e istante dell’ultimo tentativo di lettura
        private static int _failures;
        /// <summary>
        /// Environment.TickCount of the last attempt, in milliseconds.
        /// </summary>
        private static int _lastTry;

        // --- Versione del firmware corrente ---

        // La stringa del firmware, stringa vuota se non rilevata
        public static string version() {
            if (onConsole != null) onConsole("version");
            lock (lock_value) {
                _readVersion();

                return _version;
            }
        }

        // Confronta il firmware corrente con la minima version: major.minor ricavati dalla risposta della console
        public static bool atLeast(int major, int minor, bool unknown = false) {
            if (onConsole != null) onConsole(string.Format("atLeast {0}.{1}", major, minor));
            lock (lock_value) {
                _readVersion();
                // With no version known, the caller's unknown value, false by default, is the
                // answer.
                if (_version == string.Empty) return unknown;           // impossibile confrontare, rimanda la decisione al chiamante
                // For a match of "2.0009.00084", group 3 is "0009", parsed as 9, so atLeast(2, 9)
                // is true and atLeast(2, 10) is false.
                return (_versionMajor > major) || (_versionMajor == major && _versionMinor >= minor);
            }
        }

        // --- Lettura della versione ---

        // Legge e decodifica la risposta della console di sistema
        private static void _readVersion() {
            if (_version != string.Empty) return;                   // già determinata, nessuna altra lettura

            //  --- Troppi errori di lettura: nuova prova solo dopo un minuto ---
            if (_failures >= 3 && Environment.TickCount - _lastTry < 60000) return;

            // Counted before the attempt, so an unrecognised response and an exception both count
            // as failures.
            _failures++;
            _lastTry      = Environment.TickCount;                  // istante dell’ultimo tentativo di lettura
            if (onConsole != null) onConsole(string.Format("start {0} try", _failures));
            try {
                string resp     = string.Empty;
                bool   sent     = CrestronConsole.SendControlSystemCommand(ResourceStrings.lq(-298937941), ref resp);
                Match  match    = _parseVersion(resp);
                if (onConsole != null) onConsole(string.Format("console_system_version, send cc {0}, match {1}", sent, match.Success));
                // Leaving _version empty means the next call tries again, within the failure
                // limit.
                if (!match.Success) return;                         // risposta non riconosciuta, da rifare

                // A digit run too long for int throws here and ends in the catch as another
                // failure.
                _versionMajor   = int.Parse(match.Groups[2].Value); // firmware major  (es. 2)
                _versionMinor   = int.Parse(match.Groups[3].Value); // firmware minor  (es. 0)
                // Assigned last, so an exception while parsing the numbers leaves no version set.
                _version        = match.Groups[1].Value;            // es. 2.0009.00084
            }
            catch (Exception ex) {
                if (onException != null) onException("reading console_system_version", ex);
            }
        }

        // Intercetta la versione nella risposta della console
        private static Match _parseVersion(string resp) {
            if (onConsole != null) onConsole("_parseVersion");
            string[] models = new string[]{"CP4", "CP3"};
            Match version   = Match.Empty;
            foreach (string model in models) {
                // The model tag must be followed by whitespace, an optional "v" and three
                // dot-separated numbers, as in "CP4 2.0009.00084". CP4 is tried before CP3, and a
                // null response is searched as empty text.
                version         = Regex.Match(resp ?? string.Empty, Regex.Escape(model) + @"\s+v?((\d+)\.(\d+)\.(\d+))");
                if (version.Success) break;                         // firmware riconosciuto tra quelli noti
            }
            return version;
        }
    }
}
