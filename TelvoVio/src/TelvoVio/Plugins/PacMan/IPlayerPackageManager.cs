namespace TelvoVio.Plugins.PacMan
{
    /// <summary>
    /// Runs the signage player's package update.
    /// </summary>
    public interface IPlayerPackageManager
    {
        void RunSignageUpdateService();
    }
}
