/*
 * Starts the recorder as a tray application. It ensures the sessions folder exists under local
 * application data, starts the loopback API on a fixed port, and runs the tray context until it
 * exits. On exit it stops any running recording, ignoring the error raised when none is running,
 * then disposes the server.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RenneLin.RTCRecorder
{
    internal static class Program
    {
        /// <summary>
        /// The port the local API listens on; it is also passed to the tray context.
        /// </summary>
        private const int Port = 17845;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string sessionsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenneLin", "RTCRecorder", "Sessions");
            Directory.CreateDirectory(sessionsDirectory);

            RecorderService recorder = new RecorderService(sessionsDirectory);
            LocalApiServer server = new LocalApiServer(recorder, Port);
            server.Start();

            using (RecorderTrayContext context = new RecorderTrayContext(recorder, server, sessionsDirectory, Port))
            {
                Application.Run(context);
            }

            try { recorder.StopAsync().GetAwaiter().GetResult(); } catch { }
            server.Dispose();
        }
    }
}
