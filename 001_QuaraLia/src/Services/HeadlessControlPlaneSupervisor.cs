namespace QuaraLia.Services;

using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;

/// <summary>
/// Keeps the external headless host available to new chat sessions. The supervisor re-resolves
/// and re-dials with bounded backoff until a session exists or a <i>hard</i> error surfaces, and
/// listens for an unexpected drop so it reconnects rather than staying in-process for the rest of
/// the session.
///
/// Once every attempt is exhausted (or a hard error is hit) the supervisor <b>calls back with a
/// one-line reason</b> and the app keeps running in-process.
/// </summary>
public sealed class HeadlessControlPlaneSupervisor : ISharedHeadlessConnection, IAsyncDisposable
{
	private readonly HeadlessLifecycleManager _lifecycle;
	private readonly Action<string> _onGiveUp;
	private readonly Func<HeadlessControlPlaneClient> _clientFactory;
	private readonly Func<TimeSpan, CancellationToken, Task> _delay;
	private readonly int _maxAttempts;
	private readonly TimeSpan _baseBackoff;
	private readonly TimeSpan _maxBackoff;

	private readonly object _lock = new();
	private readonly CancellationTokenSource _disposeCts = new();

	/// <summary>The current live client, or <c>null</c> between a drop and a successful reconnect.</summary>
	private HeadlessControlPlaneClient? _current;

	private bool _shutdown;
	private bool _reconnecting;

	/// <summary>
	/// Set by a drop that arrives while a reconnect loop is already in flight. That drop does not
	/// start a loop of its own; instead the running loop starts a fresh one when it ends.
	/// </summary>
	private bool _rearmRequested;

	/// <summary>Forwarded from the current client for the app to route to the open UI's backend.</summary>
	public event Action<HeadlessEventFrame>? OnEvent;

	/// <summary>Raised when the current connection's socket dies unexpectedly.</summary>
	public event Action<Exception>? OnDisconnected;

	/// <summary>Raised when a dropped connection has been re-established after the initial bring-up.</summary>
	public event Action? OnReconnected;

	/// <summary>Raised when the reconnect loop exhausts every bounded attempt and gives up for the session.</summary>
	public event Action? OnGaveUp;

	public HeadlessControlPlaneSupervisor(HeadlessLifecycleManager lifecycle, Action<string> onGiveUp)
		: this(
			lifecycle,
			onGiveUp,
			() => new HeadlessControlPlaneClient(),
			(d, ct) => Task.Delay(d, ct),
			maxAttempts: 8,
			baseBackoff: TimeSpan.FromSeconds(1),
			maxBackoff: TimeSpan.FromSeconds(30))
	{
	}

	/// <summary>Test seam — injects the client factory, the sleep, and the backoff bounds.</summary>
	internal HeadlessControlPlaneSupervisor(
		HeadlessLifecycleManager lifecycle,
		Action<string> onGiveUp,
		Func<HeadlessControlPlaneClient> clientFactory,
		Func<TimeSpan, CancellationToken, Task> delay,
		int maxAttempts,
		TimeSpan baseBackoff,
		TimeSpan maxBackoff)
	{
		_lifecycle = lifecycle;
		_onGiveUp = onGiveUp;
		_clientFactory = clientFactory;
		_delay = delay;
		_maxAttempts = maxAttempts;
		_baseBackoff = baseBackoff;
		_maxBackoff = maxBackoff;
	}

	/// <inheritdoc />
	public bool IsConnected
	{
		get
		{
			lock (_lock)
			{
				// A client that is still held but whose own socket has closed reads as not
				// connected.
				return _current?.IsConnected ?? false;
			}
		}
	}

	/// <inheritdoc />
	public Task<JsonElement> SendCommandAsync(
		string method, JsonElement? @params, CancellationToken ct, string? frameId = null, string? idem = null)
	{
		HeadlessControlPlaneClient? client;
		lock (_lock)
		{
			// The client is snapshotted under the lock and sent to outside it, so a slow command
			// never holds up a drop or a reconnect.
			client = _current;
		}

		// No live connection → surface "lost" so a caller holding a reference can fall back.
		if (client is null)
		{
			// This is thrown synchronously, before any Task exists, so callers see it at the call
			// rather than on await.
			throw new InvalidOperationException("headless connection lost");
		}

		return client.SendCommandAsync(method, @params, ct, frameId, idem);
	}

