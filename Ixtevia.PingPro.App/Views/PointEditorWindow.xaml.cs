/*
 * Modal editor for one MonitoredPoint. SavePoint checks the view model and every control for
 * validation errors, then passes ViewModel.ToPoint() to the caller's save delegate. Only a
 * successful save sets DialogResult, which closes the window. A failure stays open with its
 * message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ixtevia.PingPro.App.Services;
using Ixtevia.PingPro.App.ViewModels;
using Ixtevia.PingPro.Core.Domain;

namespace Ixtevia.PingPro.App.Views;

public partial class PointEditorWindow : System.Windows.Window
{
    public PointEditorViewModel ViewModel { get; }
    private readonly Func<MonitoredPoint, Task> _save;
    /// <summary>
    /// Blocks a second save while one is awaited. It is reset in finally so a failed save can be
    /// retried.
    /// </summary>
    private bool _saving;

    public PointEditorWindow(MonitoredPoint point, Func<MonitoredPoint, Task> save)
    {
        InitializeComponent();
        ThemeService.Apply(this, ThemeService.Current);
        ViewModel = new PointEditorViewModel(point);
        DataContext = ViewModel;
        _save = save;
    }

    private async void SavePoint(object sender, RoutedEventArgs e)
    {
        if (_saving) return;
        if (!ViewModel.CanSave || HasValidationError((DependencyObject)Content))
        {
            SaveError.Text = "Corrija os campos inválidos antes de salvar.";
            return;
        }
        _saving = true;
        try
        {
            await _save(ViewModel.ToPoint());
            DialogResult = true;
        }
        catch (Exception exception)
        {
            SaveError.Text = "Não foi possível salvar: " + exception.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Walks the visual tree depth first and stops at the first control WPF flags, which catches
    /// input the view model never received.
    /// </summary>
    private static bool HasValidationError(DependencyObject parent)
    {
        if (Validation.GetHasError(parent)) return true;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (HasValidationError(VisualTreeHelper.GetChild(parent, i))) return true;
        return false;
    }
}
