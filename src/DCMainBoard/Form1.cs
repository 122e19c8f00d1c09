/*
 * Runs a board programming and test station. The operator picks a serial port, a board and a
 * procedure, and the form builds an ordered list of script objects in the procedure view and marks
 * which of them may run. Pressing Run may start a TFTP server on the chosen folder. A worker
 * thread then calls MainThread_DoWorkBefore once and MainThread_DoWork repeatedly, stepping one
 * script at a time until all finish or one terminates. Scripts reach the board through events:
 * TransmitData writes to the port, and received bytes are pushed back into the current script.
 * PostMessage and ProgressChanged feed the terminal and the progress bar, and at the end the
 * result form shows pass or fail, with a failed run saving the terminal text to a log file.
 */
using Net.Core;
using Net.UI;
using Net.UI.Text;
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Controller.TFTP;
using MELSAVEL.CSU3.FCT.View;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;

namespace DCMainBoard
{
    public partial class Form1 : Form
    {

        #region "Private: Fields"

        /// <summary>
        /// Single port shared by every script. Only the COM selection handler opens and closes it,
        /// and all incoming bytes go to whichever script is current.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// Set by the folder dialog; runs read the folder from txtDir when Run is pressed.
        /// </summary>
        private string _targetDir;
        /// <summary>
        /// Together with _isAllowDirEmpty these decide whether Run is enabled: the port must be
        /// open and either a folder is chosen or the procedure needs none.
        /// </summary>
        private bool _isPortOpened, _isTargetDirReady;
        /// <summary>
        /// True from a successful thread start until it is cleared by a stop with no current script
        /// or by the completion handler; it also picks the Run/Stop label.
        /// </summary>
        private bool _isTpRunning;
        /// <summary>
        /// True for procedures that only test (DCM or CCS "Test", CHAdeMO, Fan). Such runs may
        /// start without a folder and do not start the TFTP server.
        /// </summary>
        private bool _isAllowDirEmpty;
        private SmartThread _mainThread;
        /// <summary>
        /// Position of the current script in _scriptList; reaching the array length ends the run.
        /// </summary>
        private int _scriptIndex;
        /// <summary>
        /// The script being stepped, or null before the first script is fetched; serial data is
        /// forwarded only to this one.
        /// </summary>
        private IScript _script;
        /// <summary>
        /// Snapshot taken at each run start and kept so the next run can detach handlers from
        /// exactly these scripts.
        /// </summary>
        private IScript[] _scriptList;
        /// <summary>
        /// Set true after each script finishes and false on termination, so it ends true only if
        /// the last fetched script finished; an empty list leaves it false.
        /// </summary>
        private bool _isPass;
        private TestResultForm _testResultForm;
        private TFTPServer _server;
        /// <summary>
        /// Folder captured from txtDir when Run is pressed; it is used as the TFTP root and copied
        /// into each script's TargetDir.
        /// </summary>
        private string _serverDir;

        #endregion

        #region "Private: Paths, Board Flags and Scripts"

        private string _folderPath;
        private string _logFolderPath;

        private string _consoleMessageFileName;
        private string _consoleMessageFilePath;

        /// <summary>
        /// Record which board's list is loaded; each InitializeXxxTestItem call leaves exactly one
        /// of them true, and they let a list be rebuilt only on a board change.
        /// </summary>
        private bool _DCMTestItem = false; //Test Item
        private bool _CCSTestItem = false; //Test Item
        private bool _CHAdeMOTestItem = false; //Test Item
        private bool _FanBoardItem = false; //Test Item

        /// <summary>
        /// Each script object is created once in InitializeCustom and reused across runs and lists;
        /// the boot and TFTP instances appear in both the DCM and CCS lists.
        /// </summary>
        private UploadUBootSpl _ubootSpl;                                   //All Script
        private UploadUBootImage _ubootImage;
        private EnterBootloadMode _bootloadMode;
        private EraseChip _eraseChip;
        private UploadAM3352Image _uploadAM3352Image;
        private TftpUploadMLO _tftpMLO;
        private TftpUploadUBoot _tftpUBoot;
        private TftpUploadAM335x_evm _tftpAM335x_evm;
        private TftpUploadZimgage _tftpZimage;
        private TftpUploadRamdisk _tftpRamdisk;
        private TftpUploadFactoryDefaultConfig _tftpFactory;
        private AM335xReset _AM335xReset;

        private AM335xStartup _Startup;
        private KillNormalProcess _AM335xTestPrepare;
        private AM335xCommTest _Am335xCommTest;
        private AM335xEthernet0Test _Am335xEth0Test;
        private AM335xEthernet1Test _Am335xEth1Test;
        private AM335xPrimaryMcuTest _AM335xPrimaryTest;
        private AM335xStorageTest _AM335xStorageTest;
        private AM335xIOTest _AM335xIOTest;

