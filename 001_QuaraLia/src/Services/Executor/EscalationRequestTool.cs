/*
 * Lets the executor agent file an escalation request. It reads the request fields from the JSON
 * arguments and builds a pending EscalationPacket stamped with the scope's identity. The packet is
 * then validated with EscalationQueue.ValidatePacket and enqueued. A validation failure or a
 * refused enqueue becomes a Denied result, and success returns the new packet id.
 */
using System.Text.Json;
using QuaraLia.Models;
using QuaraLia.Services.Escalation;

namespace QuaraLia.Services.Executor;

public sealed class EscalationRequestTool : IExecutorTool
{
    private readonly EscalationQueue _queue;

    public EscalationRequestTool(EscalationQueue queue)
    {
        _queue = queue;
    }

    public string Name => "escalation_request";
    public string Description => "Submit an escalation request to the manager when a tool is denied or standard tools don't cover your need.";
    public string ParametersSchemaJson => """{"type":"object","properties":{"action":{"type":"string","description":"The tool or action you need performed"},"args":{"type":"object","description":"Arguments for the action (optional)"},"why_needed":{"type":"string","description":"Why this action is necessary for your task"},"expected_effect":{"type":"string","description":"What you expect will happen when this action is performed"},"what_could_go_wrong":{"type":"string","description":"Risks or potential negative consequences"},"what_i_checked":{"type":"string","description":"What you verified before requesting this escalation"}},"required":["action","why_needed","expected_effect","what_could_go_wrong","what_i_checked"]}""";

    public async Task<ExecutorToolResult> ExecuteAsync(JsonElement args, ExecutorToolScope scope, CancellationToken ct)
    {
        // Absent fields become null here and empty strings in the packet, which leaves
        // ValidatePacket to decide whether a missing field is acceptable.
        var action = args.TryGetProperty("action", out var aEl) ? aEl.GetString() : null;
        var whyNeeded = args.TryGetProperty("why_needed", out var wEl) ? wEl.GetString() : null;
        var expectedEffect = args.TryGetProperty("expected_effect", out var eEl) ? eEl.GetString() : null;
        var whatCouldGoWrong = args.TryGetProperty("what_could_go_wrong", out var gEl) ? gEl.GetString() : null;
        var whatIChecked = args.TryGetProperty("what_i_checked", out var iEl) ? iEl.GetString() : null;
        // args is stored as whatever JSON value was sent, without checking that it is an object.
        JsonElement? argsEl = args.TryGetProperty("args", out var argsValue) ? argsValue : null;

        var packet = new EscalationPacket
        {
            Id = Guid.NewGuid().ToString(),
            Identity = scope.Identity,
            Timestamp = DateTime.UtcNow,
            Status = EscalationStatus.Pending,
            Action = action ?? "",
            Args = argsEl,
            WhyNeeded = whyNeeded ?? "",
            ExpectedEffect = expectedEffect ?? "",
            WhatCouldGoWrong = whatCouldGoWrong ?? "",
            WhatIChecked = whatIChecked ?? ""
        };

        var (valid, reason) = EscalationQueue.ValidatePacket(packet);
        if (!valid)
            return ExecutorToolResult.Denied("Invalid packet: " + reason);

        // A false result from EnqueueAsync is reported to the agent as the pending-request limit
        // being reached.
        if (!await _queue.EnqueueAsync(packet))
            return ExecutorToolResult.Denied("Rate limit exceeded: max 10 pending escalations. Wait for existing requests to be reviewed before submitting new ones.");

        return ExecutorToolResult.Ok("Escalation submitted, id: " + packet.Id + ". Manager will review.");
    }
}
