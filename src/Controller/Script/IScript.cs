namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public delegate void PostMessageEventHandler(IScript script, string message, bool hasNewLine);

    public delegate void ProgressChangedEventHandler(IScript script, int percentage);

    public delegate void TransmitDataEventHandler(IScript script, byte[] dataArray);

    /// <summary>
    /// What one StepOver call leaves the test station to do: call again, move to the next step,
    /// or end the run.
    /// </summary>
    public enum ScriptResult
    {
        NextStep,
        Finished,
        Terminated,
    }

    /// <summary>
    /// One step of a test procedure, as the test station and its grid run it.
    /// </summary>
    public interface IScript
    {
        event PostMessageEventHandler PostMessage;
        event ProgressChangedEventHandler ProgressChanged;
        event TransmitDataEventHandler TransmitData;

        string Name { get; }
        string Content { get; }
        bool AllowExecute { get; set; }
        string TargetDir { get; set; }

        object[] ToRowValues();
        void Initialize();
        void PushReceivedData(byte[] dataArray);
        ScriptResult StepOver(params object[] param);
        void Stop();
    }
}
