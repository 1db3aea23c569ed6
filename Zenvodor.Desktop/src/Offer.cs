/*
 * Declares immutable records that describe an offered build, its pairing with a consent, and a
 * running process, plus a mutable LocalState holder whose collections start empty rather than
 * null.
 */
using System;
using System.Collections.Generic;

namespace Zenvodor.Desktop;

/// <summary>
/// ReplacePin defaults to false, so callers may omit it; From is nullable and may be absent.
/// </summary>
public record Offer(
    Choice Choice,
    Release Build,
    Guid Notice,
    string Priority,
    string Reason,
    string Phase,
    bool RunAfter,
    long? From,
    string FromHash,
    bool ReplacePin = false);

public record Pending(Offer Offer, Transfer Consent);
/// <summary>
/// Root is null unless given.
/// </summary>
public record ActiveRole(int Product, int Pid, long StartTicks, string Exe, string Root = null);

public sealed class LocalState
	{
		public Choice Saved { get; set; }
		public Dictionary<int, string> Folders { get; set; } = new();
		public Dictionary<int, long> Good { get; set; } = new();
		public Dictionary<int, long> Failed { get; set; } = new();
		public HashSet<int> Uncertain { get; set; } = new();
		public Dictionary<string, ActiveRole> Active { get; set; } = new();
		public bool Login { get; set; }
		public string DeviceName { get; set; }
		public Dictionary<int, Choice> Observed { get; set; } = new();
		public Dictionary<int, Choice> RemovedReports { get; set; } = new();
		public Dictionary<string, string> Seen { get; set; } = new();
		public bool AutoUpdate { get; set; }
		public bool AutoRun { get; set; }

		/// <summary>
		/// Has no initializer, so it stays null until assigned.
		/// </summary>
		public Pending Prepared { get; set; }
	}
