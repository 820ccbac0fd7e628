/*
 * Carries one read-only line of log text as event data.
 */
using System;

namespace UpgradeTasks.Processes
{
    public class NewLogEntryEventArgs : EventArgs
    {
        public NewLogEntryEventArgs(string text) {
            this.Text = text;
        }

        public string Text { get; }
    }   
}
