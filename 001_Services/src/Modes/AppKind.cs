/*
 * Categories for classifying applications, with Other as the default first value.
 */
namespace Services.Modes
{
    public enum AppKind
    {
        Other, Browser, Editor, Terminal, DevTool, VirtualMachine, Database,
        AiApp, Chat, CloudSync, Updater, Launcher, OfficeAdobeHelper
    }
}
