/*
 * Dialog that edits the recording folder, file name and CSV/TSV format, starting from given
 * options and exposing the accepted ones through Options.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SolnoNex.Core;

namespace SolnoNex.App;

public partial class RecordingSettingsWindow : Window
{
    public RecordingOptions Options { get; private set; }

    public RecordingSettingsWindow(RecordingOptions options)
    {
        InitializeComponent();
        Options = options;
        FolderText.Text = options.Folder;
        FileNameText.Text = options.FileName;
        // Any format other than TSV selects CSV.
        FormatPicker.SelectedIndex = options.Format == "TSV" ? 1 : 0;
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new() { Title = "Recording output folder" };
        if (dialog.ShowDialog(this) == true)
            FolderText.Text = dialog.FolderName;
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            RecordingOptions options = new(
                FolderText.Text.Trim(),
                FileNameText.Text.Trim(),
                ((ComboBoxItem)FormatPicker.SelectedItem).Content.ToString());
            // These two calls only check the input: an exception from either leaves Options
            // unchanged, keeps the dialog open and shows its message in ErrorText.
            options.ResolveFileName(DateTime.Now);
            _ = Path.GetFullPath(options.Folder);
            Options = options;
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }
}
