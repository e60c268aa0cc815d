/*
 * Holds the per-machine rating state, serialized with System.Text.Json under the property names
 * given by the attributes. Unreadable is never serialized and only flags a state that failed to
 * load.
 */
using System.Text.Json.Serialization;

namespace PelroDex.Rating;

/// <summary>
/// The per-machine rating state.
/// </summary>
public sealed class RatingStateData
{
	/// <summary>
	/// Lifecycle position.
	/// </summary>
	[JsonPropertyName("state")]
	public int State { get; set; }

	[JsonPropertyName("lastShown")]
	public long LastShown { get; set; }

	[JsonPropertyName("windowStart")]
	public long WindowStart { get; set; }

	[JsonPropertyName("shownCount")]
	public long ShownCount { get; set; }

	[JsonPropertyName("successCount")]
	public long SuccessCount { get; set; }

	[JsonPropertyName("ratedVer")]
	public long RatedVer { get; set; }

	/// <summary>
	/// Unix seconds as written by the service; zero or less counts as unset for FirstSeen and
	/// RegisteredAt.
	/// </summary>
	[JsonPropertyName("firstSeen")]
	public long FirstSeen { get; set; }

	[JsonPropertyName("registeredAt")]
	public long RegisteredAt { get; set; }

	[JsonPropertyName("policy")]
	public string? Policy { get; set; }

	[JsonPropertyName("policyTime")]
	public long PolicyTime { get; set; }

	/// <summary>True when the stored state could not be read.</summary>
	[JsonIgnore]
	public bool Unreadable { get; set; }
}
