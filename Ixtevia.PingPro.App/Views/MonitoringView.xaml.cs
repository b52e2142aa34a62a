/*
 * Runs the monitoring screen's buttons and grid events. Most handlers find the host MainWindow
 * through Shell and pass the work to its Composition, its view model or a new
 * DataPortabilityActions, and show failures in the shell's StatusMessage. It also drives an
 * on-demand map preview for the selected row. ObserveMapPoint subscribes to that row's
 * PropertyChanged, MapPointChanged resets the preview when the row's Id or coordinates change, and
 * LoadMap fetches the image. Every reset, unload and load bumps the shared _mapGeneration counter,
 * so a load that finishes after the state moved on sees a different number and drops its result.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Ixtevia.PingPro.App.Services;
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.Core.Domain;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using Ixtevia.PingPro.Infrastructure.Reporting;

namespace Ixtevia.PingPro.App.Views;

public partial class MonitoringView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// One client, shared by every instance of the view, is passed into each MapPreviewService, so
    /// loads don't create their own.
    /// </summary>
    private static readonly HttpClient MapHttp = new();
    /// <summary>
    /// An in-flight LoadMap compares the value it captured with this field. For example, a load
    /// captures 4, the user picks another row so ResetMap makes it 5, and the finished load returns
    /// without touching the image or the button.
    /// </summary>
    private int _mapGeneration;
    /// <summary>
    /// This is the row whose PropertyChanged is subscribed, kept so the handler can be detached
    /// before switching rows or on unload.
    /// </summary>
    private MonitoringRowViewModel? _mapObserved;
    /// <summary>
    /// Holds the Id and coordinates the preview was last reset for, or Guid.Empty and nulls with no
    /// row. MapPointChanged compares against it, so changes to other properties don't clear a
    /// loaded map.
    /// </summary>
    private (Guid Id, double? Latitude, double? Longitude) _mapLocation;

    public MonitoringView()
    {
        InitializeComponent();
        // Loaded fires again each time the control rejoins the tree, so the subscription removed
        // in Unloaded comes back.
        Loaded += (_, _) => ObserveMapPoint();

        // Detaches from the row so the row stops calling into a view that has left the tree, and
        // bumps the generation so a pending map load drops its result.
        Unloaded += (_, _) =>
        {
            if (_mapObserved is not null)
                _mapObserved.PropertyChanged -= MapPointChanged;
            _mapObserved = null;
            _mapGeneration++;
        };
    }

    /// <summary>
    /// This is null when the control is not inside a MainWindow, so each handler checks it before
    /// use.
    /// </summary>
    private MainWindow? Shell => System.Windows.Window.GetWindow(this) as MainWindow;
    private MonitoringViewModel ViewModel => (MonitoringViewModel)DataContext;

    private MonitoringRowViewModel? Selected => ViewModel.SelectedPoint;


    /// <summary>
    /// Each import and export handler builds a fresh DataPortabilityActions bound to the host
    /// window and does nothing when there is no host.
    /// </summary>
    private async void GenerateReport(object sender, RoutedEventArgs e)
    {
        if (Shell is { } window)
            await new DataPortabilityActions(window).GenerateReportsAsync();
    }

    private void CopySummary(object sender, RoutedEventArgs e)
    {
        if (Shell is { } window)
            new DataPortabilityActions(window).CopySummary();
    }

    private async void ImportCsv(object sender, RoutedEventArgs e)
    {
        if (Shell is { } window)
            await new DataPortabilityActions(window).ImportPointsAsync();
    }

    private async void ExportCsv(object sender, RoutedEventArgs e)
    {
        if (Shell is { } window)
            await new DataPortabilityActions(window).ExportPointsAsync();
    }

    private async void ExportBackup(object sender, RoutedEventArgs e)
    {
        if (Shell is { } window)
            await new DataPortabilityActions(window).ExportBackupAsync();
    }

    private async void RestoreBackup(object sender, RoutedEventArgs e)
    {
        if (Shell is { } window)
            await new DataPortabilityActions(window).RestoreBackupAsync();
    }
    private void AddPoint(object sender, RoutedEventArgs e) => OpenEditor(null);
    private void EditPoint(object sender, RoutedEventArgs e) { if (Selected is { } row) OpenEditor(row.Snapshot.Point); }

    /// <summary>
    /// A null point means a new point, built empty and given the saved default interval and
    /// timeout. It falls back to 5000 ms and 2000 ms when no settings are loaded. Editing passes
    /// the row's point as it is.
    /// </summary>
    private void OpenEditor(MonitoredPoint? point)
    {
        var composition = Shell?.Composition;
        if (composition is null) return;

        var editor = point ?? MonitoredPoint.Create("", "") with
        {
            IntervalMs = Shell!.ViewModel.Settings?.SavedPreferences.DefaultIntervalMs ?? 5000,
            TimeoutMs = Shell.ViewModel.Settings?.SavedPreferences.DefaultTimeoutMs ?? 2000
        };
        // ShowDialog blocks until the editor closes, and the editor calls SavePointAsync itself.
        new PointEditorWindow(editor, composition.SavePointAsync) { Owner = Shell }.ShowDialog();
    }

    private async void TogglePointPause(object sender, RoutedEventArgs e)
    {
        if (Shell?.Composition is not { } composition || Selected is not { } row) return;
        try
        {
            // Saves a copy of the point with IsPaused flipped and leaves the row's snapshot record
            // unchanged.
            await composition.SavePointAsync(row.Snapshot.Point with { IsPaused = !row.Snapshot.Point.IsPaused });
        }
        catch (Exception exception)
        {
            Shell!.ViewModel.StatusMessage = "Não foi possível alterar a pausa: " + exception.Message;
        }
    }

    private async void DeletePoint(object sender, RoutedEventArgs e)
    {
        if (Shell?.Composition is not { } composition || Selected is not { } row) return;
        // The default button is No, and anything but an explicit Yes cancels.
        if (System.Windows.MessageBox.Show(Shell!,
                "Excluir o ponto " + row.Name + "? O histórico será preservado.", "Excluir ponto",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await composition.DeletePointAsync(row.Id);
        }
        catch (Exception exception)
        {
            Shell!.ViewModel.StatusMessage = "Não foi possível excluir: " + exception.Message;
        }
    }
    private void OpenMaps(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        // The map needs an address or both coordinates. A single coordinate with no address is
        // treated as nothing to show.
        if (string.IsNullOrWhiteSpace(row.Address)
            && (row.Snapshot.Point.Latitude is null || row.Snapshot.Point.Longitude is null))
        {
            if (Shell is { } shell) shell.ViewModel.StatusMessage = "Cadastre um endereço ou latitude e longitude para abrir o mapa.";
            return;
        }
        try { new ProcessLauncher().OpenBrowser(GoogleMapsLinkBuilder.Build(row.Snapshot.Point)); }
        catch (Exception exception) { if (Shell is { } shell) shell.ViewModel.StatusMessage = "Não foi possível abrir o mapa: " + exception.Message; }
    }

    private void ToggleDetails(object sender, MouseButtonEventArgs e)
    {
        ViewModel.ToggleDetails();
        // Handled stops the mouse event from reaching handlers further up the tree.
        e.Handled = true;
    }

    private void RestoreSort(object sender, RoutedEventArgs e)
    {
        // Clears every column's arrow before handing the ordering back to the view model.
        foreach (var column in PointsGrid.Columns) column.SortDirection = null;
        ViewModel.RestoreOperationalSort();
    }

    private void SortColumn(object sender, DataGridSortingEventArgs e)
    {
        // Handled suppresses the DataGrid's built-in sort, so the view model alone orders rows and
        // the arrows are set here to match. Ascending becomes Descending, and Descending or
        // unsorted becomes Ascending.
        e.Handled = true;
        var next = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        foreach (var column in PointsGrid.Columns) column.SortDirection = null;
        e.Column.SortDirection = next;
        ViewModel.SetManualSort(e.Column.SortMemberPath, next);
    }

    private void PointSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors, so only the grid's own change
        // re-targets the map.
        if (e.OriginalSource == PointsGrid) ObserveMapPoint();
    }

    private void ObserveMapPoint()
    {
        if (_mapObserved is not null)
            _mapObserved.PropertyChanged -= MapPointChanged;
        // A selected item that is not a row gives null and leaves nothing subscribed.
        _mapObserved = PointsGrid.SelectedItem as MonitoringRowViewModel;
        if (_mapObserved is not null)
            _mapObserved.PropertyChanged += MapPointChanged;
        ResetMap();
    }

    private void MapPointChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var point = _mapObserved?.Snapshot.Point;
        // Any change to the Id or either coordinate resets the preview, including a change to or
        // from null.
        if (_mapLocation.Id != (point?.Id ?? Guid.Empty)
            || _mapLocation.Latitude != point?.Latitude
            || _mapLocation.Longitude != point?.Longitude)
            ResetMap();
    }

    private void ResetMap()
    {
        var point = _mapObserved?.Snapshot.Point;
        // The location is recorded before the null check below, so comparisons and cancellation
        // stay current even if the named elements are not set yet.
        _mapLocation = (point?.Id ?? Guid.Empty, point?.Latitude, point?.Longitude);
        _mapGeneration++;
        if (MapVisual is null) return;
        MapVisual.Visibility = Visibility.Collapsed;
        MapPrompt.Visibility = Visibility.Visible;
        MapImage.Source = null;
        MapMessage.Text = "Prévia online do mapa";
        LoadMapButton.IsEnabled = true;
    }

    private async void LoadMap(object sender, RoutedEventArgs e)
    {
        // Reads ViewModel.SelectedPoint, and both coordinates must be present.
        if (Selected?.Snapshot.Point is not { Latitude: { } latitude, Longitude: { } longitude })
        {
            MapMessage.Text = "Cadastre latitude e longitude para visualizar o mapa.";
            return;
        }
        // Captures this load's generation. The button is disabled so the same load isn't started
        // twice.
        var generation = ++_mapGeneration;
        LoadMapButton.IsEnabled = false;
        MapMessage.Text = "Carregando mapa…";
        try
        {
            var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Ixtevia", "PingPro", "map-cache");
            var preview = await new MapPreviewService(MapHttp, cacheRoot).LoadAsync(latitude, longitude);
            // A reset, an unload or another load changed the generation during the await, so this
            // result is stale and the newer state's visuals stay untouched.
            if (generation != _mapGeneration) return;
            using var stream = new MemoryStream(preview.Image);
            var bitmap = new BitmapImage();
            // OnLoad decodes the whole stream during EndInit, so disposing the MemoryStream at the
            // end of the block is fine. Freeze makes the bitmap immutable.
            bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
            MapImage.Source = bitmap;
            // The pin's top-left corner goes 15 left of and 28 above the returned PinX and PinY.
            // For example, 200,150 places it at 185,122.
            Canvas.SetLeft(MapPin, preview.PinX - 15); Canvas.SetTop(MapPin, preview.PinY - 28);
            MapPrompt.Visibility = Visibility.Collapsed; MapVisual.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            if (generation != _mapGeneration) return;
            MapMessage.Text = "Mapa indisponível. Tente novamente ou use Ver no mapa.";
            if (Shell is { } shell) shell.ViewModel.StatusMessage = "Não foi possível carregar a prévia: " + exception.Message;
        }
        finally
        {
            // Only the load that still owns the generation re-enables the button. A later reset
            // has already enabled it, and a later load keeps it disabled.
            if (generation == _mapGeneration) LoadMapButton.IsEnabled = true;
        }
    }

    private void OpenMapAttribution(object sender, RoutedEventArgs e)
    {
        try { new ProcessLauncher().OpenBrowser(new Uri("https://www.openstreetmap.org/copyright")); }
        catch (Exception exception) { if (Shell is { } shell) shell.ViewModel.StatusMessage = exception.Message; }
    }

    private void CopyCoordinates(object sender, RoutedEventArgs e)
    {
        // Without a point that has both coordinates, nothing is copied and no message is shown.
        if (Selected?.Snapshot.Point is null or { Latitude: null } or { Longitude: null }) return;
        try
        {
            System.Windows.Clipboard.SetText(Selected.CoordinatesText);
            if (Shell is { } window) window.ViewModel.StatusMessage = "Coordenadas copiadas.";
        }
        catch (Exception exception)
        {
            if (Shell is { } window) window.ViewModel.StatusMessage = "Não foi possível copiar: " + exception.Message;
        }
    }

    private async void ShowPointHistory(object sender, RoutedEventArgs e)
    {
        if (Shell is not { } shell || Selected is not { } row || shell.ViewModel.History is not { } history) return;
        // Narrows history to this row and clears the operator and state filters. Navigation
        // happens only after the load succeeds.
        history.FocusPoint(row.Id, row.Name);
        history.OperatorFilter = "";
        history.StateFilter = HistoryStateFilter.All;
        try
        {
            await history.LoadAsync();
            shell.ViewModel.NavigateCommand.Execute("Histórico");
        }
        catch (Exception exception)
        {
            shell.ViewModel.StatusMessage = "Não foi possível consultar o histórico: " + exception.Message;
        }
    }

    private void ToggleAdvanced(object sender, RoutedEventArgs e)
    {
        AdvancedFilters.Visibility = AdvancedFilters.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RestoreLayout(object sender, RoutedEventArgs e)
    {
        // Sets the fixed layout defaults: a details height of 355 and compact rows.
        ViewModel.DetailsPanelHeight = 355;
        ViewModel.Density = RowDensity.Compact;
    }

    private void ResetFilters(object sender, RoutedEventArgs e)
    {
        ViewModel.SearchText = "";
        ViewModel.StatusFilter = null;
        ViewModel.OperatorFilter = "Todas as operadoras";
        ViewModel.PointScope = "Todos os pontos";
    }

    private void SelectAllVisible(object sender, RoutedEventArgs e)
    {
        // A null or false state leads to SelectVisible(true), and only true leads to
        // SelectVisible(false).
        ViewModel.SelectVisible(!ViewModel.VisibleSelectionState.GetValueOrDefault());
    }
    private void SelectVisible(object sender, RoutedEventArgs e) => ViewModel.SelectVisible(true);
    private void ClearSelection(object sender, RoutedEventArgs e) => ViewModel.ClearSelection();

    private void OpenExportMenu(object sender, RoutedEventArgs e)
    {
        // Opens the button's own context menu, anchored to it, on a normal click. A button without
        // a ContextMenu throws here.
        var button = (System.Windows.Controls.Button)sender;
        button.ContextMenu!.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    private async void StartMonitoring(object sender, RoutedEventArgs e)
    {
        // Start and pause failures show only the exception message in the status bar.
        try { if (Shell?.Composition is { } composition) await composition.StartAsync(); }
        catch (Exception exception) { if (Shell is { } host) host.ViewModel.StatusMessage = exception.Message; }
    }

    private async void PauseMonitoring(object sender, RoutedEventArgs e)
    {
        try { if (Shell?.Composition is { } composition) await composition.PauseAsync(); }
        catch (Exception exception) { if (Shell is { } host) host.ViewModel.StatusMessage = exception.Message; }
    }
}
