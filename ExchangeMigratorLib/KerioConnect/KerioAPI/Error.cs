/*
 * JSON shape of an error object in a Kerio API reply, with a numeric code and a message.
 */
namespace Zaltavex.ExchangeMigratorLib.KerioConnect.KerioAPI
{
    using Newtonsoft.Json;

    public class Error
    {
        [JsonProperty("code")] public int Code { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }
}
