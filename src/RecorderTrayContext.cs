using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RenneLin.RTCRecorder
{
    /// <summary>
    /// The tray icon the program runs with: it shows the recorder's state and ends the message loop
    /// on "Salir", after which Program.Main stops the recording and closes the server.
    /// </summary>
    internal sealed class RecorderTrayContext : ApplicationContext
    {
        private readonly RecorderService _recorder;
        private readonly string _sessionsDirectory;
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _stateItem;

        public RecorderTrayContext(RecorderService recorder, LocalApiServer server, string sessionsDirectory, int port)
        {
            _recorder = recorder;
            _sessionsDirectory = sessionsDirectory;
            _stateItem = new ToolStripMenuItem { Enabled = false };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(_stateItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Abrir carpeta de sesiones", null, (sender, e) => OpenSessionsFolder());
            menu.Items.Add("Salir", null, (sender, e) => ExitThread());
            // The state is read each time the menu opens, so it is never stale.
            menu.Opening += (sender, e) => _stateItem.Text = DescribeState();

            _icon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "RTC Recorder (puerto " + port + ")",
                ContextMenuStrip = menu,
                Visible = true
            };
        }

        private void OpenSessionsFolder()
        {
            // Mono cannot shell-execute a folder, so the desktop's own opener is named there.
            string opener = Environment.OSVersion.Platform == PlatformID.Win32NT ? "explorer.exe" : "xdg-open";
            Process.Start(opener, "\"" + _sessionsDirectory + "\"");
        }

        private string DescribeState()
        {
            RecorderStatus status = _recorder.GetStatus();
            if (status.Recording)
            {
                return "Estado: grabando";
            }
            return status.Ready ? "Estado: listo" : "Estado: " + status.Error;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _icon.Visible = false;
                _icon.ContextMenuStrip.Dispose();
                _icon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
