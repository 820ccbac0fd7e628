/*
 * Looks up one Windows service by name and starts, stops or restarts it, waiting up to the given
 * timeout for it to reach the wanted state. A service that can't be found counts as not installed.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace UpgradeTasks.Util {
    /// <summary>
    /// Each property and method opens its own ServiceController for the named service and disposes
    /// it afterwards, so nothing is cached and every call reads the service as it is at that
    /// moment.
    /// </summary>
    internal class ServiceManager {
        private readonly string serviceName;
        private readonly TimeSpan timeout;

        /// <summary>
        /// Both waits in StartServiceAsync and StopServiceAsync default to one minute each.
        /// </summary>
        public ServiceManager(string serviceName) : this(serviceName, TimeSpan.FromMinutes(1)) { }

        public ServiceManager(string serviceName, TimeSpan timeout) {
            this.serviceName = serviceName;
            this.timeout = timeout;
        }

        public bool IsInstalled {
            get {
                try {
                    // Names are compared ignoring case, and any failure while listing services
                    // gives false instead of an exception.
                    return ServiceController.GetServices().Any(service => string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception) {
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike IsInstalled, this and IsRunning catch nothing, so for a service that isn't
        /// installed ServiceController throws InvalidOperationException when the property is read.
        /// </summary>
        public bool IsDisabled {
            get {
                using (var service = new ServiceController(serviceName)) {
                    return service.StartType == ServiceStartMode.Disabled;
                }
            }
        }

        public bool IsRunning {
            get {
                using (var service = new ServiceController(serviceName)) {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
        }

        /// <summary>
        /// The token only keeps the task from starting; once it runs, WaitForStatus is not
        /// cancelled and throws System.ServiceProcess.TimeoutException after the timeout, which
        /// faults the returned task.
        /// </summary>
        public Task StartServiceAsync(CancellationToken ct) => Task.Run(() => {
            using (var service = new ServiceController(serviceName)) {
                if (service.Status != ServiceControllerStatus.Running) {
                    service.Start();
                }
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }, ct);

        public Task StopServiceAsync(CancellationToken ct) => Task.Run(() => {
            using (var service = new ServiceController(serviceName)) {
                if (service.Status != ServiceControllerStatus.Stopped) {
                    service.Stop();
                }
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }, ct);

        /// <summary>
        /// Start runs only after the stop has finished, and a failed stop skips the start; each
        /// step has its own timeout, so a restart can take up to two minutes with the default.
        /// </summary>
        public async Task RestartServiceAsync(CancellationToken ct) {
            await StopServiceAsync(ct).ConfigureAwait(false);
            await StartServiceAsync(ct).ConfigureAwait(false);
        }
    }
}
