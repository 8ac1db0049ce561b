/*
 * Plain data holders with no logic: an app's tenant, client id and secret used to get tokens, and
 * one pair of source and destination user ids.
 */
namespace CommonAPI
{
    /// <summary>
    /// Plain shapes shared by the migration parts.
    /// </summary>
    public class CommonModels
    {
        public class Credentials
        {
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string ClientSecret { get; set; }
        }

        public class MappedUser
        {
            public string srcUserId { get; set; }
            public string desUserId { get; set; }
        }
    }
}
