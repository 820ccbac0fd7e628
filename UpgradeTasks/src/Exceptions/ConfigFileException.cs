/*
 * Exit codes of the upgrade tasks and the error raised when the server's config file can't be updated.
 */
using System;

namespace UpgradeTasks.Exceptions {
    internal enum ErrorType {
        None = 0,
        Generic = 1,
        ActionFailed = 2,
        ConfigFileError = 3
    }

    internal class ConfigFileException : Exception {
        public ConfigFileException(string message) : base(message) { }

        public ConfigFileException(string message, Exception innerException) : base(message, innerException) { }
    }
}
