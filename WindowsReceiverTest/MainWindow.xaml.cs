/*
 * Shows the receiver's main window and turns the view model's events into changes to the UI. The
 * constructor takes the view model from DataContext and subscribes to its events; closing the
 * window disposes the view model. Each opened stream gets a RenderControl tile, kept in the tiles
 * dictionary by client ID and added to gridTiles. A new stream for a client that already has a
 * tile replaces that tile. ShowTiles sets tile visibility again after each tile change and each
 * change of FullScreenClientID.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Data;
using Windows_Receiver_Test.Model;
using Windows_Receiver_Test.ViewModel;
using Windows_Receiver_Test.Views;
using Windows_Receiver_Test.Views.Controls;

namespace Windows_Receiver_Test
{
    /// <summary>
    /// The list of senders beside the split-screen tiles. The server's events may come on any
    /// thread, so the tiles and dialogs are made on the UI thread.
    /// </summary>
    public partial class MainWindow : Window
    {
        MainWindowViewModel mainWindowViewModel;
        readonly Dictionary<uint, RenderControl> tiles = new Dictionary<uint, RenderControl>();

        public MainWindow()
        {
            InitializeComponent();

            mainWindowViewModel = this.DataContext as MainWindowViewModel;
            // Registers UserList with WPF for access from other threads, and uses the list itself
            // as the lock object that the binding system takes.
            BindingOperations.EnableCollectionSynchronization(mainWindowViewModel.UserList, mainWindowViewModel.UserList);
            mainWindowViewModel.StreamOpened += MainWindowViewModel_StreamOpened;
            mainWindowViewModel.ClientRemoved += MainWindowViewModel_ClientRemoved;
            mainWindowViewModel.LoginRequested += MainWindowViewModel_LoginRequested;
            mainWindowViewModel.PropertyChanged += MainWindowViewModel_PropertyChanged;

            this.Closing += (sender, e) => mainWindowViewModel.Dispose();
        }

        private void MainWindowViewModel_StreamOpened(uint clientID, BeamOpStream stream)
        {
            // Invoke blocks the calling thread until the tile is built and in the grid.
            Dispatcher.Invoke(() =>
            {
                // Any old tile for this client is cleaned up first, so a reopened stream never
                // leaves a second tile in the grid.
                RemoveTile(clientID);
                var renderControlViewModel = new RenderControlViewModel();
                renderControlViewModel.Initialize(clientID, stream);
                var tile = new RenderControl(renderControlViewModel);
                tiles[clientID] = tile;
                gridTiles.Children.Add(tile);
                ShowTiles();
            });
        }

        private void MainWindowViewModel_ClientRemoved(uint clientID)
        {
            Dispatcher.Invoke(() =>
            {
                RemoveTile(clientID);
                ShowTiles();
            });
        }

        private void RemoveTile(uint clientID)
        {
            if (tiles.TryGetValue(clientID, out var tile))
            {
                // The tile's view model is cleaned up before the control, and only then does the
                // tile leave the grid and the dictionary.
                tile.renderControlViewModel.CleanUp();
                tile.CleanUp();
                gridTiles.Children.Remove(tile);
                tiles.Remove(clientID);
            }
        }

        /// <summary>
        /// The full-screen tile is shown alone; with none, every tile is shown.
        /// </summary>
        private void ShowTiles()
        {
            var fullScreenClientID = mainWindowViewModel.FullScreenClientID;
            foreach (var tile in tiles)
            {
                // Example: with tiles 1, 2 and 3 and FullScreenClientID 2, only tile 2 is Visible.
                // Collapsed tiles take no space in the grid.
                tile.Value.Visibility = (fullScreenClientID == null || fullScreenClientID == tile.Key) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void MainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.FullScreenClientID))
            {
                Dispatcher.Invoke(ShowTiles);
            }
        }

        private void MainWindowViewModel_LoginRequested(uint clientID, string deviceName)
        {
            // BeginInvoke, so that the SDK's thread does not wait while the dialog is open.
            Dispatcher.BeginInvoke(() =>
            {
                // The callback sends the entered code to the server for this same client. An empty
                // string and 30000 are passed as the dialog's other arguments.
                var dialog = new LoginCodeDialog(code => mainWindowViewModel.SendLoginCode(clientID, code), "", this, deviceName, 30000);
                dialog.ShowDialog();
            });
        }

        private void btnKeyRegist_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets this machine's MAC address, or an empty string if none is found.
            new KeyRegistDialog(this, GetMacAddress()).ShowDialog();
        }

        /// <summary>
        /// The MAC address of the first network interface that is up, other than loopback.
        /// </summary>
        private static string GetMacAddress()
        {
            // With no interface up other than loopback, FirstOrDefault gives null, so an empty
            // string is returned.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault() ?? "";
        }
    }
}
