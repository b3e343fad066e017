/*
 * Declares two disposal-state interfaces, and only IIsDisposable also extends IDisposable.
 */
namespace SyviRo.Loader.CommunicationCore
{
    public interface IIsDisposed
    {
        bool IsDisposed { get; }
    }

    public interface IIsDisposable : IDisposable
    {
        bool IsDisposed { get; }
    }
}
