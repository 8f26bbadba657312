// A stand-in of the Godot API for running OpenSWR headless, written from OpenSWR's callers:
// 3D nodes keep their transforms (with real arithmetic), meshes keep their vertices for their
// bounds, glTF files are read for their meshes' bounds; nothing is rendered.
namespace Godot;

public class Node3D : Node
{
	Basis _basis = Basis.Identity;
	Vector3 _rotationDegrees;

	public Vector3 Position { get; set; }
	public bool Visible { get; set; } = true;
	public Vector3 RotationDegrees
	{
		get => _rotationDegrees;
		set { _rotationDegrees = value; _basis = Euler(value * (Mathf.Pi / 180f)); }
	}
	public Vector3 Scale { get; set; } = new Vector3(1, 1, 1);
	public Transform3D Transform
	{
		get => new(Columns(_basis, Scale), Position);
		// Setting Transform leaves RotationDegrees at its last set value here, unlike Godot, which
		// reads the rotation back from the new basis.
		set
		{
			Scale = new Vector3(value.Basis.X.Length(), value.Basis.Y.Length(), value.Basis.Z.Length());
			_basis = new Basis(value.Basis.X / NonZero(Scale.X), value.Basis.Y / NonZero(Scale.Y), value.Basis.Z / NonZero(Scale.Z));
			Position = value.Origin;
		}
	}
	public Transform3D GlobalTransform => GetParent() is Node3D p ? p.GlobalTransform * Transform : Transform;
	public Vector3 GlobalPosition
	{
		get => GlobalTransform.Origin;
		set => Position = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
	}
	public Basis GlobalBasis => GlobalTransform.Basis;

	/// <summary>Turns the node so that its -Z axis points at the target, its Y axis towards up.</summary>
	public void LookAt(Vector3 target, Vector3? up = null) => LookAtFromPosition(GlobalPosition, target, up);
	public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null)
	{
		GlobalPosition = position;
		Vector3 z = (position - target).Normalized(), x = (up ?? Vector3.Up).Cross(z).Normalized(), y = z.Cross(x);
		Basis world = new(x, y, z), parent = GetParent() is Node3D p ? p.GlobalBasis : Basis.Identity;
		_basis = parent.Inverse() * world;
		// After a look RotationDegrees reads zero here, unlike Godot, where it gives the Euler
		// angles of the new basis.
		_rotationDegrees = default;
	}

	static float NonZero(float f) => f == 0 ? 1 : f;
	static Basis Columns(Basis b, Vector3 s) => new(b.X * s.X, b.Y * s.Y, b.Z * s.Z);
	/// <summary>Rotation by the Euler angles in Godot's order: Y, then X, then Z.</summary>
	static Basis Euler(Vector3 r)
	{
		Basis Axis(Vector3 a, float t) => new(new Quaternion(a.X * MathF.Sin(t / 2), a.Y * MathF.Sin(t / 2), a.Z * MathF.Sin(t / 2), MathF.Cos(t / 2)));
		return Axis(Vector3.Up, r.Y) * Axis(Vector3.Right, r.X) * Axis(new Vector3(0, 0, 1), r.Z);
	}
}

public class GeometryInstance3D : Node3D
{
	public Material MaterialOverride { get; set; }
}

public class MeshInstance3D : GeometryInstance3D
{
	public Mesh Mesh { get; set; }
}

public class Camera3D : Node3D
{
	public enum KeepAspectEnum { Width = 0, Height = 1 }
	public KeepAspectEnum KeepAspect { get; set; } = KeepAspectEnum.Height;
	public float Size { get; set; } = 1;
	public Vector2 FrustumOffset { get; set; }
	public float Near { get; set; } = 0.05f;
	public float Far { get; set; } = 4000;
	public void SetFrustum(float size, Vector2 offset, float zNear, float zFar) => (Size, FrustumOffset, Near, Far) = (size, offset, zNear, zFar);
	/// <summary>True when the point lies behind the camera's near plane.</summary>
	public bool IsPositionBehind(Vector3 worldPoint) => -(GlobalTransform.AffineInverse() * worldPoint).Z < Near;
	/// <summary>The point's place in the viewport: a plain projection through the frustum (Size wide
	/// at the near plane, or high with KeepAspect Height) onto the viewport's size.</summary>
	public Vector2 UnprojectPosition(Vector3 worldPoint)
	{
		Vector3 p = GlobalTransform.AffineInverse() * worldPoint;
		// With no viewport the size falls back to 640 by 480 here, unlike Godot, which prints an
		// error and returns a zero vector when the camera is not inside the scene tree.
		Vector2 view = GetViewport()?.PixelSize ?? new Vector2I(640, 480);
		float scale = (KeepAspect == KeepAspectEnum.Width ? view.X : view.Y) / Size, d = Near / -p.Z;
		return new Vector2(view.X / 2 + (p.X * d - FrustumOffset.X) * scale, view.Y / 2 - (p.Y * d - FrustumOffset.Y) * scale);
	}
}

