/*
 * The setup window, built in code without XAML. In install mode it shows the target folder, lets
 * the user change it when the configuration allows, and runs Program.Install off the UI thread with
 * a progress bar; on success it starts Wave and closes. In uninstall mode its button hands removal
 * to the temporary copy through Program.StartRemoval and closes, so that copy can go on. Errors are
 * shown in the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WaveSetup
{
  public sealed class InstallWindow : Window
  {
    readonly InstallConfig config;
    readonly TextBlock folder = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 8) };
    readonly TextBlock message = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 8, 0, 0) };
    readonly ProgressBar progress = new ProgressBar { Height = 14, Maximum = 1, Margin = new Thickness(0, 8, 0, 8) };
    readonly Button change = new Button { Content = "Изменить папку…", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3) };
    readonly Button action = new Button { HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 4, 16, 4) };

    public InstallWindow(InstallConfig c, bool uninstall)
    {
      config = c;
      Title = uninstall ? "Удаление Wave" : "Установка Wave";
      Width = 480;
      Height = 270;
      ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      var panel = new StackPanel { Margin = new Thickness(20), Background = Brushes.White };
      panel.Children.Add(new TextBlock { Text = uninstall ? "Wave будет удалён из папки:" : "Wave будет установлен в папку:" });
      folder.Text = c.AppFolder;
      panel.Children.Add(folder);
      if (!uninstall)
      {
        change.IsEnabled = c.CanChooseFolder;
        change.Click += ChangeFolder;
        panel.Children.Add(change);
        panel.Children.Add(progress);
      }
      action.Content = uninstall ? "Удалить" : "Установить";
      action.Click += uninstall ? new RoutedEventHandler(RemoveClicked) : InstallClicked;
      panel.Children.Add(action);
      panel.Children.Add(message);
      Content = panel;
    }

    void ChangeFolder(object sender, RoutedEventArgs e)
    {
      using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Выбери папку для Wave" })
      {
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        try
        {
          config.ChooseFolder(dialog.SelectedPath);
          message.Text = "";
        }
        catch (Exception error)
        {
          message.Text = error.Message;
        }
        folder.Text = config.AppFolder;
      }
    }

    async void InstallClicked(object sender, RoutedEventArgs e)
    {
      action.IsEnabled = change.IsEnabled = false;
      message.Text = "";
      IProgress<double> report = new Progress<double>(value => progress.Value = value);
      try
      {
        await Task.Run(() => Program.Install(config, report.Report));
        Program.LaunchBrowser(config);
        Close();
      }
      catch (Exception error)
      {
        message.Text = error.Message;
        action.Content = "Повторить";
        action.IsEnabled = true;
        change.IsEnabled = config.CanChooseFolder;
      }
    }

    void RemoveClicked(object sender, RoutedEventArgs e)
    {
      try
      {
        Program.StartRemoval(config, false);
        Close();
      }
      catch (Exception error)
      {
        message.Text = error.Message;
      }
    }
  }
}
