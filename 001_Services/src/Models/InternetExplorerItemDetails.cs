/*
 * Pairs an Internet Explorer item's name with its type string.
 */
namespace Services.Models
{
    public class InternetExplorerItemDetails
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
