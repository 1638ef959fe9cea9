namespace Ignition.Core.Interfaces
{
    /// <summary>
    /// What a session hands its device broker to report progress and change the screens.
    /// </summary>
    public class CallbackBag
    {
        public ProgressDelegate Progress { get; set; }
        public GenericViewHandlerDelegate SetView { get; set; }
        public ViewHandlerDelegate SetSessionInfo { get; set; }
    }
}
