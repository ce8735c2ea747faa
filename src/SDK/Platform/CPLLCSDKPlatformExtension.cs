using Crestron.DeviceDrivers.API;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.API;
using System.Collections.Concurrent;

namespace SOLNOTEC.SDK.Platform
{
}

namespace SOLNOTEC.SDK.Device
{
}
