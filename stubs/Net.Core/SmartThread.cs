// Stand-in for the Net.Core library's SmartThread (outside code not served here), written from
// its one caller, Form1's main loop.
using System;
using System.ComponentModel;

namespace Net.Core
{
    public delegate void ExceptionThrownEventHandler(string message);

    /// <summary>
    /// Runs DoWorkBefore once, then DoWork again and again until Stop, on a worker thread.
    /// RunWorkerCompleted is raised on the thread that called Start, as a BackgroundWorker does.
    /// </summary>
    public class SmartThread
    {
        public event DoWorkEventHandler DoWorkBefore;
        public event DoWorkEventHandler DoWork;
        public event RunWorkerCompletedEventHandler RunWorkerCompleted;
        public event ExceptionThrownEventHandler ExceptionThrown;

        private BackgroundWorker _worker;
        private volatile bool _isStopping;

        public SmartThread()
        {
            _worker = new BackgroundWorker();
            _worker.DoWork += Worker_DoWork;
            _worker.RunWorkerCompleted += (sender, e) => RunWorkerCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// Returns false while a run is still going.
        /// </summary>
        public bool Start()
        {
            if (_worker.IsBusy) return false;

            _isStopping = false;
            _worker.RunWorkerAsync();
            return true;
        }

        public void Stop()
        {
            _isStopping = true;
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                DoWorkBefore?.Invoke(this, e);
                while (!_isStopping)
                {
                    DoWork?.Invoke(this, e);
                }
            }
            catch (Exception ex)
            {
                ExceptionThrown?.Invoke(ex.Message);
            }
        }
    }
}
