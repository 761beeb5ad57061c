using System;
using System.IO;
using System.Threading.Tasks;
using CysaLiaLib.Common;
using CysaLiaLib.Connection.BIM;

namespace CysaLiaLib.Operation
{
    /// <summary>
    /// Asks the server for an upload token for the file at Path; the request carries the file's
    /// MD5 and size, so the server can tell whether it already holds these bytes.
    /// </summary>
    class GetUploadTokenOperation : LocalOperation
    {
        private readonly Func<string, long, Task<NOSFileToken>> _call;

        public NOSFileToken TokenInfo { get; private set; }

        public GetUploadTokenOperation(string path, Func<string, long, Task<NOSFileToken>> call)
            : base(OperationType.GetNOSToken, path, null)
        {
            _call = call;
        }

        protected override void Call()
        {
            TokenInfo = _call(UtilityHelper.GetFileMD5(Path), new FileInfo(Path).Length).GetAwaiter().GetResult();
        }
    }
}
