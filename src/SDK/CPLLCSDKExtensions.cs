using Crestron.DeviceDrivers.SDK;
using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
    //  What a device shown on the host belongs to: the properties it publishes there.

    public interface ICPLLCOwner
    {
        bool isTesting { get; }
        IDictionary<string, object> Properties { get; }
        string coverType { get; }
    }
}

namespace SOLNOTEC.SDK.Platform
{
}

namespace SOLNOTEC.SDK.Extension
{
    //  An on-screen list of number entries labelled item, published on its owner under item.

    public class CPLLCSDKExtensionUIButtonList
    {
        public readonly string coverType;
        public readonly int size;
        public readonly string item;
        public readonly int number;

        public CPLLCSDKExtensionUIButtonList(IDictionary<string, object> properties, string coverType, int size, string item, int number)
        {
            this.coverType = coverType;
            this.size = size;
            this.item = item;
            this.number = number;
            properties[item] = this;
        }
    }

    //  A list of which one entry, the current mode, is selected at a time.

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(IDictionary<string, object> properties, string coverType, int size, string item, int number)
            : base(properties, coverType, size, item, number)
        {
        }

        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            Current = mode;
        }
    }
}
