/*
 * Asks the user to close the listed client programs: shows which of them still run, refreshed
 * every second, and closes with OK once none is left or Cancel when the user gives up. Each change
 * of the list is reported through OnNewLogEntry.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using UpgradeTasks.Processes;
using Timer = System.Windows.Forms.Timer;

namespace UpgradeTasks {
    internal class ProcessWindow : Form {
        private readonly string[] processNames;
        private readonly Label runningLabel = new Label { Dock = DockStyle.Fill };
        private readonly Timer timer = new Timer { Interval = 1000 };
        private string lastText;

        public ProcessWindow(string[] processNames) {
            this.processNames = processNames;
            Text = "Close running programs";
            Width = 420;
            Height = 200;
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            Controls.Add(runningLabel);
            Controls.Add(cancel);
            CancelButton = cancel;
            timer.Tick += (sender, args) => Refresh();
            Shown += (sender, args) => { Refresh(); timer.Start(); };
            FormClosed += (sender, args) => timer.Stop();
        }

        public event EventHandler<NewLogEntryEventArgs> OnNewLogEntry;

        public override void Refresh() {
            var running = processNames.Where(name => Process.GetProcessesByName(name).Length > 0).ToList();
            var text = running.Count == 0 ? "No client program is running." : "Please close: " + string.Join(", ", running);
            if (text != lastText) {
                lastText = text;
                runningLabel.Text = text;
                OnNewLogEntry?.Invoke(this, new NewLogEntryEventArgs(text));
            }
            if (running.Count == 0) {
                DialogResult = DialogResult.OK;
            }
            base.Refresh();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
