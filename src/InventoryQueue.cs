/*
 * Persists up to 24 validated inventory payloads as separate protected files until they are
 * removed. Read loads and validates every queued file in CreatedAt order, Enqueue drops the oldest
 * to make room before writing, and Remove deletes one entry by id.
 */
using System.Text.Json;

namespace IxvaNo.Rmm.Agent;

public sealed record PendingInventory(Guid Id,DateTimeOffset CreatedAt,JsonElement Payload);

public sealed class InventoryQueue(ProtectedState state)
{
    public const int Capacity=24;
    public IReadOnlyList<PendingInventory> Read()
    {
        var items=new List<PendingInventory>();
        foreach(var path in Directory.EnumerateFiles(state.Root,"inventory-*.bin").Order())
        {
            // One unreadable or invalid file fails the whole read rather than being skipped.
            var item=state.Read<PendingInventory>(Path.GetFileName(path)) ?? throw new InvalidDataException("queue_invalid");
            PrivacyContract.Validate(item.Payload);items.Add(item);
        }
        return [.. items.OrderBy(i=>i.CreatedAt)];
    }
    public void Enqueue(JsonElement payload)
    {
        PrivacyContract.Validate(payload);
        var existing=Read();
        // Makes room for one: with 24 queued, 24-24+1 removes the oldest one; with 10, max(0,-13)
        // removes none.
        foreach(var stale in existing.Take(Math.Max(0,existing.Count-Capacity+1)))Remove(stale);
        var item=new PendingInventory(Guid.NewGuid(),DateTimeOffset.UtcNow,payload.Clone());
        state.Write($"inventory-{item.Id}.bin",item);
    }
    public void Remove(PendingInventory item)=>state.Delete($"inventory-{item.Id}.bin");
}
