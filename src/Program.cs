/*
 * Builds one ParkingManager shared by a TCP server and a web server, whose ports come from
 * TcpPortStorage, then blocks until Ctrl+C and stops the web server before the TCP server.
 */
using System;
using System.Threading;

namespace Navigator_Server_v._1._0
{
    internal static class Program
    {
        private static void Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var manager = new ParkingManager();
            var tcpServer = new ParkingTcpServer("0.0.0.0", TcpPortStorage.LoadPort(), manager);
            tcpServer.Start();
            var webServer = new ParkingWebServer(manager, tcpServer, TcpPortStorage.LoadHttpPort());
            webServer.Start();

            Console.WriteLine("✅ Сервер работает. Ctrl+C — остановка.");
            using var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (_, e) =>
            {
                // Without this, Ctrl+C would end the process before the Stop calls run.
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();

            webServer.Stop();
            tcpServer.Stop();
            Console.WriteLine("👋 Сервер остановлен");
        }
    }
}
