/*
 * Starts the terminal service: when a debugger is attached it calls StartService directly in this
 * process, and otherwise it hands a TerminalService instance to the Windows service control
 * manager.
 */
using System.ServiceProcess;

namespace App.Terminal
{
    static class ServiceLauncher
    {
        /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        static void Main()
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                TerminalService saimaService = new TerminalService();
                saimaService.StartService();
            }
            else
            {
                ServiceBase[] servicesToRun = new ServiceBase[] { new TerminalService() };
                ServiceBase.Run(servicesToRun);
            }
        }
    }
}
