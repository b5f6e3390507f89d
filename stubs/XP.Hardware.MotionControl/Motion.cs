// Stand-in for the motion module of the wider product (XP.Hardware.MotionControl), which is not in
// this repository. Simulated axes move at once to the position asked for and publish
// AxisStatusChangedEvent and GeometryUpdatedEvent; a reset sends every axis home; the doors are a
// flag. Geometry relation: the XRay axis position is the source-to-object distance (FOD), the Z
// axis position is the source-to-detector distance (FDD), and magnification = FDD / FOD.
using Prism.Events;
using XP.Hardware.MotionControl.Abstractions.Enums;
using XP.Hardware.MotionControl.Abstractions.Events;

namespace XP.Hardware.MotionControl.Abstractions.Enums
{
    public enum AxisId { X, Y, Z, XRay }

    public enum RotaryAxisId { ImagingAngle, DetectorTilt, SampleRotation }
}

namespace XP.Hardware.MotionControl.Abstractions
{
    /// <summary>Outcome of a motion command.</summary>
    public record MotionResult(bool Success, string ErrorMessage)
    {
        public static MotionResult Ok() => new(true, string.Empty);
        public static MotionResult Fail(string message) => new(false, message);
    }

    /// <summary>FOD, FDD (mm) and magnification.</summary>
    public record GeometryData(double FOD, double FDD, double Magnification);

    public interface ILinearAxis
    {
        AxisId Id { get; }
        double ActualPosition { get; }
        MotionResult MoveTo(double position);
    }

    public interface IRotaryAxis
    {
        RotaryAxisId Id { get; }
        double ActualAngle { get; }
        MotionResult MoveTo(double angle);
    }

    public interface IAxisReset
    {
        MotionResult Reset();
    }

    public interface IMotionSystem
    {
        IAxisReset AxisReset { get; }
        IReadOnlyList<ILinearAxis> LinearAxes { get; }
        IReadOnlyList<IRotaryAxis> RotaryAxes { get; }
        ILinearAxis GetLinearAxis(AxisId id);
        IRotaryAxis GetRotaryAxis(RotaryAxisId id);
    }

    /// <summary>The simulated axes, their home positions and the events they publish.</summary>
    public class SimulatedMotionSystem : IMotionSystem, IAxisReset
    {
        private static readonly Dictionary<AxisId, double> LinearHome = new() { [AxisId.X] = 0, [AxisId.Y] = 0, [AxisId.Z] = 500, [AxisId.XRay] = 100 };
        private readonly IEventAggregator _events;
        private readonly Dictionary<AxisId, Linear> _linear;
        private readonly Dictionary<RotaryAxisId, Rotary> _rotary;

        public SimulatedMotionSystem(IEventAggregator events)
        {
            _events = events;
            _linear = LinearHome.ToDictionary(h => h.Key, h => new Linear(this, h.Key, h.Value));
            _rotary = Enum.GetValues<RotaryAxisId>().ToDictionary(id => id, id => new Rotary(this, id));
        }

        public IAxisReset AxisReset => this;
        public IReadOnlyList<ILinearAxis> LinearAxes => _linear.Values.ToList();
        public IReadOnlyList<IRotaryAxis> RotaryAxes => _rotary.Values.ToList();
        public ILinearAxis GetLinearAxis(AxisId id) => _linear[id];
        public IRotaryAxis GetRotaryAxis(RotaryAxisId id) => _rotary[id];

        public GeometryData Geometry
        {
            get
            {
                double fod = _linear[AxisId.XRay].ActualPosition, fdd = _linear[AxisId.Z].ActualPosition;
                return new GeometryData(fod, fdd, fod > 0 ? fdd / fod : 0);
            }
        }

        public MotionResult Reset()
        {
            foreach (var axis in _linear.Values) axis.Position = LinearHome[axis.Id];
            foreach (var axis in _rotary.Values) axis.Angle = 0;
            Moved("All", 0);
            return MotionResult.Ok();
        }

        private void Moved(string axis, double position)
        {
            _events.GetEvent<AxisStatusChangedEvent>().Publish(new AxisStatusChangedData(axis, position, false));
            _events.GetEvent<GeometryUpdatedEvent>().Publish(Geometry);
        }

        private sealed class Linear(SimulatedMotionSystem owner, AxisId id, double home) : ILinearAxis
        {
            public double Position = home;
            public AxisId Id => id;
            public double ActualPosition => Position;

            public MotionResult MoveTo(double position)
            {
                if (id == AxisId.XRay && position <= 0) return MotionResult.Fail("The source must stay above 0 mm.");
                Position = position;
                owner.Moved(id.ToString(), position);
                return MotionResult.Ok();
            }
        }

        private sealed class Rotary(SimulatedMotionSystem owner, RotaryAxisId id) : IRotaryAxis
        {
            public double Angle;
            public RotaryAxisId Id => id;
            public double ActualAngle => Angle;

            public MotionResult MoveTo(double angle)
            {
                Angle = angle;
                owner.Moved(id.ToString(), angle);
                return MotionResult.Ok();
            }
        }
    }
}

namespace XP.Hardware.MotionControl.Abstractions.Events
{
    /// <summary>An axis moved (or all axes, after a reset).</summary>
    public record AxisStatusChangedData(string Axis, double Position, bool IsMoving);

    public class AxisStatusChangedEvent : PubSubEvent<AxisStatusChangedData>
    {
    }

    public class GeometryUpdatedEvent : PubSubEvent<XP.Hardware.MotionControl.Abstractions.GeometryData>
    {
    }
}

namespace XP.Hardware.MotionControl.Services
{
    using XP.Hardware.MotionControl.Abstractions;

    public interface IMotionControlService
    {
        bool IsDoorOpen { get; }
        MotionResult OpenDoor();
        MotionResult CloseDoor();
        GeometryData GetCurrentGeometry();
    }

    /// <summary>Doors as a flag; geometry from the simulated axes.</summary>
    public class SimulatedMotionControlService(SimulatedMotionSystem motionSystem) : IMotionControlService
    {
        public bool IsDoorOpen { get; private set; }

        public MotionResult OpenDoor()
        {
            if (IsDoorOpen) return MotionResult.Fail("The door is already open.");
            IsDoorOpen = true;
            return MotionResult.Ok();
        }

        public MotionResult CloseDoor()
        {
            if (!IsDoorOpen) return MotionResult.Fail("The door is already closed.");
            IsDoorOpen = false;
            return MotionResult.Ok();
        }

        public GeometryData GetCurrentGeometry() => motionSystem.Geometry;
    }
}
