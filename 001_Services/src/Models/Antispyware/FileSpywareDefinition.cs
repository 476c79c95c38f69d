namespace Services.Models.Antispyware
{
    /// <summary>
    /// Spyware name used for matching.
    /// </summary>
    public class FileSpywareDefinition
    {
        public string Name { get; set; }

        public FileSpywareDefinition(string name)
        {
            Name = name;
        }
    }
}
