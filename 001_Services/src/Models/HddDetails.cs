/*
 * Describes a drive by name, type and a preformatted size string.
 */
namespace Services.Models
{
    public class HddDetails
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Size { get; set; }
    }
}
