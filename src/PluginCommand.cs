/*
 * Carries one command value from the tray (or the host) into JobCardService.Func, for example
 * PluginCommand<string>("RefreshJobs").
 */
namespace JobCardPlugin
{
    /// <summary>A command sent to the plug-in through Func.</summary>
    public class PluginCommand<T>
    {
        public PluginCommand(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
