/*
 * One named step of the upgrade task list: the work to run, the text shown for it, whether it needs
 * the user (skipped in silent mode) and whether its failure is ignored.
 */
using System;
using System.Threading;

namespace UpgradeTasks.Util {
    internal class ActionDefinition {
        private readonly Action<CancellationToken> action;

        public ActionDefinition(Action<CancellationToken> action, string description, bool requiresUserInput = false, bool ignoreErrors = false) {
            this.action = action;
            Description = description;
            RequiresUserInput = requiresUserInput;
            IgnoreErrors = ignoreErrors;
        }

        public string Description { get; }

        public bool RequiresUserInput { get; }

        public bool IgnoreErrors { get; }

        public void Run(CancellationToken ct) => action(ct);
    }
}
