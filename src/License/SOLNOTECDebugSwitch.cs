/*
 * Switches file-based debug logging on and off for one driver. Start reads the driver version,
 * then watches two flag files in the debug folder: one named after the assembly and one shared by
 * the whole library. If alsoOn is set, Start also polls it periodically. Every change goes through
 * turnChanged, which ORs atStart, the external result and both files into the new state, starts
 * the logger when tracing turns on and reports the new value through onChanged. Dispose stops
 * polling, watchers and logger, and later events are ignored.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License {
    //  --- Tracing reversibile del solo driver corrente attraverso un flag file ---
    public class SOLNOTECDebugSwitch: IDisposable {
        // --- Chiamate di ritorno ---
        public Action<bool>                 onChanged;            // level è on → true, off → false
        public Action<string, Exception>    onException;          // message error
        public Action<string>               onConsole;            // messaggi di diagnostica
        /// <summary>
        /// Only polled when set before Start; an exception thrown by it is reported through
        /// onException and counts as off.
        /// </summary>
        public Func<bool>                   alsoOn;               // attivazione esterna, opzionale

        // --- Stato del tracing ---
        private bool            _isOn;
        public bool IsOn {
            get { return _isOn; }
        }

        // --- Configurazione e risorse del monitoraggio ---
        private Assembly        _assembly;
        private string          _module;
        private bool            _atStart;
        private SOLNOTECFileFlag   _file;                  // flag file del solo driver corrente
        private SOLNOTECFileFlag   _otherFile;             // flag file del debug dell'intera libreria
        private SOLNOTECPolling    _pollings;              // polling dell'attivazione esterna
        private bool            _wasOn;                 // attivazione esterna avvenuta
        private bool            _isDisposed;            // arresto per chiusura libreria
        /// <summary>
        /// Stays "driveXX" until Start, and also when the embedded description has no DriverVersion
        /// entry.
        /// </summary>
        private string          _version = "driveXX";  // versione del driver in verifica
        public string driverVersion {
            get { return _version; }
        }

        public SOLNOTECLogger Logger {
            get { return _logger; }
        }

        // --- Stato e ciclo di vita ---

        private SOLNOTECLogger     _logger = new SOLNOTECLogger();
        private object          _lock   = new object();

        /// <summary>
        /// With atStart true, tracing and the logger start at construction, and since turnChanged
        /// always ORs atStart in, tracing can never turn off.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart) {
            _assembly   = assembly;
            _module     = module;
            _atStart    = atStart;
            _isOn       = atStart;

            if (_isOn) starting();
        }

        public void Dispose() {
            if (onConsole != null) onConsole("thunder of unloading");
            // Set first so that flag or polling callbacks arriving during teardown return early.
            _isDisposed  = true;
            if (_pollings != null) _pollings.Dispose();

            if (_file != null)      _file.Dispose();
            if (_otherFile != null) _otherFile.Dispose();
            if (Logger != null)     Logger.Stop();
        }

        /// <summary>
        /// Call once, after the callbacks are assigned; the handlers are attached before each
        /// flag.Start so the first reported state is not lost.
        /// </summary>
        public void Start() {
            var name    = _assembly.GetName().Name;
            _version    = SOLNOTECLicenseFiles.driverVersion(_assembly);

            if (driverVersion == string.Empty) _version = "driveXX";

            if (onConsole != null) onConsole("debug log initializing '" + name);
            if (_atStart)   CrestronConsole.PrintLine(_module + " non critical error. In use version " + driverVersion + ", debug log case open in start.");

            _file       = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, name);
            _otherFile  = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cDevelopment);

            foreach (var flag in new SOLNOTECFileFlag[]{_file, _otherFile}) {
                flag.onException = writeException;
                flag.onChanged   = turnChanged;
                flag.Start();
            }
            // Without alsoOn no poller is created and Dispose skips it.
            if (alsoOn == null) return;         // nessuna attivazione esterna da rilevare

            _pollings     = new SOLNOTECPolling();
            _pollings.lowPriority = false;
            _pollings.onException = writePollingException;
            _pollings.onTimedout  = turnPolling;
            _pollings.Start(30);                // attivazione esterna rilevata periodicamente
            // Evaluated at once so an already true alsoOn takes effect without waiting for the
            // first poll.
            turnPolling();                      // valutazione subito allo start
        }

        // --- Logica interna ---

        // Interroga attivazione esterna
        private void turnPolling() {
            if (_isDisposed) return;

            bool alOn  = false;
            try   { alOn = (alsoOn != null) && alsoOn(); }
            catch (Exception e) { if (onException != null) onException("alsoOn", e); }
            // Only a change in the external result reaches turnChanged; a steady true or false is
            // ignored.
            if (alOn == _wasOn) return;         // nessuna variazione

            _wasOn     = alOn;
            turnChanged();
        }

        public void Log(String message) {
            Logger.Log(message);
        }

        // --- Accensione e spegnimento del debug ---

        // Valuta l’attuale debug per l’attivazione e il console del debug ad ogni flag file inizializzabile
        private void turnChanged() {
            if (onConsole != null) onConsole("turnChanged");
            if (_isDisposed) return;                 // spegnimento voluto, nessuna valutazione

            bool flags;
            lock (_lock) {
                // Any single source keeps tracing on: removing the driver's own file leaves it on
                // while the library-wide file still exists.
                flags       = (_atStart || _wasOn ||
                               (_file      != null && _file.isSet) ||
                               (_otherFile != null && _otherFile.isSet));
                // Leaving when nothing changed keeps repeated file events from printing again or
                // calling onChanged.
                if (flags == IsOn) return;      // invariato, per evitare loop

                CrestronConsole.PrintLine(_module + " non critical error. In use version " + driverVersion + ", debug " + (flags ? "started." : "stopped."));
                _isOn        = flags;               // nuovo stato del tracing
                // Turning off only clears IsOn; the logger keeps running until Dispose stops it.
                if (flags) starting();          // debug attivo
            }

            // Runs after the lock is released, so the handler can read IsOn or trigger another
            // evaluation without blocking on _lock.
            if (onChanged != null) onChanged(flags);
        }

        // --- Inizializza il Logger su file ---

        // Dà il via al sequenziamento e alla scrittura su file da cui avvalersi nel log dei messaggi
        private void starting() {
            Logger.Start();
            // An existing displayMessage is kept, so a handler set elsewhere is not replaced when
            // tracing restarts.
            if (Logger.displayMessage == null) Logger.displayMessage = writeMessage;
        }

        // --- Inoltro alla chiamata di ritorno onException del dispositivo, se impostata ---

        private void writeException(string text, Exception ex) {
            if (onException != null) onException(text, ex);
        }

        // --- Handler dei flag file, porta la variazione a turnChanged ---

        private void turnChanged(bool isSet) {
            // The flag's own value is ignored; the state is recomputed from all sources together.
            turnChanged();
        }

        private void writePollingException(string text, Exception ex){
            if (onException != null) onException(text, ex);
        }

        // Intercetta console e sistema del driver
        private void writeMessage(String message) {
            CrestronConsole.PrintLine(_module + " non critical error. In use version " + message);
        }
    }
}