	/// <summary>
	/// Initial bring-up: retries up to the bounded attempt budget with backoff. Returns
	/// <c>true</c> once a connection is authenticated; otherwise the app proceeds in-process.
	/// </summary>
	public async Task<bool> StartAsync()
	{
		CancellationToken ct = _disposeCts.Token;
		int attempt = 0;
		// Every round spends one attempt, whether the ensure step or the connect step failed.
		// ExeMissing and AuthFailed end the loop early instead.
		while (attempt < _maxAttempts)
		{
			if (IsShutdown() || ct.IsCancellationRequested)
			{
				return false;
			}

			EnsureOutcome ensure;
			try
			{
				ensure = await _lifecycle.EnsureRunningAsync(ct).ConfigureAwait(false);
			}
			catch
			{
				// A throwing ensure is treated the same as a Failed outcome and retried.
				ensure = EnsureOutcome.Failed;
			}

			if (ensure == EnsureOutcome.ExeMissing)
			{
				// A missing on-disk host will not appear by retrying — live in-process.
				DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Initial EnsureRunningAsync returned ExeMissing (terminal) — staying in-process.");
				if (!IsShutdown())
				{
					_onGiveUp("The headless host executable was not found.");
				}

				return false;
			}

			if (ensure == EnsureOutcome.Failed)
			{
				DiagnosticLogger.Log("HEADLESS_SUPERVISOR", $"Initial bring-up attempt {attempt + 1}/{_maxAttempts}: ensure=Failed (transient) — retrying.");
				// There is no wait after the final attempt, so the give-up notice is not held back
				// by a sleep that leads nowhere.
				if (attempt < _maxAttempts - 1)
				{
					try
					{
						await _delay(ComputeBackoff(attempt), ct).ConfigureAwait(false);
					}
					catch
					{
						// A cancelled or faulted wait ends the bring-up.
						return false;
					}
				}
			}
			else
			{
				HeadlessControlPlaneClient client = _clientFactory();
				ConnectOutcome connect;
				try
				{
					connect = await client.ConnectAndAuthenticateAsync(ct).ConfigureAwait(false);
				}
				catch
				{
					// A throwing connect is retried like a NotRunning outcome.
					connect = ConnectOutcome.NotRunning;
				}

				if (connect == ConnectOutcome.Connected)
				{
					bool shutdownRace;
					lock (_lock)
					{
						// _shutdown is read and the client published in the same lock.
						// DisposeAsync therefore either finds this client in _current and closes
						// it, or this path sees the shutdown and closes it here.
						shutdownRace = _shutdown;
						if (!shutdownRace)
						{
							_current = client;
							Subscribe(client);
						}
					}

					if (shutdownRace)
					{
						// A DisposeAsync slipped in while ConnectAndAuthenticateAsync was in
						// flight — close the freshly-opened socket here rather than orphan it.
						await DisposeQuietlyAsync(client).ConfigureAwait(false);
						return false;
					}

					DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Connected — new chat sessions route over loopback.");
					return true;
				}

				// Every client that did not succeed is disposed before the next round creates a
				// new one.
				await DisposeQuietlyAsync(client).ConfigureAwait(false);

				if (connect == ConnectOutcome.AuthFailed)
				{
					// A rejected pairing token is terminal: another dial cannot fix it.
					DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Initial connect hit AuthFailed (hard) — staying in-process.");
					if (!IsShutdown())
					{
						_onGiveUp("The headless host rejected the pairing token.");
					}

					return false;
				}

				DiagnosticLogger.Log("HEADLESS_SUPERVISOR", $"Initial bring-up attempt {attempt + 1}/{_maxAttempts}: ensure={ensure}, connect={connect} — host warming, retrying.");
				if (attempt < _maxAttempts - 1)
				{
					try
					{
						await _delay(ComputeBackoff(attempt), ct).ConfigureAwait(false);
					}
					catch
					{
						// A cancelled or faulted wait ends the bring-up.
						return false;
					}
				}
			}

			attempt++;
		}

		if (!IsShutdown())
		{
			DiagnosticLogger.Log("HEADLESS_SUPERVISOR", $"Initial bring-up gave up after {_maxAttempts} attempts — staying in-process.");
			_onGiveUp("The headless host did not become available after repeated attempts.");
		}

		return false;
	}

