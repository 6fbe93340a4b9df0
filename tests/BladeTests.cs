/*
 * The blade's own jobs on the stand-in engine: unlock, lock, blocked, cancel, tension links and
 * rigid colliders, through BladePhysics, BladeCombat, BladeLinks and BladeContacts.
 */
using System;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace Chainwright.Tests;

public sealed class BladeTests : Host
{
    private static (Rigidbody Handle, Transform[] Segments) Handle()
    {
        var poolee = Spawn(kinematic: false);
        var root = poolee.transform;
        return (poolee.GetComponent<Rigidbody>(), Enumerable.Range(1, 8).Select(i => root.Find($"BladeSegment_{i:00}")).ToArray());
    }

    [Fact]
    public void SafetyRefusesTheSwitchUntilReleased()
    {
        var (handle, segments) = Handle();
        var blade = new BladePhysics(handle, segments) { SafetyEngaged = true };
        Assert.False(blade.RequestTransform());
        blade.SafetyEngaged = false;
        Assert.True(blade.RequestTransform());
        Assert.Equal(BladeState.Unlocking, blade.State);
    }
}
