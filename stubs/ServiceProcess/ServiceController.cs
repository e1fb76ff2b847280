// Stand-in for the Windows service control manager (System.ServiceProcess), which Mono lacks.
// The services of this profile are the lines "<name> <status>" of $HOME/.winstub/services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        /// <summary>
        /// Each get reads the file again, while the Windows class caches the status until Refresh
        /// is called.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                string status;
                if (!ReadServices().TryGetValue(ServiceName, out status))
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status, true);
            }
        }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> list = new List<ServiceController>();
            foreach (string name in ReadServices().Keys)
                list.Add(new ServiceController(name));
            return list.ToArray();
        }

        /// <summary>
        /// Stop writes Stopped into the file at once and stops no dependent services, while the
        /// Windows class only sends a stop request, so there the status can stay StopPending for a
        /// while.
        /// </summary>
        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '.'.");
            Dictionary<string, string> services = ReadServices();
            services[ServiceName] = ServiceControllerStatus.Stopped.ToString();
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> s in services)
                lines.Add(s.Key + " " + s.Value);
            File.WriteAllLines(StatePath(), lines);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        private static string StatePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".winstub", "services");
        }

        private static Dictionary<string, string> ReadServices()
        {
            Dictionary<string, string> services = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(StatePath()))
                return services;
            foreach (string line in File.ReadAllLines(StatePath()))
            {
                int space = line.LastIndexOf(' ');
                if (space > 0)
                    services[line.Substring(0, space)] = line.Substring(space + 1);
            }
            return services;
        }
    }
}
