/*
 * Sorts drawing lines and curves into roles (section hatch, section boundary, centre axis, hidden,
 * dimension, leader, gear pitch, thread root) using geometry and linetype tests, and also reports
 * coaxial pairs that look like a thread drawn without its root line. Most detectors return copies
 * made with `with` that carry a RuleReason text, so the records passed in are left as they are.
 * Hatch groups from DetectSectionHatchGroups feed DetectSectionHatchLines and
 * DetectSectionBoundaryLines, so the groups must be built first. The axis and thread detectors
 * share coaxial pairs from BuildCoaxialLinePairs and the projection helpers here. Several
 * detectors keep a per-call, case-insensitive set of StableKey values so that each line is yielded
 * at most once per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    /// <summary>
    /// Keeps non-degenerate lines at a hatch-like angle that are not centre, hidden or annotation
    /// lines, buckets them by angle, and clusters each bucket. Clusters of at least five lines with
    /// a nonzero spread of normal offsets become groups.
    /// </summary>
    private static List<SectionHatchGroup> DetectSectionHatchGroups(IReadOnlyList<DwgLineUse> lines)
    {
        var obliqueLines = lines
            .Where(line => line.Length > 1e-06)
            .Where(line => IsObliqueHatchAngle(line.AngleDeg))
            .Where(line => !UsesCenterLinetype(line) && !UsesHiddenLinetype(line) && !IsAnnotationEntity(line))
            .ToList();

        var groups = new List<SectionHatchGroup>();
        // The counter is shared across all angle buckets, so ids are unique within the returned
        // list and follow creation order: hatch-group-001, hatch-group-002, and so on.
        var groupIndex = 1;
        // The bucket key rounds the angle to the nearest 5 degrees. For example, 43.2/5 = 8.64
        // rounds to 9, giving 45, and 46.9 also gives 45. Math.Round rounds midpoints to even, so
        // 42.5/5 = 8.5 gives 40 but 47.5/5 = 9.5 gives 50.
        foreach (var angleGroup in obliqueLines.GroupBy(line => Math.Round(line.AngleDeg / 5d) * 5d))
        {
            // Sorting by centre X and then Y gives ClusterNearbyParallelLines the same input order
            // on every run.
            var ordered = angleGroup
                .OrderBy(line => line.CenterX)
                .ThenBy(line => line.CenterY)
                .ToList();
            // A bucket with fewer than five lines cannot contain a cluster of five, so clustering
            // is skipped for it.
            if (ordered.Count < 5)
            {
                continue;
            }

            var clusters = ClusterNearbyParallelLines(ordered);
            foreach (var cluster in clusters.Where(cluster => cluster.Count >= 5))
            {
                // A span of zero means every line in the cluster sits at the same normal offset,
                // as collinear pieces would. Such a cluster is not hatching and is rejected.
                var offsetSpan = cluster.Max(line => line.NormalOffset) - cluster.Min(line => line.NormalOffset);
                // Despite its name, this holds the median length, not the mean.
                var averageLength = Median(cluster.Select(line => line.Length));
                if (offsetSpan > 1e-06 && averageLength > 1e-06)
                {
                    groups.Add(SectionHatchGroup.FromLines(
                        $"hatch-group-{groupIndex++:000}",
                        angleGroup.Key,
                        cluster));
                }
            }
        }

        return groups;
    }

    /// <summary>
    /// Flattens the groups lazily into tagged copies of their member lines. The reason text records
    /// the group id, the angle bucket and the member count. No deduplication is done here.
    /// </summary>
    private static IEnumerable<DwgLineUse> DetectSectionHatchLines(IEnumerable<SectionHatchGroup> groups)
    {
        foreach (var group in groups)
        {
            foreach (var line in group.Lines)
            {
                yield return line with
                {
                    RuleReason = $"parallel oblique hatch group {group.Id}, angle={group.AngleBucketDeg:0.#}, count={group.Lines.Count}",
                };
            }
        }
    }

    /// <summary>
    /// For each line that is not a hatch member, the groups are tried in order. The first group
    /// that passes either the marker test or the envelope test gives the reason, and the `break`
    /// stops further checks, so each input line is yielded at most once.
    /// </summary>
    private static IEnumerable<DwgLineUse> DetectSectionBoundaryLines(
        IReadOnlyList<DwgLineUse> lines,
        IReadOnlyList<SectionHatchGroup> hatchGroups)
    {
        if (hatchGroups.Count == 0)
        {
            yield break;
        }

        // Member keys are gathered so that hatch lines themselves can never be reported as their
        // own boundary.
        var hatchKeys = hatchGroups
            .SelectMany(group => group.Lines.Select(line => line.StableKey))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines)
        {
            if (hatchKeys.Contains(line.StableKey))
            {
                continue;
            }

            foreach (var group in hatchGroups)
            {
                // The marker test needs both a boundary-like line and an overlap between the line
                // bounds and the group bounds grown by 2. The envelope test is tried only when
                // this one fails.
                if (LooksLikeBoundaryMarker(line) && group.Expanded(2d).Intersects(line.Bounds))
                {
                    yield return line with
                    {
                        RuleReason = $"boundary/break/section marker near detected hatch group {group.Id}",
                    };
                    break;
                }

                if (IsHatchEnvelopeBoundary(line, group))
                {
                    yield return line with
                    {
                        RuleReason = $"geometric envelope boundary around detected hatch group {group.Id}",
                    };
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Considers only spline and arc uses with valid bounds. Each one is checked against hatch
    /// entities with valid bounds. The curve bounds grown by 1 must meet the hatch bounds, and an
    /// edge of the curve box must lie within 2 of an edge of the hatch box. The first hatch that
    /// matches gives the reason.
    /// </summary>
    private static IEnumerable<DwgLineUse> DetectSectionBoundaryCurves(
        IReadOnlyList<DwgLineUse> uses,
        IReadOnlyList<DwgLineUse> hatchEntities)
    {
        if (hatchEntities.Count == 0)
        {
            yield break;
        }

        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var use in uses)
        {
            var bounds = use.Bounds;
            if (!bounds.IsValid ||
                (!string.Equals(use.Kind, "spline", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(use.Kind, "arc", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            foreach (var hatch in hatchEntities.Where(hatch => hatch.Bounds.IsValid))
            {
                var expandedBounds = bounds.Expanded(1d);
                if (!expandedBounds.Intersects(hatch.Bounds))
                {
                    continue;
                }

                // The perimeter test uses the unexpanded curve bounds, so the 2-unit tolerance
                // there is separate from the 1-unit growth used just above.
                if (!CurveTouchesHatchPerimeter(use.Bounds, hatch.Bounds, 2d))
                {
                    continue;
                }

                // A use whose StableKey was already emitted is dropped entirely rather than
                // matched against another hatch.
                if (!emitted.Add(use.StableKey))
                {
                    break;
                }

                yield return use with
                {
                    RuleReason = $"spline/arc boundary curve around hatch entity {hatch.Handle}",
                };
                break;
            }
        }
    }

    /// <summary>
    /// Works on bounding boxes only. It returns true if either X edge of the curve is within
    /// tolerance of either X edge of the hatch, or the same holds in Y. For example, curve MinX
    /// 10.5 against hatch MinX 9 with tolerance 2 gives 1.5, which passes whatever the Y values
    /// are. The caller's intersection test is what keeps distant curves out.
    /// </summary>
    private static bool CurveTouchesHatchPerimeter(
        DwgEntityBounds curve,
        DwgEntityBounds hatch,
        double tolerance)
    {
        var xNearPerimeter = Math.Abs(curve.MinX - hatch.MinX) <= tolerance ||
                             Math.Abs(curve.MaxX - hatch.MaxX) <= tolerance ||
                             Math.Abs(curve.MinX - hatch.MaxX) <= tolerance ||
                             Math.Abs(curve.MaxX - hatch.MinX) <= tolerance;
        var yNearPerimeter = Math.Abs(curve.MinY - hatch.MinY) <= tolerance ||
                             Math.Abs(curve.MaxY - hatch.MaxY) <= tolerance ||
                             Math.Abs(curve.MinY - hatch.MaxY) <= tolerance ||
                             Math.Abs(curve.MaxY - hatch.MinY) <= tolerance;
        return xNearPerimeter || yNearPerimeter;
    }

    /// <summary>
    /// Accepts a horizontal or vertical line, within 3 degrees, that runs along an edge of the
    /// group's bounding box. The distance tolerance is max(1, 8% of the median hatch line length).
    /// A median of 20 gives 1.6, while a median of 5 gives 0.4, which is raised to 1.
    /// </summary>
    private static bool IsHatchEnvelopeBoundary(DwgLineUse line, SectionHatchGroup group)
    {
        if (!line.Bounds.IsValid || !group.Bounds.IsValid || line.Length <= 1e-06)
        {
            return false;
        }

        // Lines that fail IsNearlyOrthogonal are rejected before the stricter 3-degree tests
        // below.
        if (!IsNearlyOrthogonal(line.AngleDeg))
        {
            return false;
        }

        var groupBounds = group.Bounds;
        var nearTolerance = Math.Max(1.0, Median(group.Lines.Select(item => item.Length)) * 0.08);
        var horizontal = AngleDifferenceDeg(line.AngleDeg, 0d) <= 3d;
        if (horizontal)
        {
            // The line's centre Y must be near the box bottom or top. Its X range must overlap the
            // box by a RangeOverlapRatio of at least 0.35. Its length may be at most max(8, 1.25 ×
            // box width): a width of 40 allows 50, and a width of 4 allows 8.
            var nearTopOrBottom = Math.Abs(line.CenterY - groupBounds.MinY) <= nearTolerance ||
                                  Math.Abs(line.CenterY - groupBounds.MaxY) <= nearTolerance;
            var overlapsExtentX = RangeOverlapRatio(line.Bounds.MinX, line.Bounds.MaxX, groupBounds.MinX, groupBounds.MaxX);
            return nearTopOrBottom &&
                   overlapsExtentX >= 0.35d &&
                   line.Length <= Math.Max(8d, (groupBounds.MaxX - groupBounds.MinX) * 1.25d);
        }

        // Mirrors the horizontal case using X edges, the Y range and the box height.
        var vertical = AngleDifferenceDeg(line.AngleDeg, 90d) <= 3d;
        if (vertical)
        {
            var nearLeftOrRight = Math.Abs(line.CenterX - groupBounds.MinX) <= nearTolerance ||
                                  Math.Abs(line.CenterX - groupBounds.MaxX) <= nearTolerance;
            var overlapsExtentY = RangeOverlapRatio(line.Bounds.MinY, line.Bounds.MaxY, groupBounds.MinY, groupBounds.MaxY);
            return nearLeftOrRight &&
                   overlapsExtentY >= 0.35d &&
                   line.Length <= Math.Max(8d, (groupBounds.MaxY - groupBounds.MinY) * 1.25d);
        }

        return false;
    }

    /// <summary>
    /// Runs three passes in order: centre linetype, then lines through circle centres, then axes of
    /// symmetric coaxial contour pairs. The emitted set is shared, so a line keeps the reason from
    /// the first pass that accepts it and is skipped by later passes.
    /// </summary>
    private static IEnumerable<DwgLineUse> DetectCenterAxisLines(IReadOnlyList<DwgLineUse> lines, IReadOnlyList<DwgLineUse> uses)
    {
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Where(UsesCenterLinetype))
        {
            if (emitted.Add(line.StableKey))
            {
                yield return line with { RuleReason = "structured linetype marks center/dash-dot axis" };
            }
        }

        // The circle list is built once and used by both the circle-centre pass and the
        // revolved-body context check.
        var circularFeatures = uses
            .Where(IsCircularCenterFeature)
            .Where(feature => feature.Bounds.IsValid)
            .ToList();
        foreach (var line in lines)
        {
            if (emitted.Contains(line.StableKey) ||
                line.Length <= 1e-06 ||
                IsAnnotationEntity(line) ||
                UsesHiddenLinetype(line))
            {
                continue;
            }

            if (!PassesThroughCircularFeatureCenter(line, circularFeatures, out var centerReason))
            {
                continue;
            }

            if (emitted.Add(line.StableKey))
            {
                yield return line with { RuleReason = centerReason };
            }
        }

        // Pair candidates leave out centre, hidden and annotation lines. Pairs with spacing of 1
        // or less are dropped, so a nearly coincident pair cannot define an axis.
        var candidates = lines
            .Where(line => line.Length > 1e-06 && line.Bounds.IsValid)
            .Where(line => !UsesCenterLinetype(line) && !UsesHiddenLinetype(line) && !IsAnnotationEntity(line))
            .ToList();
        var pairs = BuildCoaxialLinePairs(candidates)
            .Where(pair => pair.Spacing > 1d)
            .ToList();

        foreach (var line in lines)
        {
            if (emitted.Contains(line.StableKey) ||
                line.Length <= 1e-06 ||
                IsAnnotationEntity(line) ||
                UsesHiddenLinetype(line))
            {
                continue;
            }

            foreach (var pair in pairs)
            {
                // A line cannot serve as the axis of a pair it belongs to, and its angle must be
                // within 2 degrees of the pair.
                if (ReferenceEquals(line, pair.LineA) ||
                    ReferenceEquals(line, pair.LineB) ||
                    AngleDifferenceDeg(line.AngleDeg, pair.AngleDeg) > 2d)
                {
                    continue;
                }

                var normalOffset = NormalOffsetForAngle(line, pair.AngleDeg);
                // The line must lie on the pair's midline within max(0.8, 8% of spacing). A
                // spacing of 20 allows 1.6, and a spacing of 6 gives 0.48, which is raised to 0.8.
                if (Math.Abs(normalOffset - pair.AxisOffset) > Math.Max(0.8d, pair.Spacing * 0.08d))
                {
                    continue;
                }

                // Item1 and Item2 are the line's extent along the pair direction, and T0 and T1
                // are the pair's extent in the same terms.
                var axisRange = AxisRangeForAngle(line, pair.AngleDeg);
                var overlap = RangeOverlapRatio(axisRange.Item1, axisRange.Item2, pair.T0, pair.T1);
                var pairSpan = Math.Max(1e-09, pair.T1 - pair.T0);
                const double ContactOverlapRatio = 0.55;
                // All four must hold: overlap of at least 0.55, length of at least 65% of the pair
                // span, extension past both pair ends, and a revolved-body context. For example, a
                // pair span of 40 needs a line of at least 26.
                if (overlap < ContactOverlapRatio ||
                    line.Length < pairSpan * 0.65d ||
                    !AxisExtendsPastContourRange(axisRange, pair.T0, pair.T1) ||
                    !LooksLikeRevolvedAxisContext(line, pair, circularFeatures))
                {
                    continue;
                }

                // This fails only for a repeated StableKey. The break stops at the first matching
                // pair, so one reason is given per line.
                if (!emitted.Add(line.StableKey))
                {
                    break;
                }

                yield return line with
                {
                    RuleReason = $"geometric revolved-body axis; symmetric contour pair spacing={pair.Spacing:0.###} mm",
                };
                break;
            }
        }
    }

    private static bool IsCircularCenterFeature(DwgLineUse use)
    {
        return string.Equals(use.Kind, "circle", StringComparison.OrdinalIgnoreCase) &&
               use.HasExplicitCenter &&
               use.Bounds.IsValid;
    }

    /// <summary>
    /// Keeps circles whose centre lies within max(0.4, 4% of the smaller bounds side) of the
    /// infinite line, projects inside the segment padded by 2, and is fully crossed by the axis. At
    /// most three are kept. A 20×20 circle gives a tolerance of 0.8. A count of two or three
    /// reports the count, and a single match reports its handle.
    /// </summary>
    private static bool PassesThroughCircularFeatureCenter(
        DwgLineUse axis,
        IReadOnlyList<DwgLineUse> circularFeatures,
        out string reason)
    {
        // The out parameter must be assigned on every path, so it starts empty and stays empty
        // when the result is false.
        reason = "";
        var candidates = circularFeatures
            .Where(feature => LinePassesNearPoint(
                axis,
                feature.CenterX,
                feature.CenterY,
                Math.Max(0.4d, Math.Min(feature.Bounds.Width, feature.Bounds.Height) * 0.04d)))
            .Where(feature => PointProjectionWithinLine(axis, feature.CenterX, feature.CenterY, 2d))
            .Where(feature => AxisCrossesCircularFeature(axis, feature))
            .Take(3)
            .ToList();
        if (candidates.Count == 0)
        {
            return false;
        }

        reason = candidates.Count >= 2
            ? $"center line through {candidates.Count} circle/hole centers"
            : "center line through circle/hole center handle=" + candidates[0].Handle;
        return true;
    }

    /// <summary>
    /// The radius is half the larger bounds side. The axis extent must cover the circle's projected
    /// span plus an excess of 12% of the radius, clamped to 0.8–3. A radius of 10 gives an excess
    /// of 1.2, so with the centre projected at 50 the axis must run from 38.8 or less to 61.2 or
    /// more.
    /// </summary>
    private static bool AxisCrossesCircularFeature(DwgLineUse axis, DwgLineUse circle)
    {
        var radius = Math.Max(circle.Bounds.Width, circle.Bounds.Height) / 2d;
        if (radius <= 1e-06)
        {
            return false;
        }

        var range = AxisRangeForAngle(axis, axis.AngleDeg);
        var center = ProjectPointAlongAngle(circle.CenterX, circle.CenterY, axis.AngleDeg);
        var excess = Math.Max(0.8d, Math.Min(3.0d, radius * 0.12d));
        return range.Item1 <= center - radius - excess && range.Item2 >= center + radius + excess;
    }

    /// <summary>
    /// Returns the scalar projection onto the unit vector at angleDeg. The point (3,4) gives 3 at 0
    /// degrees and 4 at 90 degrees.
    /// </summary>
    private static double ProjectPointAlongAngle(double x, double y, double angleDeg)
    {
        var angleRad = angleDeg * Math.PI / 180.0;
        return x * Math.Cos(angleRad) + y * Math.Sin(angleRad);
    }

    /// <summary>
    /// A line through a circle centre is accepted at once. Otherwise the pair must be long, with
    /// span at least max(20, 2.5 × spacing), and the axis must exceed the span by 8% of it, clamped
    /// to 1.2–6. For span 50 and spacing 12, the span passes the 30 minimum and the axis needs a
    /// length of at least 54.
    /// </summary>
    private static bool LooksLikeRevolvedAxisContext(
        DwgLineUse axis,
        ThreadLinePair pair,
        IReadOnlyList<DwgLineUse> circularFeatures)
    {
        if (PassesThroughCircularFeatureCenter(axis, circularFeatures, out _))
        {
            return true;
        }

        var span = Math.Max(1e-09, pair.T1 - pair.T0);
        var excess = Math.Min(6.0d, Math.Max(1.2d, span * 0.08d));
        return span >= Math.Max(20d, pair.Spacing * 2.5d) && axis.Length >= span + excess;
    }

    /// <summary>
    /// Computes the perpendicular distance to the infinite line through both endpoints as a cross
    /// product divided by the length. For the line (0,0)–(10,0) and the point (5,0.3), this gives
    /// |−10·0.3|/10 = 0.3. A zero-length line returns false.
    /// </summary>
    private static bool LinePassesNearPoint(DwgLineUse line, double x, double y, double tolerance)
    {
        var dx = line.EndX - line.StartX;
        var dy = line.EndY - line.StartY;
        var denominator = Math.Sqrt(dx * dx + dy * dy);
        if (denominator <= 1e-09)
        {
            return false;
        }

        var distance = Math.Abs(dy * x - dx * y + line.EndX * line.StartY - line.EndY * line.StartX) / denominator;
        return distance <= tolerance;
    }

    /// <summary>
    /// t is 0 at the start and 1 at the end, and the padding converts the distance tolerance into t
    /// units. For length 10 and tolerance 2, paddingT is 0.2, so t may range from −0.2 to 1.2,
    /// which is 2 units past each end.
    /// </summary>
    private static bool PointProjectionWithinLine(DwgLineUse line, double x, double y, double tolerance)
    {
        var dx = line.EndX - line.StartX;
        var dy = line.EndY - line.StartY;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 1e-09)
        {
            return false;
        }

        var t = ((x - line.StartX) * dx + (y - line.StartY) * dy) / lengthSquared;
        var paddingT = tolerance / Math.Sqrt(lengthSquared);
        return t >= -paddingT && t <= 1.0d + paddingT;
    }

    /// <summary>
    /// The required excess is 8% of the span, clamped to 0.6–3. A span of 20 gives 1.6, so the axis
    /// must start at or before min − 1.6 and end at or after max + 1.6. The 1e-09 floor keeps a
    /// reversed range from producing a negative span.
    /// </summary>
    private static bool AxisExtendsPastContourRange(ValueTuple<double, double> axisRange, double contourMin, double contourMax)
    {
        var span = Math.Max(1e-09, contourMax - contourMin);
        var requiredExcess = Math.Min(3.0d, Math.Max(0.6d, span * 0.08d));
        return axisRange.Item1 <= contourMin - requiredExcess && axisRange.Item2 >= contourMax + requiredExcess;
    }

    /// <summary>
    /// Tags every hidden-linetype line, without any deduplication.
    /// </summary>
    private static IEnumerable<DwgLineUse> DetectHiddenLines(IEnumerable<DwgLineUse> lines)
    {
        return lines
            .Where(UsesHiddenLinetype)
            .Select(line => line with { RuleReason = "structured hidden/dashed linetype field" });
    }

    private static IEnumerable<DwgLineUse> DetectDimensionLines(IEnumerable<DwgLineUse> lines)
    {
        return lines
            .Where(IsDimensionEntity)
            .Select(line => line with { RuleReason = "dimension entity object type" });
    }

    /// <summary>
    /// Compares every pair of candidates (lengths 2 to 80, not centre, hidden or annotation lines),
    /// which is quadratic in their count. A leader needs a shared endpoint within 0.6, an angle
    /// difference of 18–80 degrees, and at least one near-orthogonal segment. For example, a
    /// horizontal line of 10 meeting a 45-degree line gives a difference of 45, which passes.
    /// </summary>
    private static IEnumerable<DwgLineUse> DetectLeaderGeometry(IReadOnlyList<DwgLineUse> lines)
    {
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidates = lines
            .Where(line => line.Length is >= 2d and <= 80d)
            .Where(line => !UsesCenterLinetype(line) && !UsesHiddenLinetype(line) && !IsAnnotationEntity(line))
            .ToList();
        // Endpoint degrees are counted once over the candidates, using the same 0.6 tolerance as
        // the endpoint matching.
        var endpointDegrees = BuildEndpointDegrees(candidates, 0.6d);
        for (var i = 0; i < candidates.Count; i++)
        {
            var first = candidates[i];
            for (var j = i + 1; j < candidates.Count; j++)
            {
                var second = candidates[j];
                if (!TryGetSharedEndpoint(first, second, 0.6d, out var sharedX, out var sharedY))
                {
                    continue;
                }

                var angleDelta = AngleDifferenceDeg(first.AngleDeg, second.AngleDeg);
                if (angleDelta < 18.0 || angleDelta > 80.0)
                {
                    continue;
                }

                if (!IsNearlyOrthogonal(first.AngleDeg) && !IsNearlyOrthogonal(second.AngleDeg))
                {
                    continue;
                }

                // A degree above 2 means three or more segments meet at the joint, such as a
                // contour corner, so the pair is rejected. Each segment also needs a free far end.
                if (EndpointDegree(endpointDegrees, sharedX, sharedY, 0.6d) > 2 ||
                    !HasFreeEndpoint(first, endpointDegrees, sharedX, sharedY, 0.6d) ||
                    !HasFreeEndpoint(second, endpointDegrees, sharedX, sharedY, 0.6d))
                {
                    continue;
                }

                const string Reason = "connected short dogleg leader geometry";
                if (emitted.Add(first.StableKey))
                {
                    yield return first with { RuleReason = Reason };
                }
                if (emitted.Add(second.StableKey))
                {
                    yield return second with { RuleReason = Reason };
                }
            }
        }
    }

    /// <summary>
    /// Tags uses with a gear pitch role, and copies OwnershipText into the reason.
    /// </summary>
    private static IEnumerable<DwgLineUse> DetectGearPitchLines(IEnumerable<DwgLineUse> uses)
    {
        return uses
            .Where(IsGearPitchRole)
            .Select(line => line with { RuleReason = "structured gear ownership/role: " + line.OwnershipText });
    }

    /// <summary>
    /// Tags both lines of a narrow coaxial pair (spacing above 0.5 and up to 30, each line at least
    /// 1.2 × spacing) when a slightly wider coaxial pair encloses it. The enclosing pair is taken
    /// as the outer contour and the narrow pair as the root lines.
    /// </summary>
    private static IEnumerable<DwgLineUse> DetectThreadRootLines(IReadOnlyList<DwgLineUse> lines)
    {
        var candidates = lines
            .Where(line => line.Length > 1e-06 && line.Bounds.IsValid)
            .Where(line => !UsesCenterLinetype(line) && !UsesHiddenLinetype(line) && !IsAnnotationEntity(line))
            .ToList();
        // The pairs are materialised because the contour search below scans the full list again
        // for every pair.
        var pairs = BuildCoaxialLinePairs(candidates).ToList();
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in pairs.Where(pair => pair.Spacing <= 30d && pair.Spacing > 0.5d))
        {
            if (Math.Min(pair.LineA.Length, pair.LineB.Length) < pair.Spacing * 1.2d)
            {
                continue;
            }

            // The contour must be within 2 degrees and share the axis within max(0.5, 5% of
            // spacing). It must be wider by at least max(0.2, 2%) and by no more than max(4, 35%
            // of its own spacing), with an overlap of 0.5 or more. The closest such pair is
            // chosen. Inner 8.5 against outer 10 differs by 1.5, which lies between 0.2 and 4 and
            // passes.
            var contour = pairs
                .Where(other => !ReferenceEquals(other, pair))
                .Where(other => !PairsShareLine(pair, other))
                .Where(other => AngleDifferenceDeg(pair.AngleDeg, other.AngleDeg) <= 2d)
                .Where(other => Math.Abs(pair.AxisOffset - other.AxisOffset) <= Math.Max(0.5d, pair.Spacing * 0.05d))
                .Where(other => other.Spacing > pair.Spacing)
                .Where(other => other.Spacing - pair.Spacing >= Math.Max(0.2d, pair.Spacing * 0.02d))
                .Where(other => other.Spacing - pair.Spacing <= Math.Max(4.0d, other.Spacing * 0.35d))
                .Where(other => RangeOverlapRatio(pair.T0, pair.T1, other.T0, other.T1) >= 0.5d)
                .OrderBy(other => other.Spacing - pair.Spacing)
                .FirstOrDefault();
            if (contour is null)
            {
                continue;
            }

            var reason = $"symmetric axial pair spacing={pair.Spacing:0.###} mm <= 30 mm; nearby larger coaxial contour pair spacing={contour.Spacing:0.###} mm";
            foreach (var line in new[] { pair.LineA, pair.LineB })
            {
                if (emitted.Add(line.StableKey))
                {
                    yield return line with { RuleReason = reason };
                }
            }
        }
    }

    /// <summary>
    /// Takes pairs with spacing above 0.5 and up to 30 whose lines are each at least max(3, 1.15 ×
    /// spacing) long, so a spacing of 10 needs 11.5. They are processed widest first. A pair is
    /// reported only if it has neither an enclosing contour pair nor an inner root pair, and it has
    /// at least two pieces of contour evidence.
    /// </summary>
    private static IEnumerable<JsonObject> DetectMissingThreadRootLineIssues(IReadOnlyList<DwgLineUse> lines)
    {
        var candidates = lines
            .Where(line => line.Length > 1e-06 && line.Bounds.IsValid)
            .Where(line => !UsesCenterLinetype(line) && !UsesHiddenLinetype(line) && !IsAnnotationEntity(line))
            .ToList();
        var pairs = BuildCoaxialLinePairs(candidates)
            .Where(pair => pair.Spacing > 0.5d && pair.Spacing <= 30d)
            .Where(pair => Math.Min(pair.LineA.Length, pair.LineB.Length) >= Math.Max(3.0d, pair.Spacing * 1.15d))
            .OrderByDescending(pair => pair.Spacing)
            .ToList();

        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pairs)
        {
            // A pair that is itself the root of a wider contour, or that already has a root pair
            // inside it, is not a thread missing its root line.
            if (HasNearbyOuterThreadContour(pair, pairs) || HasInnerThreadRootPair(pair, pairs))
            {
                continue;
            }

            var evidence = DescribeThreadContourEvidence(pair, lines, pairs);
            if (evidence.Item1 < 2)
            {
                continue;
            }

            // The key uses values rounded to three decimals, so pairs that match at that precision
            // are reported once.
            var key = $"{pair.AngleDeg:0.###}:{pair.AxisOffset:0.###}:{pair.Spacing:0.###}:{pair.T0:0.###}:{pair.T1:0.###}";
            if (!emitted.Add(key))
            {
                continue;
            }

            yield return BuildMissingThreadRootLineIssue(pair, evidence.Item2, evidence.Item3);
        }
    }

    /// <summary>
    /// Mirrors the contour search in DetectThreadRootLines with two differences: the axis tolerance
    /// scales with the outer spacing, and the overlap threshold is 0.45.
    /// </summary>
    private static bool HasNearbyOuterThreadContour(ThreadLinePair inner, IReadOnlyList<ThreadLinePair> pairs)
    {
        return pairs.Any(outer =>
            !ReferenceEquals(outer, inner) &&
            !PairsShareLine(inner, outer) &&
            AngleDifferenceDeg(inner.AngleDeg, outer.AngleDeg) <= 2d &&
            Math.Abs(inner.AxisOffset - outer.AxisOffset) <= Math.Max(0.5d, outer.Spacing * 0.05d) &&
            outer.Spacing > inner.Spacing &&
            outer.Spacing - inner.Spacing >= Math.Max(0.2d, inner.Spacing * 0.02d) &&
            outer.Spacing - inner.Spacing <= Math.Max(4.0d, outer.Spacing * 0.35d) &&
            RangeOverlapRatio(inner.T0, inner.T1, outer.T0, outer.T1) >= 0.45d);
    }

    /// <summary>
    /// Checks from the opposite side: it looks for a narrower coaxial pair inside the contour, with
    /// the same width-difference band and an overlap of 0.45 or more.
    /// </summary>
    private static bool HasInnerThreadRootPair(ThreadLinePair contour, IReadOnlyList<ThreadLinePair> pairs)
    {
        return pairs.Any(inner =>
            !ReferenceEquals(inner, contour) &&
            !PairsShareLine(inner, contour) &&
            AngleDifferenceDeg(inner.AngleDeg, contour.AngleDeg) <= 2d &&
            Math.Abs(inner.AxisOffset - contour.AxisOffset) <= Math.Max(0.5d, contour.Spacing * 0.05d) &&
            inner.Spacing < contour.Spacing &&
            contour.Spacing - inner.Spacing >= Math.Max(0.2d, inner.Spacing * 0.02d) &&
            contour.Spacing - inner.Spacing <= Math.Max(4.0d, contour.Spacing * 0.35d) &&
            RangeOverlapRatio(inner.T0, inner.T1, contour.T0, contour.T1) >= 0.45d);
    }
}
