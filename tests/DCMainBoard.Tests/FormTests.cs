using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.View;
using Xunit;

namespace DCMainBoard.Tests
{
    /// <summary>
    /// The window's jobs, through Form1's own controls. Each test runs the form on its own UI
    /// thread; modal dialogs are answered by a timer, as the operator would. The serial port is a
    /// pty made by socat (tests/run preloads the pty ioctl library that Mono's SerialPort needs).
    /// </summary>
    public class FormTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test keeps each test's pty links, images and missing-file paths apart
        /// from every other test's.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "FormTests" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _dialogs = new List<string>();
        private Process _socat;

        public FormTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // socat is stopped before the folder goes, since the pty links it made live in the
            // folder.
            if (_socat != null && !_socat.HasExited) _socat.Kill();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Start_OpensWithDcmPAndTAndThePortOff()
        {
            OnUiThread(form =>
            {
                Assert.StartsWith("CSU3.0 PCBA Testing", form.Text);
                Assert.Contains(" Test", form.Text);
                Assert.Equal("DCM", Control<ComboBox>(form, "optTargetBoard").SelectedItem);
                Assert.Equal("P & T", Control<ComboBox>(form, "optProcedureItem").SelectedItem);
                Assert.Equal("OFF", Control<ComboBox>(form, "optComName").SelectedItem);
                Assert.False(Control<Button>(form, "btnRun").Enabled);
                AssertTicked(form, "P & T");
            });
        }

