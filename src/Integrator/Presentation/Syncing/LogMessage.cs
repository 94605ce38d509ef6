namespace Integrator.Presentation.Syncing
{
    /// <summary>
    /// One line of the sync log, shown with error styling when IsError is set.
    /// </summary>
    public class LogMessage
    {
        public bool IsError { get; set; }

        public string Text { get; set; }
    }
}
