/*
 * Makes the button-list device build its on-screen list as an interlocked list by overriding the
 * list factory, and logs each step to the console. Current and setMode reach that list through the
 * shared _list field; if it is not an interlocked list, Current returns an empty string and
 * setMode does nothing.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.RAD.DeviceTypes.ListInterlock;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {

        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"SOLNOTECListButtonsDevice:{getDevice().Name} newListInterlock {item},{number})");
            // The item label and count are passed through unchanged, with the owner's cover type.
            return new CPLLCSDKExtensionUIListInterlock(getProperties(), getOwner().coverType, 100, item, number);
        }

        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current??  string.Empty;

        public void setMode(string mode)
        {
            onConsole?.Invoke($"SOLNOTECListButtonsDevice:{getDevice().Name} set Mode {mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
