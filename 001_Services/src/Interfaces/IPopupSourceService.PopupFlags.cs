/*
 * Adds two settable boolean popup flags to the partial IPopupSourceService interface.
 */
namespace Services.Interfaces
{
    public partial interface IPopupSourceService
    {
        bool IsLorvoDor { get; set; }

        bool IsSecondUpdateAvailablePopup { get; set; }
    }
}
