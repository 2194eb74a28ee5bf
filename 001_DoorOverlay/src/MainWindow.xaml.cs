/*
 * Shows one coloured indicator per aircraft door and refreshes all of them from
 * SimConnectManager.DoorOpen every 250 ms. The constructor builds six Borders and hands the
 * window's Dispatcher to SimConnectManager.Start. It also wires the connection text to
 * ConnectionChanged. On Closed, the timer stops first and then the connection is dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DoorOverlay;

public partial class MainWindow : Window
{
    private readonly SimConnectManager _sim = new();
    private readonly Border[] _doors = new Border[6];
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so UpdateDoors can set the Borders' properties
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public MainWindow()
    {
        InitializeComponent();

        // Ein Indikator je Tür; Index i entspricht Request i ("EXIT OPEN:i")
        for (int i = 0; i < _doors.Length; i++)
        {
            _doors[i] = new Border
            {
                Margin = new Thickness(4),
                CornerRadius = new CornerRadius(4),
                Child = new TextBlock { Foreground = Brushes.White, Margin = new Thickness(6, 2, 6, 2) }
            };
            DoorGrid.Children.Add(_doors[i]);
        }
        // This call must come after the loop, because UpdateDoors casts each Child to TextBlock.
        // Called earlier, the still-null slots in _doors would throw. Example: an open door 0
        // reads "Door 1: OPEN" on DarkOrange.
        UpdateDoors();

        _sim.ConnectionChanged += connected =>
            ConnectionText.Text = connected ? "SimConnect: connected" : "SimConnect: disconnected";
        _sim.Start(Dispatcher);

        _timer.Tick += (_, _) => UpdateDoors();
        _timer.Start();

        Closed += (_, _) =>
        {
            _timer.Stop();
            _sim.Disconnect();
        };
    }

    private void UpdateDoors()
    {
        for (int i = 0; i < _doors.Length; i++)
        {
            var open = _sim.DoorOpen[i];
            _doors[i].Background = open ? Brushes.DarkOrange : Brushes.SeaGreen;
            ((TextBlock)_doors[i].Child).Text = $"Door {i + 1}: {(open ? "OPEN" : "CLOSED")}";
        }
    }
}
