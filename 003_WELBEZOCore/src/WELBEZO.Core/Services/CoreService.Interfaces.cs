namespace WELBEZO.Core.Services;

public partial class CoreService : ICoreService, IAsyncDisposable
{
}
