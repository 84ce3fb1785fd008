using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obdania.Diagnostics;
using Obdania.Licensing;

namespace Obdania.ViewModels;

/// <summary>
/// The "Activation" modal: shows the current entitlement state in words, takes a license key,
/// releases this computer, and hands off to the browser for buying and support.
///
/// <para>The wording is a display concern, so an entitlement state this release doesn't know about
/// degrades to the "Enter your license key" wording rather than to an error.</para>
/// </summary>
public partial class ActivationViewModel : ObservableObject
{
	private readonly LicenseService? _service;

	[ObservableProperty]
	private string _headline = string.Empty;

	[ObservableProperty]
	private string _body = string.Empty;

	[ObservableProperty]
	private string _detail = string.Empty;

	[ObservableProperty]
	private string _licenseKey = string.Empty;

	[ObservableProperty]
	private string _notice = string.Empty;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
	private bool _isBusy;

	/// <summary>False once <b>Licensed</b> or when there is no licensing service; moving the license
	/// goes through <see cref="CanDeactivate"/>, a deliberate step.</summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
	private bool _canActivate = true;

	[ObservableProperty]
	private bool _canDeactivate;

	private Attempt lastAttempt = Attempt.None;

	/// <summary>Parameterless, for XAML; uses <see cref="ShellLicensing.Service"/>.</summary>
	public ActivationViewModel()
		: this(ShellLicensing.Service)
	{
	}

	/// <summary>
	/// A null service leaves the screen read-only. Activate and Deactivate return immediately, and
	/// Refresh falls back to the gate's decision.
	/// </summary>
	public ActivationViewModel(LicenseService? service)
	{
		_service = service;
		Refresh();
	}

	[RelayCommand(CanExecute = nameof(CanRunActivate))]
	private async Task Activate()
	{
		if (_service is null || IsBusy)
		{
			return;
		}

		// Nothing typed and nothing to activate means there is nothing to do.
		if (!CanActivate && string.IsNullOrWhiteSpace(LicenseKey))
		{
			return;
		}

		IsBusy = true;
		Notice = string.Empty;
		// This is cleared before the call so that a Refresh during the attempt can't act on the
		// outcome of an earlier one.
		lastAttempt = Attempt.None;
		try
		{
			// ConfigureAwait(true) resumes on the UI thread. The property setters that follow
			// raise change notifications that WPF bindings expect there.
			var response = await _service.ActivateAsync(LicenseKey).ConfigureAwait(true);

			// Passed and stored — the key has done its job, so clear it. A failure leaves what the
			// user typed where it was.
			LicenseKey = string.Empty;
			lastAttempt = Attempt.Succeeded;
			Notice = Wording.Activated(response.ActivationsUsed, response.ActivationsMax);
		}
		catch (LicenseActivationException impossible)
		{
			lastAttempt = Attempt.Failed;
			// This exception's message is shown to the user as it stands, unlike the other
			// failures, which go through Wording.
			Notice = impossible.Message;
		}
		catch (LicensingClientException exception)
		{
			lastAttempt = Attempt.Failed;
			Notice = Wording.ForActivationFailure(exception);
		}
		catch (Exception exception)
		{
			lastAttempt = Attempt.Failed;
			// Only unclassified failures are logged. Known licensing failures already have a
			// specific message.
			ErrorLog.Write("Activation", exception);
			Notice = Wording.ForUnclassifiedFailure(exception);
		}
		finally
		{
			IsBusy = false;
			// This runs after the catch blocks have set lastAttempt, so it can replace a failure
			// notice with Wording.AlreadyLicensed. It also re-enables or disables both buttons to
			// match the new state.
			Refresh();
		}
	}

	private bool CanRunActivate()
	{
		return !IsBusy && CanActivate;
	}

