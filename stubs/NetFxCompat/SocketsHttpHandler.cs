// Stand-in for .NET's SocketsHttpHandler on net48: an HttpClientHandler that carries ConnectTimeout.
// .NET Framework can't bound the TCP connect apart from the whole request, so the HttpClient's own
// Timeout is what limits a connection that never opens.
namespace System.Net.Http;

public class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; } = Threading.Timeout.InfiniteTimeSpan;
}
