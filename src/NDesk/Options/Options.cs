/*
 * Declares option value kinds and a key-value option callback delegate.
 */
namespace NDesk.Options
{
    public enum OptionValueType
    {
        None,
        Optional,
        Required,
    }

    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);
}