        private CHAdeMOBoardTest _CHAdeMOTest;

        private FanBoardTest _FanBoardTest;

        private CCSTestPrepare _CCSTestPrepare;
        private CCSEthernetTest _CCSEthernetTest;
        private CCSCanBusTest _CCSCanBusTest;
        private CCSNTCTest _CCSNTCTest;
        private CCSProximityTest _CCSProximityTest;
        private CCSCPTest _CCSCPTest;
        private CCSQCA7000Test _CCSQCA7000Test;
        private CCSSDCardTest _CCSSDCardTest;

        #endregion

        #region "Private: EventHandlers"

        /// <summary>
        /// Raised by SerialPort on its own thread, not the UI thread. Reads whatever is buffered in
        /// one go and hands it to the current script; bytes that arrive while no script is current
        /// are read and dropped.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // An event can find the buffer already drained by an earlier read, so an empty buffer
            // returns without allocating.
            if (_serialPort.BytesToRead <= 0) return;

            var rawdatas = new byte[_serialPort.BytesToRead];
            _serialPort.Read(rawdatas, 0, rawdatas.Length);

            if (_script != null)
            {
                _script.PushReceivedData(rawdatas);
            }
        }

        /// <summary>
        /// Rebuilds the port list each time the list is opened, so ports attached after startup
        /// appear.
        /// </summary>
        private void OptComName_DropDown(object sender, EventArgs e)
        {
            InitializeComOption();
        }

        /// <summary>
        /// Closes the current port first, so switching ports never leaves two open; choosing "OFF"
        /// ends with the port closed.
        /// </summary>
        private void OptComName_SelectedIndexChanged(object sender, EventArgs e)
        {
            var portName = (string)optComName.SelectedItem;

            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
                _isPortOpened = false;
            }

            if (!portName.Equals("OFF"))
            {
                try
                {
                    _serialPort.PortName = portName;
                    // Fixed line settings: 115200 baud, 8 data bits, no parity, one stop bit.
                    _serialPort.BaudRate = 115200;
                    _serialPort.DataBits = 8;
                    _serialPort.Parity = System.IO.Ports.Parity.None;
                    _serialPort.StopBits = System.IO.Ports.StopBits.One;
                    _serialPort.Open();
                    _isPortOpened = true;
                }
                catch
                {
                    // Opening fails when another program holds the port; the message asks the
                    // operator to check for that.
                    MessageBox.Show("通訊埠重複啟用，請檢查是否有其他軟體占用", "開啟通訊埠", MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    // Falls back to "OFF", which is always the last item. Because the index
                    // changes, this handler runs again inside itself with "OFF" and finds the port
                    // already closed.
                    optComName.SelectedIndex = optComName.Items.Count - 1;
                    _isPortOpened = false;
                }
            }

            // The same enable rule is used after every state change: port open and either a folder
            // or a procedure that needs none.
            SetRunButton((_isPortOpened && (_isTargetDirReady || _isAllowDirEmpty)), _isTpRunning);
        }

        /// <summary>
        /// Loads the chosen board's script list and procedure choices. DCM and CCS let the operator
        /// pick a procedure, while CHAdeMO and Fan lock the procedure box on index 2 ("Test") and
        /// need no folder.
        /// </summary>
        private void optTargetBoard_SelectedIndexChanged(object sender, EventArgs e)
        {
            //*************************************************************************//
            //                         選擇測試板子 [Program]                          //
            //*************************************************************************//
            var targetBoard = (string)optTargetBoard.SelectedItem;
            if (targetBoard == "DCM")
            {
                // Setting SelectedIndex raises optProcedureItem_SelectedIndexChanged only when the
                // index actually changes, and then before the board's list is loaded, so the
                // handler is called again once the list is in.
                optProcedureItem.SelectedIndex = 0;
                optProcedureItem.Enabled = true;
                _isAllowDirEmpty = false;
                InitializeDCMTestItem();
                // Called explicitly so the allow-execute flags are applied to the newly loaded
                // list even when the index was already 0 and no event fired.
                optProcedureItem_SelectedIndexChanged(sender, e);
            }
            else if (targetBoard == "CCS")
            {
                // Same order as the DCM branch: reset to "P & T", load the CCS list, then apply
                // the procedure.
                optProcedureItem.SelectedIndex = 0;
                optProcedureItem.Enabled = true;
                _isAllowDirEmpty = false;
                InitializeCCSTestItem();
                optProcedureItem_SelectedIndexChanged(sender, e);
            }
            else if (targetBoard == "CHAdeMO")
            {
                // If this changes the index, the procedure handler runs but matches neither DCM
                // nor CCS, so it only refreshes the Run button.
                optProcedureItem.SelectedIndex = 2;
                optProcedureItem.Enabled = false;
                _isAllowDirEmpty = true;
                InitializeCHAdeMOTestItem();
            }
            else if (targetBoard == "Fan")
            {
                optProcedureItem.SelectedIndex = 2;
                optProcedureItem.Enabled = false;
                _isAllowDirEmpty = true;
                InitializeFanBoardTestItem();
            }
            // Refreshes the button with the new _isAllowDirEmpty, so CHAdeMO or Fan can enable Run
            // without a folder.
            SetRunButton((_isPortOpened && (_isTargetDirReady || _isAllowDirEmpty)), _isTpRunning);
        }


