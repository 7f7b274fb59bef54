/*
 * Allows one UI flow at a time: Begin sets a static Current and returns a handle whose disposal
 * clears it, or returns null when a flow is already running.
 */
using System;
using System.Windows;

namespace FiscalPrinter
{
    public class UIFlow
    {
        public static UIFlow Current { get; private set; }

        public static IDisposable Begin()
        {
            if (Current is not null)
            {
                // A nested caller gets null, which a using statement accepts, so only the
                // outermost Begin ends the flow.
                return null;
            }
            else
            {
                Current = new UIFlow();
                return new Disposer(Current);
            }
        }

        private UIFlow()
        {
            
        }

        private class Disposer : IDisposable
        {
            private readonly UIFlow _instance;

            public Disposer(UIFlow instance)
            {
                _instance = instance;
            }

            public void Dispose()
            {
                // A handle clears only the flow it created, never one begun later.
                if (ReferenceEquals(Current, _instance))
                {
                    Current = null;
                }
            }
        }

        public void BringWindowToTop(Window window)
        {
            // Turning Topmost on and then off raises the window above others without leaving it
            // pinned on top.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        public bool IsSettingsWindowOpen { get; set; }
    }
}
