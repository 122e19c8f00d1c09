/*
 * Drives each board step class through StepDriver against a scripted board. It checks the result,
 * the exact commands sent, and the messages and progress the step reports. Shell and TFTP steps
 * share table-driven theories whose rows also feed the AllSteps list, and the other steps get
 * their own facts. Each test instance makes a fresh temp folder that Step assigns as TargetDir, so
 * file-dependent steps see only what the test writes there, and Dispose removes it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Model;
using Xunit;

namespace DCMainBoard.Tests
{
    /// <summary>
    /// Each step runs against a scripted board (StepDriver) until it ends.
    /// </summary>
    public class StepTests : IDisposable
    {
        /// <summary>
        /// The shell prompt the scripted board prints after each command; Shell and the kill test
        /// put CR LF before it, so each reply ends on a fresh prompt line.
        /// </summary>
        private const string Prompt = "root@am335x:~# ";
        /// <summary>
        /// A random name under the temp path, made per instance; xunit builds a new instance for
        /// every test, so no two tests share a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public StepTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Recursive, because the TFTP tests leave their file inside the folder.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Step, the command it runs in /root, the board's passing reply, its failing reply.
        /// </summary>
        public static TheoryData<Type, string, string, string> ShellSteps = new TheoryData<Type, string, string, string>
        {
            { typeof(AM335xCommTest), "./Module_PCBTest comm\n", "Success", "Fail" },
            { typeof(AM335xPrimaryMcuTest), "./Module_PCBTest primary\n", "Success", "Fail" },
            { typeof(AM335xStorageTest), "./Module_PCBTest storage\n", "Success", "Fail" },
            { typeof(AM335xIOTest), "./Module_PCBTest io\n", "Success", "Fail" },
            { typeof(AM335xEthernet1Test), "./Module_PCBTest eth1\n", "Success\r\neth1 ready", "Fail" },
            { typeof(AM335xEthernet0Test), "./Module_PCBTest eth0\n", "Success\r\neth0 ready", "Fail" },
            { typeof(CCSTestPrepare), "./PCBATester -k\n", "PASS", "FAIL" },
            { typeof(CCSEthernetTest), "./PCBATester -e\n", "eth0 READY", "FAIL" },
            { typeof(CCSNTCTest), "./PCBATester -n\n", "PASS", "FAIL" },
            { typeof(CCSProximityTest), "./PCBATester -p\n", "PASS", "FAIL" },
            { typeof(CCSCPTest), "./PCBATester -c\n", "PASS", "FAIL" },
            { typeof(CCSQCA7000Test), "./PCBATester -q\n", "PASS", "FAIL" },
            { typeof(CCSSDCardTest), "./PCBATester -s\n", "PASS", "FAIL" },
        };

        /// <summary>
        /// Step, the file it needs in the target folder, the NAND ranges it erases and writes.
        /// </summary>
        public static TheoryData<Type, string, string[]> TftpSteps = new TheoryData<Type, string, string[]>
        {
            { typeof(TftpUploadMLO), "MLO", new[] { "0x00000000 0x00080000" } },
            { typeof(TftpUploadUBoot), "u-boot.img", new[] { "0x00080000 0x00100000" } },
            { typeof(TftpUploadAM335x_evm), "am335x-evm.dtb", new[] { "0x00300000 0x00080000" } },
            { typeof(TftpUploadZimgage), "zimage", new[] { "0x00400000 0x00A00000" } },
            { typeof(TftpUploadRamdisk), "ramdisk.gz", new[] { "0x03000000 0x03000000" } },
            { typeof(TftpUploadFactoryDefaultConfig), "FactoryDefaultConfig.bin",
                new[] { "0x09000000 0x00600000", "0x09600000 0x00600000", "0x09c00000 0x00600000" } },
        };

        /// <summary>
        /// Keeps only the type and file name of each TftpSteps row, dropping the ranges, to match
        /// the two parameters of the missing-file theory.
        /// </summary>
        public static IEnumerable<object[]> TftpFiles
        {
            get { return TftpSteps.Select(row => new[] { row[0], row[1] }); }
        }

        /// <summary>
        /// Lists each step type once: the eight tested one by one, then the first column of both
        /// tables, each wrapped as a one-argument row.
        /// </summary>
        public static IEnumerable<object[]> AllSteps()
        {
            return new[]
            {
                typeof(EnterBootloadMode), typeof(EraseChip), typeof(AM335xReset), typeof(AM335xStartup),
                typeof(KillNormalProcess), typeof(CHAdeMOBoardTest), typeof(FanBoardTest), typeof(UploadAM3352Image),
            }.Concat(ShellSteps.Select(row => row[0])).Concat(TftpSteps.Select(row => row[0])).Select(t => new object[] { t });
        }

        [Theory, MemberData(nameof(ShellSteps))]
        public void ShellStepRunsItsCommandInRootAndEndsOnTheReply(Type type, string command, string pass, string fail)
        {
            // Only two exchanges are scripted: "cd /root\n" answered by the prompt, then the
            // step's command answered by the passing text and the prompt.
            var board = Shell(type, command, pass);

            Assert.Equal(ScriptResult.Finished, board.Run());
            // The step must send exactly these two lines in this order; anything else sent would
            // show up in SentText and fail the check.
            Assert.Equal(new[] { "cd /root\n", command }, board.SentText);
            // A fresh step and board, this time answering with the failing text, must end
            // Terminated.
            Assert.Equal(ScriptResult.Terminated, Shell(type, command, fail).Run());
        }

        [Theory, MemberData(nameof(TftpSteps))]
        public void TftpStepLoadsItsFileAndWritesNand(Type type, string file, string[] ranges)
        {
            // The file the step looks for in TargetDir; one byte suffices, because the scripted
            // board answers by command text alone.
            File.WriteAllBytes(Path.Combine(_dir, file), new byte[1]);
            // Built exactly as the step must send it. For MLO: "tftp 0x80000000 MLO;nand erase
            // 0x00000000 0x00080000;nand write 0x80000000 0x00000000 0x00080000;\n". There is one
            // erase and write pair per range, so FactoryDefaultConfig.bin gets three pairs in one
            // line.
            string command = "tftp 0x80000000 " + file + ";"
                + string.Concat(ranges.Select(r => "nand erase " + r + ";nand write 0x80000000 " + r + ";")) + "\n";
            // Only a bare CR and the full command get replies; the step's leading space is not in
            // the script, so it gets no answer.
            var board = new StepDriver(Step(type), "\r", "\r\n=> ",
                command, "link up on port 0\r\nUsing cpsw device\r\nLoading: #\r\ndone\r\n"
                + "Erasing at 0x60000 -- 100% complete.\r\nOK\r\nNAND write: OK\r\n=> ");

            Assert.Equal(ScriptResult.Finished, board.Run());
            // In order: a space, a CR, then the whole combined command as a single transmission.
            Assert.Equal(new[] { " ", "\r", command }, board.SentText);
        }

        [Theory, MemberData(nameof(TftpFiles))]
        public void TftpStepWithoutItsFileTerminates(Type type, string file)
        {
            // No file is written into the folder, so the step has nothing to upload.
            var board = new StepDriver(Step(type));

            Assert.Equal(ScriptResult.Terminated, board.Run());
            // The only message names the missing file, and the assertion below requires that
            // nothing reached the board.
            Assert.Equal(new[] { file + " not found" }, board.Messages);
            Assert.Empty(board.Sent);
        }

        [Theory, MemberData(nameof(AllSteps))]
        public void StepThatIsOffFinishesAtOnce(Type type)
        {
            var step = Step(type);
            // With AllowExecute off, every step type must report Finished and send nothing, so the
            // driver needs no scripted replies.
            step.AllowExecute = false;
            var board = new StepDriver(step);

            Assert.Equal(ScriptResult.Finished, board.Run());
            Assert.Empty(board.Sent);
        }

        [Fact]
        public void BootloadModeStopsAutobootWithTwoSpaces()
        {
            // The board answers each space with the U-Boot prompt. Say queues the autoboot banner
            // before Run, so the step reads it before any reply.
            var board = new StepDriver(new EnterBootloadMode(), " ", "\r\n=> ");
            board.Say("Press SPACE key 2 times to abort autoboot in 1 seconds\r\n");

            Assert.Equal(ScriptResult.Finished, board.Run());
            Assert.Equal(new[] { " ", " " }, board.SentText);
        }

        [Fact]
        public void EraseChipReportsPercentUntilComplete()
        {
            // The erase output is split into lines and pushed one per poll, so each percentage
            // line reaches the step separately.
            var board = new StepDriver(new EraseChip(), "\r", "\r\n=> ", "nand erase.chip\n",
                "NAND erase.chip: device 0 whole chip\r\nErasing at 0x1000000 --  50% complete.\r\n"
                + "Erasing at 0x7fe0000 -- 100% complete.\r\nOK\r\n=> ");

            Assert.Equal(ScriptResult.Finished, board.Run());
            Assert.Equal(new[] { " ", "\r", "nand erase.chip\n" }, board.SentText);
            // One progress entry per percentage line, taken from the numbers in the text: 50, then
            // 100.
            Assert.Equal(new[] { 50, 100 }, board.Progress);
        }

        [Fact]
        public void ResetIsSentAtTheBootPrompt()
        {
            // The reset reply ends without a prompt, and Finished is still expected.
            var board = new StepDriver(new AM335xReset(), "\r", "\r\n=> ", "reset\n", "resetting ...\r\n");

            Assert.Equal(ScriptResult.Finished, board.Run());
            Assert.Equal(new[] { " ", "\r", "reset\n" }, board.SentText);
        }

        [Fact]
        public void StartupFollowsTheBootToAServiceThenPressesEnter()
        {
            var board = new StepDriver(new AM335xStartup());
            // Only unsolicited boot text is queued and no reply is scripted. Lines splits it after
            // each \n, including the empty line, and the step must send a single CR.
            board.Say("U-Boot 2016.05\r\nStarting kernel ...\r\n\r\nStarting SSH daemon\r\n");

            Assert.Equal(ScriptResult.Finished, board.Run());
            Assert.Equal(new[] { "\r" }, board.SentText);
        }

        [Fact]
        public void TestPrepareStopsTheBoardsOwnProcesses()
        {
            // Four commands, each answered by the prompt; the step must send them in exactly this
            // order.
            var board = new StepDriver(new KillNormalProcess(), "cd /root\n", "\r\n" + Prompt,
                "./kill.sh\n", "\r\n" + Prompt, "pkill udhcpc\n", "\r\n" + Prompt, "pkill crond\n", "\r\n" + Prompt);

            Assert.Equal(ScriptResult.Finished, board.Run());
            Assert.Equal(new[] { "cd /root\n", "./kill.sh\n", "pkill udhcpc\n", "pkill crond\n" }, board.SentText);
        }

        [Theory]
        [InlineData("Relay OK", ScriptResult.Finished)]
        [InlineData("Relay FAIL", ScriptResult.Terminated)]
        public void CHAdeMOTypesSftAndReadsTheSelfTest(string result, ScriptResult expected)
        {
            // The board echoes each typed letter; the step types the next one on the echo.
            var board = new StepDriver(new CHAdeMOBoardTest(), "s", "s", "f", "f", "t", "t",
                "\n", "\r\n" + result + "\r\nSelf Test Done\r\n");
            // The firmware banner is queued before the step types anything.
            board.Say("AP-FIRMWARE VER 1.02\r\n");

            Assert.Equal(expected, board.Run());
            // Joined, because the letters go out one transmission at a time: s, f, t, then \n.
            Assert.Equal("sft\n", string.Concat(board.SentText));
        }

        [Theory]
        [InlineData(new byte[] { 1, 0, 0 }, ScriptResult.Finished, "Fan Board Self Test Pass")]
        [InlineData(new byte[] { 3, 0x05, 0 }, ScriptResult.Terminated, "Fail Item: Fan_3_4_PWM_Fail")]
        public void FanBoardRunsItsSelfTestOverFrames(byte[] status, ScriptResult expected, string message)
        {
            // Counts status requests: the first 0x32 reply carries status { 2, 0, 0 } and every
            // later one carries the row's final status.
            int polls = 0;
            var board = new StepDriver(new FanBoardTest(), request =>
            {
                // Byte 3 is the message id, the same offset where Frame puts it in replies.
                switch (request[3])
                {
                    case 0x01: return new[] { Frame(0x01, Encoding.ASCII.GetBytes("V1.02")) };
                    case 0x92: return new[] { Frame(0x92, 1) };
                    default: return new[] { Frame(0x32, polls++ == 0 ? new byte[] { 2, 0, 0 } : status) };
                }
            });

            // The step first gives the fan board 3 s to boot.
            Assert.Equal(expected, board.Run(6000));
            // One version request, one 0x92, then exactly two 0x32 polls, matching the one
            // in-between status and the final one.
            Assert.Equal(new byte[] { 0x01, 0x92, 0x32, 0x32 }, board.Sent.Select(p => p[3]));
            Assert.Contains("Fan Board Firmware Version: V1.02", board.Messages);
            Assert.Contains(message, board.Messages);
        }

        [Fact]
        public void AM3352ImageFlashesThePackageAndWaitsForTheBoot()
        {
            // The package command is whatever TerminalCommand.FtpDownload returns, so the scripted
            // reply is keyed to those exact bytes.
            string package = Encoding.ASCII.GetString(TerminalCommand.FtpDownload());
            var board = new StepDriver(new UploadAM3352Image { TargetDir = _dir },
                "\r", "\r\nU-Boot 2016.05\r\nHit any key to stop autoboot:  1 ",
                " ", "\r\n=> ",
                package, "Using cpsw device\r\ndone\r\nresetting ...\r\nU-Boot SPL\r\nStarting kernel ...\r\n\r\nStarting LIGHTTPD\r\n");

            Assert.Equal(ScriptResult.Finished, board.Run());
            // A CR draws the autoboot banner and two spaces follow, each answered by the prompt.
            // Then comes the package command, and a final CR after the boot text ends.
            Assert.Equal(new[] { "\r", " ", " ", package, "\r" }, board.SentText);
        }

        /// <summary>
        /// A fan board reply: from 0x02 to 0x00, length little-endian, XOR of the data.
        /// </summary>
        internal static byte[] Frame(byte message, params byte[] data)
        {
            // Header AA 02 00, the message id, then the length low byte and a zero high byte, then
            // the data, then an XOR of the data. For example, Frame(0x92, 1) gives AA 02 00 92 01
            // 00 01 01. The zero seed makes the checksum 0 when the data is empty.
            return new byte[] { 0xAA, 0x02, 0x00, message, (byte)data.Length, 0 }
                .Concat(data).Concat(new[] { data.Aggregate((byte)0, (x, b) => (byte)(x ^ b)) }).ToArray();
        }

        private IScript Step(Type type)
        {
            // Each step type needs a public parameterless constructor for Activator; every step
            // built here uses this test's folder.
            var step = (IScript)Activator.CreateInstance(type);
            step.TargetDir = _dir;
            return step;
        }

        private StepDriver Shell(Type type, string command, string reply)
        {
            // The two-exchange script all shell steps share, with the reply wrapped in CR LF and
            // followed by the prompt.
            return new StepDriver(Step(type), "cd /root\n", "\r\n" + Prompt, command, "\r\n" + reply + "\r\n" + Prompt);
        }
    }
}
