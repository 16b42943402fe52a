// Stand-in for the application's base assembly (namespaces Rendario.Applications.Perseus.Base.*):
// the plug-in facing value types (lengths in millimetres, angles in radians), their conversions to
// the application's own types, and the job and permission enums.
using System;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Length
    {
        public static Length FromMillimeters(double millimeters)
        {
            return new Length { Millimeters = millimeters };
        }

        public double Millimeters { get; private set; }
    }

    public struct Angle
    {
        public static Angle FromRadians(double radians)
        {
            return new Angle { Radians = radians };
        }

        public double Radians { get; private set; }
    }

    public struct Position
    {
        public Position(Length x, Length y)
            : this()
        {
            X = x;
            Y = y;
        }

        public Length? X { get; set; }

        public Length? Y { get; set; }

        public static bool operator ==(Position a, Position b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Position a, Position b)
        {
            return !a.Equals(b);
        }

        public override bool Equals(object obj)
        {
            return obj is Position && ((Position)obj).X.Equals(X) && ((Position)obj).Y.Equals(Y);
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode();
        }
    }

    /// <summary>
    /// A rectangle on the stage, in millimetres; Top is its smallest Y.
    /// </summary>
    public struct FovRectangle
    {
        public static readonly FovRectangle Empty = new FovRectangle();

        public FovRectangle(double left, double top, double width, double height)
            : this()
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public double Left { get; private set; }

        public double Top { get; private set; }

        public double Width { get; private set; }

        public double Height { get; private set; }
    }

    public class EventArgs<T> : Rendario.EventArgs<T>
    {
        public EventArgs(T data)
            : base(data)
        {
        }
    }

    public class FovState
    {
    }

    public class ViewerDragData
    {
    }
}

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    public static class Conversions
    {
        public static double ToRendarioType(this Length length)
        {
            return length.Millimeters;
        }

        public static double ToRendarioType(this Angle angle)
        {
            return angle.Radians;
        }

        public static PointLength ToPointLength(this Position position)
        {
            return new PointLength(position.X.GetValueOrDefault().Millimeters, position.Y.GetValueOrDefault().Millimeters);
        }

        public static StagePosition ToSalPosition(this Position position)
        {
            return new StagePosition(position.X.GetValueOrDefault().Millimeters, position.Y.GetValueOrDefault().Millimeters);
        }
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    public enum JobState
    {
        Idle,
        Started
    }

    [Flags]
    public enum LayerPermission
    {
        Add = 1,
        Delete = 2,
        HolderSupport = 4,
        AllWithHolderSupport = Add | Delete | HolderSupport
    }

    public interface IJobTask
    {
        JobState State { get; }

        event EventHandler StateChanged;
    }
}
