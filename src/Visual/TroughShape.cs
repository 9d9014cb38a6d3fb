/*
 * Holds the fixed geometry of each trough style: the rim points animals approach from, the area
 * food may be laid on, floor height, colliders, health and the point the nose returns to. For
 * builds one base shape per style on first request and keeps it in a static table, so every caller
 * shares that instance and must not modify it. Scaled derives a copy with every length multiplied
 * by one factor and caches it on the base shape, while item count, health and outward directions
 * stay as they are. Round vessels get evenly spaced rim points from Ring; the long styles list
 * theirs by hand.
 */
using System.Collections.Generic;

using UnityEngine;



namespace FeedingTroughs.Visual;



/// <summary>

///   One trough: the hollow the animal eats from, the floor it stands on, and where food may go.

/// </summary>

internal sealed class TroughShape
{

  private static readonly Dictionary<Style, TroughShape> Base = new();



  /// <summary>All sizes of a trough relative to its standard size.</summary>

  public float Scale = 1f;



  public Style Style;



  /// <summary>
  /// A point on the rim in the shape's local XZ plane, with Y fixed at 0, and the horizontal
  /// direction pointing away from the vessel.
  /// </summary>
  public struct Edge

  {

    public Vector3 Point;

    public Vector3 Out;

    /// <summary>
    /// Normalizing keeps Out a unit vector even when the given direction is not.
    /// </summary>
    public Edge(float x, float z, float nx, float nz) { Point = new Vector3(x, 0, z); Out = new Vector3(nx, 0, nz).normalized; }

  }

  public Edge[] Edges;

  /// <summary>
  /// Each rectangle, going by the values given here, is the X and Z of one corner followed by the X
  /// and Z of the opposite corner. Round styles leave this empty and set BedRadius, while the long
  /// styles leave BedRadius at zero.
  /// </summary>
  public Vector4[] BedRects = new Vector4[0];

  /// <summary>
  /// Only the silo sets BedInner (0.32, against a BedRadius of 0.645); every other style leaves it
  /// at zero.
  /// </summary>
  public float BedRadius, BedInner, FloorY, BedMax;

  public int MaxVisuals;

  public float ItemSize;

  public Bounds[] Colliders;

  public float Health;

  /// <summary>Where the curious nose comes back in – towards the heart of the vessel.</summary>

  public Vector3 FoodCenter;



  /// <summary>
  /// Part dimensions at scale 1, used by the shape builders for rims, colliders and floor heights.
  /// </summary>
  public const float TubRadiusTop = 0.42f, TubRadiusBottom = 0.38f, TubHeight = 0.26f, TubWall = 0.04f, TubFloor = 0.06f;

  public const float WideTop = 0.64f, WideBottom = 0.58f, WideHeight = 0.30f, WideWall = 0.045f, WideFloor = 0.060f;

  public const float SiloTrayTop = 0.74f, SiloTrayBottom = 0.70f, SiloTrayHeight = 0.20f, SiloTrayWall = 0.045f, SiloTrayFloor = 0.050f;

  public const float SiloRadius = 0.36f, SiloBelly = 0.39f, SiloBottomY = 0.21f, SiloTopY = 1.72f, SiloRoofR = 0.47f, SiloPeakY = 2.16f;

  public const float RackBottomY = 0.72f, RackTopY = 1.62f, RackBottomZ = 0.09f, RackTopZ = 0.52f, RackHalfLength = 1.12f;



  /// <summary>
  /// Places n points at radius r, at angles phase + i·2π/n, each facing straight out from the
  /// centre; for the bowl, n = 8 and r = 0.42 give a first point at (0.42, 0, 0) and a second at
  /// about (0.297, 0, 0.297). The silo passes π/10, which is half of its 36° step.
  /// </summary>
  private static Edge[] Ring(int n, float r, float phase = 0f)