	[RelayCommand]
	private async Task Deactivate()
	{
		if (_service is null || IsBusy)
		{
			return;
		}

		IsBusy = true;
		Notice = string.Empty;
		lastAttempt = Attempt.None;
		try
		{
			await _service.DeactivateAsync().ConfigureAwait(true);

			Notice = "This computer has been released. The license can now be used on another one.";
		}
		catch (LicensingClientException exception) when (exception.IsNetworkError)
		{
			Notice =
				"Couldn't reach the licensing server, so nothing was changed. This computer is still licensed — try again when it's back online.";
		}

		// Anything else is logged and reported here rather than escaping the command.
		catch (Exception exception)
		{
			ErrorLog.Write("Deactivation", exception);
			Notice = "Couldn't release this computer. Nothing was changed; please try again or contact support.";
		}
		finally
		{
			IsBusy = false;
			Refresh();
		}
	}

	[RelayCommand]
	private void Buy()
	{
		OpenExternal(LicensingConfig.BuyUrl);
	}

	[RelayCommand]
	private void Help()
	{
		OpenExternal(LicensingConfig.SupportUrl);
	}

	/// <summary>Re-reads the service's current wording and enablement. Cheap and synchronous, so
	/// the Settings screen can call it the moment this dialog opens.</summary>
	public void Refresh()
	{
		var service = _service;
		// With no service, the wording comes from the shell gate, and both actions stay disabled.
		var decision = service?.Current ?? ShellLicensing.Gate.Current;

		Headline = Wording.Headline(decision);
		Body = Wording.Body(decision);

		// A licensed computer can't be activated again. It has to be released through Deactivate
		// first.
		CanActivate = service is not null && decision.State != EntitlementState.Licensed;
		CanDeactivate = service?.License is not null;
		// The null-conditional operator means CurrentFacts() is only called when a service exists.
		// Without one, Detail receives two nulls and shows nothing.
		Detail = Wording.Detail(service?.MaskedLicenseKey, service?.CurrentFacts().LastVerifiedUtc);

		// A failed attempt that nevertheless left this computer licensed is reported as such.
		if (lastAttempt == Attempt.Failed && decision.State == EntitlementState.Licensed)
		{
			Notice = Wording.AlreadyLicensed;
		}

		lastAttempt = Attempt.None;
	}

	/// <summary>
	/// Opens an address in the default browser. Only ever called from a user action.
	/// </summary>
	private static void OpenExternal(Uri url)
	{
		try
		{
			// UseShellExecute must be true on .NET 8 for a URL to open in the default browser
			// rather than be run as a file.
			Process.Start(new ProcessStartInfo { FileName = url.ToString(), UseShellExecute = true });
		}
		catch (Exception exception)
		{
			// Failure to open the browser is logged only, so a user click can never crash the
			// dialog.
			ErrorLog.WriteLine($"Couldn't open {url}: {exception.Message}");
		}
	}

	/// <summary>User-facing words for this screen's states and its service's failures.</summary>
	public static class Wording
	{
		/// <summary>Shown when an activation attempt failed but this computer is licensed anyway.</summary>
		public const string AlreadyLicensed = "This computer is already licensed — nothing was changed.";

		/// <summary>The headline for each entitlement state.</summary>
		public static string Headline(EntitlementDecision decision)
		{
			return decision.State switch
			{
				EntitlementState.Trial => decision.DaysRemaining == 1
					? "1 day left in your trial"
					: $"{decision.DaysRemaining ?? 0} days left in your trial",

				EntitlementState.TrialExpired => "Your trial has ended",
				EntitlementState.Licensed     => "This computer is licensed",
				EntitlementState.InGrace      => "Your license needs renewing",
				EntitlementState.Expired      => "Your license has ended",
				EntitlementState.Revoked      => "This license is no longer valid",

				_                             => "Enter your license key",
			};
		}

		/// <summary>One paragraph each, per state.</summary>
		public static string Body(EntitlementDecision decision)
		{
			return decision.State switch
			{
				EntitlementState.Trial => "Everything is available during the trial — nothing is held back. "
					+ "Enter a license key whenever you're ready; you don't need to reinstall.",

				EntitlementState.TrialExpired => "A slideshow that's already running is unaffected and will "
					+ "keep going. To start a new one, enter a license key below.",

				EntitlementState.Licensed => "Nothing else to do. This computer will keep working whether "
					+ "or not it has an internet connection. To move this license, or to use a different key "
					+ "here, release this computer first.",

				EntitlementState.InGrace => "We haven't been able to confirm this license recently. Everything "
					+ "keeps working for now — renew, or reconnect this computer to the internet, when it's "
					+ "convenient.",

				EntitlementState.Expired => "A slideshow that's already running is unaffected and will keep "
					+ "going. To start a new one, renew the license and enter the key below.",

				EntitlementState.Revoked => "A slideshow that's already running is unaffected and will keep "
					+ "going. Please contact support — if this license was refunded or replaced, they can "
					+ "sort it out.",

				_ => "Enter the license key from your purchase email.",
			};
		}

