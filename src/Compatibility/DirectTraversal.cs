/*
 * Attempts a direct TCP path between a viewer and a host. The viewer asks the traversal service or
 * the directory for the host's candidate, verifies its certificate under root, connects and
 * completes a ViewerHandshake. On failure it returns null so the caller can use a relay. The host
 * advertises an invitation and waits for an inbound connection; on WAN it also connects outward
 * from the same local endpoint, and the first to finish wins. One-shot timers and lock-guarded
 * flags cap each stage and dispose channels still in flight when a deadline passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeLin.Compatibility;

public static class DirectTraversal {
  /// <summary>
  /// Matches the RFC 1918 private IPv4 ranges 10/8, 172.16/12 and 192.168/16; any address not 4
  /// bytes long is rejected.
  /// </summary>
  static bool PrivateV4(byte[] ip) {
    return ip.Length == 4 &&
      (ip[0] == 10 || (ip[0] == 172 && ip[1] >= 16 && ip[1] <= 31) ||
       (ip[0] == 192 && ip[1] == 168));
  }
  /// <summary>
  /// True only when both addresses are private IPv4, the mask is a contiguous IPv4 mask and both
  /// addresses share the masked network; a null argument gives false.
  /// </summary>
  public static bool CanAdvertiseLan(IPAddress remote, IPAddress local,
      IPAddress mask) {
    if (remote == null || local == null || mask == null) return false;
    byte[] r = remote.GetAddressBytes();
    byte[] l = local.GetAddressBytes();
    byte[] m = mask.GetAddressBytes();
    if (!PrivateV4(r) || !PrivateV4(l) || m.Length != 4) return false;
    uint bits = 0;
    foreach (byte i in m) bits = (bits << 8) | i;
    uint host = ~bits;
    // A LAN path is only legitimate for a contiguous non-empty private subnet.
    if (bits == 0 || (host & (host + 1)) != 0) return false;
    for (int i = 0; i < 4; i++) if ((r[i] & m[i]) != (l[i] & m[i])) return false;
    return true;
  }
  /// <summary>
  /// Finds an up adapter that owns the local address and tests with that adapter's IPv4 mask; an
  /// enumeration error yields false.
  /// </summary>
  static bool LocalCandidateHint(IPAddress remote, IPAddress local) {
    try {
      // Treat only the narrow same-private-subnet case as a local candidate.
      foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        if (adapter.OperationalStatus == OperationalStatus.Up)
          foreach (UnicastIPAddressInformation address in adapter.GetIPProperties()
              .UnicastAddresses)
            if (address.Address.Equals(local) &&
                CanAdvertiseLan(remote, local, address.IPv4Mask)) return true;
    } catch (NetworkInformationException) { }
    return false;
  }
  /// <summary>
  /// A null stopwatch gives a fixed 4200 ms per stage; otherwise this is what remains of a 9000 ms
  /// overall budget, floored at zero, so 6500 ms elapsed leaves 2500.
  /// </summary>
  static int Remaining(Stopwatch total) {
    return total == null ? 4200 : Math.Max(0, 9000 - (int)total.ElapsedMilliseconds);
  }
  /// <summary>
  /// Tries the traversal service first, then the directory. The retry happens only if the first try
  /// gave no connection and no relay offer, and identity proof is not required.
  /// </summary>
  public static DirectConnection TryViewer(string id, RouteTable routes, byte[] root,
      byte[] expectedKey, Action<TlsChannel> opening,
      Action<RelayTicket> relayOffer = null) {
    if (WindowsProxy.OnlyHttps(routes.Directory)) return null;
    if (routes.Traversal == null) return null;
    Stopwatch total = routes.Directory.RequireIdentityProof ? null : Stopwatch.StartNew();
    bool offered = false;
    Action<RelayTicket> bounded = ticket => {
      offered = true;
      relayOffer?.Invoke(ticket);
    };
    DirectConnection connection = TryViewerRoute(id, routes, root, expectedKey,
      opening, bounded, false, total);
    if (connection != null || offered || routes.Directory.RequireIdentityProof)
      return connection;
    return TryViewerRoute(id, routes, root, expectedKey, opening, bounded, true,
      total);
  }

  /// <summary>
  /// One lookup-and-connect attempt. Network, timeout and expiry-caused failures return null;
  /// identity and format errors such as CryptographicException or InvalidDataException reach the
  /// caller.
  /// </summary>
  static DirectConnection TryViewerRoute(string id, RouteTable routes, byte[] root,
      byte[] expectedKey, Action<TlsChannel> opening, Action<RelayTicket> relayOffer,
      bool directory, Stopwatch total) {
    int lookupLimit = directory ? Remaining(total) : Math.Min(4200, Remaining(total));
    if (lookupLimit < 100) return null;
    TraversalRoute traversal = routes.Traversal;
    TlsChannel query = null, peer = null;
    // All channel publication and expiry happen under the same lease; `completed`
    // closes only once the authenticated peer is ready to become the direct
    // transport.
    object lease = new object();
    bool expired = false, completed = false;
    // Publishes each opened channel under the lease so expire can close it; once expiry has fired,
    // a new channel is disposed and the open fails with a timeout.
    Action<TlsChannel> bounded = channel => {
      lock (lease) {
        if (expired) { channel.Dispose(); throw new TimeoutException("Direct lookup deadline"); }
        query = channel;
      }
      opening?.Invoke(channel);
    };
    Action<TlsChannel> boundedPeer = channel => {
      lock (lease) {
        if (expired) { channel.Dispose(); throw new TimeoutException("Direct peer deadline"); }
        peer = channel;
      }
      opening?.Invoke(channel);
    };
    // Fired by either timer; after completion it does nothing, otherwise it marks expiry and
    // disposes both channels outside the lock.
    Action expire = () => {
      TlsChannel q, prospective;
      lock (lease) {
        if (completed) return;
        expired = true;
        q = query; prospective = peer;
      }
      q?.Dispose();
      prospective?.Dispose();
    };
    using (Timer bound = new Timer(_ => expire(), null, lookupLimit, Timeout.Infinite))
      try {
        query = directory ? TlsChannel.Open(routes.Directory, 1400, bounded) :
          TlsChannel.OpenTcp(traversal.Host, traversal.Port, 1400, bounded, null);
        if (directory) {
          // Directory reads get their own timeout of at most 8000 ms within the budget.
          int remaining = Math.Min(8000, Remaining(total));
          if (remaining < 100) throw new TimeoutException("Direct lookup deadline");
          query.Timeout(remaining);
        }
        query.Send(new Wire.Writer().Message(8, new Wire.Writer()
          .Text(1, id).Number(2, 1).Text(3, Convert.ToBase64String(root))
          .Text(6, "1.5.0")).ToArray());
        Wire.Reader result = query.Application(root, 1 << 16);
        // Field 19 carries another identity: its UUID and certificate are checked, a RelayTicket
        // goes to relayOffer, and null is returned, which stops TryViewer from retrying. A
        // non-empty field 6 returns null with no offer.
        if (result.Has(19)) {
          result.Unique(19, 2);
          Wire.Reader rejection = result.Child(19);
          if (rejection.Bytes(6).Length != 0) return null;
          foreach (int field in new[] { 2, 3, 5 }) rejection.Unique(field, 2);
          string rejectedUuid = rejection.Text(2);
          string rejectedFingerprint = rejection.Text(3);
          byte[] rejectedCertificate = rejection.Bytes(5);
          DirectoryClient.ValidateUuid(rejectedUuid);
          IdentityMessage.VerifyCertificate(id, rejectedCertificate, root);
          RelayTicket offered = new RelayTicket(id, rejectedUuid,
            rejectedFingerprint, routes.Relay(rejectedFingerprint),
            rejectedCertificate);
          relayOffer?.Invoke(offered);
          return null;
        }
        if (!result.Has(11)) return null;
        result.Unique(11, 2);
        Wire.Reader candidate = result.Child(11);
        if (candidate.Bytes(1).Length == 0) return null;
        candidate.Unique(1, 2); candidate.Unique(2, 2);
        byte[] pkcs10 = candidate.Bytes(2);
        // When a key was pinned earlier, a different verified key throws instead of returning
        // null.
        byte[] peerKey = IdentityMessage.VerifyCertificate(id, pkcs10, root);
        if (expectedKey != null && !Crypto.Equal(peerKey, expectedKey))
          throw new System.Security.Cryptography.CryptographicException(
            "Linked peer identity changed");
        candidate.Unique(4, 2);
        routes.Relay(candidate.Text(4));
        // Field 5 must be 0 to 2; the value 2 ends the attempt with null.
        if (candidate.Has(5)) {
          candidate.Unique(5, 0);
          if (candidate.Number(5) > 2) throw new InvalidDataException("Response NAT type");
          if (candidate.Number(5) == 2) return null;
        }
        IPEndPoint external;
        try { external = RendezvousAddress.Decode(candidate.Bytes(1),
          traversal.Laboratory); } catch (InvalidDataException) { return null; }
        // On the traversal route the peer connection is given the query's local endpoint; the
        // directory route gives none.
        IPEndPoint local = directory ? null : query.LocalEndpoint;
        // The peer stage has its own timer of at most 4200 ms within the budget, and the connect
        // itself is capped at 1800 ms.
        int peerLimit = Math.Min(4200, Remaining(total));
        if (peerLimit < 100) throw new TimeoutException("Direct peer deadline");
        using (Timer peerBound = new Timer(_ => expire(), null, peerLimit,
            Timeout.Infinite)) {
          peer = TlsChannel.OpenTcp(external.Address.ToString(), external.Port,
            Math.Min(1800, peerLimit), boundedPeer, local);
          peer.Timeout(peerLimit);
          using (ViewerHandshake peerHandshake = new ViewerHandshake(id, pkcs10, root)) {
            // The host speaks first; Accept turns its message into records and the reply ok, and
            // those records are disposed if sending or switching to encryption fails.
            byte[] open = peer.Receive(1 << 16);
            Records opened = peerHandshake.Accept(open, out byte[] ok);
            try { peer.Send(ok); peer.Encrypt(opened); }
            catch { opened.Dispose(); throw; }
          }
          DirectConnection connection = new DirectConnection(peer, pkcs10,
            external.Address.ToString());
          // Final check under the lease: if expiry won the race the attempt times out. Otherwise
          // peer is cleared so the finally block leaves the returned transport open.
          lock (lease) {
            if (expired) throw new TimeoutException("Direct exchange deadline");
            completed = true;
            // Ownership moves to the direct session. An expiry that observes
            // this completed flag is a harmless stale timer, not relay fallback.
            peer = null;
          }
          return connection;
        }
      } catch (IOException) { return null; } catch (SocketException) { return null; } catch (TimeoutException) { return null; }
      catch (ObjectDisposedException) {
        lock (lease) {
          // These errors count as deadline effects only when expiry fired or a channel is closed;
          // otherwise they are rethrown. The InvalidOperationException case below consults only
          // the peer.
          if (!expired && (query == null || !query.IsClosed) && (peer == null || !peer.IsClosed)) throw;
        }
        return null;
      } catch (NullReferenceException) {
        lock (lease) {
          if (!expired && (query == null || !query.IsClosed) && (peer == null || !peer.IsClosed)) throw;
        }
        return null;
      } catch (InvalidOperationException) {
        lock (lease) { if (!expired && (peer == null || !peer.IsClosed)) throw; }
        return null;
      } finally { query?.Dispose(); peer?.Dispose(); }
  }

  /// <summary>
  /// Host side of an invitation. It returns the first channel to arrive and throws on failure
  /// instead of returning null.
  /// </summary>
  internal static TlsChannel AcceptHost(DeviceIdentity identity,
      RouteTable routes, byte[] address, bool local, string relay,
      Action<TlsChannel> opening) {
    TraversalRoute traversal = routes.Traversal;
    if (traversal == null) throw new IOException("Direct route disabled");
    // A LAN-only grant without identity proof never starts with WAN traffic.
    if (local && !routes.Registration.RequireIdentityProof)
      return AcceptLocalHost(identity, routes, address, relay, opening);
    IPEndPoint remote = RendezvousAddress.Decode(address, traversal.Laboratory);
    TcpListener listener = null;
    TlsChannel directory = null, punch = null, won = null;
    Stopwatch timer = Stopwatch.StartNew();
    object gate = new();
    bool finished = false;
    try {
      directory = TlsChannel.OpenTcp(traversal.Host, traversal.Port, 1400,
        opening, null);
      IPEndPoint endpoint = directory.LocalEndpoint;
      // A WAN grant is upgraded to local when the viewer is on the same private subnet as the
      // directory connection's local address.
      local = local || LocalCandidateHint(remote.Address, endpoint.Address);
      // A small accept-only backlog for both local and WAN invitations.
      listener = new TcpListener(endpoint);
      listener.Server.ExclusiveAddressUse = false;
      listener.Server.SetSocketOption(SocketOptionLevel.Socket,
        SocketOptionName.ReuseAddress, true);
      listener.Start(2);
      // Local adverts are message 13 with the identity in field 4 and the endpoint in field 2. WAN
      // adverts are message 10 with the identity in field 2 and 1 in field 4; when proof is
      // required they also carry the endpoint in field 64.
      Wire.Writer advert = new Wire.Writer().Bytes(1, address)
        .Text(local ? 4 : 2, identity.Id).Text(3, relay).Text(5, "1.5.0");
      if (local) advert.Bytes(2, RendezvousAddress.Encode(endpoint));
      else advert.Number(4, 1);
      if (!local && routes.Registration.RequireIdentityProof)
        advert.Bytes(64, RendezvousAddress.Encode(endpoint));
      directory.Send(new Wire.Writer().Message(local ? 13 : 10, advert).ToArray());
      // A directory that requires proof challenges the host before the route is used.
      if (routes.Registration.RequireIdentityProof)
        EndpointProof.Respond(directory, new Wire.Reader(directory.Receive(4096)),
          identity, "direct-host:" + Convert.ToBase64String(address));
      IAsyncResult am = listener.BeginAcceptTcpClient(null, null);
      Task<TlsChannel> wanPunch = null;
      if (!local) {
        // The punch targets the viewer from the listener's endpoint within 2400 ms; if the host
        // has already finished, its callback disposes the channel.
        wanPunch = Task.Run(() => TlsChannel.OpenTcp(remote.Address.ToString(),
          remote.Port, 2400, channel => {
            opening?.Invoke(channel);
            lock (gate) {
              if (finished) { channel.Dispose(); throw new OperationCanceledException(); }
              punch = channel;
            }
          }, endpoint));
        wanPunch.ContinueWith(t => { var _ = t.Exception; },
          TaskContinuationOptions.OnlyOnFaulted);
      }
      using (am.AsyncWaitHandle) {
        int grace = Math.Max(0, 4200 - (int)timer.ElapsedMilliseconds);
        if (wanPunch != null) {
          int index = WaitHandle.WaitAny(new WaitHandle[] { am.AsyncWaitHandle,
            ((IAsyncResult)wanPunch).AsyncWaitHandle}, grace);
          // The punch wins only if it succeeded before any inbound connection completed; a faulted
          // punch falls through to the accept wait. Both waits share 4200 ms from the start.
          if (index == 1 && wanPunch.Status == TaskStatus.RanToCompletion &&
              !am.IsCompleted) {
            won = wanPunch.Result;
            return won;
          }
          grace = Math.Max(0, 4200 - (int)timer.ElapsedMilliseconds);
        }
        if (!am.AsyncWaitHandle.WaitOne(grace))
          throw new TimeoutException("Direct invitation expired");
        won = TlsChannel.AcceptTcp(listener.EndAcceptTcpClient(am), opening);
        return won;
      }
    } finally {
      // A punched channel opened but not returned is disposed here, and setting finished makes a
      // later one dispose itself.
      lock (gate) { finished = true; if (punch != null && !ReferenceEquals(punch, won)) punch.Dispose(); }
      listener?.Stop(); directory?.Dispose();
    }
  }

  /// <summary>
  /// Registers through the directory route, listens on an OS-chosen port at the directory
  /// connection's local address and advertises that endpoint.
  /// </summary>
  static TlsChannel AcceptLocalHost(DeviceIdentity identity,
      RouteTable routes, byte[] address, string relay, Action<TlsChannel> opening) {
    // Validate the invitation address before registering the relay candidate.
    _ = RendezvousAddress.Decode(address, routes.Traversal.Laboratory);
    routes.Relay(relay);
    TcpListener listener = null;
    TlsChannel directory = null;
    // Connection setup could otherwise hang before the invitation is sent.
    object setupLease = new(); bool setupExpired = false, setupCompleted = false;
    // The 8000 ms setup timer can dispose a published channel; a channel opened after it fires is
    // disposed and setup throws.
    Action<TlsChannel> lease = channel => {
      lock (setupLease) {
        if (setupExpired) { channel.Dispose(); throw new TimeoutException("Local setup deadline"); }
        directory = channel;
      }
      opening?.Invoke(channel);
    };
    try {
      using (new Timer(_ => {
        TlsChannel connecting;
        lock (setupLease) {
          if (setupCompleted) return;
          setupExpired = true; connecting = directory;
        }
        connecting?.Dispose();
      }, null, 8000, Timeout.Infinite)) {
        directory = TlsChannel.Open(routes.Directory, 1400, lease);
        listener = new TcpListener(directory.LocalEndpoint.Address, 0);
        listener.Start(2);
        lock (setupLease) { if (setupExpired) throw new TimeoutException("Local setup deadline"); setupCompleted = true; }
      }
      // Expiry closes both the directory channel and the listener.
      Stopwatch grace = Stopwatch.StartNew();
      using (new Timer(_ => {
        directory?.Dispose(); listener?.Stop();
      }, null, 4200, Timeout.Infinite)) {
        IPEndPoint suppliedLocal = (IPEndPoint)listener.LocalEndpoint;
        directory.Send(new Wire.Writer().Message(13, new Wire.Writer().Bytes(1, address)
          .Bytes(2, RendezvousAddress.Encode(suppliedLocal)).Text(3, relay)
          .Text(4, identity.Id).Text(5, "1.5.0")).ToArray());
        IAsyncResult acceptance = listener.BeginAcceptTcpClient(null, null);
        using (acceptance.AsyncWaitHandle) {
          int limit;
          // Polls every 100 ms so that closing the directory, for example by the 4200 ms timer
          // that also stops the listener, ends the wait.
          do {
            if (directory.IsClosed) throw new OperationCanceledException("Local invitation cancelled");
            limit = Math.Max(0, 4200 - (int)grace.ElapsedMilliseconds);
            if (limit == 0) throw new TimeoutException("Local invitation expired");
          } while (!acceptance.AsyncWaitHandle.WaitOne(Math.Min(100, limit)));
          return TlsChannel.AcceptTcp(listener.EndAcceptTcpClient(acceptance), opening);
        }
      }
    } finally { listener?.Stop(); directory?.Dispose(); }
  }
}