	/// <summary>A live client's socket died — mark it unusable and (re)start the reconnect loop.</summary>
	private void OnCurrentDisconnected(Exception ex)
	{
		// This is raised before the shutdown check and outside the lock. Subscribers hear every
		// drop, and a handler can read IsConnected without blocking.
		RaiseDisconnected(ex);
		HeadlessControlPlaneClient? dead;
		bool startLoop;
		lock (_lock)
		{
			if (_shutdown)
			{
				return;
			}

			// This is null when the current client had already been cleared.
			dead = _current;
			_current = null; // new sessions see "lost" until a reconnect succeeds
			if (_reconnecting)
			{
				// A reconnect loop is already in flight; ask it to start a fresh one when it ends.
				_rearmRequested = true;
				startLoop = false;
			}
			else
			{
				_reconnecting = true;
				startLoop = true;
			}
		}

		if (dead is not null)
		{
			Unsubscribe(dead);
			// The handler is synchronous, so the close is not awaited. DisposeQuietlyAsync
			// swallows every fault, so the discarded task cannot surface one.
			_ = DisposeQuietlyAsync(dead);
		}

		if (startLoop)
		{
			// Task.Run moves the loop off the thread that delivered the disconnect.
			_ = Task.Run(ReconnectLoopAsync);
		}
	}

	/// <summary>
	/// Bounded reconnect loop. Each run has a full <see cref="_maxAttempts"/> budget, independent of
	/// the initial bring-up in <see cref="StartAsync"/>.
	/// </summary>
	private async Task ReconnectLoopAsync()
	{
		try
		{
			CancellationToken ct = _disposeCts.Token;
			int attempt = 0;
			while (attempt < _maxAttempts)
			{
				lock (_lock)
				{
					if (_shutdown)
					{
						return;
					}
				}

				if (ct.IsCancellationRequested)
				{
					return;
				}

				EnsureOutcome ensure;
				try
				{
					ensure = await _lifecycle.EnsureRunningAsync(ct).ConfigureAwait(false);
				}
				catch
				{
					ensure = EnsureOutcome.Failed;
				}

				// A host that could not be brought up is not dialled this round; back off and retry.
				bool ensureFailed = ensure is EnsureOutcome.ExeMissing or EnsureOutcome.Failed;

				if (!ensureFailed)
				{
					HeadlessControlPlaneClient client = _clientFactory();
					ConnectOutcome connect;
					try
					{
						connect = await client.ConnectAndAuthenticateAsync(ct).ConfigureAwait(false);
					}
					catch
					{
						connect = ConnectOutcome.NotRunning;
					}

					if (connect == ConnectOutcome.Connected)
					{
						bool shutdownRace;
						lock (_lock)
						{
							shutdownRace = _shutdown;
							if (!shutdownRace)
							{
								_current = client;
								Subscribe(client);
							}
						}

						if (shutdownRace)
						{
							await DisposeQuietlyAsync(client).ConfigureAwait(false);
							return;
						}

						DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Reconnected — the shared connection is live again.");
						// Only this loop raises OnReconnected; a successful StartAsync does not.
						RaiseReconnected();
						return;
					}

					await DisposeQuietlyAsync(client).ConfigureAwait(false);

					if (connect == ConnectOutcome.AuthFailed)
					{
						// Hard error: the paired token no longer matches. Stop — live in-process.
						if (!IsShutdown())
						{
							DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Reconnect hit AuthFailed (hard) — giving up.");
							_onGiveUp("The headless host rejected the pairing token.");
							RaiseGaveUp();
						}

						return;
					}
				}

				if (attempt < _maxAttempts - 1)
				{
					try
					{
						await _delay(ComputeBackoff(attempt), ct).ConfigureAwait(false);
					}
					catch
					{
						// A cancelled or faulted wait ends the loop.
						return;
					}
				}

				attempt++;
			}

			if (!IsShutdown())
			{
				DiagnosticLogger.Log("HEADLESS_SUPERVISOR", $"Reconnect gave up after {_maxAttempts} attempts — staying in-process.");
				_onGiveUp("The headless host did not come back after repeated attempts.");
				RaiseGaveUp();
			}
		}
		catch (Exception ex)
		{
			// Never let a reconnect fault crash anything — the app keeps running in-process.
			DiagnosticLogger.Log("HEADLESS_SUPERVISOR", "Reconnect loop error (swallowed): " + ex.Message);
		}
		finally
		{
			bool rearm;
			lock (_lock)
			{
				// Rearming leaves _reconnecting true the whole time. A drop arriving between this
				// loop ending and the next one starting therefore joins it instead of starting a
				// second concurrent loop.
				if (_rearmRequested && !_shutdown)
				{
					// A drop landed while this loop was running: keep _reconnecting set and
					// start a fresh full-budget loop.
					_rearmRequested = false;
					rearm = true;
				}
				else
				{
					_reconnecting = false;
					rearm = false;
				}
			}

			if (rearm)
			{
				_ = Task.Run(ReconnectLoopAsync);
			}
		}
	}