		/// <summary>
		/// What this screen shows about the key already stored — the masked form only
		/// (<see cref="LicenseService.MaskedLicenseKey"/>), plus when it was last checked.
		/// </summary>
		public static string Detail(string? maskedKey, DateTime? lastVerifiedUtc)
		{
			if (maskedKey is null)
			{
				return string.Empty;
			}

			// For example, a key checked on 3 March 2025 UTC shows as "<masked>   ·   last checked
			// 3 Mar 2025" in local time. Without a check date, only the masked key is shown.
			return lastVerifiedUtc is { } verified
				? $"{maskedKey}   ·   last checked {verified.ToLocalTime():d MMM yyyy}"
				: maskedKey;
		}

		/// <summary>What this screen says about a successful activation, tally included when known.</summary>
		public static string Activated(int used, int max)
		{
			// A max of zero or less means the tally isn't known, so the counts are left out rather
			// than shown as "1 of 0".
			return max > 0
				? $"Activated. This computer is now licensed — this license is on {used} of {max} computers."
				: "Activated. This computer is now licensed.";
		}

		/// <summary>
		/// The wording for an unforeseen activation failure: asks the user to retry or contact support
		/// and appends a short summary of the exception for support to route on.
		/// </summary>
		public static string ForUnclassifiedFailure(Exception exception)
		{
			var summary = Summarize(exception);

			return
				$"Something went wrong activating this computer. Please try again, or contact support. "
				+ $"If you do, this may help them: {summary}";
		}

		private static string Summarize(Exception exception)
		{
			var type = exception.GetType().Name;
			var message = (exception.Message ?? string.Empty).Trim();

			// First line only, capped, so a long message can't run past the dialog.
			var firstLine = message.IndexOfAny(['\r', '\n']);
			if (firstLine >= 0)
			{
				message = message[..firstLine].Trim();
			}

			const int maxMessageChars = 120;

			if (message.Length > maxMessageChars)
			{
				// A message longer than 120 characters is cut to its first 120, trailing space is
				// trimmed, and "…" is added, giving at most 121 characters.
				message = message[..maxMessageChars].TrimEnd() + "…";
			}

			// This produces, for example, "IOException — Disk full". When the message is empty or
			// whitespace, only the type name is shown.
			return message.Length > 0 ? $"{type} — {message}" : type;
		}

		public static string ForActivationFailure(LicensingClientException exception)
		{
			// Codes not listed here are split on IsNetworkError. Connectivity problems tell the
			// user to check the internet, and anything else is reported as a server-side failure.
			return exception.ErrorCode switch
			{
				LicensingErrorCode.KeyNotFound =>
					"That key wasn't recognised. Check it against your purchase email — it's easy to miss a character.",

				LicensingErrorCode.MaxActivations =>
					"This license is already in use on the maximum number of computers. Release one of them "
					+ "from its own license screen, or contact support to raise the limit.",

				LicensingErrorCode.Revoked =>
					"This license has been cancelled. Please contact support.",

				LicensingErrorCode.Refunded =>
					"This license was refunded, so it can't be used. Please contact support if that's unexpected.",

				LicensingErrorCode.ProductMismatch =>
					"That key is for a different product.",

				LicensingErrorCode.RateLimited =>
					"Too many attempts just now. Please wait a minute and try again.",

				_ => exception.IsNetworkError
					? "Couldn't reach the licensing server. Check this computer's internet connection and try again — "
					  + "anything already running is unaffected."
					: "The licensing server couldn't complete this activation. Please try again, or contact support.",
			};
		}
	}

	private enum Attempt
	{
		None,
		Succeeded,
		Failed,
	}
}