  {

    var arr = new Edge[n];

    for (var i = 0; i < n; i++) { var a = phase + i * Mathf.PI * 2f / n; arr[i] = new Edge(Mathf.Cos(a) * r, Mathf.Sin(a) * r, Mathf.Cos(a), Mathf.Sin(a)); }

    return arr;

  }



  private static TroughShape MakeBowl() => new TroughShape

  {

    Edges = Ring(8, TubRadiusTop),

    BedRadius = 0.33f, FloorY = TubFloor + 0.005f, BedMax = 0.13f,

    MaxVisuals = 9, ItemSize = 0.17f,

    Colliders = new[] { new Bounds(new Vector3(0f, 0.13f, 0f), new Vector3(TubRadiusTop * 2f, TubHeight, TubRadiusTop * 2f)) },

    Health = 250f, FoodCenter = new Vector3(0f, TubFloor + 0.10f, 0f)

  };



  /// <summary>Wide enamel plate – the nose sweeps the whole plate, every grain within reach.</summary>

  private static TroughShape MakeWideBowl() => new TroughShape

  {

    Edges = Ring(10, WideTop),

    BedRadius = 0.525f,

    FloorY = WideFloor + 0.005f, BedMax = 0.16f,

    MaxVisuals = 15, ItemSize = 0.20f,

    Colliders = new[] { new Bounds(new Vector3(0f, 0.15f, 0f), new Vector3(WideTop * 2f, WideHeight, WideTop * 2f)) },

    Health = 350f, FoodCenter = new Vector3(0f, WideFloor + 0.12f, 0f)

  };



  /// <summary>

  ///   Long open feed trough: rectangular bed along X.

  /// </summary>

  private static TroughShape MakeTrough() => new TroughShape

  {

    Edges = new[]

    {

      new Edge(-0.50f, 0.31f, 0f, 1f), new Edge(0f, 0.31f, 0f, 1f), new Edge(0.50f, 0.31f, 0f, 1f),

      new Edge(-0.50f, -0.31f, 0f, -1f), new Edge(0f, -0.31f, 0f, -1f), new Edge(0.50f, -0.31f, 0f, -1f),

      new Edge(0.80f, 0f, 1f, 0f), new Edge(-0.80f, 0f, -1f, 0f)

    },

    BedRects = new[]

    {

      new Vector4(-0.71f, -0.19f, 0.71f, 0.19f)

    },

    FloorY = 0.32f, BedMax = 0.17f,

    MaxVisuals = 14, ItemSize = 0.22f,

    Colliders = new[] { new Bounds(new Vector3(0f, 0.29f, 0f), new Vector3(1.6f, 0.58f, 0.62f)) },

    Health = 500f, FoodCenter = new Vector3(0f, 0.45f, 0f)

  };



  /// <summary>

  ///   Manger: a long feed bed, and for the full manger a rack above it.

  /// </summary>

  private static TroughShape MakeManger(Style style)

  {

    var ext = new List<Bounds>

    {

      new Bounds(new Vector3(0f, 0.34f, 0f), new Vector3(2.62f, 0.68f, 1.30f))

    };

    // Only the full manger gets the second box for the rack above the bed; the other manger style
    // keeps the low box alone.
    if (style == Style.Manger) ext.Add(new Bounds(new Vector3(0f, 1.3f, 0f), new Vector3(2.50f, 1.24f, 1.00f)));



    return new TroughShape

    {

      Edges = new[]

      {

        new Edge(-0.90f, 0.66f, 0f, 1f), new Edge(-0.30f, 0.66f, 0f, 1f), new Edge(0.30f, 0.66f, 0f, 1),

        new Edge(0.90f, 0.66f, 0f, 1f), new Edge(-0.90f, -0.66f, 0f, -1f), new Edge(-0.30f, -0.66f, 0f, -1),

        new Edge(0.30f, -0.66f, 0f, -1f), new Edge(0.90f, -0.66f, 0f, -1f), new Edge(1.32f, 0, 1, 0), new Edge(-1.32f, 0, -1, 0)

      },

      BedRects = style == Style.Manger ? new[]

      {

        new Vector4(-1.18f, 0.18f, 1.18f, 0.54f), new Vector4(-1.18f, -0.54f, 1.18f, -0.18f)

      } : new[] { new Vector4(-1.18f, -0.52f, 1.18f, 0.52f) },

      FloorY = 0.39f, BedMax = 0.20f,

      MaxVisuals = 26, ItemSize = 0.36f,

      Colliders = ext.ToArray(),

      Health = style == Style.Manger ? 1000f : 1200f, FoodCenter = new Vector3(0f, 0.6f, 0f)

    };

  }



