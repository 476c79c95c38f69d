namespace Services.Models.Antispyware
{
    /// <summary>
    /// Detected spyware name together with the file path where it was found.
    /// </summary>
    public class FileSpyware
    {
        public string Name { get; private set; }
        public string Path { get; private set; }

        public FileSpyware(string name, string path)
        {
            Name = name;
            Path = path;
        }
    }
}
