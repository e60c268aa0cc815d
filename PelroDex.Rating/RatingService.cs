/*
 * Drives a review prompt. It counts successful runs and registration and asks the rule set whether
 * the banner may show. It then follows one prompt per process from display, through a star rating,
 * to opening a review page or sending feedback. State that must survive restarts goes through the
 * store's Read and Update. Per-run state (nag time, prompt flags, stars, event number, review
 * target, generation) lives in fields guarded by one lock. Server events are posted from
 * background tasks, and most public entry points log and swallow failures other than
 * out-of-memory, returning a neutral result.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelroDex.Rating;

/// <summary>
/// Ties everything together: decides when the banner may appear, sends events
/// to the CRM, opens the review address and submits feedback.
/// </summary>
public sealed class RatingService
{
	public const string FallbackTitle = "Trustpilot";
	public const int MaxNoteLength = 2000;
	public const int MaxEmailLength = 120;
	/// <summary>
	/// Upper bound on the uploaded log excerpt, 2 MiB, and this budget includes the report preamble
	/// that ReadLog puts before the scrubbed text.
	/// </summary>
	public const int MaxLogBytes = 2097152;

	private readonly RatingProduct _product;
	private readonly RatingHost _host;
	private readonly RatingStateStore _store;

	/// <summary>
	/// Guards every mutable per-run field below, so flags, stars, event number and target are read
	/// and written as consistent groups across UI and background threads.
	/// </summary>
	private readonly object _lock = new();
	/// <summary>
	/// Holds an Environment.TickCount64 value, with 0 reserved for "no nag recorded".
	/// </summary>
	private long _nagTick;            // when the nag became visible
	private bool _shownThisRun;       // the prompt may appear at most once per process
	private bool _promptOpen;         // between "prompt displayed" and the answer

	/// <summary>Event number and review address, set once the server answered.</summary>
	private string _eventId = string.Empty;
	private string _targetUrl = string.Empty;
	private string _targetTitle = string.Empty;
	private int _stars;
	private int _generation;          // a later answer cancels the one in flight
	/// <summary>
	/// 0 until the first StartBackgroundConfig call flips it to 1 through Interlocked.Exchange.
	/// </summary>
	private int _configStarted;
	private string _lang = string.Empty;

	public RatingService(RatingProduct product, RatingHost? host = null)
	{
		_product = product ?? throw new ArgumentNullException(nameof(product));
		_host = host ?? new RatingHost();
		_store = new RatingStateStore(product.DataDirectory);
	}

	/// <summary>True when this build behaves as a store build.</summary>
	public bool IsStore => _product.StoreBuildFlag || StorePackage.FamilyName.Length > 0;

	/// <summary>True when feedback can carry a log.</summary>
	public bool HasLog => !string.IsNullOrEmpty(_product.LogPath);

	public string ProductName => _product.ProductName;

	/// <summary>
	/// Sets the language sent with requests, trimmed and cut to 16 characters.
	/// Blank values are ignored.
	/// </summary>
	public void SetLanguage(string lang)
	{
		if (string.IsNullOrWhiteSpace(lang))
			return;

		string cut = lang.Trim();
		if (cut.Length > 16)
			cut = cut[..16];

		lock (_lock)
			_lang = cut;
	}

	/// <summary>
	/// Refreshes the store policy in the background, once per process.
	/// A failure is only logged.
	/// </summary>
	public void StartBackgroundConfig(string? lang = null)
	{
		// The language is updated on every call, even when the background refresh has already been
		// started by an earlier call.
		SetLanguage(lang);

		// Only the caller that swaps 0 for 1 starts the task, so concurrent calls cannot launch
		// two refreshes.
		if (Interlocked.Exchange(ref _configStarted, 1) != 0)
			return;

		_ = Task.Run(async () =>
		{
			try
			{
				await RefreshPolicyAsync().ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				Log("rating: config failed: " + ex.GetType().Name);
			}
		});
	}

	private async Task RefreshPolicyAsync()
	{
		long now = Now();
		RatingStateData state = StateWithFirstSeen(now);
		// A fresh stored policy skips the request entirely.
		if (RatingRules.PolicyIsFresh(state.PolicyTime, now))
			return;

		(string Value, int Status)? response = await RatingNet
			.GetAsync(RatingUrls.ConfigUrl(Who(state, now)), RatingUrls.UserAgent(_product.Version), RatingNet.ConfigTimeout)
			.ConfigureAwait(false);

		// On a timeout, a null response or an unacceptable body, the previously stored policy is
		// kept unchanged.
		if (response is null || !RatingPolicy.IsAcceptableResponse(response.Value.Value, response.Value.Status))
			return;

		_store.Update(s =>
		{
			s.Policy = response.Value.Value;
			// Freshness is measured from when the answer was stored, not from when the request
			// started.
			s.PolicyTime = Now();
		});
	}

	private RatingPolicy CurrentPolicy(RatingStateData state) => RatingPolicy.Parse(state.Policy, IsStore);

	/// <summary>
	/// Called once per successful run. Counts it and returns true when the banner may be shown now.
	/// </summary>
	public bool OnSuccess()
	{
		try
		{
			// The count is persisted before the decision so the rules see this run included.
			_store.Update(s => s.SuccessCount += 1);
			return ShouldShowNow();
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log("rating: onSuccess failed: " + ex.GetType().Name);
			return false;
		}
	}

	/// <summary>Records that a nag became visible now.</summary>
	public void OnNagShown()
	{
		long now = Environment.TickCount64;

		// A tick count of exactly 0 is stored as 1, because 0 would read as "no nag".
		lock (_lock)
			_nagTick = now == 0 ? 1 : now;
	}

	/// <summary>
	/// Called by the product once a licence has been registered.
	/// Returns true when the banner may be shown now.
	/// </summary>
	public bool OnRegistered()
	{
		try
		{
			// Clearing the nag first stops a nag shown before registration from delaying the
			// banner.
			ForgetNag();
			_store.Update(s => s.RegisteredAt = Now());
			return ShouldShowNow();
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log("rating: onRegistered failed: " + ex.GetType().Name);
			return false;
		}
	}

	/// <summary>
	/// Records the time of registration unless one is already stored.
	/// </summary>
	public void MarkRegistered()
	{
		try
		{
			// Fast path without a write when a time is already stored.
			if (_store.Read().RegisteredAt > 0)
				return;

			long now = Now();
			_store.Update(s =>
			{
				// Re-checked inside the update because another writer may have stored a time
				// between the read and the update.
				if (s.RegisteredAt <= 0)
					s.RegisteredAt = now;
			});
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log("rating: markRegistered failed: " + ex.GetType().Name);
		}
	}

	/// <summary>Clears the recorded nag time.</summary>
	public void ForgetNag()
	{
		lock (_lock)
			_nagTick = 0;
	}

	/// <summary>The product's own main window. Zero when it cannot be named.</summary>
	public IntPtr MainWindowHandle() => MainWindow();

	private bool ShouldShowNow()
	{
		long now = Now();
		RatingStateData state = StateWithFirstSeen(now);

		bool shown;
		bool open;
		long? sinceNag;
		lock (_lock)
		{
			shown = _shownThisRun;
			open = _promptOpen;
			// Elapsed milliseconds since the nag, or null when none is recorded; for example a nag
			// at tick 10000 checked at tick 13500 gives 3500.
			sinceNag = _nagTick == 0 ? null : Environment.TickCount64 - _nagTick;
		}

		return RatingRules.ShouldShow(new RatingSnapshot
		{
			Policy = CurrentPolicy(state),
			State = state,
			Now = now,
			Registered = Registered(),
			ShownThisRun = shown,
			PromptOpen = open,
			MsSinceNag = sinceNag,
			MajorVersion = RatingRules.MajorOf(_product.Version)
		});
	}

	/// <summary>
	/// Decides whether the banner may be shown now and, when it may, records it as shown
	/// and prepares the address to open for a click on it.
	/// </summary>
	public RatingBeginResult Begin() => Begin(MainWindow());

	/// <param name="window">The product's main window.</param>
	public RatingBeginResult Begin(IntPtr window)
	{
		try
		{
			// The rules are checked before the window so an unready window only yields Retry when
			// the banner would otherwise be allowed.
			if (!ShouldShowNow())
				return RatingBeginResult.No;

			if (!WindowProbe.IsReady(window))
				return RatingBeginResult.Retry;

			long now = Now();
			RatingStateData state = StateWithFirstSeen(now);
			string goUrl = RatingUrls.GoUrl(Who(state, now));

			lock (_lock)
			{
				// Checked again under the lock because another thread may have begun a prompt
				// after ShouldShowNow read the flags.
				if (_shownThisRun || _promptOpen)
					return RatingBeginResult.No;

				_promptOpen = true;
				_shownThisRun = true;

				// Resets stars and event number from any earlier prompt so later events carry only
				// this prompt's values.
				_stars = 0;
				_eventId = string.Empty;
				_targetUrl = goUrl;
				// Store builds keep an empty title, which ReviewTitle reports as FallbackTitle;
				// other builds start from the fallback and may take the server's title later.
				_targetTitle = IsStore ? string.Empty : FallbackTitle;
				// Bumping the generation makes any rating still in flight from before this prompt
				// discard its answer.
				++_generation;
			}

			_store.Update(s => RatingRules.RecordShown(s, Now()));

			SendEvent("shown");
			return RatingBeginResult.Show;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log("rating: begin failed: " + ex.GetType().Name);
			return RatingBeginResult.No;
		}
	}

	/// <summary>Title of the review address, available once the answer was received.</summary>
	public string ReviewTitle
	{
		get { lock (_lock) return _targetTitle.Length == 0 ? FallbackTitle : _targetTitle; }
	}

	/// <summary>
	/// One of the five stars was pressed. Remembers the stars and starts a new generation,
	/// which <see cref="RateAsync(int, int)"/> takes. Returns -1 for a number out of range.
	/// </summary>
	public int SelectStar(int stars)
	{
		if (stars < 1 || stars > 5)
			return -1;

		int generation;
		lock (_lock)
		{
			_stars = stars;
			// The returned generation identifies this press; for example pressing 3 returns 5,
			// then pressing 5 returns 6, and the answer for 5 is then dropped by RateAsync.
			generation = ++_generation;
		}

		return generation;
	}

	/// <summary>Equivalent to <see cref="SelectStar"/> followed at once by <see cref="RateAsync(int, int)"/>.</summary>
	public Task<RatingRateResult> RateAsync(int stars) =>
		RateAsync(stars, SelectStar(stars));

	/// <summary>
	/// The second half of a rating, after <see cref="SelectStar"/>. Records the rating, sends it
	/// and adopts the event number, address and title the server answered with, unless a later
	/// answer has started in the meantime.
	/// </summary>
	public async Task<RatingRateResult> RateAsync(int stars, int generation)
	{
		// A generation of -1 from an out-of-range SelectStar ends here without contacting the
		// server.
		if (stars < 1 || stars > 5 || generation < 0)
			return new RatingRateResult(false, ReviewTitle);

		try
		{
			long now = Now();
			int major = RatingRules.MajorOf(_product.Version);

			RatingStateData state = _store.Update(s =>
			{
				// State 2 is the "never" choice set by OnNever and is kept; any other state
				// becomes 3, the rated state.
				if (s.State != 2)
					s.State = 3;
				s.RatedVer = major;
			});

			RatingIdentity who = Who(state, now);
			string goBase = RatingUrls.GoUrl(who);
			bool store = IsStore;

			string answer = await RatingNet
				.PostAsync(RatingUrls.RateUrl, RateFields(stars, who), RatingUrls.UserAgent(_product.Version), RatingNet.PostTimeout)
				.ConfigureAwait(false);

			(string EventId, string Title) parsed = ParseRateAnswer(answer);

			lock (_lock)
			{
				// A newer press or prompt has started, so this answer is dropped and reported as
				// not taken, although the rating was already stored and posted.
				if (generation != _generation)
					return new RatingRateResult(false, ReviewTitleUnlocked());

				// Only a JSON-looking answer replaces the event number and target; otherwise the
				// address set by Begin stays in place.
				if (answer != null && answer.Length > 0 && answer[0] == '{')
				{
					_eventId = parsed.EventId;
					_targetUrl = TargetAfterAnswer(goBase, answer);
					// Store builds never adopt a server title.
					if (!store && parsed.Title.Length > 0)
						_targetTitle = parsed.Title;
				}

				return new RatingRateResult(true, ReviewTitleUnlocked());
			}
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log("rating: rate failed: " + ex.GetType().Name);
			return new RatingRateResult(false, ReviewTitle);
		}
	}

	/// <summary>Lock already held.</summary>
	private string ReviewTitleUnlocked() => _targetTitle.Length == 0 ? FallbackTitle : _targetTitle;

	/// <summary>The review address once the server has answered: the base address carrying the event number.</summary>
	internal static string TargetAfterAnswer(string goBase, string answer) =>
		RatingUrls.WithEvent(goBase, ParseRateAnswer(answer).EventId);

	/// <summary>What is sent when a star is pressed.</summary>
	internal static List<KeyValuePair<string, string>> RateFields(int stars, RatingIdentity who)
	{
		var fields = new List<KeyValuePair<string, string>>
		{
			new("action", "rate"),
			new("stars", stars.ToString(CultureInfo.InvariantCulture)),
		};
		fields.AddRange(RatingUrls.IdentityFields(who));
		return fields;
	}

	/// <summary>What is sent for an event.</summary>
	internal static List<KeyValuePair<string, string>> EventFields(string type, string eventId, int stars, RatingIdentity who)
	{
		var fields = new List<KeyValuePair<string, string>>
		{
			new("action", "event"),
			new("type", type),
			new("event_id", eventId),
			new("stars", stars.ToString(CultureInfo.InvariantCulture)),
		};
		fields.AddRange(RatingUrls.IdentityFields(who));
		return fields;
	}

	/// <summary>The fields sent with feedback.</summary>
	internal static List<KeyValuePair<string, string>> FeedbackFields(
		string product, string sku, string version, string os, string hid, string note, string email,
		int stars, string eventId) => new()
	{
		new("product", product),
		new("sku", sku),
		new("version", version),
		new("os", os),
		new("hid", hid),
		new("note", note),
		new("email", email),
		new("dumps_found", "0"),
		new("stars", stars.ToString(CultureInfo.InvariantCulture)),
		new("rating_event_id", eventId),
	};

	/// <summary>The event number and the review title out of the server's answer. Empty for either when absent.</summary>
	internal static (string EventId, string Title) ParseRateAnswer(string answer)
	{
		// Anything that does not start with an opening brace is treated as carrying no fields,
		// without trying to parse it.
		if (string.IsNullOrEmpty(answer) || answer[0] != '{')
			return (string.Empty, string.Empty);

		try
		{
			using JsonDocument json = JsonDocument.Parse(answer);
			JsonElement root = json.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
				return (string.Empty, string.Empty);

			string eventId = string.Empty;
			if (root.TryGetProperty("event_id", out JsonElement idEl))
			{
				// The event number may come as a string or a number; a number is kept as its raw
				// text, so {"event_id":42} yields "42".
				if (idEl.ValueKind == JsonValueKind.String)
					eventId = idEl.GetString() ?? string.Empty;
				else if (idEl.ValueKind == JsonValueKind.Number)
					eventId = idEl.GetRawText();
			}

			string title = string.Empty;
			if (root.TryGetProperty("review_title", out JsonElement titleEl) && titleEl.ValueKind == JsonValueKind.String)
				title = titleEl.GetString() ?? string.Empty;

			return (RatingUrls.CleanEventId(eventId), RatingUrls.CleanTitle(title));
		}
		catch (JsonException)
		{
			return (string.Empty, string.Empty);
		}
	}

	/// <summary>
	/// Opens the review address now held and closes the prompt. Never blocks the interface.
	/// Returns false when the address is not safe to open or opening failed.
	/// </summary>
	public bool OpenReview() => OpenReview(MainWindow());

	/// <param name="window">The product's main window. Zero leaves the dialogs unparented.</param>
	public bool OpenReview(IntPtr window)
	{
		try
		{
			string url;
			lock (_lock)
			{
				url = _targetUrl;
				// The prompt counts as closed as soon as a review is requested, even if opening
				// later fails.
				_promptOpen = false;
			}

			// Empty only when Begin never set a target, so the base address is rebuilt from the
			// current identity.
			if (url.Length == 0)
				url = RatingUrls.GoUrl(Who(StateWithFirstSeen(Now()), Now()));

			if (!RatingUrls.IsSafeGoUrl(url))
				return false;

			// When the store path is taken, its background task sends the click event, so the
			// event below is sent only for the browser path.
			if (StartStoreReview(url, window))
				return true;

			OpenInBrowser(url);
			SendEvent("review_click");
			return true;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log("rating: openReview failed: " + ex.GetType().Name);
			return false;
		}
	}

	/// <summary>
	/// Tries the store's own in-app review. Returns false when it cannot be started and the browser
	/// should be used instead. The browser is opened only when the store reports the review unavailable.
	/// </summary>
	private bool StartStoreReview(string url, IntPtr owner)
	{
		if (StorePackage.FamilyName.Length == 0)
			return false;

		// Without the helper program the store review cannot start, and the caller falls back to
		// the browser.
		string? helper = StoreReview.FindHelper(Environment.ProcessPath, null);
		if (helper == null)
			return false;

		// Fields are captured now, so the event carries the stars and event number as they stand
		// at the click, not after the helper returns.
		List<KeyValuePair<string, string>> click = EventFields("review_click");
		string agent = RatingUrls.UserAgent(_product.Version);

		_ = Task.Run(async () =>
		{
			try
			{
				StoreReviewOutcome outcome = StoreReview.Run(helper, owner);
				// Only an Unavailable outcome opens the browser; a cancelled review neither opens
				// it nor sends the click event.
				if (outcome == StoreReviewOutcome.Unavailable)
					OpenInBrowser(url);

				if (outcome != StoreReviewOutcome.Cancelled)
				{
					await RatingNet.PostAsync(RatingUrls.RateUrl, click, agent, RatingNet.PostTimeout)
						.ConfigureAwait(false);
				}
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				Log("rating: store review failed: " + ex.GetType().Name);
			}
		});

		// True only means the store attempt was started in the background, not that it succeeded.
		return true;
	}

	private void OpenInBrowser(string url)
	{
		// Checked again here because this method is also reached from the store task.
		if (!RatingUrls.IsSafeGoUrl(url))
			return;

		try
		{
			// A host-supplied opener takes precedence over launching the address through the
			// shell.
			Action<string>? opener = _host.OpenUrl;
			if (opener is not null)
				opener(url);
			else
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
		}
		catch (Exception ex) when (ex is Win32Exception or InvalidOperationException
			or IOException or PlatformNotSupportedException)
		{
			Log("rating: cannot open the review address: " + ex.GetType().Name);
		}
	}

	/// <summary>
	/// Sends the feedback. Returns empty on success, otherwise "empty", "error" or the upload's answer.
	/// </summary>
	public async Task<string> SendFeedbackAsync(string? text, string? email, bool attachLog)
	{
		try
		{
			string note = Cut((text ?? string.Empty).Trim(), MaxNoteLength);
			string mail = Cut((email ?? string.Empty).Trim(), MaxEmailLength);
			// A log is attached only when asked for and a log path is configured.
			bool withLog = attachLog && HasLog;

			// Nothing to send: no note and no log yields "empty" without a request.
			if (note.Length == 0 && !withLog)
				return "empty";

			string hid;
			string os = DescribeOs();
			int stars;
			string eventId;

			lock (_lock)
			{
				stars = _stars;
				eventId = _eventId;
			}

			hid = HardwareId();

			List<KeyValuePair<string, string>> fields = FeedbackFields(
				_product.ProductName, _product.Sku, _product.Version, os,
				hid, note, mail, stars, eventId);

			// The file read and scrubbing run on the thread pool, off the caller's thread.
			byte[]? file = withLog ? await Task.Run(() => ReadLog(hid, os)).ConfigureAwait(false) : null;

			string result = await RatingNet.UploadAsync(
				RatingUrls.UploadUrl, fields, file, LogFileName(_product.LogPath),
				RatingUrls.UploadUserAgent(_product.Sku, _product.Version), RatingNet.UploadTimeout)
				.ConfigureAwait(false);

			// A non-empty upload answer is passed back unchanged, and the feedback_sent event is
			// sent only after an empty, successful answer.
			if (result.Length > 0)
				return result;

			SendEvent("feedback_sent");
			return string.Empty;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log("rating: feedback failed: " + ex.GetType().Name);
			return "error";
		}
	}

	/// <summary>
	/// The name under which the log is offered, taken from the configured path.
	///
	/// Every character that is not an ASCII letter, digit, dot, dash or underscore is dropped.
	/// </summary>
	internal static string LogFileName(string? logPath)
	{
		if (string.IsNullOrWhiteSpace(logPath))
			return "pelrodex.log";

		string name;
		try
		{
			// Only the final path segment is kept; for example a path ending in "my app (1).log"
			// gives "my app (1).log" before filtering.
			name = Path.GetFileName(logPath.Trim());
		}
		catch (ArgumentException)
		{
			// A path the runtime refuses to parse falls back to the generic name.
			return "pelrodex.log";
		}
		var sb = new StringBuilder(name.Length);

		foreach (char c in name)
		{
			if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
				|| c == '.' || c == '-' || c == '_')
			{
				sb.Append(c);
			}
		}

		// Filtering turns "my app (1).log" into "myapp1.log"; leading and trailing dots are then
		// trimmed, so a name made only of dots becomes empty and takes the generic name.
		string cleaned = sb.ToString().Trim('.');

		if (cleaned.Length == 0)
			return "pelrodex.log";

		// Keep at most the last 64 characters, which hold the extension.
		if (cleaned.Length > 64)
			return cleaned[^64..];

		return cleaned;
	}

	/// <summary>Reads at most MaxLogBytes from the end of the log, scrubbed and capped.</summary>
	private byte[] ReadLog(string hid, string os)
	{
		byte[] content = Array.Empty<byte>();

		try
		{
			string path = _product.LogPath!;
			if (File.Exists(path))
			{
				// Opened with ReadWrite and Delete sharing so a log the product is still writing
				// or rotating can be read.
				using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				long length = stream.Length;
				// Only the tail is read; a 5 MiB log gives want = 2 MiB and a seek to the 3 MiB
				// mark, while a 100-byte log gives want = 100 and a seek to 0.
				int want = (int)Math.Min(length, MaxLogBytes);

				stream.Seek(length - want, SeekOrigin.Begin);

				content = new byte[want];
				int read = 0;
				while (read < want)
				{
					int got = stream.Read(content, read, want - read);
					if (got <= 0)
						break;

					read += got;
				}

				// A file that shrank during the read is cut to the bytes actually received.
				if (read < want)
					content = content[..read];
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
		{
			// An unreadable log still produces a report, made of the preamble and whatever the
			// scrubber returns for empty input.
			content = Array.Empty<byte>();
		}

		string? key = null;
		try
		{
			// A failing licence-key callback only leaves the key out of the scrubbing.
			key = _product.LicenseKey?.Invoke();
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			key = null;
		}

		string preamble = $"[report] os={os} product={_product.Sku} version={_product.Version}\r\n";
		byte[] preambleBytes = Encoding.UTF8.GetBytes(preamble);

		byte[] scrubbed = LogScrubber.Prepare(
			content, MaxLogBytes - preambleBytes.Length,
			Environment.UserName, hid, key,
			_product.ExtraScrub, _product.PreScrub, _product.Version,
			_product.ProductName, _product.Sku);

		byte[] result = new byte[preambleBytes.Length + scrubbed.Length];
		Buffer.BlockCopy(preambleBytes, 0, result, 0, preambleBytes.Length);
		Buffer.BlockCopy(scrubbed, 0, result, preambleBytes.Length, scrubbed.Length);
		return result;
	}

	/// <summary>
	/// Marks the prompt closed. Returns true when no star was chosen.
	/// </summary>
	public bool MarkClosed()
	{
		lock (_lock)
		{
			_promptOpen = false;
			// Stars stay 0 from Begin until a press, so true means the prompt closed unrated.
			return _stars == 0;
		}
	}

	/// <summary>
	/// Closing first decides whether the "later" event is sent, so an already rated prompt is
	/// closed silently.
	/// </summary>
	public void OnLater() => OnLater(MarkClosed());

	/// <param name="noStar">Whether the prompt came without a rating.</param>
	public void OnLater(bool noStar)
	{
		try
		{
			_store.Update(s =>
			{
				// Only the initial state 0 moves to 1, so "later" never undoes a rating (3) or
				// "never" (2).
				if (s.State == 0)
					s.State = 1;
			});

			if (noStar)
				SendEvent("later");
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log("rating: later failed: " + ex.GetType().Name);
		}
	}

	public void OnNever()
	{
		try
		{
			// The result of MarkClosed is ignored because "never" sends its event either way.
			MarkClosed();
			// Overwrites any state, including a rating, so a later rating keeps 2 through the
			// check in RateAsync.
			_store.Update(s => s.State = 2);
			SendEvent("never");
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log("rating: never failed: " + ex.GetType().Name);
		}
	}

	private void SendEvent(string type)
	{
		// Fields are built on the calling thread so the event carries the stars and event number
		// current at the call.
		List<KeyValuePair<string, string>> fields = EventFields(type);
		string agent = RatingUrls.UserAgent(_product.Version);

		_ = Task.Run(async () =>
		{
			try
			{
				await RatingNet.PostAsync(RatingUrls.RateUrl, fields, agent, RatingNet.PostTimeout).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				Log("rating: event failed: " + ex.GetType().Name);
			}
		});
	}

	private List<KeyValuePair<string, string>> EventFields(string type)
	{
		int stars;
		string eventId;
		lock (_lock)
		{
			stars = _stars;
			eventId = _eventId;
		}

		long now = Now();
		return EventFields(type, eventId, stars, Who(StateWithFirstSeen(now), now));
	}

	private RatingIdentity Who(RatingStateData state, long now)
	{
		string family = StorePackage.FamilyName;

		string lang;
		lock (_lock)
			lang = _lang;

		return new RatingIdentity
		{
			Pid = _product.Pid.ToString(CultureInfo.InvariantCulture),
			Ver = _product.Version,
			Lang = lang,
			Aid = _product.AffiliateId,
			Hid = HardwareId(),
			Pkg = StorePackage.NameOf(family),
			Pfn = family,
			Grt = 0,
			Store = IsStore ? 1 : 0,
			Reg = Registered() ? 1 : 0,
			Days = RatingRules.DaysInstalled(state.FirstSeen, now),
			Successes = (int)Math.Clamp(state.SuccessCount, 0, int.MaxValue)
		};
	}

	/// <summary>
	/// Obtains the state, setting the first-seen time when it is missing or lies in the future.
	/// </summary>
	private RatingStateData StateWithFirstSeen(long now)
	{
		RatingStateData state = _store.Read();
		// Fast path: a set first-seen time that is not in the future needs no write.
		if (state.FirstSeen > 0 && state.FirstSeen <= now)
			return state;

		return _store.Update(s =>
		{
			// Re-checked inside the update; a time lying in the future, for example after the
			// clock moved back, is reset to now.
			if (s.FirstSeen <= 0 || s.FirstSeen > now)
				s.FirstSeen = now;
		});
	}

	private bool Registered()
	{
		try
		{
			return _product.IsRegistered();
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			return false;
		}
	}

	private string HardwareId()
	{
		try
		{
			return _product.HardwareId() ?? string.Empty;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			return string.Empty;
		}
	}

	private IntPtr MainWindow()
	{
		try
		{
			// A missing callback and a failing callback both yield zero, which callers treat as no
			// window.
			return _host.MainWindow?.Invoke() ?? IntPtr.Zero;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			return IntPtr.Zero;
		}
	}

	private void Log(string line)
	{
		try
		{
			_host.Log?.Invoke(line);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
		}
	}

	/// <summary>
	/// Persisted times are Unix seconds in UTC, while the nag uses millisecond ticks.
	/// </summary>
	private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

	/// <summary>
	/// Cuts by UTF-16 code units, so a note of 2500 characters keeps its first 2000.
	/// </summary>
	private static string Cut(string value, int max) => value.Length <= max ? value : value[..max];

	private static string DescribeOs() =>
		Environment.OSVersion.VersionString + (Environment.Is64BitProcess ? " (x64)" : " (x86)");
}
