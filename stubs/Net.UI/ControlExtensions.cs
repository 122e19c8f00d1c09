// Stand-in for the Net.UI library (outside code not served here), written from its one caller,
// Form1.
using System;
using System.Windows.Forms;

namespace Net.UI
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs the action on the control's UI thread.
        /// </summary>
        public static void CrossThreadAction(this Control control, Action action)
        {
            if (control.InvokeRequired)
                control.Invoke(action);
            else
                action();
        }
    }
}

namespace Net.UI.Text
{
    // Form1 names this namespace in a using; it uses nothing from it.
    internal static class TextNamespace { }
}
