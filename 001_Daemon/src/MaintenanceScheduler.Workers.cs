internal sealed partial class MaintenanceScheduler
{
    private sealed partial class UpdateCheckState
    {
        public void Run()
        {
        }
    }

    private sealed partial class DailyTaskState
    {
        public void Run()
        {
        }
    }
}
