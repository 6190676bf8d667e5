/*
 * Turns SMART attribute ids into display labels and falls back to a generic label for ids not in
 * the table.
 */
namespace MaintenanceMachine.Core.DriveHealth;

public static class SmartAttributeNames
{
    static readonly Dictionary<int, string> Names = new()
    {
        [1] = "Read error rate", [3] = "Spin-up time", [5] = "Reallocated sectors",
        [7] = "Seek error rate", [9] = "Power-on hours", [10] = "Spin retry count", [12] = "Power cycles",
        [177] = "Wear leveling", [184] = "End-to-end errors", [187] = "Reported uncorrectable errors",
        [188] = "Command timeouts", [190] = "Airflow temperature", [194] = "Temperature",
        [196] = "Reallocation events", [197] = "Pending sectors", [198] = "Uncorrectable sectors",
        [199] = "Cable/interface errors", [202] = "Lifetime remaining", [231] = "SSD life left",
        [233] = "Media wearout"
    };

    /// <summary>
    /// For(194) returns "Temperature", while an id not in the table, such as 240, returns
    /// "Attribute 240".
    /// </summary>
    public static string For(int id) => Names.TryGetValue(id, out var name) ? name : $"Attribute {id}";
}
