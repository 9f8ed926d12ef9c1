/*
 * Named values for IWebRolePlugin.Priority, which orders the periodic plugin calls.
 */
namespace Composite.WindowsAzure.WebRole.Plugins
{
    public static class WebrolePluginPriority
    {
        public const int HIGH = 1;
        public const int MEDIUM = 100;
        public const int LOW = 200;
    }
}
