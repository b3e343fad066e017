/*
 * Defines a delegate and an interface of the same shape, each receiving a
 * VisualLoaderSessionStartRequest to run a visual loader session.
 */
using SyviRo.Loader.CommunicationCore;
using Microsoft.Win32;
using System.Runtime.Loader;
using System.Windows;

namespace SyviRo.Loader.Visual
{
    public delegate void VisualLoaderSessionRunDelegate(VisualLoaderSessionStartRequest request);

    public interface IVisualLoaderSessionEntryPoint
    {
        void RunFromCommunicationServiceSession(VisualLoaderSessionStartRequest request);
    }
}
