/*
 * Reduces a panel message to a dictionary with only type camera-state, an allowed role, boolean
 * live and recording flags, and non-negative finite at and fps numbers. A root that is a JSON
 * string is unwrapped and its text parsed as the message. Oversized, malformed or other input
 * gives null.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace HomeSecurityDesktop;

internal static class PanelDiagnostics {
  internal static object? Project(string json) {
    // Length counts UTF-16 characters, and this limit applies before any parsing.
    if (json.Length > 16384) return null;
    try {
      using var outer = JsonDocument.Parse(json, new JsonDocumentOptions {
        MaxDepth = 8,
      });
      // Non-string roots fall back to the original text, so it is parsed a second time.
      var message = outer.RootElement.ValueKind == JsonValueKind.String
        ? outer.RootElement.GetString()
        : json;
      if (message is null) return null;
      using var inner = JsonDocument.Parse(message, new JsonDocumentOptions {
        MaxDepth = 8,
      });
      var root = inner.RootElement;
      if (root.ValueKind != JsonValueKind.Object
        || !root.TryGetProperty("type", out var type)
        || type.ValueKind != JsonValueKind.String
        || type.GetString() != "camera-state") {
        return null;
      }
      var projected = new Dictionary<string, object?> { ["type"] = "camera-state" };
      if (root.TryGetProperty("role", out var role)
        && role.ValueKind == JsonValueKind.String) {
        var value = role.GetString();
        // Other role values are dropped, while the rest of the result is still returned.
        if (value == "transmitter" || value == "webrtc") projected["role"] = value;
      }
      foreach (var key in new[] { "live", "recording" }) {
        if (root.TryGetProperty(key, out var item)
          && item.ValueKind is JsonValueKind.True or JsonValueKind.False) {
          projected[key] = item.GetBoolean();
        }
      }
      foreach (var key in new[] { "at", "fps" }) {
        if (root.TryGetProperty(key, out var item)
          && item.TryGetFiniteNumber(out var value)) {
          projected[key] = value;
        }
      }
      return projected;
    } catch (JsonException) {
      return null;
    }
  }

  private static bool TryGetFiniteNumber(
    this JsonElement value,
    out double number
  ) {
    number = 0;
    // A value such as -1 or the string "5" fails, so Project omits that key.
    return value.ValueKind == JsonValueKind.Number
      && value.TryGetDouble(out number)
      && double.IsFinite(number)
      && number >= 0;
  }
}
