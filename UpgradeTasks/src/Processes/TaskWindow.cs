/*
 * Interactive runner of the upgrade task list: shows each step's description and runs the steps in
 * order on a worker thread. Closes with OK when every step passed or failed with IgnoreErrors, and
 * with Abort at the first other failure; a config file failure is kept in ErrorType.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Telvonex.LoggerRegistryConfig;
using UpgradeTasks.Exceptions;
using UpgradeTasks.Util;

namespace UpgradeTasks {
    internal class TaskWindow : Form {
        private readonly List<ActionDefinition> actionList;
        private readonly ListBox stepList = new ListBox { Dock = DockStyle.Fill };
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public TaskWindow(List<ActionDefinition> actionList) {
            this.actionList = actionList;
            Text = "Upgrade tasks";
            Width = 420;
            Height = 240;
            Controls.Add(stepList);
            Shown += (sender, args) => Task.Run(RunActions);
            FormClosing += (sender, args) => cancellation.Cancel();
        }

        public ErrorType ErrorType { get; private set; } = ErrorType.None;

        private void RunActions() {
            var result = DialogResult.OK;
            foreach (var action in actionList) {
                Invoke(new Action(() => stepList.Items.Add(action.Description)));
                try {
                    action.Run(cancellation.Token);
                }
                catch (Exception e) {
                    Log.Debug("Action failed: " + action.Description + ": " + e.Message);
                    if (e is ConfigFileException) {
                        ErrorType = ErrorType.ConfigFileError;
                    }
                    if (!action.IgnoreErrors) {
                        result = DialogResult.Abort;
                        break;
                    }
                }
            }
            Invoke(new Action(() => { DialogResult = result; Close(); }));
        }
    }
}
