namespace Zalretec.Windows.ProgressWindowProject
{
    /// <summary>
    /// One step of a running job. The job is done when CurrentProgress reaches TotalProgress.
    /// </summary>
    public class ProgressReport
    {
        public int CurrentProgress { get; set; }

        public int TotalProgress { get; set; }

        public string ProgressMessage { get; set; }
    }
}
