// Stand-in of AutoCAD's Autodesk.AutoCAD.Runtime (acdbmgd / accoremgd): errors, commands, extension applications, RX classes.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        NotApplicable = 3,
        InvalidInput = 5,
        KeyNotFound = 52,
        DuplicateKey = 53,
        WasErased = 57,
        WasOpenForWrite = 79,
        NullObjectId = 82,
        InvalidKey = 84,
        UnknownHandle = 123,
        NotOpenForWrite = 84 + 1000,
        RegappIdNotFound = 145,
        InvalidExtents = 301,
        UserBreak = 1000 + 2,
    }

    public partial class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { }
        public Exception(ErrorStatus status, string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public partial class RXClass
    {
        private static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();
        private RXClass(Type type) { Type = type; }
        internal Type Type { get; }

        internal static RXClass Of(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out var c)) Classes[type] = c = new RXClass(type);
                return c;
            }
        }
    }

    public partial class RXObject : IDisposable
    {
        public static RXClass GetClass(Type type) => RXClass.Of(type);
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Only sets IsDisposed; AutoCAD's Dispose also frees or closes the native object behind
        /// the wrapper.
        /// </summary>
        public void Dispose() { Dispose(true); IsDisposed = true; }
        protected virtual void Dispose(bool disposing) { }
        /// <summary>
        /// A shallow MemberwiseClone: reference fields stay shared with the original, unlike
        /// AutoCAD's native copy.
        /// </summary>
        public virtual object Clone() => MemberwiseClone();
    }
}
