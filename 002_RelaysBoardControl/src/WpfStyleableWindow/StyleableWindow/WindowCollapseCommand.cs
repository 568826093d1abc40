/*
 * Toggles a MainWindow between a compact 126-high layout and a full 530-high one, swapping its
 * mainContent between the views stored under "SmallView" and "FullView". The collapsed flag lives
 * in the command instance, not the window.
 */
using RelaysBoard_Control;
using System;
using System.Windows;
using System.Windows.Input;

namespace WpfStyleableWindow.StyleableWindow {
    /// <summary>
    /// This command collapses or expands the window.
    /// </summary>
    public class WindowCollapseCommand : ICommand {
        /// <summary>
        /// Check if the window is collapsed.
        /// </summary>
        bool Collapsed { get; set; }

        public bool CanExecute(object parameter) {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter) {
            // A null parameter or any other type does nothing and leaves the flag unchanged.
            MainWindow window = parameter as MainWindow;
            if (window != null) {
                if (!Collapsed) {
                    Collapsed = true;
                    // Equal MinHeight and MaxHeight pin the height, blocking manual resizing.
                    window.MinHeight = window.MaxHeight = window.Height = 126;
                    window.mainContent.Content = window.Views["SmallView"];
                } else {
                    Collapsed = false;
                    window.MinHeight = window.MaxHeight = window.Height = 530;
                    window.mainContent.Content = window.Views["FullView"];
                }
                window.UpdateLayout();
            }
        }
    }
}
