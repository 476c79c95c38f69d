/*
 * Stand-in for WPF's System.Windows.Media.ImageSource (PresentationCore), which Mono lacks.
 * IUninstallerService.GetApplicationIcon returns one; without this type Mono cannot load any class
 * that implements that interface. Nothing here draws: the icon itself needs WPF on Windows.
 */
namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}
