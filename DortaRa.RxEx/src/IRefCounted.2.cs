/*
 * Declares the Retain/Release pair that RcObject implements and the extension helpers call.
 */
namespace DortaRa.RxEx
{
    public interface IRefCounted
    {
        void Retain();
        void Release();
    }
}
