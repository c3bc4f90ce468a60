namespace Allevik.Platform.Server;

internal sealed partial class BankLiveStore
{
}
