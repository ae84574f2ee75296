/*
 * Validates and normalizes JSON exchanged between the management plane and the local engine, and
 * reduces the engine's health response to a fixed-shape telemetry object. TryNormalize and
 * TryNormalizeOperation check types, sizes and a 14-digit target CNPJ, then copy only recognized
 * keys into a new JsonObject, returning false with a generic message on the first problem.
 * ProjectTelemetry works in the other direction: it accepts a response only when its capability
 * string and target match, then copies whitelisted fields. The shared Flags array defines the
 * booleans that configuration may set and that telemetry must report.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garrobex.Integration;

/// <summary>
/// Versioned engine ABI between the Core management plane and Gestores.
/// </summary>
public static class MixFiscalRuntimeContract
{
    /// <summary>
    /// Every entry is optional in TryNormalize but required in ProjectTelemetry, which returns null
    /// if any one is missing or not a boolean.
    /// </summary>
    public static readonly string[] Flags =
    [
        "branchEnabled",
        "pricingEnabled",
        "pricingSkipFiscalDocumentsWithoutAccessKey",
        "pricingApplyReleasedProductPrices",
        "pricingRequireProductPriceApproval",
        "fiscalEntryEnabled",
        "fiscalEntryAutomaticMode",
        "fiscalDocumentsMonitoringEnabled",
        "fiscalDocumentsStoreInGestoresManifestTables",
        "productReturnsApplyTaxCorrectionsToItems"
    ];

    /// <summary>
    /// Keeps only digit characters, so "12.345.678/0001-90" becomes "12345678000190"; null gives an
    /// empty string. char.IsDigit also accepts non-ASCII Unicode decimal digits.
    /// </summary>
    public static string Digits(string? value) => new([.. (value ?? "").Where(char.IsDigit)]);

    /// <summary>
    /// Validates the Core→Engine configuration payload.
    /// Rejects malformed scalars, oversized payloads and ambiguous tenant routing.
    /// </summary>
    public static bool TryNormalize(JsonElement input, out JsonObject payload, out string error)
    {
        // The error is preset so every false return carries the same message, and payload may
        // already hold some keys when a later check fails.
        payload = [];
        error = "Parametros da configuracao MixFiscal invalidos.";
        // The size limit counts characters of the raw JSON text, including whitespace.
        if (input.ValueKind != JsonValueKind.Object || input.GetRawText().Length > 16384) return false;
        if (!input.TryGetProperty("targetCnpj", out var rawTarget) || rawTarget.ValueKind != JsonValueKind.String) return false;
        var target = Digits(rawTarget.GetString());
        if (target.Length != 14) return false;
        // targetTenantCnpj is optional, but when present it must be a string whose digits equal
        // the target, so routing to two different tenants is rejected.
        if (input.TryGetProperty("targetTenantCnpj", out var rawTenant) &&
            (rawTenant.ValueKind != JsonValueKind.String || Digits(rawTenant.GetString()) != target)) return false;
        payload["targetCnpj"] = target;

        var provided = 0;
        // clearToken goes through the same boolean check as the flags. It counts toward provided
        // only when true, so {"clearToken": false} alone does not make a valid payload. A null
        // value is treated as absent.
        foreach (var flag in Flags.Append("clearToken"))
        {
            if (!input.TryGetProperty(flag, out var value) || value.ValueKind == JsonValueKind.Null) continue;
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
            payload[flag] = value.GetBoolean();
            if (flag != "clearToken" || value.GetBoolean()) provided++;
        }

        foreach (var key in new[] { "sendAt", "sendAt2", "returnAt" })
        {
            if (!input.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) continue;
            if (value.ValueKind != JsonValueKind.String) return false;
            var text = value.GetString()!;
            // Each schedule is either "" (kept, and it counts as a setting) or exact 24-hour
            // HH:mm. "07:30" passes, while "7:30", "24:00" and " 1:30" fail. The ASCII-digit test
            // catches signs and spaces that int.TryParse would accept.
            if (text.Length != 0 && !(text.Length == 5 && text[2] == ':' &&
                int.TryParse(text[..2], out var hour) && int.TryParse(text[3..], out var minute) &&
                hour is >= 0 and <= 23 && minute is >= 0 and <= 59 && text.Where((_, i) => i != 2).All(char.IsAsciiDigit)))
                return false;
            payload[key] = text;
            provided++;
        }

        if (input.TryGetProperty("token", out var rawToken) && rawToken.ValueKind != JsonValueKind.Null)
        {
            if (rawToken.ValueKind != JsonValueKind.String) return false;
            // The token is trimmed, and a whitespace-only token is ignored without error.
            var normalizedToken = rawToken.GetString()!.Trim();
            if (normalizedToken.Length > 4096 || normalizedToken.Any(char.IsControl)) return false;
            if (normalizedToken.Length > 0)
            {
                // If clearToken was not sent, the indexer yields null, and the cast gives null,
                // not true. A non-empty token together with clearToken true is contradictory and
                // is rejected.
                if ((bool?)payload["clearToken"] == true) return false;
                payload["token"] = normalizedToken;
                provided++;
            }
        }

        // A payload that carries a target but no setting is rejected.
        if (provided == 0) return false;
        error = "";
        return true;
    }

    public static bool TryNormalizeOperation(JsonElement input, out JsonObject payload, out string error)
    {
        payload = [];
        error = "Operacao MixFiscal invalida ou expirada.";
        // Accepts a one-off operation request with a target, one of two actions, a 32-hex-digit
        // operationId ("N" Guid format) and a near-future expiry.
        if (input.ValueKind != JsonValueKind.Object || input.GetRawText().Length > 4_096) return false;
        string? Str(string key) => input.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var target = Digits(Str("targetCnpj"));
        var action = Str("action");
        var operationId = Str("operationId");
        // Here a non-string targetTenantCnpj counts as absent. Expiry example: at 10:00 UTC, 10:05
        // passes, while 09:59 and 10:12 fail.
        if (target.Length != 14 || Str("targetTenantCnpj") is { } tenantArg && Digits(tenantArg) != target ||
            action is not ("send_products" or "check_returns") ||
            !Guid.TryParseExact(operationId, "N", out _) ||
            !DateTimeOffset.TryParse(Str("expiresAt"), out var expires) ||
            expires <= DateTimeOffset.UtcNow || expires > DateTimeOffset.UtcNow.AddMinutes(11)) return false;
        payload["targetCnpj"] = target;
        // The tenant field is always written equal to the normalized target, whatever the input
        // held.
        payload["targetTenantCnpj"] = target;
        payload["action"] = action;
        payload["operationId"] = operationId;
        // The expiry is rewritten in round-trip "O" format, keeping its parsed offset.
        payload["expiresAt"] = expires.ToString("O");
        var machine = Str("machineId");
        // A machineId longer than 128 characters is dropped silently and does not fail the
        // operation.
        if (machine is not null && machine.Length <= 128) payload["machineId"] = machine;
        error = "";
        return true;
    }

    /// <summary>
    /// Projects native Gestores health into the closed local telemetry object. Unknown or
    /// malformed ABIs return null.
    /// </summary>
    public static JsonElement? ProjectTelemetry(JsonElement response, string targetCnpj)
    {
        // targetCnpj is compared as an exact string with no digit normalization, so the caller
        // must pass it in the same form the engine reports.
        if (response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("mixFiscalRuntime", out var data) || data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("capability", out var capability) || capability.ValueKind != JsonValueKind.String ||
            capability.GetString() != "mixfiscal-runtime-v1" ||
            !data.TryGetProperty("targetCnpj", out var target) || target.ValueKind != JsonValueKind.String ||
            target.GetString() != targetCnpj ||
            !data.TryGetProperty("flags", out var flags) || flags.ValueKind != JsonValueKind.Object)
            return null;

        // supportsRemoteConfiguration is always written as true in the output.
        var projected = new JsonObject
        {
            ["capability"] = "mixfiscal-runtime-v1",
            ["targetCnpj"] = targetCnpj,
            ["supportsRemoteConfiguration"] = true
        };
        foreach (var flag in Flags)
        {
            if (!flags.TryGetProperty(flag, out var value) ||
                value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
            projected[flag] = value.GetBoolean();
        }
        foreach (var key in new[]
        {
            "configurationScope", "sendAt", "sendAt2", "returnAt", "lastAppliedAt",
            "tokenUpdatedAt", "branchId", "branchName"
        })
        {
            // Optional fields are copied only when they are strings or null and their raw JSON
            // text is under 1,024 characters. Other types are skipped. Re-parsing the raw text
            // makes a node independent of the response document.
            if (data.TryGetProperty(key, out var value) &&
                (value.ValueKind is JsonValueKind.String or JsonValueKind.Null) &&
                value.GetRawText().Length < 1_024)
                projected[key] = JsonNode.Parse(value.GetRawText());
        }
        if (data.TryGetProperty("tokenConfigured", out var tokenConfigured) &&
            tokenConfigured.ValueKind is JsonValueKind.True or JsonValueKind.False)
            projected["tokenConfigured"] = tokenConfigured.GetBoolean();
        // review is emitted whenever the source is an object, even if none of its fields pass the
        // filters.
        if (data.TryGetProperty("review", out var review) && review.ValueKind == JsonValueKind.Object)
        {
            var reviewObj = new JsonObject();
            // pendingItems must fit in an Int32 and be non-negative; fractional or oversized
            // numbers are dropped.
            if (review.TryGetProperty("pendingItems", out var pending) && pending.ValueKind == JsonValueKind.Number &&
                pending.TryGetInt32(out var pendingCount) && pendingCount >= 0)
                reviewObj["pendingItems"] = pendingCount;
            if (review.TryGetProperty("lastCompletedAt", out var completed) &&
                (completed.ValueKind is JsonValueKind.String or JsonValueKind.Null) &&
                completed.GetRawText().Length < 100)
                reviewObj["lastCompletedAt"] = JsonNode.Parse(completed.GetRawText());
            projected["review"] = reviewObj;
        }
        // operations is projected only when its nested capability matches exactly. scope is always
        // written as "installation".
        if (data.TryGetProperty("operations", out var operations) &&
            operations.ValueKind == JsonValueKind.Object &&
            operations.TryGetProperty("capability", out var operationsCapability) &&
            operationsCapability.ValueKind == JsonValueKind.String &&
            operationsCapability.GetString() == "mixfiscal-operations-v1")
        {
            var projectedOperations = new JsonObject
            {
                ["capability"] = "mixfiscal-operations-v1",
                ["scope"] = "installation"
            };
            if (operations.TryGetProperty("capturedAt", out var captured) &&
                captured.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(captured.GetString(), out var capturedAt))
                projectedOperations["capturedAt"] = capturedAt.ToString("O");
            // Each action is included only when present as an object. Its fields are filtered one
            // by one, and status values outside the listed set are omitted.
            foreach (var action in new[] { "sendProducts", "checkReturns" })
            {
                if (!operations.TryGetProperty(action, out var raw) || raw.ValueKind != JsonValueKind.Object) continue;
                var projectedAction = new JsonObject();
                if (raw.TryGetProperty("isBusy", out var busy) &&
                    busy.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    projectedAction["isBusy"] = busy.GetBoolean();
                if (raw.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String &&
                    status.GetString() is "idle" or "sent" or "running" or "sending" or "success" or "skipped" or
                    "processing" or "applying" or "failed" or "attention" or "cancelled" or "error")
                    projectedAction["status"] = status.GetString()!;
                foreach (var timing in new[] { "startedAt", "updatedAt" })
                {
                    if (raw.TryGetProperty(timing, out var value) && value.ValueKind == JsonValueKind.String &&
                        DateTimeOffset.TryParse(value.GetString(), out var parsed))
                        projectedAction[timing] = parsed.ToString("O");
                }
                projectedOperations[action] = projectedAction;
            }
            projected["operations"] = projectedOperations;
        }
        // The JsonObject is serialized into a standalone JsonElement for the caller.
        return JsonSerializer.SerializeToElement(projected);
    }
}
