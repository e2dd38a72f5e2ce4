/*
 * Stand-in for the Windows taskbar (Microsoft.WindowsAPICodePack.Taskbar): a plain stand-in that
 * takes the progress and the state the window reports and does nothing with them.
 */
namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public enum TaskbarProgressBarState
    {
        NoProgress,
        Normal,
        Error,
        Paused
    }

    public class TaskbarManager
    {
        public static bool IsPlatformSupported => true;

        public static TaskbarManager Instance { get; } = new TaskbarManager();

        public void SetProgressState(TaskbarProgressBarState state)
        {
        }

        public void SetProgressValue(int currentValue, int maximumValue)
        {
        }
    }
}
