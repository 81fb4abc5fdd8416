/*
 * A tenant's app id and secret, as read from a job's Credentials.xml and held in
 * Job.SourceCredential, and a user with drive and mail flags.
 */
namespace CommonAPI
{
    public class Credentials
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
    public class User
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        public bool isDrive { get; set; }
        public bool isMail { get; set; }

        public string destination { get; set; }
    }
}
