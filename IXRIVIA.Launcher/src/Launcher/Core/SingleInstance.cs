namespace IXRIVIA.Launcher.Core
{
    /// <summary>
    /// The launcher's single-instance mutex: the shared SingleInstance under the launcher's own
    /// name, so a second launcher in the same session finds it taken.
    /// </summary>
    internal class SingleInstance : IXRIVIA.DigitalSignage.Helpers.SingleInstance
    {
        public SingleInstance() : base("IXRIVIA.Launcher")
        {
        }
    }
}