  /// <summary>

  ///   Slim silo: a tower above a round tray the feed lies in.

  /// </summary>

  private static TroughShape MakeSilo() => new TroughShape

  {

    Edges = Ring(10, SiloTrayTop, Mathf.PI / 10f),

    BedRadius = 0.645f, BedInner = 0.32f,

    FloorY = 0.055f,

    BedMax = SiloTrayHeight - 0.10f, MaxVisuals = 16, ItemSize = 0.17f,

    Colliders = new[]

    {

      new Bounds(new Vector3(0f, 0.1f, 0f), new Vector3(1.48f, SiloTrayHeight, 1.48f)),

      new Bounds(new Vector3(0f, (SiloBottomY + SiloPeakY) * 0.5f, 0f), new Vector3(0.8f, SiloPeakY - SiloBottomY, 0.8f))

    },

    Health = 800f, FoodCenter = new Vector3(0f, 0.14f, 0f)

  };



  /// <summary>
  /// Keyed by the exact factor, so factors that differ only slightly each create their own copy.
  /// </summary>
  private readonly Dictionary<float, TroughShape> _scaled = new();



  public TroughShape Scaled(float k)

  {

    // A factor of about 1 returns the base shape itself, so the caller then shares the cached
    // instance.
    if (Mathf.Approximately(k, 1f)) return this;

    if (_scaled.TryGetValue(k, out var done)) return done;

    var s = new TroughShape

    {

      Style = Style, Scale = k,

      Edges = new Edge[Edges.Length], BedRects = new Vector4[BedRects.Length],

      BedRadius = BedRadius * k, BedInner = BedInner * k, FloorY = FloorY * k, BedMax = BedMax * k,

      MaxVisuals = MaxVisuals, ItemSize = ItemSize * k,

      Colliders = new Bounds[Colliders.Length], Health = Health, FoodCenter = FoodCenter * k

    };

    // Points are scaled and directions are not; at k = 1.5 the bowl's first rim point moves from
    // 0.42 to 0.63 along X and still faces +X.
    for (var i = 0; i < Edges.Length; i++) s.Edges[i] = new Edge { Point = Edges[i].Point * k, Out = Edges[i].Out };

    for (var i = 0; i < BedRects.Length; i++) s.BedRects[i] = BedRects[i] * k;

    // Centre and size are both multiplied, so each box keeps its place relative to the origin as
    // it grows or shrinks.
    for (var i = 0; i < Colliders.Length; i++) s.Colliders[i] = new Bounds(Colliders[i].center * k, Colliders[i].size * k);

    _scaled[k] = s;

    return s;

  }



  public static TroughShape For(Style s)

  {

    if (Base.TryGetValue(s, out var v)) return v;

    // Any style not named here falls through to MakeManger, which treats only Style.Manger as
    // having the rack and the split bed.
    v = s switch

    {

      Style.Bowl => MakeBowl(),

      Style.WideBowl => MakeWideBowl(),

      Style.Trough => MakeTrough(),

      Style.Silo => MakeSilo(),

      _ => MakeManger(s)

    };

    // None of the builders set Style, so it is filled in here before the shape is cached.
    v.Style = s;

    Base[s] = v;

    return v;

  }

}
