/*
 * Keeps a device registered with a registrar over a long-lived TLS channel on a background thread,
 * reconnecting after failures with growing delays. Each connection can first obtain an ID, then
 * sends the registration and answers an identity proof when the route requires one. After that, a
 * timer sends heartbeats while the thread reads server messages. These messages can ask for
 * re-registration or carry relay candidates, which are either answered through the directory or
 * passed to the Invitation event. Open channels are recorded under a lock, so Dispose can close
 * them and end blocking reads.
 */
using System.Threading;
using static SoldeLin.Compatibility.Wire;

namespace SoldeLin.Compatibility;

/// <summary>Persistent registrar/candidate connection with bounded reconnects.</summary>
public sealed class HostRegistration : IDisposable
{
    readonly DeviceIdentity identity;
    readonly RouteTable routes;
    readonly byte[] root;
    readonly int heartbeatMs;
    /// <summary>
    /// Set only by Dispose. Every loop and channel-open callback checks it, and it cuts the
    /// back-off wait short.
    /// </summary>
    readonly ManualResetEvent stopped = new(false);
    readonly object gate = new();
    readonly string registrationId;
    /// <summary>
    /// Written only under gate, so Dispose can close whichever channel is open.
    /// </summary>
    TlsChannel current;
    TlsChannel invitationReply;
    Thread worker;
    /// <summary>
    /// Switched with Interlocked, so Start succeeds once and the body of Dispose runs once.
    /// </summary>
    int started, disposed;

    public event Action<RegistrationState> StateChanged;
    /// <summary>Raised with the ID assigned by the registrar.</summary>
    public event Action<string> IdentityIssued;
    public event Action<RelayInvitation> Invitation;

    public HostRegistration(DeviceIdentity identity, RouteTable routes, byte[] registrarPublic,
        int heartbeatMs = 10000, string registrationId = null)
    {
        if (identity == null || routes == null || registrarPublic == null ||
            registrarPublic.Length != 32 || heartbeatMs < 100 ||
            heartbeatMs > 10000)
        {
            throw new ArgumentException("Registration settings");
        }
        // A fixed registration ID must pass ValidId and, when the route requires identity proof,
        // must equal the device ID.
        if (registrationId != null && (!IdentityMessage.ValidId(registrationId) ||
            (routes.Registration.RequireIdentityProof && registrationId != identity.Id)))
        {
            throw new ArgumentException("Registration identity");
        }
        this.identity = identity;
        this.routes = routes;
        root = (byte[])registrarPublic.Clone();
        this.heartbeatMs = heartbeatMs;
        this.registrationId = registrationId;
    }

    void State(RegistrationState state)
    {
        // Handler exceptions are swallowed, so a subscriber cannot break the connection loop.
        Action<RegistrationState> changed = StateChanged;
        if (changed != null)
        {
            try { changed(state); } catch { }
        }
    }

    public void Start()
    {
        if (Interlocked.CompareExchange(ref started, 1, 0) != 0 || Volatile.Read(ref disposed) != 0)
        {
            throw new InvalidOperationException("Registration lifecycle");
        }
        worker = new Thread(Run) { IsBackground = true, Name = "SoldeLin registration" };
        worker.Start();
    }

    /// <summary>
    /// Passed to TlsChannel.Open. If Dispose already ran, the new channel is closed and the open is
    /// cancelled instead of staying open unseen by Dispose.
    /// </summary>
    void Track(TlsChannel channel)
    {
        lock (gate)
        {
            if (stopped.WaitOne(0)) { channel.Dispose(); throw new OperationCanceledException(); }
            current = channel;
        }
    }

    byte[] Register()
    {
        return new Writer().Message(15, new Writer().Text(1, registrationId ?? identity.Id)
            .Bytes(2, identity.Uuid).Bytes(3, identity.PublicKey)).ToArray();
    }

    byte[] Heartbeat()
    {
        return new Writer().Message(6, new Writer().Text(1, registrationId ?? identity.Id)).ToArray();
    }

