/*
 * Tests the fan board over a binary request and response link. After a fixed 3 s boot delay it
 * asks for the firmware version, asks the board to start its self test, then polls the self-test
 * status until it passes, fails or stays busy too long. StepOver is polled repeatedly; it sends
 * each request and judges the reply after a fixed 100 ms window. PushReceivedData collects reply
 * bytes into _responsePacket and sets _getResponse once InternalModuleComm reports the reply
 * complete. Each request kind gets up to 10 attempts, and a failing result is reported both as a
 * hex code and as named fail items.
 */
namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    using MELSAVEL.CSU3.FCT.Model;
    using System;
    using System.Diagnostics;

    public class FanBoardTest : ScriptBase, IScript
    {
        /// <summary>
        /// Consecutive missed replies allowed per request. The 10th miss in a row terminates the
        /// script.
        /// </summary>
        private const int INTERNAL_COMM_MAX_TIMEOUT_COUNT = 10;
        private const int WAIT_FAN_BOARD_BOOTUP_TIMEOUT = 3000;
        /// <summary>
        /// Reply windows in ms. A reply is judged only after the full window, even if it arrived
        /// sooner.
        /// </summary>
        private const int WAIT_FIRMWARE_VERSION_ACK_TIMEOUT = 100;
        private const int WAIT_DO_SELF_TEST_ACK_TIMEOUT = 100;
        private const int WAIT_READ_SELF_TEST_STATUS_TIMEOUT = 100;
        private const int WAIT_SELF_TEST_TIMEOUT = 10000;
        private enum OpState
        {
            Initialization,
            Wait4Bootup,
            ReadFirmwareVersion,
            Wait4ReadFirmwareVersionAck,
            DoSelfTest,
            Wait4DoSelfTestAck,
            ReadSelfTestStatus,
            Wait4ReadSelfTestStatusAck,
            SelfTestFinish,
            Finished,
            Terminated
        }
        /// <summary>
        /// Each flag is one bit of the 16-bit fail code; bits 9 to 15 have no name here.
        /// </summary>
        [Flags]
        private enum FanBoardFailItem
        {
            Fan_Power_Fail = 0x1, 
            Fan_1_2_PWM_Fail = 0x2, 
            Fan_3_4_PWM_Fail = 0x4, 
            Fan_5_6_PWM_Fail = 0x8, 
            Fan_7_8_PWM_Fail = 0x10, 
            Fan_1_3_24V_Fail = 0x20, 
            Fan_2_4_24V_Fail = 0x40, 
            Fan_5_7_24V_Fail = 0x80, 
            Fan_6_8_24V_Fail = 0x100, 
        }
        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Set by CheckFanBoardResponse when the collected bytes form a full reply, and cleared by
        /// every request state before it sends.
        /// </summary>
        private bool _getResponse;
        private int _responseLength;
        /// <summary>
        /// A fixed 256-byte buffer reused for every reply, with new bytes appended at
        /// _responseLength.
        /// </summary>
        private byte[] _responsePacket;
        /// <summary>
        /// The first three count consecutive misses per request and reset when a reply arrives.
        /// _selfTestTimeoutCnt counts every status window instead, and only Initialize clears it.
        /// </summary>
        private int _readFirmwareTimeoutCnt, _doSelfTestTimeoutCnt, _readSelfTestStatusTimeoutCnt, _selfTestTimeoutCnt;
        private void ParseFanBoardFailItem(ushort failCode)
        {
            // Walks all 16 bits and reports one line per set bit. For example, 0x0205 yields
            // Fan_Power_Fail, Fan_3_4_PWM_Fail and "Unknown Fail Item: 0x0200".
            for (int iShiftCount = 0; iShiftCount < 16; iShiftCount++)
            {
                if ((failCode & (1 << iShiftCount)) > 0)
                {
                    FanBoardFailItem itemCode;
                    int iIntegerCode = (1 << iShiftCount);

                    // A numeric string parses even when no member has that value, so IsDefined
                    // below separates the named bits from the rest.
                    if (Enum.TryParse(iIntegerCode.ToString(), out itemCode))
                    {
                        if (Enum.IsDefined(typeof(FanBoardFailItem), itemCode))
                        {
                            PostMessageCallback(this, "Fail Item: " + itemCode.ToString(), true);
                        }
                        else
                        {
                            PostMessageCallback(this, "Unknown Fail Item: 0x" + ((ushort)itemCode).ToString("X4"), true);
                        }
                    }
                }
            }
       }
        public FanBoardTest()
        {
            this.AllowExecute = true;
            this.Content = "Fan Board Self Test";
            this.Name = "Fan Board Test";
            this._timeoutCounter = new Stopwatch();
            // Allocated once; Initialize resets only the length, not the contents.
            this._responsePacket = new byte[256];
            this.Initialize();
        }
        public void Initialize()
        {
            this._state = OpState.Initialization;
            this._getResponse = false;
            this._responseLength = 0;
            this._readFirmwareTimeoutCnt = 0;
            this._doSelfTestTimeoutCnt = 0;
            this._readSelfTestStatusTimeoutCnt = 0;
            this._selfTestTimeoutCnt = 0;
        }
        public void PushReceivedData(byte[] dataArray)
        {
            // Reply bytes are only collected here and are not passed to the message callback.
            this.CheckFanBoardResponse(dataArray);
        }
        /// <summary>
        /// Returns NextStep while polling should continue and Finished once the self test passes.
        /// It returns Terminated on refusal, failure, too many misses or Stop. With AllowExecute
        /// false it reports Finished at once.
        /// </summary>
        public ScriptResult StepOver(object[] param)
        {
            if (!this.AllowExecute)
            {
                return ScriptResult.Finished;
            }
            switch (this._state)
            {
                // The timer times the boot delay, and no data is awaited during it.
                case OpState.Initialization:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    this._timeoutCounter.Start();
                    this.SetOpState(OpState.Wait4Bootup);
                    this.PostMessageCallback(null, "Wait Fan Board Bootup In 3 Second", true);
                    return ScriptResult.NextStep;
                case OpState.Wait4Bootup:
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_FAN_BOARD_BOOTUP_TIMEOUT)
                    {
                        return ScriptResult.NextStep;
                    }
                    // Once 3 s have passed the script moves on without checking anything received.
                    this.SetOpState(OpState.ReadFirmwareVersion);
                    return ScriptResult.NextStep;
                case OpState.ReadFirmwareVersion:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    this._timeoutCounter.Start();
                    // Clearing the flag and length before the state change and the transmit starts
                    // each reply in an empty buffer, so stale bytes cannot complete it.
                    this._getResponse = false;
                    this._responseLength = 0;
                    this.SetOpState(OpState.Wait4ReadFirmwareVersionAck);
                    this.TransmitDataCallback(this, InternalModuleComm.GetFanBoardFirmwareVersionPacket());
                    return ScriptResult.NextStep;
                case OpState.Wait4ReadFirmwareVersionAck:
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_FIRMWARE_VERSION_ACK_TIMEOUT)
                    {
                        return ScriptResult.NextStep;
                    }
                    // A reply clears the miss count and moves on to the self-test request. A miss
                    // goes back to ReadFirmwareVersion, so the next call resends.
                    if (this._getResponse)
                    {
                        this._readFirmwareTimeoutCnt = 0;
                        string textString = "Fan Board Firmware Version: " + InternalModuleComm.ParseFirmwareVersionAck(this._responsePacket);
                        this.PostMessageCallback(null, textString, true);
                        this.SetOpState(OpState.DoSelfTest);
                    }
                    else
                    {
                        this._readFirmwareTimeoutCnt++;
                        this.PostMessageCallback(this, this._state.ToString() + " Timeout( " + this._readFirmwareTimeoutCnt.ToString() + " )\n", true);
                        // The count reaches 10 on the 10th consecutive miss, and the script then
                        // terminates instead of resending.
                        if (this._readFirmwareTimeoutCnt >= INTERNAL_COMM_MAX_TIMEOUT_COUNT)
                        {
                            return ScriptResult.Terminated;
                        }
                        this.SetOpState(OpState.ReadFirmwareVersion);
                    }
                    return ScriptResult.NextStep;
                case OpState.DoSelfTest:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    this._timeoutCounter.Start();
                    this._getResponse = false;
                    this._responseLength = 0;
                    // The state is set before transmitting, so reply bytes that arrive straight
                    // away are collected.
                    this.SetOpState(OpState.Wait4DoSelfTestAck);
                    this.TransmitDataCallback(this, InternalModuleComm.GetFanBoarDoSelfTestPacket());
                    return ScriptResult.NextStep;
                case OpState.Wait4DoSelfTestAck:
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_DO_SELF_TEST_ACK_TIMEOUT)
                    {
                        return ScriptResult.NextStep;
                    }
                    if (this._getResponse)
                    {
                        this._doSelfTestTimeoutCnt = 0;
                        // A reply refusing the self test ends the script at once, with no retry.
                        if (InternalModuleComm.IsAllowedToDoSelfTest(this._responsePacket))
                        {
                            this.PostMessageCallback(null, "Fan Board Start To Run Self Test...", true);
                            this.SetOpState(OpState.ReadSelfTestStatus);
                            return ScriptResult.NextStep;
                        }
                        this.PostMessageCallback(null, "Fan Board Not Allow To Run Self Test", true);
                        return ScriptResult.Terminated;
                    }
                    this._doSelfTestTimeoutCnt++;
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout( " + this._doSelfTestTimeoutCnt.ToString() + " )\n", true);
                    if (this._doSelfTestTimeoutCnt >= INTERNAL_COMM_MAX_TIMEOUT_COUNT)
                    {
                        return ScriptResult.Terminated;
                    }
                    this.SetOpState(OpState.DoSelfTest);
                    return ScriptResult.NextStep;
                case OpState.ReadSelfTestStatus:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    this._timeoutCounter.Start();
                    this._getResponse = false;
                    this._responseLength = 0;
                    this.SetOpState(OpState.Wait4ReadSelfTestStatusAck);
                    this.TransmitDataCallback(this, InternalModuleComm.GetFanBoardSelfTestStatusPacket());
                    return ScriptResult.NextStep;
                case OpState.Wait4ReadSelfTestStatusAck:
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_READ_SELF_TEST_STATUS_TIMEOUT)
                    {
                        return ScriptResult.NextStep;
                    }
                    // Counts every elapsed status window, with or without a reply, and is never
                    // reset within a run.
                    this._selfTestTimeoutCnt++;
                    if (this._getResponse)
                    {
                        this._readSelfTestStatusTimeoutCnt = 0;
                        if (InternalModuleComm.IsSelfTestSuccess(this._responsePacket))
                        {
                            this.SetOpState(OpState.SelfTestFinish);
                            this.PostMessageCallback(null, "Fan Board Self Test Pass", true);
                            return ScriptResult.NextStep;
                        }
                        if (InternalModuleComm.IsSelfTestBusy(this._responsePacket))
                        {
                            // 100 windows of at least 100 ms each give a busy board at least 10 s
                            // before it is declared too slow.
                            if (_selfTestTimeoutCnt >= 100)
                            {
                                this.PostMessageCallback(this, "Fan Board Run Self Test Timeout", true);
                                return ScriptResult.Terminated;
                            }

                            this.SetOpState(OpState.ReadSelfTestStatus);
                            return ScriptResult.NextStep;
                        }
                        // A reply that is neither pass nor busy counts as a failure. The raw code
                        // is posted first, then each set bit by name.
                        ushort failItem = InternalModuleComm.ParseSelfTestFailItem(this._responsePacket);
                        this.PostMessageCallback(this, "Fan Board Self Test Fail: 0x" + failItem.ToString("X4"), true);
                        this.ParseFanBoardFailItem(failItem);
                        return ScriptResult.Terminated;
                    }
                    // A missing status reply is retried like the other requests, with its own
                    // limit of 10.
                    this._readSelfTestStatusTimeoutCnt++;
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout( " + this._readSelfTestStatusTimeoutCnt.ToString() + " )\n", true);
                    if (this._readSelfTestStatusTimeoutCnt >= INTERNAL_COMM_MAX_TIMEOUT_COUNT)
                    {
                        return ScriptResult.Terminated;
                    }
                    this.SetOpState(OpState.ReadSelfTestStatus);
                    return ScriptResult.NextStep;
                // _state stays SelfTestFinish, so later calls keep returning Finished.
                case OpState.SelfTestFinish:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    return ScriptResult.Finished;
                case OpState.Finished:
                    return ScriptResult.Finished;
                case OpState.Terminated:
                default:
                    return ScriptResult.Terminated;
            }
        }
        public void Stop()
        {
            this._state = OpState.Terminated;
        }
        /// <summary>
        /// Bytes are kept only while a reply is awaited; anything arriving in other states is
        /// dropped. Each chunk is appended at _responseLength, and if the total would pass 256
        /// bytes CopyTo throws.
        /// </summary>
        private void CheckFanBoardResponse(byte[] responsePacket)
        {
            switch (this._state)
            {
                case OpState.Wait4ReadFirmwareVersionAck:
                    responsePacket.CopyTo(this._responsePacket, this._responseLength);
                    this._responseLength += responsePacket.Length;
                    // The two leading arguments differ per reply kind. Once set, the flag stays
                    // true until the next request clears it.
                    if (InternalModuleComm.IsResponsePacketReady(2, 1, this._responseLength, _responsePacket))
                    {
                        this._getResponse = true;
                    }
                    break;
                case OpState.Wait4DoSelfTestAck:
                    responsePacket.CopyTo(this._responsePacket, this._responseLength);
                    this._responseLength += responsePacket.Length;
                    if (InternalModuleComm.IsResponsePacketReady(2, 146, this._responseLength, _responsePacket))
                    {
                        this._getResponse = true;
                    }
                    break;
                case OpState.Wait4ReadSelfTestStatusAck:
                    responsePacket.CopyTo(this._responsePacket, this._responseLength);
                    this._responseLength += responsePacket.Length;
                    if (InternalModuleComm.IsResponsePacketReady(2, 50, this._responseLength, _responsePacket))
                    {
                        this._getResponse = true;
                    }
                    break;
            }
        }
        /// <summary>
        /// Terminated cannot be left through this method, so only Initialize restarts a stopped or
        /// failed run.
        /// </summary>
        private void SetOpState(OpState state)
        {
            if (this._state != OpState.Terminated)
            {
                this._state = state;
            }
        }
    }
}
