/*
 * Identifies a tracking cookie by host and name, both given to the constructor.
 */
namespace Services.Models.TrackingCookies
{
    public class TrackingCookieDefinition
    {
        public string Host { get; set; }
        public string Name { get; set; }

        public TrackingCookieDefinition(string host, string name)
        {
            Host = host;
            Name = name;
        }
    }
}
