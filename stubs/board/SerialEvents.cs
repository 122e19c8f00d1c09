// Stand-in for Windows' serial event thread, which Mono lacks (it never raises
// SerialPort.DataReceived on Linux): runs DCMainBoard.exe's entry point and, every 10 ms, raises
// DataReceived through Mono's internal SerialPort.OnDataReceived for each open SerialPort held in a
// field of an open form that has bytes waiting. It lives beside DCMainBoard.exe, with a copy of its
// .config (appSettings and the System.Resources.Extensions binding redirect).
using System;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class SerialEvents
{
    static readonly MethodInfo OnDataReceived = typeof(SerialPort).GetMethod("OnDataReceived",
        BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
    static readonly object[] Chars = { Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
        BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null) };
    static int _busy;

    [STAThread]
    static void Main(string[] args)
    {
        var timer = new System.Threading.Timer(Poll, null, 10, 10);
        var entry = typeof(DCMainBoard.Form1).Assembly.EntryPoint;
        entry.Invoke(null, entry.GetParameters().Length == 0 ? null : new object[] { args });
        timer.Dispose();
    }

    static void Poll(object state)
    {
        // A call still running (the program's handler) is not overtaken.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        try
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                foreach (var field in form.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var port = field.GetValue(form) as SerialPort;
                    if (port != null && port.IsOpen && port.BytesToRead > 0)
                    {
                        OnDataReceived.Invoke(port, Chars);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("SerialEvents: " + e);
        }
        finally
        {
            _busy = 0;
        }
    }
}
