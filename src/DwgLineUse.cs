/*
 * Turns one loosely shaped JSON drawing entity into an immutable line-use record, fills in any
 * missing geometry, and writes the record back out as a fixed snake_case JSON shape. FromElement
 * reads every field through TryGetProperty, which accepts aliases and ignores case. It then
 * derives source handles, bounds, length, angle, centre and a normal offset from whatever the
 * input supplies. ToJson and GeometryJson only serialize the stored values. StableKey and
 * StyleText give an identity string and a searchable text string. All helpers are static, and no
 * state is shared between calls.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed record DwgLineUse
{
    public string Source { get; init; } = "";
    public int Index { get; init; }
    public string ObjectName { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Handle { get; init; } = "";
    public List<string> SourceHandles { get; init; } = new();
    public string Layer { get; init; } = "";
    public string Linetype { get; init; } = "";
    public int? Lineweight { get; init; }
    public string StyleKey { get; init; } = "";
    public string OwnershipText { get; init; } = "";
    public string RuleReason { get; init; } = "";
    public double StartX { get; init; }
    public double StartY { get; init; }
    public double EndX { get; init; }
    public double EndY { get; init; }
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    public bool HasExplicitCenter { get; init; }
    public double Length { get; init; }
    public double AngleDeg { get; init; }
    /// <summary>
    /// Signed distance of the record's infinite line from the origin, measured along the unit
    /// normal of AngleDeg. It is computed in FromElement.
    /// </summary>
    public double NormalOffset { get; init; }
    public DwgEntityBounds Bounds { get; init; } = DwgEntityBounds.Empty;

    /// <summary>
    /// Uses Handle if it is not blank, then the source handles joined with "|", then an
    /// invariant-culture composite. The composite rounds to three decimals, so a start X of 1.23456
    /// appears as "1.235".
    /// </summary>
    public string StableKey => string.IsNullOrWhiteSpace(Handle)
        ? SourceHandles.Count > 0
            ? string.Join("|", SourceHandles)
            : string.Create(CultureInfo.InvariantCulture, $"{Source}:{Index}:{Kind}:{Layer}:{Linetype}:{StartX:0.###},{StartY:0.###}-{EndX:0.###},{EndY:0.###}")
        : Handle;

    /// <summary>
    /// Skips blank parts and joins the rest with single spaces in this fixed order, so the string
    /// never has doubled separators.
    /// </summary>
    public string StyleText => string.Join(" ", new[] { Source, ObjectName, Kind, Handle, Layer, Linetype, StyleKey, OwnershipText, RuleReason }
        .Where(text => !string.IsNullOrWhiteSpace(text)));

    public JsonObject ToJson()
    {
        return new JsonObject
        {
            ["source"] = Source,
            ["index"] = Index,
            ["object_name"] = ObjectName,
            ["kind"] = Kind,
            ["handle"] = Handle,
            ["source_handles"] = new JsonArray(SourceHandles.Select(handle => (JsonNode?)JsonValue.Create(handle)).ToArray()),
            ["layer"] = Layer,
            ["linetype"] = Linetype,
            ["lineweight"] = Lineweight,
            ["style_key"] = StyleKey,
            ["ownership_text"] = OwnershipText,
            ["rule_reason"] = RuleReason,
            ["geometry"] = GeometryJson()
        };
    }

    /// <summary>
    /// Writes the centre even when it was derived rather than read. Bounds serialize through their
    /// own ToJson.
    /// </summary>
    public JsonObject GeometryJson()
    {
        var geometry = new JsonObject
        {
            ["start"] = new JsonArray(JsonValue.Create(StartX), JsonValue.Create(StartY)),
            ["end"] = new JsonArray(JsonValue.Create(EndX), JsonValue.Create(EndY)),
            ["center"] = new JsonArray(JsonValue.Create(CenterX), JsonValue.Create(CenterY)),
            ["length"] = Length,
            ["angle_deg"] = AngleDeg,
            ["bbox"] = Bounds.ToJson()
        };
        return geometry;
    }

    public static DwgLineUse? FromElement(JsonElement element, string source, int index, string ruleReason = "")
    {
        var objectName = ReadElementString(element, "object_name", "objectName");
        // An explicit "kind" wins, trimmed. Otherwise the kind is inferred from the object name,
        // which may leave it empty.
        var kind = FirstNonEmptyLocal(ReadElementString(element, "kind"), InferKind(objectName));
        var handle = ReadElementString(element, "handle");
        var sourceHandles = ReadElementStringList(element, "source_handles", "sourceHandles");
        // With no list but a single handle, the handle seeds the list, so StableKey and the JSON
        // still carry an identity.
        if (sourceHandles.Count == 0 && !string.IsNullOrWhiteSpace(handle))
        {
            sourceHandles.Add(handle);
        }

        var start = ReadPoint(element, "start");
        var end = ReadPoint(element, "end");
        var bounds = ReadBounds(element);
        // Endpoint bounds replace the read bounds only when the read ones are not valid, so a
        // supplied bbox is kept as is.
        if (!bounds.IsValid && start.Count >= 2 && end.Count >= 2)
        {
            bounds = DwgEntityBounds.FromPoints(start[0], start[1], end[0], end[1]);
        }

        // Each point needs at least two numbers, and any further coordinates are ignored.
        var hasExplicitLine = start.Count >= 2 && end.Count >= 2;
        var dx = hasExplicitLine ? end[0] - start[0] : 0d;
        var dy = hasExplicitLine ? end[1] - start[1] : 0d;
        // A supplied length wins even if it disagrees with the endpoints. From (0,0) to (3,4) the
        // derived length is 5.
        var length = ReadElementDouble(element, "length")
            ?? (hasExplicitLine ? Math.Sqrt(dx * dx + dy * dy) : 0d);
        // The derived angle is folded into [0,180) so reversed lines match. From (0,0) to (3,4)
        // gives atan2 of 53.13°, and the reverse gives -126.87°, which folds to 53.13°.
        var angle = ReadElementDouble(element, "angle_deg", "angleDeg")
            ?? (hasExplicitLine ? NormalizeAngleDeg(Math.Atan2(dy, dx) * 180d / Math.PI) : 0d);

        var center = ReadPoint(element, "center");
        var hasExplicitCenter = center.Count >= 2;
        // The centre is chosen in this order: line midpoint, then an explicit centre, then the
        // bounds centre.
        var cx = hasExplicitLine
            ? (start[0] + end[0]) / 2d
            : hasExplicitCenter
                ? center[0]
                : bounds.CenterX;
        var cy = hasExplicitLine
            ? (start[1] + end[1]) / 2d
            : hasExplicitCenter
                ? center[1]
                : bounds.CenterY;
        // The unit normal is (-sin, cos) of the angle. At 0° with centre (5,2), the normal is
        // (0,1) and the offset is 2. A supplied angle is used even when there are no endpoints.
        var normal = angle * Math.PI / 180d;
        var nx = -Math.Sin(normal);
        var ny = Math.Cos(normal);
        var normalOffset = cx * nx + cy * ny;

        return new DwgLineUse
        {
            Source = source,
            Index = index,
            ObjectName = objectName,
            Kind = kind,
            Handle = handle,
            SourceHandles = sourceHandles,
            Layer = ReadElementString(element, "layer"),
            Linetype = ReadElementString(element, "linetype", "line_type", "lineType"),
            Lineweight = ReadElementInt(element, "lineweight", "line_weight", "lineWeight"),
            StyleKey = ReadElementString(element, "style_key", "styleKey"),
            OwnershipText = string.Join(" ", new[]
            {
                ReadElementString(element, "owner", "owner_id", "ownerId", "ownership", "ownership_id", "ownershipId"),
                ReadElementString(element, "component", "component_id", "componentId", "component_name", "componentName"),
                ReadElementString(element, "part", "part_id", "partId", "part_name", "partName"),
                ReadElementString(element, "feature", "feature_id", "featureId", "feature_name", "featureName"),
                ReadElementString(element, "semantic_role", "semanticRole", "role", "category", "function")
            }.Where(text => !string.IsNullOrWhiteSpace(text))),
            RuleReason = ruleReason,
            StartX = hasExplicitLine ? start[0] : bounds.CenterX,
            StartY = hasExplicitLine ? start[1] : bounds.CenterY,
            EndX = hasExplicitLine ? end[0] : bounds.CenterX,
            EndY = hasExplicitLine ? end[1] : bounds.CenterY,
            CenterX = cx,
            CenterY = cy,
            HasExplicitCenter = hasExplicitCenter,
            Length = length,
            AngleDeg = angle,
            NormalOffset = normalOffset,
            Bounds = bounds
        };
    }

    /// <summary>
    /// The order of the checks matters. "Spline" contains "line", so it must be tested before Line.
    /// Any name containing "Line", such as a polyline, becomes "line" before Circle or Arc is
    /// checked.
    /// </summary>
    private static string InferKind(string objectName)
    {
        if (objectName.Contains("Hatch", StringComparison.OrdinalIgnoreCase)) return "hatch";
        if (objectName.Contains("Dimension", StringComparison.OrdinalIgnoreCase)) return "dimension";
        if (objectName.Contains("Leader", StringComparison.OrdinalIgnoreCase)) return "leader";
        if (objectName.Contains("Spline", StringComparison.OrdinalIgnoreCase)) return "spline";
        if (objectName.Contains("Line", StringComparison.OrdinalIgnoreCase)) return "line";
        if (objectName.Contains("Circle", StringComparison.OrdinalIgnoreCase)) return "circle";
        if (objectName.Contains("Arc", StringComparison.OrdinalIgnoreCase)) return "arc";
        return "";
    }

    private static string FirstNonEmptyLocal(params string?[] values)
    {
        foreach (var value in values)
        {
            // Returns the first non-blank value, trimmed, or "" when every value is blank.
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }

        return "";
    }

    /// <summary>
    /// In C#, % keeps the sign of the dividend. So -30 stays -30 and then becomes 150, while 190
    /// becomes 10 and 180 becomes 0.
    /// </summary>
    private static double NormalizeAngleDeg(double angle)
    {
        angle %= 180d;
        if (angle < 0d) angle += 180d;
        return angle;
    }

    private static string ReadElementString(JsonElement element, params string[] names)
    {
        if (!TryGetProperty(element, names, out var value) || value.ValueKind == JsonValueKind.Null) return "";
        // A non-string value is returned as its JSON text, so the number 7 becomes "7".
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString();
    }

    private static int? ReadElementInt(JsonElement element, params string[] names)
    {
        if (!TryGetProperty(element, names, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        // A fractional number such as 0.25 fails TryGetInt32. Its text then fails int.TryParse
        // too, so the result is null. A string "13" parses to 13.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        return int.TryParse(value.ToString(), out var parsed) ? parsed : null;
    }

    private static double? ReadElementDouble(JsonElement element, params string[] names)
    {
        if (!TryGetProperty(element, names, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var numberValue)) return numberValue;
        // String values are parsed with the invariant culture, so "1.5" reads as 1.5 whatever the
        // machine's locale.
        return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static List<string> ReadElementStringList(JsonElement element, params string[] names)
    {
        if (!TryGetProperty(element, names, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }

        // Blank entries are dropped and duplicates are removed ignoring case, keeping the first
        // spelling. Non-string items contribute their JSON text.
        return value.EnumerateArray()
            .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.ToString())
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<double> ReadPoint(JsonElement element, string name)
    {
        // Only the exact name is tried, though without regard to case.
        if (!TryGetProperty(element, new[] { name }, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return new List<double>();
        }

        var items = new List<double>();
        foreach (var item in value.EnumerateArray())
        {
            // Non-numeric items are skipped, so ["a",1,2] yields [1,2] and later numbers move into
            // earlier positions.
            if (item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out var number))
            {
                items.Add(number);
            }
        }

        return items;
    }

    private static DwgEntityBounds ReadBounds(JsonElement element)
    {
        // A nested "bbox" object is preferred. Otherwise min/max keys are looked for directly on
        // the entity.
        if (TryGetProperty(element, new[] { "bbox" }, out var bbox) && bbox.ValueKind == JsonValueKind.Object)
        {
            return ReadBoundsObject(bbox);
        }

        return ReadBoundsObject(element);
    }

    private static DwgEntityBounds ReadBoundsObject(JsonElement element)
    {
        var minX = ReadElementDouble(element, "min_x", "minX");
        var minY = ReadElementDouble(element, "min_y", "minY");
        var maxX = ReadElementDouble(element, "max_x", "maxX");
        var maxY = ReadElementDouble(element, "max_y", "maxY");
        // All four edges must be present, or the result is Empty. No check is made that min is at
        // most max.
        if (!minX.HasValue || !minY.HasValue || !maxX.HasValue || !maxY.HasValue)
        {
            return DwgEntityBounds.Empty;
        }

        return new DwgEntityBounds(minX.Value, minY.Value, maxX.Value, maxY.Value);
    }

    /// <summary>
    /// Returns the first property in document order whose name matches any alias, ignoring case.
    /// The order of the aliases themselves does not matter. A non-object element always yields
    /// false.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string[] names, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in element.EnumerateObject())
            {
                if (names.Any(name => string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    value = prop.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }
}
