using System;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services
{
	/// <summary>
	/// Background watcher that keeps the session JWT alive while Alino is resident: every
	/// <see cref="CheckInterval"/> it asks <see cref="CloudAuthService"/> whether the token is near its
	/// expiry and, if so, renews it silently. Any outcome other than a successful refresh is logged
	/// once per change; failures retry on the next tick.
	/// </summary>
	public sealed class CloudTokenRenewalService : IDisposable
	{
		/// <summary>How often the background check runs while Alino is alive.</summary>
		internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

		private readonly CloudAuthService _auth;
		private readonly IPeriodicTimer _timer;
		private readonly Func<DateTime> _utcNow;

		private int _checking;
		private RenewOutcome? _lastLoggedOutcome;
		private CancellationTokenSource? _cts;
		private bool _disposed;

		public CloudTokenRenewalService(CloudAuthService auth, IPeriodicTimerFactory timerFactory)
			: this(auth, timerFactory, null)
		{
		}

		/// <summary>Test-only constructor: injects a deterministic clock.</summary>
		internal CloudTokenRenewalService(CloudAuthService auth, IPeriodicTimerFactory timerFactory,
		                                  Func<DateTime>? utcNow)
		{
			_auth = auth;
			_utcNow = utcNow ?? DefaultUtcNow;
			_timer = timerFactory.Create(CheckInterval);
			_timer.Tick += OnTick;
		}

		private static DateTime DefaultUtcNow() => DateTime.UtcNow;

		/// <summary>Start the timer and kick an immediate check (no token → no-op).</summary>
		public void Start()
		{
			if (_disposed) return;
			// Repeated Start calls reuse the existing source, so Stop cancels renewals begun by
			// any of them.
			if (_cts == null) _cts = new CancellationTokenSource();
			_timer.Start();
			LastCheck = RunCheckAsync();
		}

		/// <summary>Stop the timer, cancel any in-flight renewal, and release the token source.</summary>
		public void Stop()
		{
			_timer.Stop();
			var cts = _cts;
			_cts = null;
			if (cts == null) return;
			try { cts.Cancel(); } catch (ObjectDisposedException) { /* already disposed — same as stale */ }
			cts.Dispose();
		}

		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			// Unsubscribe before Stop so that no later tick starts a check on a disposed service.
			_timer.Tick -= OnTick;
			Stop();
		}

		/// <summary>The in-flight (or last) check task — lets tests await a check without races.</summary>
		internal Task LastCheck { get; private set; } = Task.CompletedTask;

		// ---- internals ----

		private async void OnTick()
		{
			try
			{
				LastCheck = RunCheckAsync();
				await LastCheck.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				CoreDiagnostics.Log("AUTH_RENEW_SCHED", $"Renewal tick failed: {ex.Message}");
			}
		}

		private async Task RunCheckAsync()
		{
			try
			{
				await CheckAsync().ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// stopped/disposed mid-check — nothing to log
			}
			catch (Exception ex)
			{
				CoreDiagnostics.Log("AUTH_RENEW_SCHED", $"Renewal check threw: {ex.Message}");
			}
		}

		private async Task CheckAsync()
		{
			if (!_auth.HasToken) return;                                 // guest / signed out — no renewal
			// Only one check runs at a time. A tick that lands while the Start check or an earlier
			// tick is still renewing returns at once instead of calling RenewAsync a second time.
			if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0)   // a check is already running
				return;
			try
			{
				if (!_auth.NeedsRenewal(_utcNow())) return;              // well before renewal window — quiet
				CancellationToken token;
				// Copied to a local because Stop can null _cts at any moment. Reading Token from a
				// source that Stop has already disposed throws ObjectDisposedException.
				var cts = _cts;
				try { token = cts?.Token ?? CancellationToken.None; }
				catch (ObjectDisposedException) { return; }              // Stop()/Dispose() raced us — drop quietly
				var outcome = await _auth.RenewAsync(token).ConfigureAwait(false);

				// Log each outcome transition at most once (suppress same-outcome repeats); Renewed is silent.
				if (outcome != _lastLoggedOutcome)
				{
					// Renewed also updates the last outcome. A failure that follows a success is
					// therefore logged again.
					_lastLoggedOutcome = outcome;
					switch (outcome)
					{
						case RenewOutcome.Renewed:
							break;
						default:
							CoreDiagnostics.Log("AUTH_RENEW_SCHED", $"Scheduled renewal returned {outcome}.");
							break;
					}
				}
			}
			finally
			{
				// Reset in finally so a throwing check cannot block every later tick.
				Interlocked.Exchange(ref _checking, 0);
			}
		}
	}
}
