using System.Diagnostics.Metrics;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.CAN;
