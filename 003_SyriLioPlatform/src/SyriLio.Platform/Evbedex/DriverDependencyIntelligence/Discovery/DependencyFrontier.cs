using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;
using System.Collections.Concurrent;
using System.Text.Json;

namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Discovery;
