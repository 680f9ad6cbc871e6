// Stand-in for the host's database options: the PostgreSQL connection string the host hands to plug-ins.
namespace BTCPayServer.Abstractions.Models;

public class DatabaseOptions
{
    public string ConnectionString { get; set; } = "";
}
