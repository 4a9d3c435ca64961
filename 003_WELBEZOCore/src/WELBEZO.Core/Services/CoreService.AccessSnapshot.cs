/*
 * Holds the write-access service and the read snapshot that lookups scan.
 */
using WELBEZO.Core.Services.Data;

namespace WELBEZO.Core.Services
{
    public partial class CoreService : ICoreService, IAsyncDisposable
    {
        private DataAccessService Access { get; }
        private DataReadSnapshot Snapshot { get; }
    }
}
