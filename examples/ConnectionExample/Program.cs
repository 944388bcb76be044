/*
 * Shows the connection screen and, once the window loads, connects to the first USB master found
 * and starts pressure reading. The steps run in order: the connection control is bound to the
 * screen, the first master is selected and its handshake run, and the client/sensor handshake is
 * run until a compatible device is reported. That handshake is then cancelled and the device set
 * connected. Only after that is the pressure handler attached, which writes the client index,
 * value count and time to the screen.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FtdiCommunication;
using FtdiCommunication.MatrixSensor;

namespace ConnectionExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            var screen = new ConnectionScreenCtrl();
            var window = new Window { Title = "FtdiCommunication example", Width = 800, Height = 600, Content = screen };
            window.Loaded += async (s, e) => await ConnectAndMeasure(screen);
            app.Run(window);
        }

        private static async Task ConnectAndMeasure(ConnectionScreenCtrl screen)
        {
            var manager = MatrixConnectionManager<ExampleDeviceSet>.GetInstance(1);
            manager.Connection.ConnectionControl.InitConnectionProcessControl(screen);

            var masters = manager.Connection.Master.GetFTDIUSBDevices();
            if (masters == null || masters.Count == 0)
            {
                screen.Description = "No USB master attached.";
                return;
            }
            manager.Connection.Master.CurrentUSBMasterInfo = masters[0];

            // A negative handshake result stops here, and zero or above goes on.
            if (await manager.Connection.Master.HandleMasterHandshake(CancellationToken.None) < 0)
                return;

            // The client/sensor handshake runs until it is cancelled: cancel it once a compatible sensor is found.
            var handshake = new CancellationTokenSource();
            var sensorFound = new TaskCompletionSource<bool>();
            _ = manager.Connection.Clients.HandleClientSensorHandshake(handshake.Token, null, (id, type, state) =>
            {
                // TrySetResult is used because the callback may report a compatible device more
                // than once before the cancel takes effect.
                if (state == HandshakeState.FoundCompatibleDevice)
                    sensorFound.TrySetResult(true);
                return Task.CompletedTask;
            });
            await sensorFound.Task;
            handshake.Cancel();
            if (!await manager.Connection.ConnectCurrentDeviceSet())
                return;

            manager.Measure.OnNewPressureData += (clientIdx, values, length, timeStamp) =>
            {
                screen.Description = $"Client {clientIdx}: {length} values at {timeStamp:T}";
                return Task.FromResult(true);
            };
            manager.Measure.StartDataReading();
        }
    }
}
