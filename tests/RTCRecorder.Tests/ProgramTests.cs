/*
 * Runs the built program as a separate mono process with XDG_DATA_HOME moved into a temporary
 * folder. It polls the health route on the fixed port 17845, checks that the sessions folder was
 * created, then kills the process. The second test builds the tray context directly on its own
 * thread and clicks its Salir item from a WinForms timer inside the message loop. It passes only
 * if Application.Run returns within ten seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RenneLin.RTCRecorder.Tests
{
    /// <summary>
    /// The program itself and its tray, which need a display (Xvfb here).
    /// </summary>
    public sealed class ProgramTests
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        [Fact]
        public void StartsWithItsSessionsFolderAndServesHealth()
        {
            // The program beside the tests, not xunit's shadow copy; Mono puts LocalApplicationData
            // under XDG_DATA_HOME.
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RTCRecorder.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["XDG_DATA_HOME"] = _directory;
            using (Process process = Process.Start(start))
            {
                try
                {
                    string health = null;
                    // This tries up to 100 times with 200 ms pauses, about 20 s in all; if the
                    // program never answers, health stays null and the Contains assertion fails.
                    for (int i = 0; i < 100 && health == null; i++)
                    {
                        try
                        {
                            health = new WebClient().DownloadString("http://127.0.0.1:17845/health");
                        }
                        catch (WebException)
                        {
                            Thread.Sleep(200);
                        }
                    }
                    // The raw JSON text is searched, so this relies on the program writing it with
                    // no space after the colon.
                    Assert.Contains("\"ready\":true", health);
                    // Under Mono, LocalApplicationData lies in XDG_DATA_HOME, so the program's
                    // RenneLin/RTCRecorder/Sessions folder must appear inside the temporary
                    // folder.
                    Assert.True(Directory.Exists(Path.Combine(_directory, "RenneLin", "RTCRecorder", "Sessions")));
                }
                finally
                {
                    // The kill runs in finally, so the program does not outlive a failed assertion
                    // and keep holding port 17845.
                    process.Kill();
                }
            }
        }

        [Fact]
        public void SalirEndsTheMessageLoop()
        {
            Thread loop = new Thread(() =>
            {
                using (RecorderTrayContext context = new RecorderTrayContext(new RecorderService(_directory), null, _directory, 17845))
                {
                    // The icon is read through reflection from the private _icon field, so
                    // renaming that field breaks this test.
                    NotifyIcon icon = (NotifyIcon)typeof(RecorderTrayContext).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                    ToolStripItem salir = icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Salir");
                    // A WinForms timer ticks on the thread that runs the message loop, so the
                    // first click comes about 200 ms after Application.Run has started.
                    System.Windows.Forms.Timer click = new System.Windows.Forms.Timer { Interval = 200 };
                    click.Tick += (sender, e) => salir.PerformClick();
                    click.Start();
                    Application.Run(context);
                }
            }) { IsBackground = true };
            loop.Start();
            Assert.True(loop.Join(10000));
        }
    }
}
