/*
 * An observable that its owner feeds: a class that reports several kinds of values keeps one
 * source per kind, hands Subscribe on to it and calls Notify when a value comes.
 */
namespace Services.Infrastructure
{
    public sealed class ObservableSource<T> : ObservableBase<T>
    {
        public new void Notify(T value)
        {
            base.Notify(value);
        }
    }
}
