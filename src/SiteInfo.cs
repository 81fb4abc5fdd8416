/*
 * Plain holder for a site's id, name, web URL and visibility strings.
 */
namespace MOCommunicator
{
    public class SiteInfo
    {

        public string Id { get; set; }
        public string Name { get; set; }
        public string WebUrl { get; set; }
         public string Visibility { get; set; }
    }
}
