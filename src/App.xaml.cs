/*
 * Runs either as a command-line batch tool or as a windowed app, depending on whether startup
 * arguments were passed. With arguments, each path that is not a directory is stripped in turn on
 * the startup thread. Each failure gets its own dialog, one summary dialog follows, and the app
 * exits without opening a window. With no arguments, the main window is shown for drag-and-drop
 * use.
 */
using System;
using System.IO;
using System.Windows;

namespace Metastrip
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (e.Args.Length > 0)
            {
                int total = 0;
                int success = 0;
                foreach (string file in e.Args)
                {
                    // Directories are skipped and not counted, so if every argument is a folder,
                    // total stays 0, no summary appears and the app simply exits.
                    if (!Directory.Exists(file))
                    {
                        total++;
                        try
                        {
                            MetadataRemover.ProcessFile(file);
                            success++;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error processing '{Path.GetFileName(file)}':\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }

                if (total > 0)
                {
                    if (success == total)
                        MessageBox.Show(total == 1 ? "Successfully stripped metadata!" : $"Successfully stripped metadata from {total} files!", "Metastrip", MessageBoxButton.OK, MessageBoxImage.Information);
                    else if (success > 0)
                        MessageBox.Show($"Processed {success} out of {total} files.", "Metastrip", MessageBoxButton.OK, MessageBoxImage.Warning);
                    else
                        MessageBox.Show("Failed to process files.", "Metastrip", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                Shutdown();
            }
            else
            {
                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
            }
        }
    }
}
