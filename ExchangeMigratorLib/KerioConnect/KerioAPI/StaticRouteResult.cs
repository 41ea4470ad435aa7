/*
 * JSON shape of a static route entry from the Kerio API. Each of its five fields is read as a
 * string under its JSON name.
 */
using System;

namespace Zaltavex.ExchangeMigratorLib.KerioConnect.KerioAPI
{
    using Newtonsoft.Json;

    public class StaticRouteResult
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("deliverTo")] public string DeliverTo { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
    }
}
