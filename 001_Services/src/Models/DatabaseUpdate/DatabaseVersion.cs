/*
 * Records a database version number together with an id and a comment.
 */
namespace Services.Models.DatabaseUpdate
{
    public class DatabaseVersion
    {
        public int Id { get; set; }
        public int Version { get; set; }
        public string Comment { get; set; }
    }
}