        /// <summary>
        /// Applies the allow-execute pattern for the selected board and procedure to the list in
        /// the view, and sets whether a folder is required. For example, DCM with "Program"
        /// requires a folder and enables the boot and TFTP steps but none of the tests, while
        /// "Test" needs no folder. Other boards fall through to the button refresh.
        /// </summary>
        private void optProcedureItem_SelectedIndexChanged(object sender, EventArgs e)
        {
            //*************************************************************************//
            //                            選擇測試板子 [P&T]                           //
            //*************************************************************************//
            var targetBoard = (string)optTargetBoard.SelectedItem;
            var targetItem = (string)optProcedureItem.SelectedItem;

            if (targetBoard == "DCM")
            {
                if (targetItem == "P & T")
                {
                    _isAllowDirEmpty = false;
                    InitializeDCMProgramTestProcedure();
                }
                else if (targetItem == "Program")
                {
                    _isAllowDirEmpty = false;
                    InitializeDCMProgramProcedure();
                }
                else if (targetItem == "Test")
                {
                    _isAllowDirEmpty = true;
                    InitializeDCMTestProcedure();
                }
            }
            else if (targetBoard == "CCS")
            {
                if (targetItem == "P & T")
                {
                    _isAllowDirEmpty = false;
                    InitializeCCSProgramTestProcedure();
                }
                else if (targetItem == "Program")
                {
                    _isAllowDirEmpty = false;
                    InitializeCCSProgramProcedure();
                }
                else if (targetItem == "Test")
                {
                    _isAllowDirEmpty = true;
                    InitializeCCSTestProcedure();
                }
            }

            SetRunButton((_isPortOpened && (_isTargetDirReady || _isAllowDirEmpty)), _isTpRunning);
        }

