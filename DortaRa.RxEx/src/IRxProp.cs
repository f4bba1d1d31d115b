/*
 * Declares an untyped view of a property: its runtime value type, a boxed value and a completion
 * call.
 */
namespace DortaRa.RxEx
{
    public interface IRxProp
    {
        System.Type ValueType { get; }
        object? ValueObject { get; set; }
        void OnCompleted();
    }
}
