namespace SyriLio.Platform.Evbedex.HardwareTruth.Discovery;
