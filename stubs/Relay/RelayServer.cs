// Stand-in for the CylaNia relay server, which is the maker's and can't be had: it listens on
// loopback, does the relay hello (HOST id token / VIEW id), pairs a helper with the waiting host
// and copies bytes both ways. It can't read a session: that is encrypted end to end.
using System.Net;
using System.Net.Sockets;
using CylaNia.Core.Relay;

namespace CylaNia.Relay;

public sealed class RelayServer
{
  private readonly TcpListener _listener;
  private readonly Dictionary<string, string> _owners = new();
  private readonly Dictionary<string, TcpClient> _waiting = new();

  /// Port 0 takes a free one.
  public RelayServer(int port)
  {
    _listener = new TcpListener(IPAddress.Loopback, port);
    _listener.Start();
  }

  public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

  public async Task RunAsync(CancellationToken token = default)
  {
    while (!token.IsCancellationRequested)
      _ = HandleAsync(await _listener.AcceptTcpClientAsync(token));
  }

  private async Task HandleAsync(TcpClient client)
  {
    try
    {
      var stream = client.GetStream();
      var words = (await RelayProtocol.ReadTextAsync(stream, default)).Split(' ');
      if (words is ["HOST", var id, var token] && RelayProtocol.IsValidId(id) && RelayProtocol.IsValidToken(token))
      {
        bool owned;
        lock (_waiting)
        {
          // The first token that registers an ID owns it from then on.
          owned = _owners.TryAdd(id, token) || _owners[id] == token;
          if (owned)
          {
            _waiting.Remove(id, out var stale);
            stale?.Dispose();
            _waiting[id] = client;
          }
        }
        await RelayProtocol.WriteTextAsync(stream, owned ? "OK" : "ERR This ID belongs to another PC.", default);
        if (!owned) client.Dispose();
      }
      else if (words is ["VIEW", var wanted])
      {
        TcpClient? host;
        lock (_waiting)
          _waiting.Remove(wanted, out host);
        // A host that went away shows as readable with nothing to read.
        if (host is null || host.Client.Poll(0, SelectMode.SelectRead) && host.Available == 0)
        {
          host?.Dispose();
          await RelayProtocol.WriteTextAsync(stream, "ERR Your friend's PC is not online. Check the ID, and that CylaNia is open there.", default);
          client.Dispose();
          return;
        }
        using (host)
        using (client)
        {
          var other = host.GetStream();
          await RelayProtocol.WriteTextAsync(other, "PAIR", default);
          await RelayProtocol.WriteTextAsync(stream, "OK", default);
          await Task.WhenAny(stream.CopyToAsync(other), other.CopyToAsync(stream));
        }
      }
      else
        client.Dispose();
    }
    catch (Exception)
    {
      client.Dispose();
    }
  }
}