    /// <summary>
    /// Sends the UUID and public key and receives a 32-byte challenge. It then signs a context
    /// built from the challenge, UUID and key, and reads either a refusal in field 2 or an assigned
    /// ID in field 1.
    /// </summary>
    void IssueId(TlsChannel channel)
    {
        byte[] uuid = identity.Uuid, publicKey = identity.PublicKey;
        channel.Send(new Writer().Message(64, new Writer()
            .Bytes(1, uuid).Bytes(2, publicKey)).ToArray());
        Reader challengeEnvelope = channel.Application(root, 65536);
        challengeEnvelope.Unique(65, 2);
        Reader challengeBody = challengeEnvelope.Child(65);
        challengeBody.Unique(1, 2);
        byte[] challenge = challengeBody.Bytes(1);
        if (challenge.Length != 32) throw new InvalidDataException("ID challenge length");
        string context = "soldelin-id-issue-v1:" + Convert.ToBase64String(
            Crypto.Join(challenge, uuid, publicKey));
        channel.Send(new Writer().Bytes(66, identity.SignProof(context)).ToArray());

        Reader outcomeEnvelope = channel.Application(root, 65536);
        outcomeEnvelope.Unique(67, 2);
        Reader outcome = outcomeEnvelope.Child(67);
        if (outcome.Has(2))
        {
            throw new IOException("ID allocation unavailable");
        }
        outcome.Unique(1, 2);
        string assigned = outcome.Text(1);
        // An assigned ID must have exactly seven characters, must not start with '0' and must pass
        // ValidId.
        if (assigned.Length != 7 || assigned[0] == '0' ||
            !IdentityMessage.ValidId(assigned))
        {
            throw new InvalidDataException("Invalid assigned ID");
        }
        identity.ApplyPlan(assigned, assigned);
        // An exception from this handler is not caught here, so it fails the connection attempt
        // and Run reconnects.
        Action<string> issued = IdentityIssued;
        if (issued != null) issued(assigned);
    }

    void Run()
    {
        int attempt = 0;
        try
        {
            while (!stopped.WaitOne(0))
            {
                // Only the first pass reports Connecting, because every later pass follows a
                // caught exception that raised attempt to at least one.
                State(attempt == 0 ? RegistrationState.Connecting : RegistrationState.Reconnecting);
                try
                {
                    using (TlsChannel channel = TlsChannel.Open(routes.Registration, 8000, Track))
                    {
                        channel.Timeout(30000);
                        // An empty ID means none has been issued yet, so the issuing exchange runs
                        // on this channel before registering.
                        if (identity.Id.Length == 0) IssueId(channel);
                        channel.Send(Register());
                        Reader registered = channel.Application(root, 65536);
                        // With proof required, the first reply is the proof request handled by
                        // EndpointProof, and the result is read after it.
                        if (routes.Registration.RequireIdentityProof)
                        {
                            EndpointProof.Respond(channel, registered, identity,
                                "registration");
                            registered = channel.Application(root, 65536);
                        }
                        registered.Unique(16, 2);
                        Reader result = registered.Child(16);
                        if (result.Has(1)) result.Unique(1, 0);
                        // A non-zero result is final: the thread reports Rejected and exits
                        // without retrying, and the outer finally then reports Stopped.
                        if (result.Number(1) != 0)
                        {
                            State(RegistrationState.Rejected);
                            return;
                        }
                        channel.Send(Heartbeat());
                        State(RegistrationState.Ready);
                        attempt = 0;
                        using (new Timer(delegate
                        {
                            // A failed timer send closes the channel, which makes the blocking
                            // read below throw and starts the reconnect path.
                            try { if (!stopped.WaitOne(0)) channel.Send(Heartbeat()); }
                            catch { channel.Dispose(); }
                        }, null, heartbeatMs, heartbeatMs))
                        {
                            while (!stopped.WaitOne(0))
                            {
                                Reader message = channel.Application(root, 65536);
                                // A field 7 message with a non-zero field 2 causes the
                                // registration to be sent again on the same channel.
                                if (message.Has(7) && message.Child(7).Number(2) != 0)
                                {
                                    channel.Send(Register());
                                }
                                try
                                {
                                    // Malformed candidates are dropped without closing the
                                    // connection. Any other exception, including one from an
                                    // Invitation handler, leaves the loop and leads to a
                                    // reconnect.
                                    if (message.Has(18)) Candidate(message, 18, false);
                                    else if (message.Has(9)) Candidate(message, 9, true);
                                    else if (message.Has(12)) Candidate(message, 12, true);
                                }
                                catch (InvalidDataException) { }
                                catch (ArgumentException) { }
                            }
                        }
                    }
                }
                catch (Exception) { if (stopped.WaitOne(0)) return; attempt = Math.Min(attempt + 1, 5); }
                finally { lock (gate) current = null; }
                // After a failure, attempt is between 1 and 5, so the waits are 500, 1000, 2000,
                // 4000 and 8000 ms, and the 10000 cap is never reached. Waiting on stopped lets
                // Dispose end the wait early.
                if (!stopped.WaitOne(0))
                {
                    State(RegistrationState.Reconnecting);
                    int delay = Math.Min(10000,
                        250 * (1 << attempt));
                    stopped.WaitOne(delay);
                }
            }
        }
        finally { State(RegistrationState.Stopped); }
    }

