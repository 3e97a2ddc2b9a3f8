// Stand-in of AutoCAD's Autodesk.AutoCAD.ApplicationServices (+ .Core) (acmgd / accoremgd): the application,
// its one open document with database and editor, document locks, system variables and modal dialogs.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using StandIn;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public partial class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed partial class DocumentLock : IDisposable
    {
        /// <summary>
        /// Disposing does nothing in this stub; in AutoCAD it releases the document lock.
        /// </summary>
        public void Dispose() { }
    }

    public sealed partial class Document
    {
        internal Document()
        {
            Database = new Database();
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>
        /// No lock is taken here, unlike AutoCAD, where the document stays locked until the
        /// returned object is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues the text for the command line; it runs when the current command has ended.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Host.Send(command);
    }

    public sealed partial class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> _documents = new List<Document>();
        public Document MdiActiveDocument { get; internal set; }
        public int Count => _documents.Count;

        internal Document Open()
        {
            var doc = new Document();
            _documents.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }

        public IEnumerator<Document> GetEnumerator() => _documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        /// <summary>Shows the form through the host's handler (a real modal window, or a test's answer).</summary>
        public static DialogResult ShowModalDialog(Form form) => Host.ShowModal(form);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["COLORTHEME"] = (short)0,
            ["CMDECHO"] = (short)1,
            ["FILEDIA"] = (short)1,
            ["DWGPREFIX"] = "",
            ["DWGNAME"] = "Drawing1.dwg",
            ["PICKFIRST"] = (short)1,
        };

        internal static readonly DocumentCollection Documents = new DocumentCollection();

        public static DocumentCollection DocumentManager => Documents;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name) =>
            Variables.TryGetValue(name, out var v) ? v : throw new AcException(Runtime.ErrorStatus.InvalidInput, "Нет системной переменной " + name);

        public static void SetSystemVariable(string name, object value)
        {
            if (!Variables.ContainsKey(name)) throw new AcException(Runtime.ErrorStatus.InvalidInput, "Нет системной переменной " + name);
            Variables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant()));
        }
    }
}
