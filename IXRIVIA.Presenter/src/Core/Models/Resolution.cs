/*
 * Screen resolution read and written by Json.NET under snake_case names; Frequency and BitCount
 * are nullable, so a missing or null value stays null instead of becoming zero.
 */
using Newtonsoft.Json;

namespace IXRIVIA.Core.Models
{
    public class Resolution
    {
        [JsonProperty("x_resolution")]
        public int XResolution { get; set; }
        [JsonProperty("y_resolution")]
        public int YResolution { get; set; }
        [JsonProperty("frequency")]
        public int? Frequency { get; set; }
        [JsonProperty("bit_count")]
        public int? BitCount { get; set; }
        [JsonProperty("orientation")]
        public ScreenOrientation Orientation { get; set; }
    }
}
