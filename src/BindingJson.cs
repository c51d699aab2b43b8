/*
 * Removes from a JSON document's top-level "bindings" array every object whose "id" string equals
 * either of two fixed identifiers, ignoring case, and rewrites the document with all other
 * top-level properties in their original order. A null or empty string, a document without a
 * "bindings" array, or one with no matching entry comes back as the same string unchanged;
 * malformed JSON makes the parse throw.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace NivalisSlowDays {
	/// <summary>Rewrites one managed InputActionAsset document while preserving unknown schema fields.</summary>
	internal static class BindingJson {
		internal const string WaitId = "495c85ec-ebbd-47ae-8b9c-91a662d095eb";
		internal const string WaitGamepadId = "73a613ea-91c5-4aac-af1c-ff77e2968d34";

		internal static string WithoutWait(string json) {
			bool IsWait(JsonElement entry) => entry.ValueKind == JsonValueKind.Object &&
				entry.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String &&
				(string.Equals(id.GetString(), WaitId, StringComparison.OrdinalIgnoreCase) ||
					string.Equals(id.GetString(), WaitGamepadId, StringComparison.OrdinalIgnoreCase));

			if (string.IsNullOrEmpty(json)) return json;
			using var document = JsonDocument.Parse(json);
			var root = document.RootElement;
			if (!root.TryGetProperty("bindings", out var bindings) || bindings.ValueKind != JsonValueKind.Array) return json;
			// Returning early keeps the original text byte for byte, formatting included, when
			// nothing would be removed.
			if (!bindings.EnumerateArray().Any(IsWait)) return json;

			using var stream = new System.IO.MemoryStream();
			// The writer must be disposed, flushing its buffer, before the stream is read below.
			using (var writer = new Utf8JsonWriter(stream)) {
				writer.WriteStartObject();
				foreach (var property in root.EnumerateObject()) {
					if (property.Name != "bindings") { property.WriteTo(writer); continue; }
					writer.WriteStartArray("bindings");
					foreach (var entry in bindings.EnumerateArray()) if (!IsWait(entry)) entry.WriteTo(writer);
					writer.WriteEndArray();
				}
				writer.WriteEndObject();
			}
			// The rewritten output is compact, so the original whitespace is lost.
			return System.Text.Encoding.UTF8.GetString(stream.ToArray());
		}
	}
}