        /// <summary>
        /// The folder is set only through this dialog, since txtDir is read-only; cancelling keeps
        /// the previous folder and state.
        /// </summary>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            var dlg = new FolderBrowserDialog();
            dlg.Description = "Select the directory that you want to upload as the source.";
            dlg.ShowNewFolderButton = false;

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                _targetDir = dlg.SelectedPath;
                txtDir.Text = _targetDir;
                _isTargetDirReady = true;
                SetRunButton((_isPortOpened && (_isTargetDirReady || _isAllowDirEmpty)), _isTpRunning);
            }
        }

        /// <summary>
        /// Toggles between starting and stopping a run; the button text set by SetRunButton shows
        /// which one applies.
        /// </summary>
        private void BtnRun_Click(object sender, EventArgs e)
        {
            if (_isTpRunning)
            {
                // Asks the running script to stop and leaves _isTpRunning set, so the completion
                // handler still reports a result; how the script winds down depends on its
                // StepOver.
                if (_script != null)
                    _script.Stop();
                else
                {
                    // With no current script the thread is stopped directly and the flag is
                    // cleared here, so the completion handler, if it runs, sees false and shows no
                    // result.
                    _mainThread.Stop();
                    _isTpRunning = false;
                }
            }
            else
            {
                if (_serialPort.IsOpen)
                {
                    // Starting with empty buffers keeps bytes from an earlier session out of the
                    // first script's input.
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                }

                // Closes a result dialog still open from the last run before the new run begins.
                if (_testResultForm.Visible) _testResultForm.CrossThreadAction(() => _testResultForm.Close());
                rtBillboard.CrossThreadAction(() => rtBillboard.Clear());

                // The TFTP root and every script's TargetDir come from this text, which is empty
                // until a folder is chosen.
                _serverDir = txtDir.Text;
                _server.RootDir = _serverDir;

                // The server is started only for procedures that need files; "Test" procedures,
                // CHAdeMO and Fan run without it.
                if (_isAllowDirEmpty == false)
                {
                    _server.Start();
                    rtBillboard.CrossThreadAction(() => rtBillboard.AppendText("Running TFTP server for directory: " + _server.RootDir));
                }
                // The returned value becomes the running flag, so a start that does not begin
                // leaves the button in its Run state.
                _isTpRunning = _mainThread.Start();
            }
            SetRunButton((_isPortOpened && (_isTargetDirReady || _isAllowDirEmpty)), _isTpRunning);
        }

        /// <summary>
        /// Runs once before the stepping loop. The script instances are reused, so handlers are
        /// detached from the previous list before attaching to the new one; without this, each run
        /// would add another subscription and every message would print once more per earlier run.
        /// </summary>
        private void MainThread_DoWorkBefore(object sender, DoWorkEventArgs e)
        {
            if (_scriptList != null && _scriptList.Length > 0)
            {
                for (var i = 0; i < _scriptList.Length; i++)
                {
                    _scriptList[i].PostMessage -= Script_PostMessage;
                    _scriptList[i].ProgressChanged -= Script_ProgressChanged;
                    _scriptList[i].TransmitData -= Script_TransmitData;
                }
            }

            // A fresh list is taken from the view on each run, so the board and procedure selected
            // when Run is pressed decide what runs.
            _scriptList = testProcedureView.GetTestProcedures();
            for (var i = 0; i < _scriptList.Length; i++)
            {
                // Every script gets the same folder, whatever the board or procedure.
                _scriptList[i].TargetDir = _serverDir;
                _scriptList[i].PostMessage += Script_PostMessage;
                _scriptList[i].ProgressChanged += Script_ProgressChanged;
                _scriptList[i].TransmitData += Script_TransmitData;
            }

            // Reset so the first DoWork call fetches script 0 instead of stepping a stale script.
            _isPass = false;
            _scriptIndex = 0;
            _script = null;
        }

        /// <summary>
        /// Each call advances the run by one step and then pauses about 100 ms. With three scripts,
        /// call 1 fetches script 0 without stepping it, and later calls step it until Finished
        /// moves to index 1. After script 2 finishes the index is 3, GetScript returns false, and
        /// the thread is stopped with _isPass true. A Terminated result at any point stops it with
        /// _isPass false.
        /// </summary>
        private void MainThread_DoWork(object sender, DoWorkEventArgs e)
        {
            if (_script == null)
                GetScriptAndCheckCriteria();
            else
            {
                // The script does one unit of work per call and reports whether to repeat, advance
                // or stop.
                var res = _script.StepOver();
                switch (res)
                {
                    case ScriptResult.Finished:
                        _scriptIndex++;
                        _isPass = true;
                        GetScriptAndCheckCriteria();
                        break;
                    case ScriptResult.NextStep:
                        // NextStep leaves everything as is, so the same script is stepped again on
                        // the next call.
                        break;
                    case ScriptResult.Terminated:
                        _isPass = false;
                        _mainThread.Stop();
                        break;
                }
            }

            // Joining the current thread with a timeout cannot complete early, so this is a fixed
            // 100 ms pause between steps.
            System.Threading.Thread.CurrentThread.Join(100);
        }

        private void MainThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        { 
            // Reports only when the run is still flagged as running, which excludes a stop made
            // while no script was current.
            if (_isTpRunning)
            {
                // Cleared before the dialogs so the button returns to its Run state.
                _isTpRunning = false;
                SetRunButton((_isPortOpened && (_isTargetDirReady || _isAllowDirEmpty)), _isTpRunning);

                //Save Console Log
                if (!_isPass)
                {
                    // Only failed runs leave a log, holding the terminal text as it is at this
                    // moment.
                    this.CrossThreadAction(() => SaveConsoleLog());
                }

                _testResultForm.CrossThreadAction(() => _testResultForm.SetResult(_isPass));
                // ShowDialog makes the result form modal; BtnRun_Click closes it if it is still
                // visible at the next start.
                _testResultForm.CrossThreadAction(() => _testResultForm.ShowDialog());
            }
        }

        /// <summary>
        /// Thread exceptions go to the terminal as plain text and do not change _isPass.
        /// </summary>
        private void MainThread_ExceptionThrown(string message)
        {
            PostBillboard(message);
        }

        private void Script_TransmitData(IScript script, byte[] dataArray)
        {
            // Drops any unread input before sending, so what the script receives next arrived
            // after this write.
            _serialPort.DiscardInBuffer();
            _serialPort.Write(dataArray, 0, dataArray.Length);
        }

        private void Script_ProgressChanged(IScript script, int percentage)
        {
            ChangeProgressBar(percentage);
        }

        private void Script_PostMessage(IScript script, string message, bool hasNewLine)
        {
            // Prefixes the script name: script "Reset" with message "OK" becomes "[Reset] OK".
            // With hasNewLine the line break goes before the text, giving "\n[Reset] OK", and a
            // null script passes the message through unchanged.
            var text = (script == null ? message : string.Format("[{0}] {1}", script.Name, message));

            PostBillboard(hasNewLine == true ? "\n" + text : text);
        }
        #endregion

        #region "Private: Methods"

        #region Construction
        /// <summary>
        /// Builds the designer layout, then the custom state, then appends the test version string
        /// to the window title.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            InitializeCustom();
            this.Text += "  " + VersionAttribute.Get(VersionType.Test); //獲取版本資訊
        }


        /// <summary>
        /// Handlers are attached only after each initial SelectedIndex is set, so startup
        /// selections fire no handlers. The port starts closed, and the DCM list is loaded by the
        /// explicit calls below with the "P &amp; T" procedure applied.
        /// </summary>
        private void InitializeCustom()
        {
            // Created once for the form's lifetime; only its settings and open state change
            // afterwards.
            _serialPort = new SerialPort();
            _serialPort.ReadBufferSize = 1024;
            _serialPort.DataReceived += SerialPort_DataReceived;

            InitializeComOption();
            // Starts on "OFF", the last item, before the handlers are attached, so no port is
            // opened at startup.
            optComName.SelectedIndex = optComName.Items.Count - 1;
            optComName.DropDown += OptComName_DropDown;
            optComName.SelectedIndexChanged += OptComName_SelectedIndexChanged;


            //*************************************************************************//
            //                            選擇測試板子 [Program]                       //
            //*************************************************************************//
            optTargetBoard.Items.Add("DCM");
            // Board names are matched as strings in both selection handlers, so the spelling here
            // must match there.
            optTargetBoard.Items.Add("CCS");
            optTargetBoard.Items.Add("CHAdeMO");
            optTargetBoard.Items.Add("Fan");

            optTargetBoard.SelectedIndex = 0;
            optTargetBoard.SelectedIndexChanged += new EventHandler(optTargetBoard_SelectedIndexChanged);

            // Index 0 is "P & T", 1 is "Program" and 2 is "Test"; the board handler relies on
            // these indexes (0 for DCM and CCS, 2 for CHAdeMO and Fan).
            optProcedureItem.Items.Add("P & T");
            optProcedureItem.Items.Add("Program");
            optProcedureItem.Items.Add("Test");

            optProcedureItem.SelectedIndex = 0;
            optProcedureItem.SelectedIndexChanged += new EventHandler(optProcedureItem_SelectedIndexChanged);

            btnRun.Click += BtnRun_Click;
            btnBrowse.Click += BtnBrowse_Click;

            _targetDir = string.Empty;
            _isPortOpened = false;
            _isTargetDirReady = false;
            _isTpRunning = false;
            _isAllowDirEmpty = false;

            // With no port and no folder, the Run button starts disabled.
            SetRunButton((_isPortOpened && (_isTargetDirReady || _isAllowDirEmpty)), _isTpRunning);

            // DoWorkBefore must fill _scriptList before DoWork steps it.
            _mainThread = new SmartThread();
            _mainThread.DoWorkBefore += MainThread_DoWorkBefore;
            _mainThread.DoWork += MainThread_DoWork;
            _mainThread.RunWorkerCompleted += MainThread_RunWorkerCompleted;
            _mainThread.ExceptionThrown += MainThread_ExceptionThrown;

            // One instance per script, shared by every list built later.
            _ubootSpl = new UploadUBootSpl();
            _ubootImage = new UploadUBootImage();
            _bootloadMode = new EnterBootloadMode();
            _eraseChip = new EraseChip();
            _uploadAM3352Image = new UploadAM3352Image();
            _tftpMLO = new TftpUploadMLO();
            _tftpUBoot = new TftpUploadUBoot();
            _tftpAM335x_evm = new TftpUploadAM335x_evm();
            _tftpZimage = new TftpUploadZimgage();
            _tftpRamdisk = new TftpUploadRamdisk();
            _tftpFactory = new TftpUploadFactoryDefaultConfig();
            _AM335xReset = new AM335xReset();
            _Startup = new AM335xStartup();
            _AM335xTestPrepare = new KillNormalProcess();
            _Am335xCommTest = new AM335xCommTest();
            _Am335xEth0Test = new AM335xEthernet0Test();
            _Am335xEth1Test = new AM335xEthernet1Test();
            _AM335xPrimaryTest = new AM335xPrimaryMcuTest();
            _AM335xStorageTest = new AM335xStorageTest();
            _AM335xIOTest = new AM335xIOTest();
            _CHAdeMOTest = new CHAdeMOBoardTest();
            _FanBoardTest = new FanBoardTest();
            _CCSTestPrepare = new CCSTestPrepare();
            _CCSEthernetTest = new CCSEthernetTest();
            _CCSCanBusTest = new CCSCanBusTest();
            _CCSNTCTest = new CCSNTCTest();
            _CCSProximityTest = new CCSProximityTest();
            _CCSCPTest = new CCSCPTest();
            _CCSQCA7000Test = new CCSQCA7000Test();
            _CCSSDCardTest = new CCSSDCardTest();

            // Cleared so the guard in InitializeDCMTestItem lets it build the list.
            _DCMTestItem = false;
            _CCSTestItem = false;
            _CHAdeMOTestItem = false;
            _FanBoardItem = false;
            InitializeDCMTestItem();
            InitializeDCMProgramTestProcedure();

            // Created after the lists are built; it is used only once a run completes or starts
            // again.
            _testResultForm = new TestResultForm();
            _server = new TFTPServer();

            // Logs go to a "Log" folder beside the executable, which SaveConsoleLog creates on
            // first use.
            _folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _logFolderPath = Path.Combine(_folderPath, "Log");
        }
        #endregion

        #region Run Helpers
        /// <summary>
        /// Expects a percentage; the bar keeps its default range of 0 to 100 because nothing here
        /// changes it.
        /// </summary>
        private void ChangeProgressBar(int val)
        {
            progressBar.CrossThreadAction(() => progressBar.Value = val);
            lbPercentage.CrossThreadAction(() => lbPercentage.Text = val.ToString() + "%");
        }

        private bool GetScript()
        {
            // Returns false once the index passes the end, including at index 0 of an empty list.
            if (_scriptIndex >= _scriptList.Length) return false;

            _script = _scriptList[_scriptIndex];
            // Initialize runs on each script just before its first StepOver, on every run, since
            // the instances are reused.
            _script.Initialize();
            return true;
        }

        /// <summary>
        /// Highlights the new script's row in the view, or ends the run when no script remains.
        /// </summary>
        private void GetScriptAndCheckCriteria()
        {
            if (GetScript() == true)
            {
                SelectTestProcedure(_scriptIndex);
            }
            else
            {
                _mainThread.Stop();
            }
        }

        private void InitializeComOption()
        {
            var splist = SerialPort.GetPortNames();
            optComName.Items.Clear();

            optComName.Items.AddRange(splist);
            // "OFF" is always added last, and other code selects Items.Count - 1 to mean "OFF".
            optComName.Items.Add("OFF");
        }

        /// <summary>
        /// Appends, then moves the caret to the end and scrolls, so the latest text stays visible.
        /// </summary>
        private void PostBillboard(string message)
        {
            rtBillboard.CrossThreadAction(() => rtBillboard.AppendText(message));
            rtBillboard.CrossThreadAction(() => rtBillboard.SelectionStart = rtBillboard.Text.Length);
            rtBillboard.CrossThreadAction(() => rtBillboard.ScrollToCaret());
        }

        private void SetRunButton(bool enable, bool isTpRunning)
        {
            // Disabled shows silver text; while running, the label offers Stop.
            btnRun.CrossThreadAction(() => btnRun.ForeColor = enable == true ? Color.Black : Color.Silver);
            btnRun.CrossThreadAction(() => btnRun.Enabled = enable);
            btnRun.CrossThreadAction(() => btnRun.Text = isTpRunning == true ? "Stop Test Procedure" : "Run Test Procedure");
        }

        private void SelectTestProcedure(int index)
        {
            // Marshalled because this is reached from the worker thread through
            // GetScriptAndCheckCriteria.
            testProcedureView.CrossThreadAction(() => testProcedureView.SelectTestProcedure(index));
        }

        /// <summary>
        /// Writes the terminal text to a file named after the board and the current time.
        /// </summary>
        private void SaveConsoleLog()
        {
            if (Directory.Exists(_logFolderPath) == false)
            {
                Directory.CreateDirectory(_logFolderPath);
            }

            // Produces "ConsoleLog_DCM_" for a DCM board, then 14 digits of year, month, day,
            // hour, minute and second, then ".txt". StreamWriter given a path replaces an existing
            // file, so two saves in the same second leave only the later one.
            _consoleMessageFileName = string.Format(@"ConsoleLog_{0}_{1:yyyyMMddHHmmss}.txt",
                    optTargetBoard.SelectedItem.ToString(), DateTime.Now);
            _consoleMessageFilePath = Path.Combine(_logFolderPath, _consoleMessageFileName);

            using (StreamWriter writer = new StreamWriter(_consoleMessageFilePath))
            {
                writer.Write(rtBillboard.Text);
            }
        }
        #endregion

        #region Test Items and Procedures
        //***************************** Test Item Methods ***************************//
        private void InitializeDCMTestItem()
        {
            // Rebuilds only when another board's list, or none, is loaded; reselecting DCM keeps
            // the list and its allow-execute flags.
            if (_DCMTestItem == false)
            {
                _DCMTestItem = true;
                _CCSTestItem = false;
                _CHAdeMOTestItem = false;
                _FanBoardItem = false;

                // Cleared first so scripts from the previous board do not stay in the view.
                testProcedureView.Clear();              //Clear Test Port Item

                //******************* 新增測試腳本TestProcedureView *****************//
                testProcedureView.AddTestProcedure(_ubootSpl);
                testProcedureView.AddTestProcedure(_ubootImage);
                testProcedureView.AddTestProcedure(_bootloadMode);
                testProcedureView.AddTestProcedure(_eraseChip);                 //write nand from (UART)
                testProcedureView.AddTestProcedure(_uploadAM3352Image);         //whole package, instead of the TFTP steps
                testProcedureView.AddTestProcedure(_tftpMLO);
                testProcedureView.AddTestProcedure(_tftpUBoot);
                testProcedureView.AddTestProcedure(_tftpAM335x_evm);
                testProcedureView.AddTestProcedure(_tftpZimage);
                testProcedureView.AddTestProcedure(_tftpRamdisk);                 //write nand from (Ethernet)
                testProcedureView.AddTestProcedure(_tftpFactory);
                testProcedureView.AddTestProcedure(_AM335xReset);                 //Reset
                testProcedureView.AddTestProcedure(_Startup);
                testProcedureView.AddTestProcedure(_AM335xTestPrepare);         //Kill user on Linux
                //*********************************************************************//
                //                            Validation Items [T+P]                   //
                //*********************************************************************//
                testProcedureView.AddTestProcedure(_Am335xCommTest);
                testProcedureView.AddTestProcedure(_Am335xEth1Test);            //ETH1 must modify first
                testProcedureView.AddTestProcedure(_Am335xEth0Test);
                testProcedureView.AddTestProcedure(_AM335xPrimaryTest);
                testProcedureView.AddTestProcedure(_AM335xStorageTest);
                testProcedureView.AddTestProcedure(_AM335xIOTest);
            }
        }

        /// <summary>
        /// Same as DCM but without _uploadAM3352Image and _tftpFactory. The CCS procedure methods
        /// never touch those steps.
        /// </summary>
        private void InitializeCCSTestItem()
        {
            // Same guard as the DCM list: the list is rebuilt only when switching from another
            // board.
            if(_CCSTestItem == false)
            {
                _DCMTestItem = false;
                _CCSTestItem = true;
                _CHAdeMOTestItem = false;
                _FanBoardItem = false;

                testProcedureView.Clear();              //Clear Test Port Item

                //******************* 新增測試腳本TestProcedureView *****************//
                testProcedureView.AddTestProcedure(_ubootSpl);
                testProcedureView.AddTestProcedure(_ubootImage);
                testProcedureView.AddTestProcedure(_bootloadMode);
                testProcedureView.AddTestProcedure(_eraseChip);                  //write nand from (UART)
                testProcedureView.AddTestProcedure(_tftpMLO);
                testProcedureView.AddTestProcedure(_tftpUBoot);
                testProcedureView.AddTestProcedure(_tftpAM335x_evm);
                testProcedureView.AddTestProcedure(_tftpZimage);
                testProcedureView.AddTestProcedure(_tftpRamdisk);               //write nand from (Ethernet)
                testProcedureView.AddTestProcedure(_AM335xReset);            //Reset
                testProcedureView.AddTestProcedure(_Startup);
                // After startup, CCS uses its own preparation and tests in place of the DCM ones.
                testProcedureView.AddTestProcedure(_CCSTestPrepare);         //Kill user on Linux
                testProcedureView.AddTestProcedure(_CCSEthernetTest);
                testProcedureView.AddTestProcedure(_CCSCanBusTest);
                testProcedureView.AddTestProcedure(_CCSNTCTest);
                testProcedureView.AddTestProcedure(_CCSProximityTest);
                testProcedureView.AddTestProcedure(_CCSCPTest);
                testProcedureView.AddTestProcedure(_CCSQCA7000Test);
                testProcedureView.AddTestProcedure(_CCSSDCardTest);
            }
        }

        private void InitializeCHAdeMOTestItem()
        {
            // A one-script list; none of the procedure methods here set its allow-execute flag.
            if(_CHAdeMOTestItem == false)
            {
                _DCMTestItem = false;
                _CCSTestItem = false;
                _CHAdeMOTestItem = true;
                _FanBoardItem = false;

                testProcedureView.Clear();

                testProcedureView.AddTestProcedure(_CHAdeMOTest);
            }
        }

        private void InitializeFanBoardTestItem()
        {
            // Same as the CHAdeMO list, with the fan board script.
            if (_FanBoardItem == false)
            {
                _DCMTestItem = false;
                _CCSTestItem = false;
                _CHAdeMOTestItem = false;
                _FanBoardItem = true;

                testProcedureView.Clear();

                testProcedureView.AddTestProcedure(_FanBoardTest);
            }
        }

        /**
         * 以下程式分別用來記錄TestProcedureView是走哪個測試程序
         * P & T || Test || Program
         * 且在此測項程序中決定各個Port Script要執行與否...
         */

        //********************** Test Procedure Methods ***************************//

        /**DCM Item***/
        private void InitializeDCMProgramTestProcedure()
        {
            // "P & T" enables every step of the DCM list except "TI AM3352 image", which stays off.
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootSpl.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootImage.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_bootloadMode.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_eraseChip.Name, true);
            // The package upload step is disabled by all three DCM procedure methods.
            testProcedureView.GvTestProcedureSetAllowExecute(_uploadAM3352Image.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpMLO.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpUBoot.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpAM335x_evm.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpZimage.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpRamdisk.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpFactory.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xReset.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Startup.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xTestPrepare.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Am335xCommTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Am335xEth1Test.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Am335xEth0Test.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xPrimaryTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xStorageTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xIOTest.Name, true);
        }

        /// <summary>
        /// Program only: boot and image steps on, everything from the preparation step onward off,
        /// so the board is flashed and started but not tested.
        /// </summary>
        private void InitializeDCMProgramProcedure()
        {
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootSpl.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootImage.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_bootloadMode.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_eraseChip.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_uploadAM3352Image.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpMLO.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpUBoot.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpAM335x_evm.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpZimage.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpRamdisk.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpFactory.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xReset.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Startup.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xTestPrepare.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_Am335xCommTest.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_Am335xEth0Test.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_Am335xEth1Test.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xPrimaryTest.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xStorageTest.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xIOTest.Name, false);
        }

        /// <summary>
        /// Test only: every flashing step off, so the run begins at startup and goes through the
        /// tests without a folder or TFTP server.
        /// </summary>
        private void InitializeDCMTestProcedure()
        {
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootSpl.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootImage.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_bootloadMode.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_eraseChip.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_uploadAM3352Image.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpMLO.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpUBoot.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpAM335x_evm.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpZimage.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpRamdisk.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpFactory.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xReset.Name, false);
            // Startup stays enabled in all three DCM procedures.
            testProcedureView.GvTestProcedureSetAllowExecute(_Startup.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xTestPrepare.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Am335xCommTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Am335xEth0Test.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Am335xEth1Test.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xPrimaryTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xStorageTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xIOTest.Name, true);
        }

        /**CCS Item***/
        private void InitializeCCSProgramTestProcedure()
        {
            // Mirrors the DCM methods for the CCS list, which has no _uploadAM3352Image and no
            // _tftpFactory.
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootSpl.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootImage.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_bootloadMode.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_eraseChip.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpMLO.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpUBoot.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpAM335x_evm.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpZimage.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpRamdisk.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xReset.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Startup.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSTestPrepare.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSEthernetTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSCanBusTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSNTCTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSProximityTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSCPTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSQCA7000Test.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSSDCardTest.Name, true);
        }
        /// <summary>
        /// CCS counterpart of the DCM program-only set: flash and start the board, with no CCS
        /// tests.
        /// </summary>
        private void InitializeCCSProgramProcedure()
        {
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootSpl.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootImage.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_bootloadMode.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_eraseChip.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpMLO.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpUBoot.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpAM335x_evm.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpZimage.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpRamdisk.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xReset.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_Startup.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSTestPrepare.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSEthernetTest.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSCanBusTest.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSNTCTest.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSProximityTest.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSCPTest.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSQCA7000Test.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSSDCardTest.Name, false);
        }

        /// <summary>
        /// CCS counterpart of the DCM test-only set: flashing steps off, startup and all CCS tests
        /// on.
        /// </summary>
        private void InitializeCCSTestProcedure()
        {
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootSpl.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_ubootImage.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_bootloadMode.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_eraseChip.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpMLO.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpUBoot.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpAM335x_evm.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpZimage.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_tftpRamdisk.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_AM335xReset.Name, false);
            testProcedureView.GvTestProcedureSetAllowExecute(_Startup.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSTestPrepare.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSEthernetTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSCanBusTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSNTCTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSProximityTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSCPTest.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSQCA7000Test.Name, true);
            testProcedureView.GvTestProcedureSetAllowExecute(_CCSSDCardTest.Name, true);
        }


        #endregion

        #endregion
    }
}
