/*
 * One record of a definitions delta as the update server sends it for a version: a spyware name
 * with its file hash, or an optimizer item keyed by hash. Filled from the server's JSON.
 */
namespace Services.Models.DatabaseUpdate
{
    public class DatabaseUpdateItem
    {
        public int Id { get; set; }
        public string Hash { get; set; }
        public string Name { get; set; }
    }
}
