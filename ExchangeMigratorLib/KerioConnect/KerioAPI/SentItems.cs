/*
 * JSON shape of a sent-items setting: whether it is enabled and a count of days.
 */
namespace Zaltavex.ExchangeMigratorLib.KerioConnect.KerioAPI
{
    using Newtonsoft.Json;

    public class SentItems
    {
        [JsonProperty("isEnabled")] public bool IsEnabled { get; set; }
        [JsonProperty("days")] public int Days { get; set; }
    }
}
