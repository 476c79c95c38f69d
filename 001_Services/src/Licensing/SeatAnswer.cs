/*
 * The answer an ILicenseSeatClient gives when it registers this PC's seat by serial. No caller
 * reads anything from it yet, so it carries no members; it grants nothing by itself.
 */
namespace Services.Licensing
{
    public sealed class SeatAnswer
    {
    }
}
