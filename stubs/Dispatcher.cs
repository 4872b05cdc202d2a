// Stand-in for the application's core dispatcher (Windows.UI.Core, Windows.ApplicationModel.Core):
// there is no UI thread here, so a dispatched handler runs on the calling thread.
using Windows.Foundation;
using Windows.UI.Core;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority
    {
        Idle = -2,
        Low = -1,
        Normal = 0,
        High = 1
    }

    public delegate void DispatchedHandler();

    public sealed class CoreDispatcher
    {
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            agileCallback();
            return new AsyncOperation<bool>(true);
        }
    }

    public sealed class CoreWindow
    {
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class CoreApplicationView
    {
        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}
