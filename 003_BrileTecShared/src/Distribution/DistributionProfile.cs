using System.Text.Json;

namespace BrileTec.Shared.Distribution;

/// <summary>
/// Build/distribution-time ownership contract. It never becomes local state: each launcher
/// process resolves it from its own immutable executable directory.
/// </summary>
public sealed record DistributionProfile {
	public const string FileName = "distribution.json";
	public const int CurrentSchema = 1;

	/// <summary>Relative to the profile directory, matching &lt;gameDir&gt;/.itch/receipt.json.gz.</summary>
	public static readonly string ItchReceiptRelativePath =
		System.IO.Path.Combine(".itch", "receipt.json.gz");

	public static DistributionProfile Direct { get; } = new();

	public string Channel { get; init; } = "direct";
	public LauncherUpdateOwner LauncherUpdates { get; init; }
	public ClientUpdateOwner ClientUpdates { get; init; }
	public string BundledClientDir { get; init; } = "client";
	public string? StoreName { get; init; }
	public string? StoreUpdateUrl { get; init; }

	/// <summary>Directory that contained distribution.json, retained as provenance.</summary>
	public string? SourceDirectory { get; init; }
	public bool ItchAppManaged { get; init; }
	public string Diagnostic { get; init; } = "no distribution.json";

	public bool IsStoreManaged => LauncherUpdates == LauncherUpdateOwner.Store || ClientUpdates != ClientUpdateOwner.Launcher;
	public bool UsesBundledClient => ClientUpdates != ClientUpdateOwner.Launcher;

	/// <summary>
	/// Resolve the effective profile: distribution.json and the itch receipt fold together, so an itch-app
	/// install hands launcher updates to the itch app under a store-launcher channel as much as under the
	/// flat "itch" channel.
	/// </summary>
	public static DistributionProfile Load(string? directory) {
		if (string.IsNullOrWhiteSpace(directory))
			return Direct;

		string profileDir;
		try {
			profileDir = System.IO.Path.GetFullPath(directory);
		} catch (Exception e) when (e is ArgumentException or NotSupportedException or System.IO.PathTooLongException) {
			return Direct;
		}

		bool itchReceipt = System.IO.File.Exists(System.IO.Path.Combine(profileDir, ItchReceiptRelativePath));
		var path = System.IO.Path.Combine(profileDir, FileName);
		// A distribution.json that exists but fails to parse falls back to Direct and keeps the
		// parse error in Diagnostic; SourceDirectory stays null so no bundled client is resolved.
		DistributionProfile profile = System.IO.File.Exists(path)
				? TryRead(path, out var parsed, out var error)
					? parsed! with { SourceDirectory = profileDir }
					: Direct with { Diagnostic = $"distribution.json ignored: {error}" }
				: Direct;
		// The receipt overrides only launcher ownership; ClientUpdates from distribution.json is
		// kept, and an explicit channel or store name wins over the itch defaults.
		if (itchReceipt) {
			profile = profile with {
				LauncherUpdates = LauncherUpdateOwner.Store,
				ItchAppManaged = true,
				SourceDirectory = profile.SourceDirectory ?? profileDir,
				StoreName = profile.StoreName ?? "itch.io",
				Channel = profile.Channel == "direct" ? "itch" : profile.Channel,
				Diagnostic = $"{profile.Diagnostic}; itch app receipt found, launcher updates belong to the itch app"
			};
		}

		return profile;
	}

	/// <summary>
	/// Resolve ownership for the client itself rather than for the launcher that launched it. A bundled
	/// itch client keeps distribution.json at its module root; when the embedded launcher is overlaid into
	/// that client's launcher/ child, the child is not the profile owner but the parent is.
	/// </summary>
	public static DistributionProfile LoadForClient(string clientDirectory) {
		var profile = Load(clientDirectory);
		// A non-null SourceDirectory means a profile file or an itch receipt was found here, so
		// the parent is not consulted.
		if (profile.SourceDirectory != null)
			return profile;

		try {
			// Trailing separators are trimmed first, otherwise GetDirectoryName would return the
			// directory itself rather than its parent.
			var parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(clientDirectory)
					.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
			return string.IsNullOrEmpty(parent) ? profile : Load(parent);
		} catch (Exception e) when (e is ArgumentException or NotSupportedException or System.IO.PathTooLongException) {
			return profile;
		}
	}

