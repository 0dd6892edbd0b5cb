/*
 * Checks how InventoryCollector merges per-section collector output into one snapshot, the
 * PrivacyContract that validates it, and InventoryQueue's bound. SampleRunner supplies three
 * sections and fails the rest. PowerShellCollectorRunner, run off Windows, gives every section as
 * unavailable.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using IxvaNo.Rmm.Agent;

namespace IxvaNo.Rmm.Agent.Tests;

public sealed class InventoryTests
{
    /// <summary>
    /// Flattens agent.collectors into strings such as "System:ok", so the order and result of every
    /// section can be compared at once.
    /// </summary>
    static string[] Statuses(JsonElement snapshot) =>
        [.. snapshot.GetProperty("agent").GetProperty("collectors").EnumerateArray().Select(c => c.GetProperty("name").GetString() + ":" + c.GetProperty("status").GetString())];

    [Fact]
    public async Task PowerShellCollectorsOffWindowsGiveAValidSnapshotWithElevenUnavailableSections()
    {
        var snapshot = await new InventoryCollector(new PowerShellCollectorRunner()).CollectAsync(default);

        PrivacyContract.Validate(snapshot);
        Assert.Equal(Environment.MachineName, snapshot.GetProperty("device").GetProperty("hostname").GetString());
        Assert.Equal(ApiClient.ThisVersion(), snapshot.GetProperty("agent").GetProperty("version").GetString());
        // Every section is unavailable and listed in InventoryCollector.Sections order, yet
        // Validate still accepts the snapshot.
        Assert.Equal(InventoryCollector.Sections.Select(s => s + ":unavailable"), Statuses(snapshot));
    }

    [Fact]
    public async Task SectionsAreMergedPartialIsMarkedAndContractBreakingDataIsDropped()
    {
        var collector = new InventoryCollector(new SampleRunner());
        var snapshot = await collector.CollectAsync(default);

        Assert.Equal("Windows 11 Pro", snapshot.GetProperty("os").GetProperty("name").GetString());
        Assert.Equal("Defender", snapshot.GetProperty("security").GetProperty("antivirus")[0].GetProperty("name").GetString());
        // The sample Software section returns one entry, yet the snapshot's array is empty and the
        // section is marked unavailable.
        Assert.Equal(0, snapshot.GetProperty("software").GetArrayLength());
        var statuses = Statuses(snapshot);
        Assert.Contains("System:ok", statuses);
        Assert.Contains("Security:partial", statuses);
        Assert.Contains("Software:unavailable", statuses);
        Assert.Equal("provider_value_unavailable", snapshot.GetProperty("agent").GetProperty("collectors")[4].GetProperty("error_code").GetString());
        // LastRustDesk must hold the same rustdesk section that the snapshot carries.
        Assert.Equal(snapshot.GetProperty("rustdesk").GetRawText(), collector.LastRustDesk.GetRawText());
    }

    [Fact]
    public async Task PrivacyContractRefusesUnknownLongMistypedOverfullAndOversizedPayloads()
    {
        var snapshot = JsonNode.Parse((await new InventoryCollector(new SampleRunner()).CollectAsync(default)).GetRawText())!;
        // Each change breaks the contract in one way: an unknown field, a 65-character hostname, a
        // string where an array belongs, nine cpu entries, and a missing tpm section.
        var breaks = new Action<JsonNode>[]
        {
            s => s["device"]!["browser_history"] = new JsonArray(),
            s => s["device"]!["hostname"] = new string('h', 65),
            s => s["memory"]!["modules"] = "none",
            s => s["cpu"] = new JsonArray([.. Enumerable.Range(0, 9).Select(_ => (JsonNode)new JsonObject { ["name"] = "c", ["cores"] = 1, ["logical_processors"] = 1, ["max_clock_mhz"] = 1 })]),
            s => s["security"]!.AsObject().Remove("tpm")
        };
        foreach (var change in breaks)
        {
            // Each break is applied to a fresh deep clone, so changes do not pile up.
            var copy = snapshot.DeepClone();
            change(copy);
            var error = Assert.Throws<InvalidDataException>(() => PrivacyContract.Validate(JsonSerializer.SerializeToElement(copy)));
            Assert.Equal("inventory_privacy_contract_rejected", error.Message);
        }
        // A string of MaxPayloadBytes characters serializes with its quotes to more bytes than the
        // limit. The size error must win even though a string is not a snapshot.
        var oversized = JsonSerializer.SerializeToElement(new string('x', PrivacyContract.MaxPayloadBytes));
        Assert.Equal("inventory_too_large", Assert.Throws<InvalidDataException>(() => PrivacyContract.Validate(oversized)).Message);
    }

    [Fact]
    public async Task QueueKeepsTheNewestTwentyFour()
    {
        using var temp = new TempState();
        var queue = new InventoryQueue(temp.State);
        var snapshot = JsonNode.Parse((await new InventoryCollector(new SampleRunner()).CollectAsync(default)).GetRawText())!;
        // With Capacity 24, this enqueues 26 items stamped 0 to 25. Read must return 2 to 25 in
        // order, which drops the two oldest.
        for (var index = 0; index < InventoryQueue.Capacity + 2; index++)
        {
            snapshot["captured_at"] = index.ToString();
            queue.Enqueue(JsonSerializer.SerializeToElement(snapshot));
        }

        var items = queue.Read();
        Assert.Equal(24, items.Count);
        Assert.Equal(Enumerable.Range(2, 24).Select(i => i.ToString()), items.Select(i => i.Payload.GetProperty("captured_at").GetString()));
    }
}