        [Fact]
        public void ComPort_ListIsRebuiltOnDropDownAndAPortOpensAt115200_8N1()
        {
            var tty = MakePty();
            OnUiThread(form =>
            {
                var box = Control<ComboBox>(form, "optComName");
                box.Items.Clear();
                // The combo box raises DropDown only from the protected OnDropDown, so it is
                // called by reflection. The list was cleared first, so the assertion sees a list
                // the form rebuilt.
                typeof(ComboBox).GetMethod("OnDropDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
                // The form lists the ports in the order SerialPort reports them, with "OFF" always
                // last.
                Assert.Equal(SerialPort.GetPortNames().Concat(new[] { "OFF" }), box.Items.Cast<string>());

                ChoosePort(box, tty);
                var port = Field<SerialPort>(form, "_serialPort");
                Assert.True(port.IsOpen);
                Assert.Equal(new object[] { tty, 115200, 8, Parity.None, StopBits.One },
                    new object[] { port.PortName, port.BaudRate, port.DataBits, port.Parity, port.StopBits });

                box.SelectedItem = "OFF";
                Assert.False(port.IsOpen);
            });
        }

        [Fact]
        public void ComPort_ThatCannotBeOpenedWarnsAndFallsBackToOff()
        {
            OnUiThread(form =>
            {
                var box = Control<ComboBox>(form, "optComName");
                // The fresh folder holds no such file, so opening this port must fail.
                ChoosePort(box, Path.Combine(_folder, "no-such-tty"));
                Assert.Equal("OFF", box.SelectedItem);
                // This passes only if exactly one dialog came up and it was the message box.
                Assert.Single(_dialogs, "MessageBoxForm");
                Assert.False(Field<SerialPort>(form, "_serialPort").IsOpen);
            });
        }

        [Theory]
        [InlineData("DCM", 20, "UBoot SPL", "IO Test", true)]
        [InlineData("CCS", 19, "UBoot SPL", "SD Card Test", true)]
        [InlineData("CHAdeMO", 1, "CHAdeMO Test", "CHAdeMO Test", false)]
        [InlineData("Fan", 1, "Fan Board Test", "Fan Board Test", false)]
        public void Board_LoadsItsStepsAndLocksTheProcedureForSingleStepBoards(string board, int count, string first, string last, bool procedureFree)
        {
            OnUiThread(form =>
            {
                var boards = Control<ComboBox>(form, "optTargetBoard");
                // Another board is chosen first so that choosing the board under test is always a
                // change, even for DCM, which the form starts with.
                boards.SelectedItem = board == "CCS" ? "Fan" : "CCS";
                boards.SelectedItem = board;

                var steps = Steps(form);
                Assert.Equal(new object[] { count, first, last }, new object[] { steps.Length, steps.First().Name, steps.Last().Name });
                var procedure = Control<ComboBox>(form, "optProcedureItem");
                Assert.Equal(procedureFree, procedure.Enabled);
                // Boards with a single step force "Test" as well as disabling the list.
                if (!procedureFree) Assert.Equal("Test", procedure.SelectedItem);
            });
        }

        /// <summary>
        /// "Program" runs the steps up to Startup, "Test" runs Startup and the steps after it, and
        /// "P &amp; T" runs them all; the whole-package upload stays off. Only "Test" runs without
        /// a folder.
        /// </summary>
        [Theory]
        [InlineData("DCM", "Program")]
        [InlineData("DCM", "Test")]
        [InlineData("CCS", "P & T")]
        [InlineData("CCS", "Program")]
        [InlineData("CCS", "Test")]
        public void Procedure_TicksItsStepsAndOnlyTestNeedsNoFolder(string board, string procedure)
        {
            // An open port is needed before "Run" can enable; "Test" also needs no folder.
            var tty = MakePty();
            OnUiThread(form =>
            {
                ChoosePort(Control<ComboBox>(form, "optComName"), tty);
                Control<ComboBox>(form, "optTargetBoard").SelectedItem = board;
                Control<ComboBox>(form, "optProcedureItem").SelectedItem = procedure;

                AssertTicked(form, procedure);
                Assert.Equal(procedure == "Test", Control<Button>(form, "btnRun").Enabled);
            });
        }

        [Fact]
        public void BoardSwitch_AppliesTheProcedureToTheListJustLoaded()
        {
            OnUiThread(form =>
            {
                var boards = Control<ComboBox>(form, "optTargetBoard");
                // The procedure is set to "Test", then Fan locks it to "Test". Returning to DCM
                // must leave "P & T" ticked on the list DCM just loaded.
                Control<ComboBox>(form, "optProcedureItem").SelectedItem = "Test";
                boards.SelectedItem = "Fan";
                boards.SelectedItem = "DCM";

                Assert.Equal("P & T", Control<ComboBox>(form, "optProcedureItem").SelectedItem);
                AssertTicked(form, "P & T");
            });
        }

        [Fact]
        public void TargetFolder_DotButtonPicksTheFolderToUpload()
        {
            var tty = MakePty();
            OnUiThread(form =>
            {
                ChoosePort(Control<ComboBox>(form, "optComName"), tty);
                // With the default "P & T", an open port alone does not enable "Run"; a folder is
                // still needed.
                Assert.False(Control<Button>(form, "btnRun").Enabled);

                PickFolder(form, _folder);

                Assert.Equal(_folder, Control<TextBox>(form, "txtDir").Text);
                Assert.True(Control<Button>(form, "btnRun").Enabled);
            });
        }

        [Fact]
        public void ActionColumn_TickingARowSwitchesItsStep()
        {
            OnUiThread(form =>
            {
                var grid = Field<DataGridView>(Control<TestProcedureView>(form, "testProcedureView"), "gvTestProcedure");
                var step = Steps(form)[3];

                // Column 2 is the action column. Writing its cell must switch AllowExecute on the
                // step behind row 3.
                grid.Rows[3].Cells[2].Value = false;
                Assert.False(step.AllowExecute);
                grid.Rows[3].Cells[2].Value = true;
                Assert.True(step.AllowExecute);
            });
        }

        /// <summary>
        /// The CHAdeMO step runs to PASS with the pty's far side playing the board: the banner,
        /// an echo of each typed byte, then the self-test result.
        /// </summary>
        [Fact]
        public void Run_DropsOldInputClearsTheTerminalAndPassesWhenEveryStepFinishes()
        {
            var tty = MakePty();
            OnUiThread(form =>
            {
                ChoosePort(Control<ComboBox>(form, "optComName"), tty);
                Control<ComboBox>(form, "optTargetBoard").SelectedItem = "CHAdeMO";
                var port = Field<SerialPort>(form, "_serialPort");
                // The stale bytes must sit in the port's buffer before the run starts, so that the
                // run has input to drop.
                File.WriteAllText(tty.Replace("tty", "board"), "old output");
                Assert.True(Pump(() => port.BytesToRead > 0, 2000));
                var terminal = Control<RichTextBox>(form, "rtBillboard");
                terminal.Text = "old run";
                var logs = Logs();

                Control<Button>(form, "btnRun").PerformClick();
                Assert.Equal(0, port.BytesToRead);
                Assert.Equal("", terminal.Text);
                // The board is played on another thread because the UI thread has to keep pumping
                // while the step runs.
                System.Threading.Tasks.Task.Run(() =>
                {
                    var board = tty.Replace("tty", "board");
                    // The board side is opened for reading before the banner is sent, so no typed
                    // byte is missed. ReadWrite sharing lets Say write to the same file while it
                    // is open.
                    using (var typing = new FileStream(board, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The banner goes out once the step waits for it.
                        Thread.Sleep(500);
                        Say(board, port, "AP-FIRMWARE VER 1.02\r\n");
                        int typed;
                        while ((typed = typing.ReadByte()) != '\n') Say(board, port, ((char)typed).ToString());
                        Say(board, port, "\r\nSelf Test Done\r\n");
                    }
                });

                Assert.True(Pump(() => _dialogs.Count > 0, 5000));
                Assert.Contains("Self Test Done", terminal.Text);
                Assert.Equal(new[] { "PASS" }, _dialogs);
                // A passing run leaves the log folder as it was.
                Assert.Equal(logs, Logs());
                Assert.Equal("Run Test Procedure", Control<Button>(form, "btnRun").Text);
            });
        }

        [Fact]
        public void Run_WithAFileMissingServesTheFolderByTftpFailsAndSavesTheLog()
        {
            var tty = MakePty();
            // 700 bytes take more than one 512-byte TFTP block. The read gets a full 516-byte
            // packet, then a 192-byte last one. Seed 1 makes the bytes the same on every run.
            var image = new byte[700];
            new Random(1).NextBytes(image);
            File.WriteAllBytes(Path.Combine(_folder, "MLO"), image);
            OnUiThread(form =>
            {
                ChoosePort(Control<ComboBox>(form, "optComName"), tty);
                PickFolder(form, _folder);
                var logs = Logs();

                Control<Button>(form, "btnRun").PerformClick();
                Assert.True(Pump(() => _dialogs.Count > 0, 5000));

                Assert.Equal(new[] { "FAIL" }, _dialogs);
                // The failed run must have saved exactly one new log.
                var log = Logs().Except(logs).Single();
                try
                {
                    Assert.Matches(@"ConsoleLog_DCM_\d{14}\.txt$", log);
                    Assert.Contains("[UBoot SPL] u-boot-spl.bin not found", File.ReadAllText(log));
                }
                finally
                {
                    // The log folder sits beside the program, not in _folder, so Dispose would
                    // leave the file behind.
                    File.Delete(log);
                }
                // The folder is still being served after the run has failed.
                Assert.Equal(image, TftpRead("MLO"));
            });
        }

        [Fact]
        public void Run_PressedAgainStopsTheRunAsFailed()
        {
            var tty = MakePty();
            OnUiThread(form =>
            {
                ChoosePort(Control<ComboBox>(form, "optComName"), tty);
                Control<ComboBox>(form, "optTargetBoard").SelectedItem = "Fan";
                var logs = Logs();
                var run = Control<Button>(form, "btnRun");

                run.PerformClick();
                Assert.Equal("Stop Test Procedure", run.Text);
                // The second click waits until a script exists, so that it stops a running step
                // rather than racing the start.
                Assert.True(Pump(() => Field<IScript>(form, "_script") != null, 2000));
                run.PerformClick();
                Assert.True(Pump(() => _dialogs.Count > 0, 2000));

                Assert.Equal(new[] { "FAIL" }, _dialogs);
                // These logs are outside _folder and must be removed here.
                foreach (var log in Logs().Except(logs)) File.Delete(log);
            });
        }

        private static void AssertTicked(Form1 form, string procedure)
        {
            var steps = Steps(form);
            // If no step is named "Startup" this is -1. "Program" then ticks nothing and "Test"
            // ticks everything.
            var startup = Array.FindIndex(steps, s => s.Name == "Startup");
            for (var i = 0; i < steps.Length; i++)
            {
                // The whole-package image step is never ticked, whatever the procedure.
                var expected = steps[i].Name != "TI AM3352 image"
                    && (procedure == "P & T" || (procedure == "Program" ? i <= startup : i >= startup));
                Assert.True(expected == steps[i].AllowExecute, procedure + ": " + steps[i].Name);
            }
        }

        /// <summary>
        /// Writes to the board's side of the pty and, as Windows' serial event thread does (Mono
        /// raises no DataReceived), raises the port's DataReceived once the bytes are there.
        /// </summary>
        private static void Say(string board, SerialPort port, string text)
        {
            File.WriteAllText(board, text);
            // The handler reads BytesToRead, so it is only raised once the text has arrived. After
            // 2 s it is raised anyway.
            SpinWait.SpinUntil(() => port.BytesToRead >= text.Length, 2000);
            // SerialDataReceivedEventArgs has no public constructor.
            var args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { SerialData.Chars }, null);
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(SerialDataReceivedEventArgs) }, null).Invoke(port, new[] { args });
        }

        private static IScript[] Steps(Form1 form)
        {
            return Control<TestProcedureView>(form, "testProcedureView").GetTestProcedures();
        }

        private static void ChoosePort(ComboBox box, string port)
        {
            // Only the given port and "OFF" are listed. Selecting index 0 makes the form open the
            // port.
            box.Items.Clear();
            box.Items.AddRange(new object[] { port, "OFF" });
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Clicks "." and walks the folder dialog's tree to the folder, as the operator does.
        /// </summary>
        private static void PickFolder(Form1 form, string folder)
        {
            // The folder dialog is modal and PerformClick blocks until it closes, so a timer
            // answers it from inside the dialog's loop.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                // The dialog may not be shown yet; the next tick tries again.
                if (dialog == null) return;
                // The timer is stopped first because DoEvents below could run another tick on the
                // same dialog.
                timer.Stop();
                var tree = Descendants(dialog).OfType<TreeView>().Single();
                var node = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => "MyComputer://".Equals(n.Tag));
                // The path is walked as the root node, then each segment. For example,
                // "/tmp/FormTestsab" gives "/", "tmp", "FormTestsab".
                foreach (var name in new[] { "/" }.Concat(folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)))
                {
                    node.Expand();
                    // Expanding fills the node's children only once messages are processed.
                    Application.DoEvents();
                    node = node.Nodes.Cast<TreeNode>().First(n => name == "/" ? "/".Equals(n.Tag) : n.Text == name);
                }
                tree.SelectedNode = node;
                dialog.AcceptButton.PerformClick();
            };
            timer.Start();
            Control<Button>(form, "btnBrowse").PerformClick();
            // Mono's modal loop leaves its own WinForms context behind.
            SynchronizationContext.SetSynchronizationContext(new UiContext());
        }

        /// <summary>
        /// Answers the result dialog and message boxes: the result dialog's text, or the dialog's
        /// type, is kept in _dialogs.
        /// </summary>
        private void AnswerDialogs()
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // ToArray is needed because closing a dialog changes OpenForms while it is being
                // walked.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Visible && (f is TestResultForm || f.GetType().Name == "MessageBoxForm")).ToArray())
                {
                    // The result dialog shows its text in its first control.
                    _dialogs.Add(dialog is TestResultForm ? dialog.Controls[0].Text : dialog.GetType().Name);
                    dialog.Close();
                }
            };
            timer.Start();
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        private static string[] Logs()
        {
            // The program writes logs to "Log" beside its assembly. A missing folder counts as no
            // logs.
            var folder = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "Log");
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        /// <summary>
        /// A pty pair: the program's side at _folder/tty, the board's side at _folder/board.
        /// </summary>
        private string MakePty()
        {
            var tty = Path.Combine(_folder, "tty");
            // raw and echo=0 pass bytes through unchanged. Any echo the program sees comes from
            // the test's board.
            _socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("PTY,link={0},raw,echo=0 PTY,link={1},raw,echo=0", tty, Path.Combine(_folder, "board")))
            { UseShellExecute = false });
            // socat makes the links some time after it starts, so the test waits up to 5 s for
            // both.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(tty) && File.Exists(Path.Combine(_folder, "board")), 5000));
            return tty;
        }

        private static byte[] TftpRead(string name)
        {
            using (var board = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var data = new MemoryStream())
            {
                board.Client.ReceiveTimeout = 3000;
                // A TFTP read request is opcode 1, then the file name and the mode "octet", each
                // ended by a zero byte.
                var request = new List<byte> { 0, 1 };
                request.AddRange(System.Text.Encoding.ASCII.GetBytes(name + "\0octet\0"));
                // Data comes back from another server port. Each ACK goes to the endpoint the last
                // packet came from.
                board.Send(request.ToArray(), request.Count, new IPEndPoint(IPAddress.Loopback, 69));
                byte[] packet;
                do
                {
                    var server = new IPEndPoint(IPAddress.Any, 0);
                    packet = board.Receive(ref server);
                    // Opcode 3 is DATA. Bytes 2 and 3 are the block number, echoed back in the ACK
                    // (opcode 4).
                    Assert.Equal(3, packet[1]);
                    data.Write(packet, 4, packet.Length - 4);
                    board.Send(new byte[] { 0, 4, packet[2], packet[3] }, 4, server);
                } while (packet.Length == 516);
                return data.ToArray();
            }
        }

        /// <summary>
        /// The UI thread's message loop: window messages, and what other threads post to it
        /// (Mono's own WinForms context posts to the first thread that made a control).
        /// </summary>
        private static bool Pump(Func<bool> done, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked once more at the end, so one met on the last pass still
            // counts.
            while (!done() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                Action posted;
                while (UiContext.Posted.TryDequeue(out posted)) posted();
                Thread.Sleep(10);
            }
            return done();
        }

        private sealed class UiContext : SynchronizationContext
        {
            public static readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();

            /// <summary>
            /// Post only queues the callback; Pump runs it.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                Posted.Enqueue(() => callback(state));
            }
        }

        private static T Control<T>(object owner, string name)
        {
            return Field<T>(owner, name);
        }

        private static T Field<T>(object owner, string name)
        {
            // An unknown name makes GetField return null, and GetValue then throws.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private void OnUiThread(Action<Form1> body)
        {
            // The exception is captured so that it can be rethrown on the test's thread with its
            // original stack.
            ExceptionDispatchInfo error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new Form1())
                    {
                        form.Show();
                        // The context is set after Show, so it replaces any context installed
                        // while the form was made.
                        SynchronizationContext.SetSynchronizationContext(new UiContext());
                        // The answering timer must start on the UI thread before the body opens
                        // any dialog.
                        AnswerDialogs();
                        try
                        {
                            body(form);
                        }
                        finally
                        {
                            // The port is closed even when an assertion fails, so that it does not
                            // stay open on the pty after the test.
                            Field<SerialPort>(form, "_serialPort").Close();
                            form.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            });
            // WinForms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) error.Throw();
        }
    }
}
