namespace Services.Models
{
    /// <summary>
    /// A registry finding as the repair takes it: the error kind, the key and the value name.
    /// </summary>
    public class RegistryErrorItem
    {
        public int ErrorId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
