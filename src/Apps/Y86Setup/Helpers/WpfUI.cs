/*
 * UI-thread helpers: one lets the window repaint in the middle of work running on it, the other
 * moves keyboard focus.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CytaRix.Apps.Y86Setup.Helpers
{
    internal static class WpfUI
    {
        /// <summary>
        /// Pushes a nested dispatcher frame that ends once an Input-priority callback runs, so
        /// queued higher-priority work such as rendering runs first; it must be called on the UI
        /// thread.
        /// </summary>
        public static void AllowUIToUpdate()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Input,
            new DispatcherOperationCallback(delegate (object parameter)
            {
                frame.Continue = false;
                Thread.Sleep(20); // Pause briefly to let the other updates happen 
                return null;
            }), null);

            Dispatcher.PushFrame(frame);
            App.Current.Dispatcher.Invoke(DispatcherPriority.Input, new Action(delegate { }));
        }

        public static void ChangeFocusElement(FocusNavigationDirection direction)
        {
            var currentFocusedElement = Keyboard.FocusedElement as UIElement;
            // Does nothing when no UI element has keyboard focus.
            currentFocusedElement?.MoveFocus(new TraversalRequest(direction));
        }
    }
}
