using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MELSAVEL.CSU3.FCT.Controller.Script;

namespace DCMainBoard.Tests
{
    /// <summary>
    /// A tiny scripted board for one step. It polls the step through IScript as Form1 does, and
    /// answers each command the step sends with the board's reply, one line (or frame) per poll.
    /// </summary>
    internal sealed class StepDriver
    {
        private readonly IScript _step;
        private readonly Func<byte[], IEnumerable<byte[]>> _board;
        private readonly Queue<byte[]> _wire = new Queue<byte[]>();
        public readonly List<byte[]> Sent = new List<byte[]>();
        public readonly List<string> Messages = new List<string>();
        public readonly List<int> Progress = new List<int>();

        public StepDriver(IScript step, Func<byte[], IEnumerable<byte[]>> board)
        {
            _step = step;
            _board = board;
            step.TransmitData += (s, data) =>
            {
                Sent.Add((byte[])data.Clone());
                foreach (var reply in _board(data)) _wire.Enqueue(reply);
            };
            step.PostMessage += (s, text, hasNewLine) => Messages.Add(text);
            step.ProgressChanged += (s, percentage) => Progress.Add(percentage);
            step.Initialize();
        }

        /// <summary>
        /// commandsAndReplies holds pairs: the text the step sends, then the board's answer to it.
        /// </summary>
        public StepDriver(IScript step, params string[] commandsAndReplies)
            : this(step, TextBoard(commandsAndReplies))
        {
        }

        public string[] SentText
        {
            get { return Sent.Select(b => Encoding.ASCII.GetString(b)).ToArray(); }
        }

        /// <summary>
        /// Text the board prints on its own, such as boot messages.
        /// </summary>
        public void Say(string text)
        {
            foreach (var line in Lines(text)) _wire.Enqueue(line);
        }

        /// <summary>
        /// Polls until the step leaves NextStep, or until nothing is left to push after limitMs.
        /// </summary>
        public ScriptResult Run(int limitMs = 1000)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                var result = _step.StepOver();
                if (result != ScriptResult.NextStep) return result;
                if (_wire.Count > 0) _step.PushReceivedData(_wire.Dequeue());
                else if (clock.ElapsedMilliseconds > limitMs) return result;
                else Thread.Sleep(1);
            }
        }

        private static Func<byte[], IEnumerable<byte[]>> TextBoard(string[] pairs)
        {
            var replies = new Dictionary<string, string>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) replies[pairs[i]] = pairs[i + 1];
            return data =>
            {
                string reply;
                return replies.TryGetValue(Encoding.ASCII.GetString(data), out reply) ? Lines(reply) : new byte[0][];
            };
        }

        private static IEnumerable<byte[]> Lines(string text)
        {
            return Regex.Split(text, "(?<=\n)").Where(l => l.Length > 0).Select(Encoding.ASCII.GetBytes).ToList();
        }
    }
}