public class Light3D : Node3D
{
	public Color LightColor { get; set; } = Colors.White;
	public float LightEnergy { get; set; } = 1;
}

public class DirectionalLight3D : Light3D { }

public class SpriteBase3D : GeometryInstance3D
{
	public enum AlphaCutMode { Discard = 1 }
	public AlphaCutMode AlphaCut { get; set; }
	public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
	public Vector2 Offset { get; set; }
	public float PixelSize { get; set; } = 0.01f;
	public bool Shaded { get; set; }
}

public class Sprite3D : SpriteBase3D
{
	public Texture2D Texture { get; set; }
}

public class WorldEnvironment : Node
{
	public Environment Environment { get; set; }
}

public class Environment : Resource
{
	public enum BGMode { ClearColor = 0 }
	public enum AmbientSource { Color = 2 }
	public BGMode BackgroundMode { get; set; }
	public AmbientSource AmbientLightSource { get; set; }
	public Color AmbientLightColor { get; set; } = Colors.Black;
	public float AmbientLightEnergy { get; set; } = 1;
}

public class BaseMaterial3D : Material
{
	public enum BillboardModeEnum { Enabled = 1 }
	public enum CullModeEnum { Disabled = 2 }
	public enum ShadingModeEnum { Unshaded = 0, PerPixel = 1 }
	public Color AlbedoColor { get; set; } = Colors.White;
	public Texture2D AlbedoTexture { get; set; }
	public BillboardModeEnum BillboardMode { get; set; }
	public CullModeEnum CullMode { get; set; }
	public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
	public bool VertexColorUseAsAlbedo { get; set; }
}

public class StandardMaterial3D : BaseMaterial3D { }

/// <summary>Keeps the points of its surfaces, for <see cref="GetAabb"/>.</summary>
public class Mesh : Resource
{
	public enum ArrayType { Vertex = 0, Max = 13 }
	public enum PrimitiveType { Lines = 1, Triangles = 3 }
	internal readonly List<Vector3> Points = new();
	internal virtual IEnumerable<Vector3> Extent() => Points;
	public Aabb GetAabb()
	{
		var p = Extent().ToList();
		if (p.Count == 0) return default;
		var min = new Vector3(p.Min(v => v.X), p.Min(v => v.Y), p.Min(v => v.Z));
		return new Aabb(min, new Vector3(p.Max(v => v.X), p.Max(v => v.Y), p.Max(v => v.Z)) - min);
	}
}

public class ArrayMesh : Mesh
{
	public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays)
	{
		if (arrays[(int)ArrayType.Vertex].Obj is Vector3[] v) Points.AddRange(v);
	}
	internal void AddSurface(IEnumerable<Vector3> points) => Points.AddRange(points);
}

public class ImmediateMesh : Mesh
{
	public void ClearSurfaces() => Points.Clear();
	public void SurfaceBegin(PrimitiveType primitive, Material material = null) { }
	public void SurfaceSetColor(Color color) { }
	public void SurfaceAddVertex(Vector3 vertex) => Points.Add(vertex);
	public void SurfaceEnd() { }
}

public class PrimitiveMesh : Mesh
{
	public Material Material { get; set; }
}

public class BoxMesh : PrimitiveMesh
{
	public Vector3 Size { get; set; } = new Vector3(1, 1, 1);
	internal override IEnumerable<Vector3> Extent() => [Size / -2, Size / 2];
}

