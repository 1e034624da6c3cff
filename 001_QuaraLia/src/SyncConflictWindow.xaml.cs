/*
 * A modal dialog that asks which side of a sync conflict to keep. Each button stores Resolution
 * before setting DialogResult, so the caller reads Resolution after ShowDialog returns. The keep
 * buttons give true, and Cancel gives false.
 */
using System.Windows;
using QuaraLia.Services;

namespace QuaraLia
{
    public partial class SyncConflictWindow : Window
    {
        public SyncConflictResolution Resolution { get; private set; }
        public SyncConflict Conflict { get; }

        public SyncConflictWindow(SyncConflict conflict)
        {
            InitializeComponent();
            Conflict = conflict;

            DescriptionText.Text = $"Both local and cloud versions of \"{conflict.SectionName}\" have changed since the last sync. Which version would you like to keep?";
            // Both timestamps are converted to local time and shown in the short "g" date-time
            // format, so the two sides can be compared directly.
            LocalTimestampText.Text = $"Modified: {conflict.LocalTimestamp.ToLocalTime():g}";
            CloudTimestampText.Text = $"Modified: {conflict.CloudTimestamp.ToLocalTime():g}";
        }

        private void KeepLocal_Click(object sender, RoutedEventArgs e)
        {
            Resolution = SyncConflictResolution.KeepLocal;
            DialogResult = true;
            Close();
        }

        private void KeepCloud_Click(object sender, RoutedEventArgs e)
        {
            Resolution = SyncConflictResolution.KeepCloud;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Resolution = SyncConflictResolution.Cancel;
            DialogResult = false;
            Close();
        }
    }
}
