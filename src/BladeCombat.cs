/*
 * Captures a blade component's one stab point and two slash blades, then toggles them as one unit.
 * Switching off releases every held stab and slash joint and gives the component empty arrays, so
 * it has no native contacts. Switching on puts the captured arrays back, and Dispose always
 * switches on.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Chainwright;

/// Removes both native blade contact groups as one unit.
internal sealed class BladeCombat : IDisposable
{
    /// <summary>
    /// The captured arrays are what SetActive(true) restores, so they must be read before any swap.
    /// </summary>
    private readonly StabSlash component;
    private readonly Il2CppReferenceArray<StabSlash.StabPoint> points;
    private readonly Il2CppReferenceArray<StabSlash.SlashBlade> edges;
    /// <summary>
    /// Shared empty arrays stand in for both groups while inactive.
    /// </summary>
    private readonly Il2CppReferenceArray<StabSlash.StabPoint> noPoints = new(0);
    private readonly Il2CppReferenceArray<StabSlash.SlashBlade> noEdges = new(0);
    /// <summary>
    /// Starts true because the constructor leaves the component holding its own arrays.
    /// </summary>
    private bool active = true;

    public BladeCombat(StabSlash component)
    {
        if (!component) throw new InvalidOperationException("Native blade component is missing. Replace the pallet.");
        this.component = component;
        points = component.stabPoints;
        edges = component.slashBlades;
        // Only the exact layout of one stab point and two slash blades is accepted; any other
        // count throws.
        if (points == null || points.Length != 1 || edges == null || edges.Length != 2)
            throw new InvalidOperationException("Native blade contact points are incomplete.");
    }

    public void SetActive(bool value)
    {
        // Repeating the current state does nothing, so a second SetActive(false) releases no
        // joints.
        if (!component || active == value) return;
        if (!value)
        {
            // Joints are released while the captured arrays are still the component's own, before
            // the empty arrays replace them.
            foreach (var point in points)
                // Iterating backwards keeps the remaining indices valid.
                for (var joint = point.stabJoints.Length - 1; joint >= 0; joint--)
                    if (point.stabJoints[joint]?.joint) point.UnStab(joint, false);
            foreach (var edge in edges)
                for (var joint = edge.bladeJoints.Length - 1; joint >= 0; joint--)
                    if (edge.bladeJoints[joint]?.joint) edge.UnSlash(joint, false);
        }
        component.stabPoints = value ? points : noPoints;
        component.slashBlades = value ? edges : noEdges;
        active = value;
    }

    public void Dispose() => SetActive(true);
}
