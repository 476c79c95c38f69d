namespace Services.IPC
{
    /// <summary>
    /// A message sent between processes; it travels as one line of JSON.
    /// </summary>
    public class IpcMessageData
    {
    }
}
