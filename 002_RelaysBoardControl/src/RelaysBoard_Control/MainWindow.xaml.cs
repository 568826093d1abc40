/*
 * Holds application-wide settings and builds the main window. The window creates one view model,
 * shares it between a full view and a small view, and shows the full view first. Setting
 * mainContent.Content to the other entry in Views keeps the same view-model state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RelaysBoard_Control
{
    public class Constants
    {
        public static String Version = "V006";
        public static uint UsbPollingInterval = 50;
        public static uint McuResponceTime = 1000;
        public static String FTDI_PROGRAMMER_USBDESCTIPTION = "Relay-Board-RDP";
        /// <summary>
        /// The settings file sits two folders below the machine-wide common application data
        /// folder.
        /// </summary>
        internal static String SystartDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "VALNOTEC-Systart");
        internal static String RelaysBoardSettingsDir = System.IO.Path.Combine(SystartDir, "RelaysBoard");
        internal static String RelaysBoardSettingsFile = System.IO.Path.Combine(RelaysBoardSettingsDir, "settings.xml");
        internal static int NuberOfRetries = 5;
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public SortedList<string, UserControl> Views { get; set; } = new SortedList<string, UserControl>();
        public ViewModels.MainViewModel MVM { get; set; }

        public MainWindow()
        {
            InitializeComponent();

            // The window is its own data context, so the window's bindings reach the view model
            // through MVM.
            DataContext = this;
            MVM = new ViewModels.MainViewModel();
            Views.Add("FullView", new Views.FullContent(MVM));
            Views.Add("SmallView", new Views.SmallContent(MVM));
            mainContent.Content = Views["FullView"];

        }
    }
}