	private TimeSpan ComputeBackoff(int attempt)
	{
		// The wait doubles from the base and is capped at the maximum. With the defaults (1 s
		// base, 30 s cap, 8 attempts) the waits after attempts 0–6 are 1, 2, 4, 8, 16, 30 and 30
		// s, with none after attempt 7, about 91 s in all.
		double ms = Math.Min(_baseBackoff.TotalMilliseconds * Math.Pow(2, attempt), _maxBackoff.TotalMilliseconds);
		return TimeSpan.FromMilliseconds(ms);
	}

	private bool IsShutdown()
	{
		lock (_lock)
		{
			return _shutdown;
		}
	}

	private void Subscribe(HeadlessControlPlaneClient c)
	{
		c.OnEvent += RaiseEvent;
		c.OnDisconnected += OnCurrentDisconnected;
	}

	private void Unsubscribe(HeadlessControlPlaneClient c)
	{
		c.OnEvent -= RaiseEvent;
		c.OnDisconnected -= OnCurrentDisconnected;
	}

	private void RaiseEvent(HeadlessEventFrame frame)
	{
		try
		{
			OnEvent?.Invoke(frame);
		}
		catch
		{
			// Subscriber fault must not tear the pump.
		}
	}

	private void RaiseDisconnected(Exception ex)
	{
		try
		{
			OnDisconnected?.Invoke(ex);
		}
		catch
		{
			// Subscriber fault must not tear the loss handling.
		}
	}

	private void RaiseReconnected()
	{
		try
		{
			OnReconnected?.Invoke();
		}
		catch
		{
			// Subscriber fault must not abort the reconnect loop.
		}
	}

	private void RaiseGaveUp()
	{
		try
		{
			OnGaveUp?.Invoke();
		}
		catch
		{
			// Subscriber fault must not tear the give-up path.
		}
	}

	private static async Task DisposeQuietlyAsync(HeadlessControlPlaneClient client)
	{
		try
		{
			await client.DisposeAsync().ConfigureAwait(false);
		}
		catch
		{
			// Closing a doomed connection cannot fail usefully.
		}
	}

	/// <summary>
	/// Marks the supervisor shut down, cancels any bring-up or reconnect in flight, and detaches
	/// and disposes the current connection.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		HeadlessControlPlaneClient? current;
		lock (_lock)
		{
			// A second DisposeAsync returns at once.
			if (_shutdown)
			{
				return;
			}

			_shutdown = true;
			current = _current;
			_current = null;
		}

		try
		{
			// _shutdown is set before cancelling. The woken backoff waits and in-flight ensure or
			// connect calls then return without calling the give-up callback.
			_disposeCts.Cancel();
		}
		catch
		{
			// Already disposed — the current client below must still be closed.
		}

		if (current is not null)
		{
			// The client is detached before it is closed, so anything the close raises no longer
			// reaches this supervisor.
			Unsubscribe(current);
			await DisposeQuietlyAsync(current).ConfigureAwait(false);
		}
	}
}
