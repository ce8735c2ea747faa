using Crestron.DeviceDrivers.EntityModel.Actions;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Commands;
using Crestron.DeviceDrivers.SDK.EntityModel.Templates;
using Crestron.DeviceDrivers.SDK.EntityModel.UI;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SOLNOTEC.Support
{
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
