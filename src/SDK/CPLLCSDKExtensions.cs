using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK
{
}

namespace SOLNOTEC.SDK.Platform
{
}
