/*
 * Active performance mode, and what a mode does with a candidate app.
 */
namespace Services.Modes
{
    public enum Mode
    {
        None,
        Game,
        Battery,
        Focus
    }

    public enum ModeAction
    {
        Leave,
        Sleep,
        CloseExtras
    }
}
