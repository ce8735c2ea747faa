using Crestron.DeviceDrivers.EntityModel.Actions;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Commands;
using Crestron.DeviceDrivers.SDK.EntityModel.Templates;
using Crestron.DeviceDrivers.SDK.EntityModel.UI;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SOLNOTEC.Support
{
    //  Files of the controller's user data area, by folder and name.

    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static List<string> List(string folder, string pattern)
        {
            return Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToList();
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>
        /// Writes a temporary file beside the target and then moves it into place, so a reader sees
        /// the old text or the new one and never a part.
        /// </summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            if (File.Exists(path)) { File.Replace(temporary, path, null); }
            else { File.Move(temporary, path); }
        }

        /// <summary>
        /// A missing file is no error.
        /// </summary>
        public static void Delete(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            if (File.Exists(path)) { File.Delete(path); }
        }
    }

    //  Whether one file exists, checked every second and reported through onChanged when it
    //  changes; Start reports the first state.

    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        private readonly string _folder;
        private readonly string _name;
        private SOLNOTECPolling _polling;
        private volatile bool _isSet;

        public SOLNOTECFileFlag(string folder, string name)
        {
            _folder = folder;
            _name = name;
        }

        public bool isSet { get { return _isSet; } }

        public void Start()
        {
            _isSet = SOLNOTECFile.Exists(_folder, _name);
            onChanged?.Invoke(_isSet);
            _polling = new SOLNOTECPolling() { onException = onException, onTimedout = check };
            _polling.Start(1);
        }

        private void check()
        {
            bool set = SOLNOTECFile.Exists(_folder, _name);
            if (set == _isSet) { return; }
            _isSet = set;
            onChanged?.Invoke(set);
        }

        public void Dispose()
        {
            _polling?.Dispose();
        }
    }

    //  Writes each logged line, with its time, to the log file of the debug folder while started.
    //  A line that cannot be written goes to displayMessage instead.

    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        public static readonly string cFile = Path.Combine(SOLNOTECLicensePaths.cDebug, "SOLNOTEC.log");

        private readonly object _lock = new object();
        private bool _started;

        public void Start()
        {
            lock (_lock)
            {
                // A folder that can't be made shows later, when Log hands its lines to displayMessage.
                try { SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug); }
                catch (Exception) { }
                _started = true;
            }
        }

        public void Stop()
        {
            lock (_lock) { _started = false; }
        }

        public void Log(string message)
        {
            lock (_lock)
            {
                if (!_started) { return; }
                try
                {
                    File.AppendAllText(cFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
                }
                catch (Exception) { displayMessage?.Invoke(message); }
            }
        }
    }

    public static class CPLLCMD5
    {
        /// <summary>
        /// The MD5 hash of the data as 32 hex digits, upper case when asked.
        /// </summary>
        public static string computeHex(byte[] data, bool upperCase)
        {
            using (MD5 md5 = MD5.Create())
            {
                string hex = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", string.Empty);
                return upperCase ? hex : hex.ToLowerInvariant();
            }
        }
    }
}

namespace SOLNOTEC.SDK
{
}

namespace SOLNOTEC.SDK.Platform
{
}

namespace SOLNOTEC.SDK.Device
{
}