    /// <summary>
    /// Initiating records (fields 9 and 12) keep the relay ID in field 2 and the address in field
    /// 1. Field 18 records use fields 4 and 3 and carry the peer UUID in field 2.
    /// </summary>
    void Candidate(Reader envelope, int field, bool initiate)
    {
        envelope.Unique(field, 2);
        Reader body = envelope.Child(field);
        int requestToken = initiate ? 2 : 4, candidate = initiate ? 1 : 3;
        int initiator = 64;
        body.Unique(requestToken, 2);
        body.Unique(candidate, 2);
        string relayId = body.Text(requestToken);
        TlsRoute relay = routes.Relay(relayId);
        byte[] encoded = body.Bytes(candidate);
        if (encoded.Length < 1 || encoded.Length > 128)
        {
            throw new InvalidDataException("Candidate address limit");
        }
        // Initiating records get a random UUID, which is replaced from field 64 when proof is
        // required.
        string peerUuid = Guid.NewGuid().ToString();
        if (!initiate)
        {
            body.Unique(2, 2);
            peerUuid = body.Text(2);
        }
        DirectoryClient.ValidateUuid(peerUuid);
        // Only field 9 records check field 3, which must be 0 to 2; the value 2 rules out direct
        // traversal.
        if (field == 9 && body.Has(3))
        {
            body.Unique(3, 0);
            if (body.Number(3) > 2) throw new InvalidDataException("Candidate NAT type");
        }
        // For field 12, short-circuit evaluation skips field 3, so such records traverse directly
        // whenever a traversal route exists.
        bool directTraversal = initiate && routes.Traversal != null &&
            (field == 12 || body.Number(3) != 2);
        if (directTraversal)
        {
            // Decoding only validates the address, and its result is discarded. A bad address
            // throws before any reply is sent.
            RendezvousAddress.Decode(encoded, routes.Traversal.Laboratory);
        }
        if (directTraversal && routes.Registration.RequireIdentityProof)
        {
            body.Unique(initiator, 2);
            peerUuid = body.Text(initiator);
            DirectoryClient.ValidateUuid(peerUuid);
        }
        // Without proof, and when OnlyHttps holds for the directory route, the reply goes through
        // a directory channel and no Invitation is raised. Network and TLS failures of that reply
        // are ignored.
        if (directTraversal && !routes.Registration.RequireIdentityProof &&
            WindowsProxy.OnlyHttps(routes.Directory))
        {
            try
            {
                using (TlsChannel reply = TlsChannel.Open(routes.Directory, 8000, delegate(TlsChannel channel)
                {
                    lock (gate)
                    {
                        if (stopped.WaitOne(0)) { channel.Dispose(); throw new OperationCanceledException(); }
                        invitationReply = channel;
                    }
                }))
                {
                    reply.Send(new Writer().Message(10, new Writer().Bytes(1, encoded)
                        .Text(2, registrationId ?? identity.Id).Text(3, relayId)
                        .Number(4, 2UL)
                        .Text(5, "1.5.0")).ToArray());
                }
            }
            catch (IOException) { }
            catch (System.Net.Sockets.SocketException) { }
            catch (TimeoutException) { }
            catch (System.Security.Authentication.AuthenticationException) { }
            finally { lock (gate) invitationReply = null; }
            return;
        }
        Action<RelayInvitation> callback = Invitation;
        if (callback != null)
        {
            // The handler gets a copy of the encoded bytes, so later changes to it cannot touch
            // the parsed message.
            callback(new RelayInvitation(peerUuid, relayId, relay, (byte[])encoded.Clone(),
                initiate, directTraversal, field == 12));
        }
    }

    public void Dispose()
    {
        // Setting stopped before taking gate means a channel still opening is closed by its open
        // callback instead of being left open.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stopped.Set();
        lock (gate) { if (current != null) current.Dispose(); if (invitationReply != null) invitationReply.Dispose(); }
    }

    public void ReportSession(string session, bool authorized)
    {
        // Without identity proof this returns at once. Otherwise the report is sent only while a
        // registrar channel is open, and a failed send closes that channel so Run reconnects.
        if (!routes.Registration.RequireIdentityProof) return;
        DirectoryClient.ValidateUuid(session);
        lock (gate)
        {
            if (current != null && !stopped.WaitOne(0))
            {
                try
                {
                    current.Send(new Writer().Message(67, new Writer()
                        .Text(1, session).Number(2, authorized ? 1u : 0u)).ToArray());
                }
                catch { current.Dispose(); }
            }
        }
    }

    public bool WaitStopped(int milliseconds)
    {
        Thread candidate = worker;
        // True when Start was never called or the worker ends within the timeout.
        return candidate == null || candidate.Join(milliseconds);
    }
}
