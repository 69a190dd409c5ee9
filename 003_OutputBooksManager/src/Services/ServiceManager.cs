/*
 * Reports and changes the running state of the services listed in ServiceNames.All through
 * ServiceController. Status queries count a service that is not installed as stopped. Start and
 * stop skip the control request when the service is already in, or moving to, the target state,
 * then block until it arrives or the timeout passes, and a timeout becomes an
 * InvalidOperationException that names the service. StartAll works in list order, StopAll in
 * reverse; both try every service and then throw one exception that joins all the failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using OutputBooksCommon;

namespace OutputBooksManager.Services
{
    /// <summary>
    /// One row of the status list, pairing a service name with whether the control manager reports
    /// it as Running.
    /// </summary>
    public class ServiceStatusInfo
    {
        public string Name { get; set; } = "";
        public bool IsRunning { get; set; }
    }

    /// <summary>
    /// Drives the Windows services named in ServiceNames.All through the service control manager.
    /// </summary>
    public static class ServiceManager
    {
        /// <summary>
        /// Per-service timeout for StartAll and StopAll, so stopping n stuck services can take up
        /// to n × 60 seconds before the combined exception is thrown.
        /// </summary>
        private const int AllTimeoutSeconds = 60;

        /// <summary>
        /// Opens a new controller for each name, in ServiceNames.All order; any state other than
        /// Running, StartPending included, gives false.
        /// </summary>
        public static List<ServiceStatusInfo> GetAllServiceStatuses()
        {
            return ServiceNames.All
                .Select(name => new ServiceStatusInfo { Name = name, IsRunning = IsRunning(name) })
                .ToList();
        }

        private static bool IsRunning(string serviceName)
        {
            try
            {
                using var service = new ServiceController(serviceName);
                return service.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException)
            {
                // The service is not installed; the row shows it as stopped.
                return false;
            }
        }

        /// <summary>
        /// If a start is already pending it only waits, because calling Start again at that point
        /// would throw; any exception from Status or Start reaches the caller.
        /// </summary>
        public static void StartService(string serviceName, int timeoutSeconds)
        {
            using var service = new ServiceController(serviceName);
            if (service.Status == ServiceControllerStatus.Running)
                return;
            if (service.Status != ServiceControllerStatus.StartPending)
                service.Start();
            WaitForStatus(service, ServiceControllerStatus.Running, timeoutSeconds);
        }

        /// <summary>
        /// Mirrors StartService: it returns at once when Stopped, and when a stop is already
        /// pending it only waits.
        /// </summary>
        public static void StopService(string serviceName, int timeoutSeconds)
        {
            using var service = new ServiceController(serviceName);
            if (service.Status == ServiceControllerStatus.Stopped)
                return;
            if (service.Status != ServiceControllerStatus.StopPending)
                service.Stop();
            WaitForStatus(service, ServiceControllerStatus.Stopped, timeoutSeconds);
        }

        /// <summary>
        /// Each step gets the full timeout, so the worst-case wait is twice timeoutSeconds; if the
        /// stop throws, the start is never tried.
        /// </summary>
        public static void RestartService(string serviceName, int timeoutSeconds)
        {
            StopService(serviceName, timeoutSeconds);
            StartService(serviceName, timeoutSeconds);
        }

        public static void StartAll()
        {
            RunForEach(ServiceNames.All, name => StartService(name, AllTimeoutSeconds));
        }

        public static void StopAll()
        {
            // Services stop in reverse start order, so for [A, B, C] StartAll runs A, B, C and
            // StopAll runs C, B, A.
            RunForEach(Enumerable.Reverse(ServiceNames.All), name => StopService(name, AllTimeoutSeconds));
        }

        /// <summary>
        /// Every service is tried even after one fails; the failures are reported together.
        /// </summary>
        private static void RunForEach(IEnumerable<string> serviceNames, Action<string> action)
        {
            var failures = new List<string>();
            foreach (var name in serviceNames)
            {
                try
                {
                    action(name);
                }
                catch (Exception ex)
                {
                    // Each failure becomes a line such as "B: <message>"; with no failures nothing
                    // is thrown.
                    failures.Add($"{name}: {ex.Message}");
                }
            }
            if (failures.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, failures));
        }

        /// <summary>
        /// Replaces the library's TimeoutException with a message such as "X did not reach Stopped
        /// within 60 seconds.", which RunForEach then shows per service.
        /// </summary>
        private static void WaitForStatus(ServiceController service, ServiceControllerStatus status, int timeoutSeconds)
        {
            try
            {
                service.WaitForStatus(status, TimeSpan.FromSeconds(timeoutSeconds));
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new InvalidOperationException(
                    $"{service.ServiceName} did not reach {status} within {timeoutSeconds} seconds.");
            }
        }
    }
}
