/*
 * Base class for the flashing scripts. It holds the display fields and raises the PostMessage,
 * ProgressChanged and TransmitData events through protected helpers that check for a handler
 * first. It also offers two text helpers for serial data. Subclasses raise the events only through
 * these callbacks, and they use KeepLastLineHint to trim their accumulated receive buffer.
 */
using System;
using System.Linq;
using System.Text;
using MELSAVEL.CSU3.FCT.Model;
using MELSAVEL.CSU3.FCT.Configuration;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class ScriptBase
    {
        #region Events
        public event PostMessageEventHandler PostMessage;
        public event ProgressChangedEventHandler ProgressChanged;
        public event TransmitDataEventHandler TransmitData;
        #endregion
        #region Public Properties
        public bool AllowExecute { get; set; }
        public string Content { get; protected set; }
        public string Name { get; protected set; }
        public string TargetDir { get; set; }
        #endregion
        #region Public Method
        /// <summary>
        /// The row order is Name, Content, AllowExecute, and callers that index the array rely on
        /// that order.
        /// </summary>
        public object[] ToRowValues() 
        {
            return new object[] { Name, Content, AllowExecute };
        }
        #endregion
        #region Protected Method
        /// <summary>
        /// Each callback does nothing when no handler is attached, so a script can run with no
        /// listeners.
        /// </summary>
        protected void PostMessageCallback(IScript script, string message, bool hasNewLine)
        {
            if (PostMessage != null)
            {
                PostMessage(script, message, hasNewLine);
            }
        }
        protected void ChangeProgressCallback(IScript script, int percentage)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(script, percentage);
            }
        }
        protected void TransmitDataCallback(IScript script, byte[] dataArray)
        {
            if (TransmitData != null)
            {
                TransmitData(script, dataArray);
            }
        }
        /// <summary>
        /// Only the first length bytes are read, so length must not exceed dataArray.Length. CR
        /// (0x0D) is dropped and LF (0x0A) becomes Environment.NewLine, so bytes 41 0D 0A 42 give
        /// "A", a newline, then "B".
        /// </summary>
        protected String ConvertByteToAsciiString(byte[] dataArray, int length)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < length; i ++)
            {
                if ((dataArray[i] == 0x0A) || (dataArray[i] == 0x0D))
                {
                    if (dataArray[i] == 0x0A)
                    { 
                        builder.Append(Environment.NewLine); 
                    }   
                }
                else
                {
                    builder.Append(Encoding.ASCII.GetString(new byte[] { dataArray[i] }));
                } 
            }
            return (builder.ToString());
        }
        /// <summary>
        /// Cuts everything up to and including each CR or LF in turn and keeps the text after the
        /// last line break. For "abc\r\n=&gt;", the first pass leaves "\n=&gt;" and the second
        /// leaves "=&gt;". Text that ends in a line break gives an empty string, and text with no
        /// break comes back unchanged.
        /// </summary>
        protected String KeepLastLineHint(String message)
        {
            Boolean exitLoop = false;
            String retString = message;
            while (!exitLoop)
            {
                int index = 0;
                index = retString.IndexOfAny(new char[] {'\r', '\n'});
                if (index >= 0)
                {
                    retString = retString.Substring(index + 1); 
                }
                else
                {
                    exitLoop = true;  
                }
            }
            return retString;
        }
        #endregion
    }
}
