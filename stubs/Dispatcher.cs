// Stand-in for WPF's System.Windows.Threading.Dispatcher: Mono's WindowsBase throws
// NotImplementedException from BeginInvoke. WPF is not rebuilt here. No message loop serves this
// dispatcher, so BeginInvoke runs the delegate at once on the calling thread; on Windows it runs in
// the Application.DoEvents() that follows it in IconManager.ShowBalloon, on the same thread, so the
// order is the same.
using System;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        [ThreadStatic]
        private static Dispatcher _current;

        public static Dispatcher CurrentDispatcher => _current ?? (_current = new Dispatcher());

        public object BeginInvoke(Delegate method, params object[] args)
        {
            return method.DynamicInvoke(args);
        }
    }
}
