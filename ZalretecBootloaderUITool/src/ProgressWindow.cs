using System.Windows;
using System.Windows.Controls;

namespace Zalretec.Windows.ProgressWindowProject
{
    /// <summary>
    /// A modal window with a status text and a progress bar. It closes itself once a report's
    /// CurrentProgress reaches its TotalProgress.
    /// </summary>
    public class ProgressWindow : Window
    {
        private readonly TextBlock _StatusText = new TextBlock() { Margin = new Thickness(10) };

        private readonly ProgressBar _ProgressBar = new ProgressBar() { Height = 20, Margin = new Thickness(10) };

        public ProgressWindow()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(this._StatusText);
            panel.Children.Add(this._ProgressBar);

            this.Content = panel;
            this.Width = 400;
            this.SizeToContent = SizeToContent.Height;
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        public bool? ShowDialog(string title, string message, bool isIndeterminate)
        {
            this.Title = title;
            this._StatusText.Text = message;
            this._ProgressBar.IsIndeterminate = isIndeterminate;

            return this.ShowDialog();
        }

        /// <summary>
        /// Called from a worker thread, so the window is changed through its Dispatcher.
        /// </summary>
        public void ReportProgress(ProgressReport report)
        {
            this.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                this._ProgressBar.Maximum = report.TotalProgress;
                this._ProgressBar.Value = report.CurrentProgress;

                if (!string.IsNullOrEmpty(report.ProgressMessage))
                    this._StatusText.Text = report.ProgressMessage;

                if (report.CurrentProgress >= report.TotalProgress)
                    this.Close();
            }));
        }
    }
}
