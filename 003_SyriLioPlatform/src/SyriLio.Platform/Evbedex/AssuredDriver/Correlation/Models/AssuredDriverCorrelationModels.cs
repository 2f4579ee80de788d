/*
 * Names the four relationships a device can have in dependency correlation.
 */
namespace SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Models;

public enum AdeDependencyRelationship
{
    Target,
    Parent,
    Ancestor,
    PlatformCompanion
}
