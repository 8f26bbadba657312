namespace OpenSWR.Sim;

/// <summary>A vector in tactical space: X starboard, Y up, Z ahead.</summary>
public readonly record struct V3(double X, double Y, double Z)
{
    public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3 operator -(V3 a) => new(-a.X, -a.Y, -a.Z);
    public static V3 operator *(V3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static implicit operator V3((double X, double Y, double Z) t) => new(t.X, t.Y, t.Z);
    public static readonly V3 Zero = new(0, 0, 0);
    public double Dot(V3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public double LengthSquared => Dot(this);
    public double Length => Math.Sqrt(LengthSquared);
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
    /// <summary>A zero vector normalises to itself; callers test IsZero instead of relying on a throw.</summary>
    public V3 Normalised() => IsZero ? this : this * (1 / Length);
    /// <summary>
    /// Rotation about Y leaves Y alone; a theta of π/2 takes (1,0,0) to (0,0,1), so positive angles
    /// turn starboard toward ahead.
    /// </summary>
    public V3 RotateY(double theta) => new(
        X * Math.Cos(theta) - Z * Math.Sin(theta), Y,
        X * Math.Sin(theta) + Z * Math.Cos(theta));
}
