using System;
using System.Threading.Tasks;
using CysaLiaLib.Connection.BIM;

namespace CysaLiaLib.Operation
{
    /// <summary>
    /// Creates a folder or registers an uploaded file on the server; ResInfo is the resource the
    /// server answered with.
    /// </summary>
    class LocalUploadOperation : LocalOperation
    {
        private readonly Func<Task<Resource>> _call;

        public Resource ResInfo { get; private set; }

        public LocalUploadOperation(OperationType type, string path, Func<Task<Resource>> call)
            : base(type, path, null)
        {
            _call = call;
        }

        protected override void Call()
        {
            ResInfo = _call().GetAwaiter().GetResult();
        }
    }
}
