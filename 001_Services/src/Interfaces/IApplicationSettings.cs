namespace Services.Interfaces
{
    /// <summary>
    /// The user's application settings.
    /// </summary>
    public interface IApplicationSettings
    {
        ShredType FileDeleteOption { get; set; }
    }
}
