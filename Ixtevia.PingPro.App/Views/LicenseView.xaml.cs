/*
 * Code-behind for a license screen that works on the LicenseViewModel in DataContext: it copies
 * the installation ID and passes a chosen .license file's text to ImportAsync, reporting results
 * through ImportMessage.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Windows; using System.Windows.Controls; using Ixtevia.PingPro.App.ViewModels; using Ixtevia.PingPro.App.Services;
namespace Ixtevia.PingPro.App.Views;
public partial class LicenseView:UserControl{private bool _busy;public LicenseView(){InitializeComponent();}
 /// <summary>
 /// Any copy failure becomes a message asking the user to copy manually.
 /// </summary>
 private void CopyId(object sender,RoutedEventArgs e){if(DataContext is not LicenseViewModel vm)return;try{new ClipboardService().Copy(vm.InstallationId);vm.ImportMessage="ID copiado.";}catch(Exception){vm.ImportMessage="Não foi possível copiar. Selecione e copie o ID manualmente.";}}
 /// <summary>
 /// _busy is set after the dialog and cleared in finally, so clicks during the awaited read or
 /// import are ignored; files over 65536 bytes are rejected without being read.
 /// </summary>
 private async void ImportLicense(object sender,RoutedEventArgs e){if(_busy)return;if(DataContext is not LicenseViewModel vm)return;var dlg=new OpenFileDialog{Filter="Licença Ixtevia|*.license"};if(dlg.ShowDialog(Window.GetWindow(this))!=true)return;_busy=true;try{var info=new FileInfo(dlg.FileName);if(info.Length>64*1024){vm.ImportMessage="Arquivo de licença inválido.";return;}var s=await File.ReadAllTextAsync(dlg.FileName);await vm.ImportAsync(s);}catch(Exception){vm.ImportMessage="Não foi possível importar o arquivo de licença.";}finally{_busy=false;}}}
