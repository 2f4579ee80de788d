/*
 * Names the three process families to which a window can be attributed.
 */
namespace SyriLio.Platform.Engines.WindowIdentity
{
    public enum WindowProcessFamily
    {
        SyriLio,
        MediaCreationTool,
        WindowsSetup
    }
}
