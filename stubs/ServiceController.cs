// Stand-in for the Windows service control manager: a service is registered under
// HKLM\SYSTEM\CurrentControlSet\Services\<name>, string value ImagePath, the program to run.
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class ServiceController
    {
        readonly string name;
        Process process;

        public ServiceController(string name)
        {
            this.name = name;
        }

        // The status is read from the service's process each time, so there is nothing to refresh.
        public void Refresh()
        {
        }

        public void Start()
        {
            string imagePath;
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name))
                imagePath = service?.GetValue("ImagePath") as string;
            if (imagePath == null)
                throw new InvalidOperationException("Service " + name + " not found");
            process = Process.Start(new ProcessStartInfo(imagePath) { UseShellExecute = false });
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while ((process != null && !process.HasExited ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped) != desiredStatus)
            {
                if (DateTime.Now > end)
                    throw new TimeoutException();
                Thread.Sleep(250);
            }
        }
    }
}
