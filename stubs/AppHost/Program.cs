// Stand-in for the phone: does what the phone's platform does for the app (Xamarin.Forms' platform
// services, the Bluetooth link), then starts xfapp.App as the platform would.
using System;
using System.IO;
using System.Net.Sockets;
using EvreBex.Server;
using EvreBex.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AppHost {
    public static class Program {
        /// <summary>
        /// Where the phone's Bluetooth is not: every device name links to the printer stand-in's
        /// Bluetooth port on this machine.
        /// </summary>
        public const int BluetoothPort = 8001;

        public static void Main() {
            Start();
            Console.WriteLine("Server on http://localhost:4444/ ; GET /exit ends it.");
            ServMgr.I.WaitForExit();
        }

        public static xfapp.App Start() {
            Device.PlatformServices = new PlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Client.OpenBT = OpenBluetooth;
            var app = new xfapp.App();
            app.SendStart();
            return app;
        }

        static System.Tuple<Stream, Stream, Func<bool>, Func<bool>, Action> OpenBluetooth(string device) {
            var link = new TcpClient();
            link.Connect("127.0.0.1", BluetoothPort);
            var stream = link.GetStream();
            return System.Tuple.Create<Stream, Stream, Func<bool>, Func<bool>, Action>(
                stream, stream, () => link.Connected, () => link.Available > 0, link.Close);
        }
    }
}
