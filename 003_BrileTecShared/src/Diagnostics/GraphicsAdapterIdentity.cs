/*
 * Matches an adapter description string against the device entries under one fixed device class
 * key in the local machine registry. ResolveDriver returns a driver version only when every
 * matching entry reports the same non-blank version. IsOnlyHardwareAdapter checks that the given
 * description is the single distinct non-software description installed. Both give null or false
 * when not on Windows, when the input is blank, or when any exception occurs.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BrileTec.Shared.Diagnostics;

public static class GraphicsAdapterIdentity {
	/// <summary>
	/// Resolve one driver version from the same adapter description reported by the backend/GPU profiler.
	/// Ambiguous or unreadable inventories resolve to no driver, which suppresses driver-specific facts.
	/// </summary>
	public static string? ResolveDriver(string adapter) {
		if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(adapter))
			return null;
		try {
			using var classKey = Registry.LocalMachine.OpenSubKey(
					@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
			string? driver = null;
			foreach (var name in classKey?.GetSubKeyNames() ?? Array.Empty<string>()) {
				// Only subkeys with four-character names that parse as integers, such as "0000",
				// are read as device entries, so other subkeys are skipped.
				if (name.Length != 4 || !int.TryParse(name, out _))
					continue;
				using var device = classKey?.OpenSubKey(name);
				if (!string.Equals(device?.GetValue("DriverDesc") as string, adapter, StringComparison.OrdinalIgnoreCase))
					continue;
				// A match with a missing or blank version, or with a version that differs from an
				// earlier match, makes the whole answer null. For example, versions A and B give
				// null, while A and A give A.
				if (device?.GetValue("DriverVersion") is not string version || string.IsNullOrWhiteSpace(version) || driver != null && driver != version)
					return null;
				driver = version;
			}
			// Still null when no entry matched the description.
			return driver;
		} catch {
			return null;
		}
	}

	public static bool IsSoftwareAdapter(string adapter) => string.Equals(adapter, "Microsoft Basic Render Driver", StringComparison.OrdinalIgnoreCase);

	/// <summary>True only when exactly one installed non-software adapter exists and it is the given one.</summary>
	public static bool IsOnlyHardwareAdapter(string adapter) {
		if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(adapter))
			return false;
		try {
			using var classKey = Registry.LocalMachine.OpenSubKey(
					@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
			var descriptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var name in classKey?.GetSubKeyNames() ?? Array.Empty<string>()) {
				if (name.Length != 4 || !int.TryParse(name, out _))
					continue;
				using var device = classKey?.OpenSubKey(name);
				// Descriptions go into a case-insensitive set, so two entries with the same name
				// count once, and the software renderer is left out.
				if (device?.GetValue("DriverDesc") is string description
						&& !string.IsNullOrWhiteSpace(description)
						&& !IsSoftwareAdapter(description))
					descriptions.Add(description);
			}
			// A second distinct hardware description makes this false even when one of them is the
			// given adapter.
			return descriptions.Count == 1 && descriptions.Contains(adapter);
		} catch {
			return false;
		}
	}
}
