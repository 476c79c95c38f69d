/*
 * Pairs a reported cookie value with its path.
 */
namespace Services.Models
{
    public class CookieReportItem
    {
        public string Cookie { get; set; }
        public string Path { get; set; }
    }
}
