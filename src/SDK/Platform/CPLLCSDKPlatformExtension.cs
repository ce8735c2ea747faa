using Crestron.DeviceDrivers.API;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.API;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    //  One entity on the host: the properties and actions it publishes, and its settings.

    public class CPLLCSDKPlatformExtension : ICPLLCOwner
    {
        public class PlatformSettings
        {
            public bool hasUi;
        }

        public readonly PlatformSettings Settings = new PlatformSettings();
        public readonly BaseDriverEntity Entity = new BaseDriverEntity();

        public bool isTesting { get; set; }
        public string coverType { get; set; } = string.Empty;
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public IDictionary<string, object> Actions { get; } = new ConcurrentDictionary<string, object>();
    }
}

namespace SOLNOTEC.SDK.Device
{
    //  Publishes a relay seen as a light on a platform: whether it is on and whether it is
    //  available, under keys that start with cPrefix. A read-only relay takes no actions.

    public class CPLLCSDKDeviceLight : IDisposable
    {
        public const string cPrefix = "light.";
        public const string cOn = cPrefix + "on";
        public const string cAvailable = cPrefix + "available";

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly CPLLCSDKPlatformExtension _platform;
        private readonly SOLNOTECRelayAsLight _light;
        private bool _disposed;

        public CPLLCSDKDeviceLight(CPLLCSDKPlatformExtension platform, SOLNOTECRelayAsLight light)
        {
            _platform = platform;
            _light = light;
        }

        public void Link()
        {
            onConsole?.Invoke("(light) link " + _light.ID);
            if (_disposed) { return; }
            try
            {
                foreach (string key in new string[] { cOn, cAvailable })
                {
                    _platform.Properties[key] = new SOLNOTECProperty<bool>(_platform, key, null, null, null, null, true, false, false, null, null, null, null, key);
                }
                Update();
                _platform.Entity.RaiseDefinitionChangedEvent();
            }
            catch (Exception ex) { onException?.Invoke("(light) Link", ex); }
        }

        public void Update()
        {
            onConsole?.Invoke("(light) update " + _light.ID + " on " + _light.isOn);
            if (_disposed) { return; }
            try
            {
                ((SOLNOTECProperty<bool>)_platform.Properties[cOn]).Value = _light.isOn;
                ((SOLNOTECProperty<bool>)_platform.Properties[cAvailable]).Value = _light.isAvailable;
            }
            catch (Exception ex) { onException?.Invoke("(light) Update", ex); }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }

    //  A device's list of buttons, built on its owner by newList.

    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            _list = newList(item, number);
        }

        protected SOLNOTECListButtonsDevice getDevice() { return _device; }

        //  Where the list is published.

        protected IDictionary<string, object> getProperties() { return _owner.Properties; }

        protected ICPLLCOwner getOwner() { return _owner; }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getProperties(), getOwner().coverType, 100, item, number);
        }
    }
}