public class SphereMesh : PrimitiveMesh
{
	public float Radius { get; set; } = 0.5f;
	public float Height { get; set; } = 1;
	internal override IEnumerable<Vector3> Extent() => [new(-Radius, -Height / 2, -Radius), new(Radius, Height / 2, Radius)];
}

public class CylinderMesh : PrimitiveMesh
{
	public float TopRadius { get; set; } = 0.5f;
	public float BottomRadius { get; set; } = 0.5f;
	public float Height { get; set; } = 2;
	public int RadialSegments { get; set; } = 64;
	internal override IEnumerable<Vector3> Extent()
	{
		float r = Math.Max(TopRadius, BottomRadius);
		return [new(-r, -Height / 2, -r), new(r, Height / 2, r)];
	}
}

public class PlaneMesh : PrimitiveMesh
{
	public Vector2 Size { get; set; } = new(2, 2);
	internal override IEnumerable<Vector3> Extent() => [new(-Size.X / 2, 0, -Size.Y / 2), new(Size.X / 2, 0, Size.Y / 2)];
}

/// <summary>Faces the camera (Z) and is 1 by 1.</summary>
public class QuadMesh : PlaneMesh
{
	public QuadMesh() { Size = Vector2.One; }
	internal override IEnumerable<Vector3> Extent() => [new(-Size.X / 2, -Size.Y / 2, 0), new(Size.X / 2, Size.Y / 2, 0)];
}

public class SurfaceTool : RefCounted
{
	readonly List<Vector3> _points = new();
	public void Begin(Mesh.PrimitiveType primitive) => _points.Clear();
	public void SetNormal(Vector3 normal) { }
	public void SetUV(Vector2 uv) { }
	public void SetMaterial(Material material) { }
	public void AddVertex(Vector3 vertex) => _points.Add(vertex);
	public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
	{
		var mesh = existing ?? new ArrayMesh();
		mesh.AddSurface(_points);
		return mesh;
	}
}

public class GltfState : Resource
{
	internal System.Text.Json.JsonElement Json;
}

/// <summary>Reads a glTF file (.gltf, or a .glb's JSON chunk) as data: each mesh becomes a
/// MeshInstance3D whose mesh spans its primitives' POSITION bounds (the accessors' min and max).</summary>
public class GltfDocument : Resource
{
	public Error AppendFromFile(string path, GltfState state, uint flags = 0, string basePath = "")
	{
		string file = ProjectSettings.GlobalizePath(path);
		if (!File.Exists(file)) return Error.FileNotFound;
		byte[] b = File.ReadAllBytes(file);
		try
		{
			// A .glb: the 12-byte header, then the JSON chunk's length, "JSON" and the text.
			bool glb = b.Length > 20 && b[0] == 'g' && b[1] == 'l' && b[2] == 'T' && b[3] == 'F';
			using var json = System.Text.Json.JsonDocument.Parse(glb ? b.AsMemory(20, BitConverter.ToInt32(b, 12)) : b);
			state.Json = json.RootElement.Clone();
			return Error.Ok;
		}
		catch (System.Text.Json.JsonException) { return Error.FileCorrupt; }
	}

	public Node GenerateScene(GltfState state, float bakeFps = 30f, bool trimming = false, bool removeImmutableTracks = true)
	{
		var root = new Node3D();
		if (!state.Json.TryGetProperty("meshes", out var meshes)) return root;
		var accessors = state.Json.GetProperty("accessors");
		foreach (var mesh in meshes.EnumerateArray())
		{
			var m = new ArrayMesh();
			foreach (var p in mesh.GetProperty("primitives").EnumerateArray())
			{
				var a = accessors[p.GetProperty("attributes").GetProperty("POSITION").GetInt32()];
				Vector3 V(string k) => new(a.GetProperty(k)[0].GetSingle(), a.GetProperty(k)[1].GetSingle(), a.GetProperty(k)[2].GetSingle());
				m.AddSurface([V("min"), V("max")]);
			}
			// Node transforms and the file's node tree are not applied here: each mesh sits at the
			// root's origin as a direct child, once even if several nodes use it, unlike Godot,
			// which builds the glTF node hierarchy.
			root.AddChild(new MeshInstance3D { Mesh = m, Owner = root });
		}
		return root;
	}
}
