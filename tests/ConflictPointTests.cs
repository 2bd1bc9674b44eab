/*
 * Exercises ConflictPoint and FirstConflictPoint bookings with two drivers whose controllers get
 * the same configured vehicle length. Each test builds a fresh point, asks for a window with
 * FindWindow or FindWindowForTime, and books it with AddDriver. It then checks what a second
 * request gets: a WindowFoundInfo with its arrival time and final speed, or a WindowNotFoundInfo
 * with the time change it needs. EngineHost.Reset runs before and after every test.
 */
using System;
using UnityEngine;
using Xunit;
using static ConflictPoint;

/// <summary>
/// Bookings of real drivers at conflict points; a vehicle holds a point for half its buffered
/// length before and after its arrival.
/// </summary>
public class ConflictPointTests : IDisposable
{
    /// <summary>
    /// With Distance 30 and Speed 10, an unhindered driver arrives 3 s after its start time.
    /// </summary>
    private const float ExtraBuffer = 1;
    private const float Distance = 30;
    private const float Speed = 10;
    private readonly float minSpeed = Config.GetSettings().AutonomousIntersectionSettings.MinConflictPointSpeed;
    private readonly SpawnManager spawnManager;
    private readonly ArtificialDriver first, second;

    public ConflictPointTests()
    {
        // Reset runs before any GameObject is made, so nothing from an earlier test is live.
        EngineHost.Reset();
        spawnManager = new GameObject().AddComponent<SpawnManager>();
        first = Driver();
        second = Driver();
    }

    public void Dispose() => EngineHost.Reset();

    private ArtificialDriver Driver()
    {
        var controller = new GameObject().AddComponent<VehicleController>();
        controller.VehicleLength = Config.GetSettings().VehicleSettings.VehicleLength;
        return new ArtificialDriver(controller, spawnManager);
    }

    private WindowInfo Request(ConflictPoint point, ArtificialDriver driver, float startTime = 0, float distance = Distance)
    {
        return point.FindWindow(Speed, startTime, minSpeed, Speed, driver.Controller, distance, 0);
    }

    private static WindowFoundInfo Found(WindowInfo info) => Assert.IsType<WindowFoundInfo>(info);

    /// <summary>
    /// Half the vehicle length times the point's buffer, divided by the window's final speed, is
    /// the time the vehicle holds the point on each side of its arrival. The first controller's
    /// length serves for both drivers because Driver gives each the same configured length.
    /// </summary>
    private float PassTime(ConflictPoint point, WindowFoundInfo window) => first.Controller.HalfVehicleLength * point.VehicleLengthBuffer / window.FinalSpeed;

    [Fact]
    public void BookingPushesTheNextDriverPastItUntilRemovedOrReset()
    {
        var point = new ConflictPoint(false, ExtraBuffer);
        WindowFoundInfo free = Found(Request(point, first));
        Assert.Equal(Distance / Speed, free.ArrivalTime, 3);
        Assert.Equal(Speed, free.FinalSpeed);
        point.AddDriver(first, free);

        WindowFoundInfo later = Found(Request(point, second));
        Assert.True(later.FinalSpeed < Speed);
        // The second hold may begin only once the first ends plus SmallTimeBuffer; the 0.001
        // allows for float rounding.
        Assert.True(later.ArrivalTime - PassTime(point, later) >= free.ArrivalTime + PassTime(point, free) + AutonomousIntersection.SmallTimeBuffer - 0.001f);

        // Removing the only booking, or Reset after two bookings, frees the point, so the second
        // driver gets the 3 s arrival again.
        point.RemoveDriver(first);
        Assert.Equal(free.ArrivalTime, Found(Request(point, second)).ArrivalTime, 3);
        point.AddDriver(first, free);
        point.AddDriver(second, later);
        point.Reset();
        Assert.Equal(free.ArrivalTime, Found(Request(point, second)).ArrivalTime, 3);
    }

    [Fact]
    public void DriverTooCloseToChangeSpeedIsToldHowMuchLaterToCome()
    {
        // Starting half a vehicle length away at the first driver's 3 s arrival puts the second
        // driver inside the first driver's hold.
        float near = first.Controller.HalfVehicleLength;
        var point = new ConflictPoint(false, ExtraBuffer);
        point.AddDriver(first, Found(Request(point, first)));
        float start = Distance / Speed;
        var blocked = Assert.IsType<WindowNotFoundInfo>(point.FindWindowForTime(Speed, start, minSpeed, Speed, second.Controller, near, 0, 0));
        // NeededTimeChange is the exact boundary: 0.01 s less still fails and 0.01 s more
        // succeeds.
        Assert.IsType<WindowNotFoundInfo>(Request(point, second, start + blocked.NeededTimeChange - 0.01f, near));
        Found(Request(point, second, start + blocked.NeededTimeChange + 0.01f, near));

        // The window start is now 6 s and the start time is 0, so NeededTimeChange is used
        // directly as the new start time.
        var early = Assert.IsType<WindowNotFoundInfo>(point.FindWindowForTime(Speed, 0, minSpeed, Speed, second.Controller, near, 2 * start, 0));
        Assert.IsType<WindowNotFoundInfo>(point.FindWindowForTime(Speed, early.NeededTimeChange - 0.01f, minSpeed, Speed, second.Controller, near, 2 * start, 0));
        Found(point.FindWindowForTime(Speed, early.NeededTimeChange + 0.01f, minSpeed, Speed, second.Controller, near, 2 * start, 0));
    }

