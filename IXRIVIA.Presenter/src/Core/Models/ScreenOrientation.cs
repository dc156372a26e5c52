namespace IXRIVIA.Core.Models
{
    /// <remarks>
    /// Values based on <a href="https://learn.microsoft.com/en-us/windows/win32/api/wingdi/ns-wingdi-devmodea#values-5"/>.
    /// </remarks>
    public enum ScreenOrientation
    {
        /// <summary>
        /// Value times 90 gives the angle, e.g. Clockwise270 is 3 × 90 = 270.
        /// </summary>
        Default = 0,
        Clockwise90 = 1,
        Clockwise180 = 2,
        Clockwise270 = 3,
    }
}
