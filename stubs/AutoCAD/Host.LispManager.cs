// Stand-in of AutoCAD's command line while a modeless window (a palette) is open: the host keeps the window's messages
// flowing while it waits for the next typed line, and runs at once what the window sent with SendStringToExecute when
// no command is running, as AutoCAD does.
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>Makes the command line pump window messages while it waits (only for the typed console input).</summary>
        internal static void KeepWindowsAlive()
        {
            if (Input == Console.In) Input = new PumpingReader(Input);
        }

        private sealed class PumpingReader : TextReader
        {
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

            public PumpingReader(TextReader inner)
            {
                var reader = new Thread(() =>
                {
                    string line;
                    while ((line = inner.ReadLine()) != null) _lines.Add(line);
                    _lines.CompleteAdding();
                }) { IsBackground = true };
                reader.Start();
            }

            public override string ReadLine()
            {
                string line;
                while (!_lines.TryTake(out line, 20))
                {
                    if (_lines.IsCompleted) return null;
                    Application.DoEvents();
                    if (RunningCommand != null || Sent.Count == 0) continue;
                    RunSent();
                    Write("Команда: ");
                }
                return line;
            }
        }
    }
}
