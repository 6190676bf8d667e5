/*
 * Builds the display text for one drive's health card from a DriveReport, all inside the
 * constructor, so every property is fixed once the item exists. The drive's description feeds the
 * name and subtitle. The assessment feeds the verdict wording, headline, reasons and advice. The
 * health data feeds both the short stat tiles and the full reading list. The raw channel picks a
 * sentence explaining how the data was read. The private static helpers only format values and
 * share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.Core.Formatting;

namespace MaintenanceMachine.App.ViewModels.DriveHealth
{
    /// <summary>One tile of a statistic shown on the health card.</summary>
    public sealed record StatTile(string Label, string Value, string? Detail, bool IsAvailable);

    /// <summary>
    /// One row of the plain-English readout on the card: a short label, a finished value
    /// that is ready to show, and where the reading came from.
    /// </summary>
    public sealed record ReadingLine(string Label, string Value, string? Source);

    /// <summary>
    /// A drive as it appears in a list.
    /// </summary>
    public sealed class DriveCardItem
    {
        /// <summary>
        /// Shown both for a verdict outside the known three and as the value of any tile whose
        /// reading is missing.
        /// </summary>
        private const string NotAvailable = "Not available";

        public DriveCardItem(DriveReport report)
        {
            Report = report;
            PhysicalDrive drive = report.Drive;
            DriveHealthData data = report.Data;

            Name = drive.Model;
            // Parts that come back empty are dropped, so no stray separators appear: a zero size
            // gives no capacity text, and a drive with no letters and no RAID membership gives no
            // location. For example, "NVMe SSD  ·  512 GB  ·  C:".
            Subtitle = string.Join("  ·  ", new[] { Kind(drive), Capacity(drive.SizeBytes), Location(drive) }
                .Where(s => !string.IsNullOrEmpty(s)));

            Verdict = report.Assessment.Verdict;
            VerdictText = Verdict switch
            {
                DriveVerdict.Good => "Healthy",
                DriveVerdict.Watch => "Keep an eye on it",
                DriveVerdict.ActNow => "Back up now",
                _ => NotAvailable,
            };
            // Life left is added only for non-HDD drives with a known value. For Good or Watch it
            // is always added; for ActNow only at 30% or below. So ActNow at 25% reads "Back up
            // now · 25% life left", while ActNow at 80% stays "Back up now".
            if (drive.Media != DriveMedia.Hdd && data.LifeRemainingPercent is { } lifeForVerdict
                && (Verdict is DriveVerdict.Good or DriveVerdict.Watch
                    || (Verdict == DriveVerdict.ActNow && lifeForVerdict.Value <= 30)))
            {
                VerdictText += $" · {lifeForVerdict.Value}% life left";
            }

            Headline = report.Assessment.Headline;
            Reasons = report.Assessment.Reasons;
            Advice = report.Assessment.Advice;

            // Temperature always comes first and life remaining is skipped for hard drives, so an
            // HDD card has three tiles and any other card has four.
            var tiles = new List<StatTile>
            {
                Tile("Temperature", data.TemperatureCelsius, v => $"{v} °C", detail: null),
            };
            if (drive.Media != DriveMedia.Hdd)
            {
                tiles.Add(Tile("Life remaining", data.LifeRemainingPercent, v => $"{v}%", _ => "of rated endurance"));
            }
            tiles.Add(Tile("Powered on", data.PowerOnHours, v => $"{v:N0} h", v => AboutYears(v)));
            tiles.Add(Tile("Data written", data.DataWrittenBytes, ByteSize.Format, _ => "over its lifetime"));
            // When the data as a whole is unavailable, the built tiles are thrown away, which
            // makes HasStats false.
            Stats = data.IsAvailable ? tiles : new List<StatTile>();

            // Each tuple pairs a label with its reading and formatter. Null readings are filtered
            // out before formatting, so the formatter only sees real values, and list order
            // follows the array. A critical warning of 0 shows as "None", and 5 shows as "0x05".
            AllReadings = new[]
            {
                ("Temperature", data.TemperatureCelsius, new Func<long, string>(v => $"{v} °C")),
                ("Life remaining", data.LifeRemainingPercent, new Func<long, string>(v => $"{v}%")),
                ("Available spare", data.AvailableSparePercent, new Func<long, string>(v => $"{v}%")),
                ("Spare threshold", data.AvailableSpareThresholdPercent, new Func<long, string>(v => $"{v}%")),
                ("Powered on", data.PowerOnHours, new Func<long, string>(v => Plural.Count(v, "hour"))),
                ("Power cycles", data.PowerCycles, new Func<long, string>(v => v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))),
                ("Unsafe shutdowns", data.UnsafeShutdowns, new Func<long, string>(v => v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))),
                ("Data written", data.DataWrittenBytes, new Func<long, string>(ByteSize.Format)),
                ("Data read", data.DataReadBytes, new Func<long, string>(ByteSize.Format)),
                ("Reallocated sectors", data.ReallocatedSectors, new Func<long, string>(v => v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))),
                ("Pending sectors", data.PendingSectors, new Func<long, string>(v => v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))),
                ("Uncorrectable sectors", data.UncorrectableSectors, new Func<long, string>(v => v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))),
                ("Reported uncorrectable errors", data.ReportedUncorrectableErrors, new Func<long, string>(v => v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))),
                ("Media errors", data.MediaErrors, new Func<long, string>(v => v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))),
                ("Critical warning", data.CriticalWarning, new Func<long, string>(v => v == 0 ? "None" : $"0x{v:X2}")),
            }
            .Where(x => x.Item2 is not null)
            .Select(x => new ReadingLine(x.Item1, x.Item3(x.Item2!.Value), x.Item2!.Source))
            .ToList();

            // Channels not listed here leave ChannelText null.
            ChannelText = report.Raw.Channel switch
            {
                HealthChannel.NvmeLog => "Read from the drive's NVMe health log.",
                HealthChannel.RstTranslatedNvme => "Read through the Intel Rapid Storage driver. It doesn't pass on NVMe critical warnings or media errors, so those aren't shown.",
                HealthChannel.AtaSmart => drive.RaidMember is not null
                    ? "Read from the disk's SMART data through the RAID controller."
                    : "Read from the drive's SMART data.",
                _ => null,
            };
        }

        public DriveReport Report { get; }
        public string Name { get; }
        public string Subtitle { get; }
        public DriveVerdict Verdict { get; }
        public string VerdictText { get; }
        public string Headline { get; }
        public IReadOnlyList<string> Reasons { get; }
        public string? Advice { get; }
        public IReadOnlyList<StatTile> Stats { get; }
        public bool HasStats => Stats.Count > 0;
        /// <summary>Every reading that was available, already put into plain English.</summary>
        public IReadOnlyList<ReadingLine> AllReadings { get; }
        public bool HasReadings => AllReadings.Count > 0;
        /// <summary>How the reading was taken, spelled out for anyone who wants to know.</summary>
        public string? ChannelText { get; }

        /// <summary>
        /// A missing reading yields a tile marked unavailable with the placeholder text and no
        /// detail. Otherwise the detail formatter, when one is given, runs on the same value as the
        /// main formatter.
        /// </summary>
        private static StatTile Tile(string label, Reading? reading, Func<long, string> format, Func<long, string?>? detail)
        {
            return reading is { } r
                ? new StatTile(label, format(r.Value), detail?.Invoke(r.Value), true)
                : new StatTile(label, NotAvailable, null, false);
        }

        /// <summary>
        /// Uses a 365.25-day year (8766 hours). For example, 500 h is about 0.06 years, which gives
        /// "less than a month". 3000 h is about 0.34 years, or 4.1 months, which rounds to 4
        /// months. 10000 h is about 1.14 years, which gives "about 1 year". 20000 h is about 2.28
        /// years, which gives "about 2 years".
        /// </summary>
        private static string AboutYears(long hours)
        {
            const double hoursPerYear = 24d * 365.25;
            double years = hours / hoursPerYear;
            return years < 1.0 / 12.0
                ? "less than a month of use"
                : years < 1 ? "about " + Plural.Count((long)Math.Max(1, Math.Round(years * 12)), "month") + " of use"
                : years < 1.5 ? "about 1 year of use"
                : $"about {Math.Round(years):0} years of use";
        }

        private static string Kind(PhysicalDrive? drive)
        {
            if (drive is not null && !drive.IsNotResponding)
            {
                // Arm order decides the label. The bus-specific kinds win first, and a removable
                // USB drive is a flash drive before any RAID or NVMe check. A RAID volume beats
                // NVMe. An NVMe drive on USB still reads "NVMe SSD". Only then does media type
                // split USB from other buses.
                return drive.Bus switch
                {
                    DriveBus.Virtual => "Virtual disk",
                    DriveBus.StorageSpaces => "Storage Spaces drive",
                    DriveBus.SdCard => "Memory card",
                    DriveBus.Network => "Network disk",
                    DriveBus.Usb when drive.IsRemovable => "USB flash drive",
                    _ when drive.IsRaidVolume => "RAID volume",
                    _ when drive.IsNvme => "NVMe SSD",
                    DriveBus.Usb => drive.Media switch
                    {
                        DriveMedia.Ssd => "USB SSD",
                        DriveMedia.Hdd => "USB hard drive",
                        _ => "Drive",
                    },
                    _ => drive.Media switch
                    {
                        DriveMedia.Ssd => "SATA SSD",
                        DriveMedia.Hdd => "Hard drive",
                        _ => "Drive",
                    },
                };
            }
            // A null drive gets the generic "Drive", while a drive that stopped responding says so
            // instead of a bus kind.
            return drive is null ? "Drive" : "Not responding";
        }

        /// <summary>
        /// Uses decimal units. For example, 1.5e12 bytes gives "1.5 TB", 2e12 gives "2 TB",
        /// 512110190592 gives "512 GB", and zero or negative sizes give an empty string.
        /// </summary>
        private static string Capacity(long bytes) => bytes switch
        {
            >= 1_000_000_000_000 => $"{bytes / 1e12:0.#} TB",
            >= 1_000_000_000 => $"{bytes / 1e9:0} GB",
            > 0 => $"{bytes / 1e6:0} MB",
            _ => string.Empty,
        };

        /// <summary>
        /// Names where the drive sits: its own drive letters, or the RAID volume a member disk
        /// belongs to.
        /// </summary>
        private static string Location(PhysicalDrive drive)
        {
            RaidMembership? raid = drive.RaidMember;
            // A member disk whose volume has letters gives "Inside RAID volume C: D:". A member
            // without volume letters gives "Inside a RAID volume". Any other drive lists its own
            // letters separated by spaces, which may be empty.
            return raid is { VolumeDriveLetters.Count: > 0 }
                ? "Inside RAID volume " + string.Join(" ", raid.VolumeDriveLetters)
                : raid is not null ? "Inside a RAID volume" : string.Join(" ", drive.DriveLetters);
        }
    }
}
