/*
 * Declares the single member every fix exposes, its FixTypes kind.
 */
using Services.Definitions;

namespace Services.Interfaces
{
    public interface IFix
    {
        FixTypes FixType { get; }
    }
}
