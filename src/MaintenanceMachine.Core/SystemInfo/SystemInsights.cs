using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// Turns a <see cref="SystemSnapshot"/> into the plain-English findings the System page shows the
/// user — "your disk is almost full", "your PC hasn't restarted in a month" — each the sort of thing
/// a nerdy relative would say sat at the kitchen table. Pure functions of the snapshot and the
/// clock, so they're testable without Windows.
///
/// Wording matters more here than anywhere else in the app: the reader isn't confused about
/// computing, they just don't have it as a reflex. So say what the thing MEANS, not what it's
/// called, and where there's a catch, say the catch.
/// </summary>
public static class SystemInsights
{
    /// <summary>When Microsoft ended support for Windows 10.</summary>
    public static readonly DateTimeOffset Windows10SupportEnded = new(2025, 10, 14, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every noteworthy thing about <paramref name="pc"/>, known-good finds excluded (an all-clear
    /// PC yields an empty list). <paramref name="now"/> is injected so "it hasn't been restarted in
    /// a while" is testable. Ordered roughly by how much each one matters.
    /// </summary>
    public static IReadOnlyList<Insight> For(SystemSnapshot pc, DateTimeOffset now)
    {
        var insights = new List<Insight>();

        // ── Memory running below its rated speed ──────────────────────────
        // The easiest one to explain and the most commonly fixable: a PC built to run its RAM at
        // 3600 MHz, running on the stock 2133. One BIOS profile switch recovers the performance, so
        // it's worth saying — but only when the slowdown is real, which needs both numbers (the
        // running speed from Windows and the rated speed from SMBIOS).
        var slow = pc.Memory
            .Where(m => m is { RatedMHz: { } rated, RunningMHz: { } running } && running < rated * 0.9)
            .ToList();
        // The 10% margin ignores small gaps. Rated 3200 is flagged only below 2880, so 2933 on
        // 3200 memory says nothing. Modules without both speeds are never flagged.
        if (slow.Count > 0)
        {
            // Only the first slow module is described, even when several modules run at different
            // speeds.
            var stick = slow[0];
            insights.Add(new Insight(
                InsightKind.MemorySlowerThanRated,
                Title: "Your memory runs slower than it's rated for",
                Text:
                    $"Your memory is running at {stick.RunningMHz} MHz, but it's sold as {stick.RatedMHz} MHz memory. " +
                    "Turning on the memory speed profile in the BIOS (called XMP, DOCP or EXPO) usually lets it run " +
                    "at full speed, for free. Do this only if you're comfortable changing BIOS settings.",
                Evidence: $"Running speed from Windows; rated speed from the part number {stick.PartNumber}.",
                Action: InsightAction.None));
        }

        // ── Windows drive nearly full ─────────────────────────────────────
        var os = pc.Volumes.FirstOrDefault(v => v.IsWindowsDrive);
        // A volume reporting zero size is skipped. Either test alone triggers. A 1 TB drive with
        // 50 GB free (about 5%) trips the fraction. A 128 GB drive with 15 GB free (about 12%)
        // trips the 20 GiB floor.
        if (os is not null && os.TotalBytes > 0 && (os.FreeFraction < 0.10 || os.FreeBytes < 20L * 1024 * 1024 * 1024))
        {
            insights.Add(new Insight(
                InsightKind.LowDiskSpace,
                Title: $"Your Windows drive ({os.Letter}) is nearly full",
                Text:
                    $"Only {Gb(os.FreeBytes)} of {Gb(os.TotalBytes)} is free. Windows slows down and updates can fail " +
                    "when it gets this low. Junk cleanup can free space safely.",
                Evidence: "Free space reported by Windows.",
                Action: InsightAction.OpenCleanup));
        }

        // ── Hasn't been restarted in a while ──────────────────────────────
        // Two weeks, not three: Windows' own update cadence puts a pending update on most machines
        // within about that long, and "restarting finishes updates" is the part that's worth saying.
        if (pc.Windows.LastBoot is { } lastBoot && now - lastBoot > TimeSpan.FromDays(14))
        {
            // The day count is truncated, and the test is strictly over 14 days, so the text
            // always says at least 14.
            insights.Add(new Insight(
                InsightKind.LongUptime,
                Title: "Your PC hasn't been restarted in a while",
                Text:
                    $"It's been running for {(int)(now - lastBoot).TotalDays} days. Restarting finishes updates " +
                    "and clears out programs that slowly use more memory. Shutting down isn't the same: Fast " +
                    "Startup keeps parts of Windows running, so choose Restart.",
                Evidence: "Last start time reported by Windows.",
                Action: InsightAction.None));
        }

        // Only a definite false reports anything. Null means the status couldn't be read, and it
        // stays silent, as do the Secure Boot and TPM checks below.
        if (pc.Windows.Activated is false)
        {
            insights.Add(new Insight(
                InsightKind.NotActivated,
                Title: "Windows isn't activated",
                Text:
                    "Some settings are locked and Windows shows reminders until it's activated. Go to Settings → " +
                    "System → Activation to fix it.",
                Evidence: "Licence status reported by Windows.",
                Action: InsightAction.None));
        }

        // 4 × 365 days ignores leap days, so this fires about a day before four calendar years
        // have passed.
        if (pc.Bios.ReleaseDate is { } released && now - released > TimeSpan.FromDays(4 * 365))
        {
            insights.Add(new Insight(
                InsightKind.OldBios,
                Title: "Your BIOS is a few years old",
                Text:
                    $"It's from {released.ToString("MMMM yyyy", CultureInfo.CurrentCulture)}. PC and motherboard " +
                    "makers release BIOS updates for security and stability. It's worth checking their support " +
                    "page for your model, but there's no need to update unless there's a newer version that fixes " +
                    "something.",
                Evidence: "BIOS release date reported by Windows.",
                Action: InsightAction.None));
        }

        // Secure Boot and TPM off by default on a new Windows 11 PC is the classic "why won't this
        // install" cause. But "off" is also the right answer for someone deliberately booting
        // another OS, so it's a question asked nicely, not an accusation. "Not detected" is
        // reported the same way: absence reads as wrong by default, and where it's fine (a desktop)
        // saying so costs nothing.
        if (pc.Security.SecureBoot is false)
        {
            insights.Add(new Insight(
                InsightKind.SecureBootOff,
                Title: "Secure Boot is turned off",
                Text:
                    "Secure Boot stops malicious software from loading before Windows starts. It can usually " +
                    "be turned on in the BIOS settings. Leave it if you deliberately turned it off, for " +
                    "example to run another operating system.",
                Evidence: "Secure Boot setting reported by Windows.",
                Action: InsightAction.None));
        }

        // A missing TPM and one that is present but turned off share one insight. The title
        // prefers "not found" when presence is false.
        if (pc.Security.TpmPresent is false || pc.Security.TpmEnabled is false)
        {
            insights.Add(new Insight(
                InsightKind.TpmMissing,
                Title: pc.Security.TpmPresent is false
                    ? "No security chip (TPM) found"
                    : "The security chip (TPM) is turned off",
                Text:
                    "Windows 11 and features like BitLocker and Windows Hello need a TPM. On most PCs it's a " +
                    "BIOS setting (called TPM, PTT or fTPM).",
                Evidence: "TPM status reported by Windows.",
                Action: InsightAction.None));
        }

        // This depends only on the version, not on now. The support end date is shown in the
        // user's own date format.
        if (pc.Windows.IsWindows10)
        {
            insights.Add(new Insight(
                InsightKind.Windows10EndOfSupport,
                Title: "Windows 10 no longer gets security updates",
                Text:
                    $"Microsoft ended support for Windows 10 on {Windows10SupportEnded.ToString("d MMMM yyyy", CultureInfo.CurrentCulture)}. Upgrading to Windows 11 (free on " +
                    "supported PCs) keeps it protected.",
                Evidence: $"Windows build {pc.Windows.Build}.",
                Action: InsightAction.None));
        }

        // Installed memory where it can be read; otherwise the memory Windows can use.
        var memory = pc.InstalledMemoryBytes ?? pc.UsableMemoryBytes;
        // What Windows can use is less than what is installed (the hardware keeps some back): an 8 GB PC
        // reports about 7.8 GB, which must not be called "8 GB" and told that 8 GB or more is better.
        var enough = (pc.InstalledMemoryBytes is null ? 7.5 : 8) * 1024 * 1024 * 1024;
        // With installed memory known, the bar is 8 GiB. With only usable memory, it is 7.5 GiB,
        // so an 8 GB PC reporting 7.8 GB is not flagged and a 4 GB one is. Zero or missing
        // readings report nothing.
        if (memory is { } measured && measured > 0 && measured < enough)
        {
            insights.Add(new Insight(
                InsightKind.LowMemory,
                Title: "This PC has little memory",
                Text:
                    $"It has {Gb(measured)} of memory. 8 GB or more makes everyday use with several apps and " +
                    $"browser tabs much smoother.",
                Evidence: pc.InstalledMemoryBytes is null
                    ? "Memory Windows can use, as reported by Windows (how much is installed couldn't be read)."
                    : "Installed memory reported by Windows.",
                Action: InsightAction.None));
        }

        // An empty list means nothing worth mentioning was found.
        return insights;
    }

    /// <summary>A size in whole gigabytes, or in terabytes to one decimal once it reaches a terabyte.</summary>
    public static string Gb(long bytes) => bytes >= 1024L * 1024 * 1024 * 1024
        ? string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024 * 1024 * 1024):0.#} TB")
        : string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024 * 1024):0} GB");
}
