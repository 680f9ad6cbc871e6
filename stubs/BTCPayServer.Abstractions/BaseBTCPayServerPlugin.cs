// Stand-in for the host's plug-in contract: the host finds the subclass in a plug-in assembly and
// hands it the service collection.
using Microsoft.Extensions.DependencyInjection;

namespace BTCPayServer.Abstractions.Models;

public abstract class BaseBTCPayServerPlugin
{
    public abstract void Execute(IServiceCollection services);
}
