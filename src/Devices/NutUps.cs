/*
 * Holds the latest state of one UPS as reported by a NUT server and turns it into two boolean
 * sensors. The owning controller creates it with a name and may attach a console callback. On
 * every poll the controller calls Refresh with the raw variable map, which re-derives the identity
 * strings, the numeric readings and the on-battery and low-battery states. It calls
 * ApplyAvailability when the UPS goes online or offline. Both calls return only the sensors whose
 * state actually changed, so the caller can push updates for those alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;

namespace SOLNOTEC.Devices {
    // SOLNOTEC.Devices — NUT UPS di supporto all'apparecchiatura: modello, stato e sensori
    public class NutUps {
        // Controller NUT di appartenenza
        private SOLNOTECNut   _controller;
        /// <summary>
        /// Numeric readings are overwritten on every Refresh; a variable that is missing or not a
        /// number leaves its field at 0.
        /// </summary>
        private int        _batteryPercent;
        private int        _runtimeMinutes;
        private double     _batteryVoltage;
        private double     _lineVoltage;
        private double     _outputVoltage;
        private int        _loadPercent;
        private double     _temperature;

        private NutSensor  _onBattery;            // ON BATTERY: UPS in alimentazione di riserva
        private NutSensor  _batteryLow;           // BATTERY LOW: batteria al di sotto della soglia segnalata
        private Action<string> _onConsole;        // Callback di console, propagata ai sensori

        /// <summary>
        /// Starts as an empty case-insensitive map, so getValue returns empty strings before the
        /// first poll. Refresh then swaps in the caller's dictionary reference as is, so later
        /// lookups use that dictionary's own comparer and contents. volatile makes the swapped
        /// reference visible to readers on other threads.
        /// </summary>
        private volatile Dictionary<string, string> _variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // ---- Ciclo di vita ----

        public NutUps(SOLNOTECNut controller, string name) {
            _controller = controller;
            // A null name becomes empty, so Name and the sensor ids are never null.
            _name       = name ?? string.Empty;

            string prefix = "NutUps." + slug(controller.Address) + "." + slug(Name);
            _onBattery    = new NutSensor(this, prefix + ".onBattery",   Name + " onBattery");
            _batteryLow   = new NutSensor(this, prefix + ".batteryLow",  Name + " batteryLow");
        }

        // ---- Identificazione del modello ----

        public SOLNOTECNut Controller {
            get { return _controller; }
        }

        private string _name;
        public string Name {
            get { return _name; }
        }

        private string _description = string.Empty;
        public string Description {
            get { return _description; }
        }

        private string _status = string.Empty;
        public string Status {
            get { return _status; }
        }

        private string _manufacturer = string.Empty;
        public string Manufacturer {
            get { return _manufacturer; }
        }

        private string _model = string.Empty;
        public string Model {
            get { return _model; }
        }

        private string _serialNumber = string.Empty;
        public string SerialNumber {
            get { return _serialNumber; }
        }

        private string _firmwareVersion = string.Empty;
        public string FirmwareVersion {
            get { return _firmwareVersion; }
        }

        // ---- Stato corrente (aggiornato ad ogni polling) ----

        public int BatteryPercent {
            get { return _batteryPercent; }
        }

        public int RuntimeMinutes {
            get { return _runtimeMinutes; }
        }

        public double BatteryVoltage {
            get { return _batteryVoltage; }
        }

        public double LineVoltage {
            get { return _lineVoltage; }
        }

        public double OutputVoltage {
            get { return _outputVoltage; }
        }

        public int LoadPercent {
            get { return _loadPercent; }
        }

        public double Temperature {
            get { return _temperature; }
        }

        /// <summary>
        /// true until the first ApplyAvailability call says otherwise.
        /// </summary>
        private bool _isAvailable = true;
        public bool isAvailable {
            get { return _isAvailable; }
        }

        // ---- Sensori interrogabili ----

        public NutSensor OnBattery {
            get { return _onBattery; }
        }

        public NutSensor BatteryLow {
            get { return _batteryLow; }
        }

        // ---- Variabili grezze e accessori ----

        public Dictionary<string, string> Variables {
            // Returns a fresh case-insensitive copy, so callers cannot alter the map that Refresh
            // installed, and their changes are not seen by getValue.
            get { return new Dictionary<string, string>(_variables, StringComparer.OrdinalIgnoreCase); }
        }

        public override string ToString() {
            return Name;
        }

        public bool hasStatus(string flag) {
            // Status is split on spaces and each token is matched whole, ignoring case: with "OB
            // LB", hasStatus("lb") is true, but hasStatus("L") is false.
            return Status.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries).Contains(flag, StringComparer.OrdinalIgnoreCase);
        }

        public string getValue(string name) {
            string val;
            // A null name is looked up as the empty key. A missing key or a null value both give
            // an empty string, so callers never receive null.
            if (!_variables.TryGetValue(name ?? string.Empty, out val)) return string.Empty;
            return val ?? string.Empty;
        }

        //  --- Interni riservati al controller, che lo popola a ogni poll ---

        internal void AttachConsole(Action<string> onConsole) {
            // The same callback is handed to both sensors so their messages land in the same
            // place; passing null silences this object and the sensors alike.
            _onConsole    = onConsole;
            if (_onConsole != null) _onConsole("addSensors" + Name);
            OnBattery.onConsole  = onConsole;
            BatteryLow.onConsole = onConsole;
        }

        // Riceve le variabili del UPS e ne ricava il modello, lo stato ed i due sensori; restituisce i sensori che sono cambiati rispetto all'ultimo poll
        internal List<SOLNOTECBaseDevice> Refresh(Dictionary<string, string> variables, string description, int lowBatt) {
            // variables must not be null: it is stored directly and read immediately through
            // getValue.
            if (_onConsole != null) _onConsole(string.Format("applyVariables '{0}' variables {1}", Name, variables.Count));
            _variables        = variables;
            // An empty or null description keeps the previous one instead of clearing it.
            if (!string.IsNullOrEmpty(description)) _description = description;

            _status           = getValue("ups.status");
            // The device.* value wins, and the ups.* name is only read when the device.* value is
            // empty.
            _manufacturer     = first("device.mfr",        "ups.mfr");
            _model            = first("device.model",      "ups.model");
            _serialNumber     = first("device.serial",     "ups.serial");
            _firmwareVersion  = getValue("ups.firmware");

            _batteryPercent   = (int)number("battery.charge");
            // battery.runtime is taken as seconds and truncated to whole minutes: 359 gives 5.
            _runtimeMinutes   = (int)(number("battery.runtime") / 60.0);
            _batteryVoltage   = number("battery.voltage");
            _lineVoltage      = number("input.voltage");
            _outputVoltage    = number("output.voltage");
            _loadPercent      = (int)number("ups.load");
            _temperature      = number("ups.temperature");

            bool onBattery    = hasStatus("OB");                       // ON BATTERY
            bool batteryLow   = hasStatus("LB");                                    // il driver ha già rilevato il LOW BATTERY
            double rt_val;
            // Parsed separately because number() turns a missing runtime into 0, which would
            // always be at or below the threshold and would fake a low battery.
            bool rt_parsed    = double.TryParse(getValue("battery.runtime"), NumberStyles.Float, CultureInfo.InvariantCulture, out rt_val) && rt_val >= 0;
            // Low battery is derived only when the UPS has not already flagged LB, is on battery,
            // lowBatt is positive and a non-negative runtime was read. Example: runtime "299"
            // gives 4 minutes, and with lowBatt 5 this sets batteryLow. lowBatt 0 disables the
            // check.
            if (!batteryLow   && onBattery     && lowBatt > 0   && rt_parsed && RuntimeMinutes <= lowBatt) batteryLow = true;
            if (_onConsole != null) _onConsole(string.Format("  onBattery {0} {1} onBattery {2} batteryLow {3} battery {4}% runtime {5} min", Name, _status, onBattery, batteryLow, BatteryPercent, RuntimeMinutes));

            var changed       = new List<SOLNOTECBaseDevice>();
            // A sensor is listed only when SetPowerState returns true, so an unchanged poll
            // returns an empty list.
            if (OnBattery.SetPowerState(onBattery))   changed.Add(OnBattery);
            if (BatteryLow.SetPowerState(batteryLow)) changed.Add(BatteryLow);
            return changed;
        }

        // Aggiorna la reperibilità dei sensori quando il UPS è online o meno, restituisce i sensori cambiati
        internal List<SOLNOTECBaseDevice> ApplyAvailability(bool available) {
            if (_onConsole != null) _onConsole(string.Format("markAvailability '{0}' available {1}", Name, available));
            // The UPS flag is always updated, while the sensors are touched only where their flag
            // differs.
            _isAvailable      = available;

            var changed       = new List<SOLNOTECBaseDevice>();
            foreach (var sensor in new NutSensor[]{OnBattery, BatteryLow}) {
                // Repeating the same availability value returns an empty list, so callers do not
                // resend unchanged sensors.
                if (sensor.isAvailable != available) { sensor.isAvailable = available; changed.Add(sensor); }
            }
            return changed;
        }

        // --- Lettura delle variabili NUT ---

        // Prima variabile non vuota tra le due alternative
        private string first(string a, string b) {
            string val = getValue(a);
            // Example: an empty "device.mfr" falls back to "ups.mfr"; when both are missing the
            // result is empty.
            return val != string.Empty ? val : getValue(b);
        }

        // Una variabile numerica NUT, zero se ancora non pervenuta
        private double number(string name) {
            double val;
            // Float style with the invariant culture reads "230.5" the same whatever the
            // controller locale; unparsable or missing text yields 0.
            return double.TryParse(getValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out val) ? val : 0;
        }

        private static string slug(string value) {
            //  --- Dà minuscolo e sostituisce tutto ciò che non sia [a-z0-9] con i trattini ---
            return new string((value ?? string.Empty).ToLowerInvariant().Select(delegate(char c) {
                // The text is lowercased first so that letters survive; every other character,
                // including '.', spaces and non-ASCII letters, becomes '-', keeping the length.
                // Example: "UPS@Rack 1" becomes "ups-rack-1".
                return (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '-';
            }).ToArray());
        }
    }
}
