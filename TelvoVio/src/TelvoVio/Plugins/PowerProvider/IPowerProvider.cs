namespace TelvoVio.Plugins.PowerProvider
{
    /// <summary>
    /// Restarts the machine the service runs on.
    /// </summary>
    public interface IPowerProvider
    {
        void RestartSystem(int timeoutSeconds = 0);
    }
}
