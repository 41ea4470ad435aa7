/*
 * JSON shapes for a Kerio user record and its effective role. Newtonsoft maps each property by its
 * JsonProperty name, so the C# names may differ from the names in the JSON. The role carries only
 * the public folder right flag, and email addresses arrive as a list of strings.
 */
namespace Zaltavex.ExchangeMigratorLib.KerioConnect.KerioAPI
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class UserResult
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("authType")] public string AuthType { get; set; }
        [JsonProperty("isEnabled")] public bool IsEnabled { get; set; }
        [JsonProperty("loginName")] public string LoginName { get; set; }
        [JsonProperty("fullName")] public string FullName { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("effectiveRole")] public Role EffectiveRole { get; set; }
        [JsonProperty("companyContactId")] public string CompanyContactId { get; set; }
        [JsonProperty("emailAddresses")] public List<string> EmailAddresses { get; set; }
        /// <summary>
        /// publishInGal is read as a string, not as a bool.
        /// </summary>
        [JsonProperty("publishInGal")] public string PublishInGal { get; set; }
    }

    public class Role
    {
        [JsonProperty("publicFolderRight")] public bool PublicFolderRight { get; set; }
    }
}
