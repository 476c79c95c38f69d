/*
 * Stand-in for WPF's System.Windows.Application (PresentationFramework), which Mono lacks. The
 * popup program's view models end the program through Application.Current.Shutdown(); without
 * this type Mono cannot run any of their methods. As in WPF, the application made last is the
 * current one; Shutdown has no window loop to end here.
 */
namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public void Shutdown()
        {
        }
    }
}