    [Fact]
    public void SingleLanePointKeepsDriversInTheirBookedOrder()
    {
        var crossing = new ConflictPoint(false, ExtraBuffer);
        var singleLane = new ConflictPoint(true, ExtraBuffer);
        // Booked from start time 2, the first driver arrives at 5 s on both points.
        WindowFoundInfo booked = Found(Request(singleLane, first, 2));
        crossing.AddDriver(first, booked);
        singleLane.AddDriver(first, booked);

        // At the crossing point the second driver keeps its 3 s arrival, ahead of the booking; the
        // single-lane point puts it behind.
        Assert.Equal(Distance / Speed, Found(Request(crossing, second)).ArrivalTime, 3);
        WindowFoundInfo behind = Found(Request(singleLane, second));
        Assert.True(behind.ArrivalTime - PassTime(singleLane, behind) >= booked.ArrivalTime + PassTime(singleLane, booked));
    }

    [Fact]
    public void SlowingDownInTooShortADistanceIsAnError()
    {
        var point = new ConflictPoint(false, ExtraBuffer);
        // Reaching minSpeed from Speed within 1 unit of distance is expected to be impossible, and
        // FindWindow throws.
        Assert.Throws<ArgumentException>(() => point.FindWindow(Speed, 0, minSpeed, minSpeed, first.Controller, 1, 0));
    }

    [Fact]
    public void FirstPointPlansASpecialSlowDownForALateWindow()
    {
        var point = new FirstConflictPoint(ExtraBuffer);
        VehicleController controller = first.Controller;
        foreach (float windowStart in new[] { 4f, 6f })
        {
            WindowFoundInfo late = Found(point.FindWindowForTime(Speed, 0, minSpeed, Speed, controller, Distance, windowStart, 0));
            float slow = point.SavedSpecialSlowDownSpeed.Value, end = late.FinalSpeed;
            Assert.InRange(slow, 0, Speed - 0.1f);
            Assert.Equal(windowStart + PassTime(point, late), late.ArrivalTime, 2);
            // Brake to the slow speed, wait, speed up again and cruise: the plan ends at the point on time.
            float braking = (Speed - slow) / controller.BrakeDeceleration, speedingUp = (end - slow) / controller.Acceleration;
            Assert.Equal(late.ArrivalTime, braking + late.WaitBeforeSpeedChange + speedingUp + late.WaitAfterSpeedChange, 2);
            Assert.Equal(Distance, (Speed + slow) / 2 * braking + slow * late.WaitBeforeSpeedChange + (slow + end) / 2 * speedingUp + end * late.WaitAfterSpeedChange, 1);
        }
        // The last loop pass, with the window at 6 s, ends with a saved slow-down speed of 0.
        Assert.Equal(0, point.SavedSpecialSlowDownSpeed);

        // A request without a late window start sets the saved speed back to null.
        Found(Request(point, first));
        Assert.Null(point.SavedSpecialSlowDownSpeed);

        // Too close to stop and start again, a driver keeps the plain window.
        WindowFoundInfo plain = Found(point.FindWindowForTime(12, 0, minSpeed, 3, controller, 7, 0.25f, 0));
        Assert.Null(point.SavedSpecialSlowDownSpeed);
        Assert.Equal(3, plain.FinalSpeed);
    }

    [Fact]
    public void FirstPointTurnsAwayAFollowerThatWouldCatchUpWithItsSlowLeader()
    {
        var point = new FirstConflictPoint(ExtraBuffer);
        // The leader is booked from minSpeed, so a follower at Speed from the same start would
        // reach it.
        point.AddDriver(first, Found(point.FindWindow(minSpeed, 0, minSpeed, first.Controller.MaxSpeed, first.Controller, Distance, 0)));

        Assert.Equal(0, Assert.IsType<WindowNotFoundInfo>(Request(point, second)).NeededTimeChange);
        Found(Request(point, second, 0, 4 * Distance));
        // A follower that starts once the leader is through is timed from its own start.
        Found(Request(point, second, 2 * Distance / minSpeed));
        point.Reset();
        Found(Request(point, second));
    }
}
