/*
 * Starts the tray application. It builds a Serilog file logger and exits early if another process
 * with the same name is running. Otherwise it routes Microsoft.Extensions.Logging to that logger
 * and runs the main form with the resulting service provider. On a duplicate start, it sends a UDP
 * datagram to loopback port 54321; the running form listens there and shows the message as a
 * balloon.
 */
using ecl4.connect.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace ecl4.connect
{
    internal static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // With daily rolling, Serilog adds the date to the file name before the extension.
            var logger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .WriteTo.File(@"c:\temp\logs\WebViewer_.log",
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext} {Properties:j}: {Message:lj} {NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day)
                .CreateLogger();

            if (IfRunOtherInstance()) {
                logger.Information("WebViewer program is already running");
                SendMsg("WebViewer: программа уже запущена");
                return;
            }

            var serviceCollection = new ServiceCollection()                
                .AddLogging(config => {
                    config.ClearProviders()
                    .AddSerilog(logger)
                    .SetMinimumLevel(LogLevel.Trace);
                });

            using (var serviceProvider = serviceCollection.BuildServiceProvider()) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new frMain(serviceProvider));
            }
        }

        private static void SendMsg(string message) {
            var data = Encoding.UTF8.GetBytes(message);
            var socket = new UdpClient();
            socket.Send(data, data.Length, "127.0.0.1", 54321);
        }

        private static bool IfRunOtherInstance() {
            var prog = Process.GetCurrentProcess().ProcessName;
            // The current process is in the list, so a count above one means another copy with the
            // same process name.
            if (Process.GetProcesses().Select(p => p.ProcessName).Where(pn => pn == prog).Count() > 1)
                return true;
            return false;
        }
    }
}
