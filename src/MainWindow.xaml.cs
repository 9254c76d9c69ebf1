/*
 * Drag-and-drop front end for the same stripping routine that command-line startup uses. The enter
 * handler accepts file drops, and the drop handler passes the path list to ProcessFilesAsync. That
 * method strips each file off the UI thread, then reports the outcome through the status icon and
 * text rather than a summary dialog. Two click handlers swap the main panel and the license panel.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Metastrip
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy cursor; anything else shows as not droppable.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
        }

        private async void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                await ProcessFilesAsync(files);
            }
        }

        public async Task ProcessFilesAsync(string[] files)
        {
            StatusIcon.Text = "";
            StatusText.Text = "Processing...";
            StatusText.Foreground = new SolidColorBrush(Colors.DarkOrange);

            int successCount = 0;
            int totalCount = 0;

            foreach (string file in files)
            {
                // Folders are skipped without being counted, so a drop of only folders ends in the
                // cleared-status branch below.
                if (Directory.Exists(file)) continue;
                totalCount++;

                try
                {
                    // Files are handled one at a time, each stripped on a pool thread. Because the
                    // await resumes on the UI context, the counters, error dialogs and status
                    // updates all stay on the UI thread.
                    await Task.Run(() => MetadataRemover.ProcessFile(file));
                    successCount++;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error processing '{Path.GetFileName(file)}':\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            if (totalCount == 0)
            {
                StatusIcon.Text = "";
                StatusText.Text = "";
            }
            else if (successCount == totalCount)
            {
                StatusIcon.Text = "✅";
                StatusText.Foreground = new SolidColorBrush(Colors.Green);
                StatusText.Text = totalCount == 1 ? "Successfully stripped metadata!" : $"Successfully stripped metadata from {totalCount} files!";
            }
            else if (successCount > 0)
            {
                StatusIcon.Text = "⚠\uFE0F";
                StatusText.Foreground = new SolidColorBrush(Colors.Orange);
                StatusText.Text = $"Processed {successCount} out of {totalCount} files.";
            }
            else
            {
                StatusIcon.Text = "❌";
                StatusText.Foreground = new SolidColorBrush(Colors.Red);
                StatusText.Text = "Failed to process files.";
            }
        }

        private void ShowLicense_Click(object sender, RoutedEventArgs e)
        {
            MainView.Visibility = Visibility.Collapsed;
            LicenseView.Visibility = Visibility.Visible;
        }

        private void HideLicense_Click(object sender, RoutedEventArgs e)
        {
            LicenseView.Visibility = Visibility.Collapsed;
            MainView.Visibility = Visibility.Visible;
        }
    }
}