	/// <summary>
	/// Locate the client module selected by distribution.json. It must stay below the profile directory;
	/// relative paths therefore cannot point outside of it.
	/// </summary>
	public string? ResolveBundledClientDirectory() {
		if (SourceDirectory == null || string.IsNullOrWhiteSpace(BundledClientDir))
			return null;
		var root = System.IO.Path.GetFullPath(SourceDirectory);
		var candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, BundledClientDir));
		// The separator is appended so a sibling such as "root-other" cannot pass the prefix test
		// for "root"; a candidate equal to the root itself is also rejected.
		var prefix = root.EndsWith(System.IO.Path.DirectorySeparatorChar) ? root : root + System.IO.Path.DirectorySeparatorChar;
		// Ordinal comparison is case-sensitive, so a path differing only in case from the root
		// resolves to null.
		return candidate.StartsWith(prefix, StringComparison.Ordinal) ? candidate : null;
	}

	public static bool TryRead(
			string path,
			out DistributionProfile? profile,
			out string? error) {
		profile = null;
		error = null;
		try {
			using var document = JsonDocument.Parse(
					File.ReadAllText(path),
					new JsonDocumentOptions {
						AllowTrailingCommas = true,
						CommentHandling = JsonCommentHandling.Skip
					});

			return TryParse(document.RootElement, out profile, out error);
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) {
			error = e.Message;
			return false;
		}
	}

	public static bool TryParse(
			JsonElement root,
			out DistributionProfile? profile,
			out string? error) {
		profile = null;
		error = null;
		if (root.ValueKind != JsonValueKind.Object) {
			error = "not a JSON object";
			return false;
		}

		// A missing, non-numeric or non-Int32 schema reads as 0 and is rejected, as is any value
		// other than CurrentSchema.
		var schema = root.TryGetProperty("schema", out var schemaElement)
				&& schemaElement.ValueKind == JsonValueKind.Number
				&& schemaElement.TryGetInt32(out var value)
				? value
				: 0;
		if (schema != CurrentSchema) {
			error = $"unsupported schema {schema}";
			return false;
		}

		var channel = ReadString(root, "channel") ?? "direct";
		var launcherText = ReadString(root, "launcherUpdates") ?? "self";
		// Owner values match case-insensitively, but Diagnostic and error text keep the spelling
		// from the file.
		var launcher = launcherText.ToLowerInvariant() switch {
			"self" => LauncherUpdateOwner.Self,
			"store" => LauncherUpdateOwner.Store,
			_ => (LauncherUpdateOwner?)null
		};
		if (launcher == null) {
			error = $"unknown launcherUpdates '{launcherText}'";
			return false;
		}

		var clientText = ReadString(root, "clientUpdates") ?? "launcher";
		var client = clientText.ToLowerInvariant() switch {
			"launcher" => ClientUpdateOwner.Launcher,
			"store" => ClientUpdateOwner.Store,
			"store-preferred" => ClientUpdateOwner.StorePreferred,
			_ => (ClientUpdateOwner?)null
		};
		if (client == null) {
			error = $"unknown clientUpdates '{clientText}'";
			return false;
		}

		profile = new DistributionProfile {
			Channel = channel,
			LauncherUpdates = launcher.Value,
			ClientUpdates = client.Value,
			BundledClientDir = ReadString(root, "bundledClientDir") ?? "client",
			StoreName = ReadString(root, "storeName"),
			StoreUpdateUrl = ReadString(root, "storeUpdateUrl"),
			Diagnostic = $"{FileName}: channel {channel}, launcher {launcherText}, client {clientText}"
		};
		return true;
	}

	/// <summary>
	/// Whitespace-only or non-string values count as absent, so callers fall back to their
	/// defaults; present values are trimmed.
	/// </summary>
	private static string? ReadString(JsonElement root, string name) =>
		root.TryGetProperty(name, out var element)
				&& element.ValueKind == JsonValueKind.String
				&& !string.IsNullOrWhiteSpace(element.GetString())
				? element.GetString()!.Trim()
				: null;
}
