using System.Diagnostics.Metrics;
using DorneBex.Common;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.CAN;
