/*
 * Builds a feeding trough's procedural mesh for one of six styles, then keeps a straw bed, a
 * manger hay pile and food models in step with how full it is. Create sends the style to a builder
 * that adds geometry to a PartSet, then adds the bed, food and hay children, scales the root and
 * calls Bind to find those children by name. Show turns a larder and capacity into a fill fraction
 * and a cache key, and skips all work when the key is unchanged. ShowFill resizes the bed,
 * rebuilds the hay mesh when the fill changes, and respawns the food models, using Share to split
 * the visuals among food types and Spot to place them with a random sequence seeded per style, so
 * the layout repeats.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FeedingTroughs.Visual
{
    /// <summary>
    /// Create maps Bowl and WideBowl to tubs and Trough and Silo to their own builders. Every other
    /// style goes to the manger builder, where only Manger is built without the rack, so
    /// DragonTrough gets the rack.
    /// </summary>
    public enum Style { Bowl, WideBowl, Trough, Silo, Manger, DragonTrough }

    // Builds a trough's mesh for its style and shows the straw bed, hay and food
    // for the current fill level.
    internal sealed class TroughModel : MonoBehaviour
    {
        /// <summary>
        /// Bind derives the shape from this value, so an instance not made by Create must have it
        /// set before Bind or ShowFill runs.
        /// </summary>
        public Style Style;

        /// <summary>
        /// Null until Create or Bind sets it; ShowFill calls Bind when it is still null.
        /// </summary>
        private TroughShape _shape;
        /// <summary>
        /// Found by name in Bind; _hay exists only on the plain Manger style, and any missing child
        /// stays null and is skipped.
        /// </summary>
        private Transform _bed, _food, _hay;
        private MeshFilter _hayFilter;
        /// <summary>
        /// Created on the first hay rebuild, reused afterwards and destroyed in OnDestroy.
        /// </summary>
        private Mesh _hayMesh;
        /// <summary>
        /// Last key drawn by Show; it starts null, and Show's key is never null, so the first Show
        /// always draws.
        /// </summary>
        private string _shown;
        /// <summary>
        /// Starts at -1, outside the 0..1 fill range, so the first ShowFill always builds the hay
        /// mesh.
        /// </summary>
        private float _shownFill = -1f;

        public static TroughModel Create(Style style, float scale, bool dark)
        {
            Mats.Init();
            var go = new GameObject("model");
            var model = go.AddComponent<TroughModel>();
            model.Style = style;
            // The shape is set here because BuildBed reads it, and Bind only runs after the bed is
            // built.
            model._shape = TroughShape.For(style);
            var wood = dark ? Mats.DarkWood : Mats.Wood;
            var parts = new PartSet();
            switch (style)
            {
                case Style.Bowl: BuildTub(parts, wood, false); break;
                case Style.WideBowl: BuildTub(parts, wood, true); break;
                case Style.Trough: BuildTrough(parts, wood); break;
                case Style.Silo: BuildSilo(parts, wood); break;
                // The flag is true only for Manger, which turns the rack off.
                default: BuildManger(parts, wood, style == Style.Manger); break;
            }
            // The geometry gathered in parts is put under the root with the name "body".
            parts.Emit(go.transform, "body");
            model.BuildBed();
            model._food = MeshKit.Child(go.transform, "food");
            // Only the plain manger gets a hay child; BuildHay uses fixed manger dimensions, not
            // the shape.
            if (style == Style.Manger)
            {
                model._hay = MeshKit.Child(go.transform, "hay");
                model._hay.gameObject.AddComponent<MeshFilter>();
                model._hay.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Mats.Hay;
            }
            // All parts are built in unit local space, so one uniform scale on the root sizes the
            // whole model.
            go.transform.localScale = Vector3.one * scale;
            // Bind fills _bed and _hayFilter, which Create never sets directly, by finding the
            // children made above.
            model.Bind();
            // Starting at zero fill hides the bed and hay and leaves no food.
            model.ShowFill(0f, null);
            return model;
        }

        /// Resolve children of an already-built instance.
        public void Bind()
        {
            // Transform.Find looks up these names among the direct children, matching the names
            // Create and BuildBed give them.
            _shape = TroughShape.For(Style);
            _bed = transform.Find("bed");
            _food = transform.Find("food");
            _hay = transform.Find("hay");
            _hayFilter = _hay != null ? _hay.GetComponent<MeshFilter>() : null;
        }

        private void OnDestroy()
        {
            // The hay mesh is made at runtime by this component and is not freed with its
            // GameObject, so it is destroyed here.
            if (_hayMesh != null) Destroy(_hayMesh);
        }

        public void Show(Core.Larder larder, int capacity)
        {
            // Capacity 0 or below gives fill 0. Example: a total of 30 with capacity 40 gives
            // 0.75; a total of 50 is clamped to 1.
            var fill = capacity > 0 ? Mathf.Clamp01(larder.Total / (float)capacity) : 0f;
            // The key includes the display setting, so turning food display on or off redraws even
            // when the larder is the same.
            var key = larder.Serialize() + "|" + capacity + "|" + Cfg.ShowFoodInTrough.Value;
            if (key == _shown) return;
            _shown = key;
            // With food display off, the null list makes PlaceFood clear all food models.
            ShowFill(fill, Cfg.ShowFoodInTrough.Value ? larder.Summary() : null);
        }

        public void ShowFill(float fill, List<Core.Larder.Entry> food)
        {
            // Bind here lets an instance that was never bound still draw.
            if (_shape == null) Bind();
            float bedTop = BedTop(fill);
            if (_bed != null)
            {
                _bed.gameObject.SetActive(fill > 0f);
                _bed.localPosition = new Vector3(0f, _shape.FloorY, 0f);
                // Bed height grows with fill: its vertical scale is bedTop - FloorY, which is
                // 0.012 + fill × BedMax, with a floor of 0.001 so the scale never reaches zero.
                _bed.localScale = new Vector3(1f, Mathf.Max(0.001f, bedTop - _shape.FloorY), 1f);
            }
            // The hay mesh is only rebuilt when the fill has really changed, since each rebuild
            // makes a new grid of vertices.
            if (_hayFilter != null && !Mathf.Approximately(fill, _shownFill))
            {
                if (_hayMesh == null) _hayMesh = new Mesh { name = "hay" };
                BuildHay(_hayMesh, fill);
                _hayFilter.sharedMesh = _hayMesh;
                _hay.gameObject.SetActive(fill > 0f);
            }
            // Recorded even when there is no hay, so it always holds the last fill shown.
            _shownFill = fill;
            // Food is respawned on every call that gets this far; Show's key check is what stops
            // repeated work.
            if (_food != null) PlaceFood(food, fill, bedTop);
        }

        /// <summary>
        /// Empty means the bed sits at the floor; any positive fill adds a 0.012 base plus a share
        /// of BedMax, so fill 0.25 gives FloorY + 0.012 + 0.25 × BedMax.
        /// </summary>
        private float BedTop(float fill) =>
            fill <= 0f ? _shape.FloorY : _shape.FloorY + 0.012f + fill * _shape.BedMax;

        /// Food sits on the straw bed, and the stacks are spread over it —
        /// concentric disc rings for the circular beds, golden-ratio steps across the rectangles.
        private void PlaceFood(List<Core.Larder.Entry> food, float fill, float bedTop)
        {
            // Every old food model is destroyed first, so the list passed in fully replaces what
            // is shown.
            for (int i = _food.childCount - 1; i >= 0; i--)
                Destroy(_food.GetChild(i).gameObject);
            // Because clearing happens first, a null or empty list or zero fill leaves the trough
            // without food.
            if (food == null || food.Count == 0 || fill <= 0f) return;
            var total = 0; foreach (var e in food) total += e.Count;
            // Visual count rises with fill and is at least 1. Example: MaxVisuals 12 and fill 0.3
            // give ceil(3.6) = 4.
            var n = Mathf.Clamp(Mathf.CeilToInt(fill * _shape.MaxVisuals), 1, _shape.MaxVisuals);
            var items = Share(food, total, n);
            // Fixed seed per style, so each style lays food out the same way every time. Spot uses
            // two values, then yaw, two tilts and size follow in that order; changing the order
            // moves every item.
            var rnd = new System.Random(17 + (int)Style * 101);
            for (int k = 0; k < items.Count; k++)
            {
                var spot = Spot(k, rnd);
                var yaw = (float)rnd.NextDouble() * 360f;
                var tiltX = ((float)rnd.NextDouble() - 0.5f) * 40f;
                var tiltZ = ((float)rnd.NextDouble() - 0.5f) * 40f;
                // Size varies between 0.85 and 1.15 times the shape's item size.
                var size = _shape.ItemSize * (0.85f + 0.3f * (float)rnd.NextDouble());
                var model = ItemLook.Template(items[k]);
                // An item with no template is skipped after its random values are drawn, so the
                // following items keep their spots.
                if (model == null) continue;
                var go = Instantiate(model, _food, false);
                go.name = items[k];
                // Larger items sit a little lower into the straw.
                go.transform.localPosition = new Vector3(spot.x, bedTop - 0.025f * size / 0.2f, spot.y);
                go.transform.localRotation = Quaternion.Euler(tiltX, yaw, tiltZ);
                go.transform.localScale = Vector3.one * size;
                go.SetActive(true);
            }
        }

        /// Splits n visuals over the food in proportion to each item's count. Every item gets at
        /// least one while visuals are left, and the rest go to the largest remainders.
        private static List<string> Share(List<Core.Larder.Entry> food, int total, int n)
        {
            // Largest-remainder split. Example: n 5 with counts A 7, B 2, C 1 (total 10) gives
            // exact 3.5, 1.0, 0.5, so floors 3, 1, 0 use 4; C then gets its one, using all 5.
            var counts = new int[food.Count];
            var rest = new float[food.Count];
            var used = 0;
            for (int i = 0; i < food.Count; i++)
            {
                float exact = n * food[i].Count / (float)total;
                counts[i] = Mathf.FloorToInt(exact);
                rest[i] = exact - counts[i];
                used += counts[i];
            }
            // When there are more entries than visuals, earlier entries win the guaranteed ones. A
            // zeroed remainder keeps an entry from also winning an extra.
            for (int i = 0; i < food.Count && used < n; i++)
                if (counts[i] == 0) { counts[i] = 1; used++; rest[i] = 0f; }
            // A remainder set to -1 means each entry gets at most one extra. On ties the lowest
            // index wins, because the test is strictly greater.
            while (used < n)
            {
                int best = 0;
                for (int i = 1; i < food.Count; i++)
                    if (rest[i] > rest[best]) best = i;
                counts[best]++;
                rest[best] = -1f;
                used++;
            }
            var names = new List<string>(n);
            // Names go out level by level, so the types alternate: the example above gives A, B,
            // C, A, A. Items placed first therefore get a mix of food.
            for (int level = 0; names.Count < n; level++)
            {
                bool any = false;
                for (int i = 0; i < food.Count; i++)
                    if (counts[i] > level) { names.Add(food[i].Item); any = true; }
                // Ends once no entry has a count above the level, and the outer test caps the list
                // at n.
                if (!any) break;
            }
            return names;
        }

        /// One visual spot on the type's bed: concentric disc rings or golden-ratio rectangles.
        private Vector2 Spot(int k, System.Random rnd)
        {
            // Jitter is always drawn first, so each spot uses two random values whatever the bed
            // shape.
            float jx = (float)rnd.NextDouble() - 0.5f, jz = (float)rnd.NextDouble() - 0.5f;
            if (_shape.BedRadius > 0f)
            {
                // A bed with an inner radius is a ring; both edges keep a 0.07 margin so food
                // stays off the rims.
                var inner = _shape.BedInner > 0f ? _shape.BedInner + 0.07f : 0f;
                var outer = _shape.BedRadius - 0.07f;
                // Interpolating the squared radius spreads the spots evenly over the area.
                // Example: inner 0, outer 0.3, MaxVisuals 10: k 0 gives sqrt(0.05 × 0.09) ≈ 0.067,
                // k 9 gives ≈ 0.292.
                var r = Mathf.Sqrt(Mathf.Lerp(inner * inner, outer * outer, (k + 0.5f) / _shape.MaxVisuals));
                // 2.39996 radians is the golden angle, so each new spot falls in the widest gap
                // left by the ones before.
                var ang = k * 2.39996f;
                return new Vector2(Mathf.Cos(ang) * r + jx * 0.04f, Mathf.Sin(ang) * r + jz * 0.04f);
            }
            // Spots cycle through the rectangles in turn; lap counts how many times every
            // rectangle has already had one.
            int rects = _shape.BedRects.Length;
            var b = _shape.BedRects[k % rects];
            int lap = k / rects;
            // lapsT is the total number of laps, and jitter along the length is divided by it so
            // each item stays near its own step.
            int lapsT = Mathf.CeilToInt(_shape.MaxVisuals / (float)rects);
            // Example: lap 0 gives u 0.5, lap 1 gives 0.118, lap 2 gives 0.736.
            float u = Mathf.Repeat(0.5f + lap * 0.618034f, 1f); // golden-ratio steps along the length
            float v = (lap % 2 == 0 ? 0.3f : 0.7f) + jz * 0.25f; // alternate sides of the midline
            float margin = 0.08f;
            // Rectangles are read as (xMin, zMin, xMax, zMax), as in StrawRect; the margin is 0.08
            // along x and 0.048 across z.
            float px = Mathf.Lerp(b.x + margin, b.z - margin, Mathf.Clamp01(u + jx * 0.5f / lapsT));
            float pz = Mathf.Lerp(b.y + margin * 0.6f, b.w - margin * 0.6f, v);
            return new Vector2(px, pz);
        }

        private void BuildBed()
        {
            // Built once at creation; ShowFill only scales the "bed" child upward, so this mesh
            // holds the straw's shape, not its thickness.
            var mesh = new Mesh { name = "straw_bed" };
            var verts = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            if (_shape.BedRadius > 0f) StrawDisc(verts, uv, tris, _shape.BedRadius);
            else foreach (var b in _shape.BedRects) StrawRect(verts, uv, tris, b);
            mesh.SetVertices(verts); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            MeshKit.Part(MeshKit.Child(transform, "bed"), "straw", mesh, Mats.Straw, false);
        }

        private static float Lump(float x, float z, float edge)
        {
            // Noisy straw height, lowered towards the edge.
            float noise = Mathf.PerlinNoise(x * 7.3f + 3.1f, z * 7.3f + 1.7f) * 0.5f
                        + Mathf.PerlinNoise(x * 17f, z * 17f) * 0.25f;
            // edge runs from 0 at the rim to 1 inside, so the height goes from 0.35 at the rim up
            // to 0.75 plus noise, about 1.5 at most.
            return Mathf.Lerp(0.35f, 0.75f + noise, Mathf.SmoothStep(0f, 1f, edge));
        }

        private static void StrawRect(List<Vector3> v, List<Vector2> uv, List<int> t, Vector4 r)
        {
            // A grid about 0.06 apart, at least 4 by 3 cells. Example: a width of 1.2 gives 20
            // columns.
            int cols = Mathf.Max(4, Mathf.RoundToInt((r.z - r.x) / 0.06f));
            int rows = Mathf.Max(3, Mathf.RoundToInt((r.w - r.y) / 0.06f));
            // Indices start from the current vertex count so that several rectangles can share the
            // lists.
            int start = v.Count;
            for (int j = 0; j <= cols; j++)
                for (int k = 0; k <= rows; k++)
                {
                    float x = Mathf.Lerp(r.x, r.z, j / (float)cols);
                    float z = Mathf.Lerp(r.y, r.w, k / (float)rows);
                    // Distance to the nearest side over 0.08, so the straw only drops within 0.08
                    // of the rectangle's edge.
                    float edge = Mathf.Min(Mathf.Min(x - r.x, r.z - x), Mathf.Min(z - r.y, r.w - z)) / 0.08f;
                    v.Add(new Vector3(x, Lump(x, z, Mathf.Clamp01(edge)), z));
                    // UVs come from position, so the texture keeps one scale across beds of any
                    // size.
                    uv.Add(new Vector2(x * 2.5f, z * 2.5f));
                }
            for (int j = 0; j < cols; j++)
                for (int k = 0; k < rows; k++)
                {
                    // Vertices are stored column by column, so b is the same row in the next
                    // column and each cell makes two triangles.
                    int a = start + j * (rows + 1) + k, b = a + rows + 1;
                    t.Add(a); t.Add(a + 1); t.Add(b + 1);
                    t.Add(a); t.Add(b + 1); t.Add(b);
                }
        }

        private static void StrawDisc(List<Vector3> v, List<Vector2> uv, List<int> t, float radius)
        {
            // The center vertex is index 0 and gets full height; ring i's vertices start at 1 + (i
            // - 1) × 24.
            v.Add(new Vector3(0f, Lump(0f, 0f, 1f), 0f)); uv.Add(Vector2.zero);
            int rings = 6, segs = 24;
            for (int i = 1; i <= rings; i++)
            {
                float r = radius * i / rings;
                for (int s = 0; s < segs; s++)
                {
                    float ang = s * Mathf.PI * 2f / segs;
                    float x = Mathf.Cos(ang) * r, z = Mathf.Sin(ang) * r;
                    // Only the outer ring (r = radius) lies within 0.07 of the rim when the rings
                    // are spaced more widely, and it drops to the 0.35 rim height.
                    v.Add(new Vector3(x, Lump(x, z, Mathf.Clamp01((radius - r) / 0.07f)), z));
                    uv.Add(new Vector2(x * 2.5f, z * 2.5f));
                }
            }
            // A fan from the center to the first ring; (s + 1) % segs joins the last segment back
            // to the first.
            for (int s = 0; s < segs; s++) { t.Add(0); t.Add(1 + (s + 1) % segs); t.Add(1 + s); }
            for (int i = 1; i < rings; i++)
                for (int s = 0; s < segs; s++)
                {
                    int a = 1 + (i - 1) * segs + s, b = 1 + (i - 1) * segs + (s + 1) % segs;
                    int c = a + segs, d = b + segs;
                    t.Add(a); t.Add(b); t.Add(d); t.Add(a); t.Add(d); t.Add(c);
                }
        }

        /// The manger's hay pile, rising from the bed with the fill, closed at its sides and ends.
        private static void BuildHay(Mesh mesh, float fill)
        {
            // Half-width grows with height: 0.07 at 0.72, 0.50 at 1.62, clamped outside that
            // range.
            float HalfWidth(float bh) => Mathf.Lerp(0.09f, 0.52f, (bh - 0.72f) / 0.9f) - 0.02f;
            // The same mesh is reused, so it is cleared first; zero fill leaves it empty.
            mesh.Clear();
            if (fill <= 0f) return;
            // The pile top goes from 0.82 near zero fill to 1.57 when full; fill 0.5 gives about
            // 1.195. len is half the pile's length.
            float bedTop = 0.74f, pileTop = Mathf.Lerp(bedTop + 0.08f, 1.57f, fill), len = 1.08f;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            int lon = 28, slices = 8;
            for (int i = 0; i <= lon; i++)
                for (int s = 0; s <= slices; s++)
                {
                    float x = Mathf.Lerp(-len, len, i / (float)lon);
                    // Every vertex uses the pile top's half-width, so the top is a rectangle of 29
                    // by 9 vertices.
                    float hw = HalfWidth(pileTop);
                    float z = Mathf.Lerp(-hw, hw, s / (float)slices);
                    // Gentle noise plus a soft arch.
                    float y = pileTop + (Mathf.PerlinNoise(x * 5f + 9f, z * 5f) - 0.5f) * 0.09f
                              + 0.05f * Mathf.Sin(s / (float)slices * Mathf.PI);
                    v.Add(new Vector3(x, y, z));
                    uv.Add(new Vector2(x * 1.6f, z * 1.6f));
                }
            for (int i = 0; i < lon; i++)
                for (int s = 0; s < slices; s++)
                {
                    int a = i * (slices + 1) + s, b = a + slices + 1;
                    t.Add(a); t.Add(a + 1); t.Add(b + 1);
                    t.Add(a); t.Add(b + 1); t.Add(b);
                }
            // A side face and an end face of the pile on each side.
            foreach (int side in new[] { -1, 1 })
            {
                int fv = v.Count;
                // A long side at z = ±half-width; it slants outward because the half-width is
                // larger at the pile top.
                var p00 = new Vector3(-len, bedTop, side * HalfWidth(bedTop));
                var p10 = new Vector3(len, bedTop, side * HalfWidth(bedTop));
                var p11 = new Vector3(len, pileTop, side * HalfWidth(pileTop));
                var p01 = new Vector3(-len, pileTop, side * HalfWidth(pileTop));
                v.Add(p00); v.Add(p10); v.Add(p11); v.Add(p01);
                uv.Add(new Vector2(p00.x, p00.y) * 1.6f); uv.Add(new Vector2(p10.x, p10.y) * 1.6f);
                uv.Add(new Vector2(p11.x, p11.y) * 1.6f); uv.Add(new Vector2(p01.x, p01.y) * 1.6f);
                // The winding is flipped for the negative side so that both long faces point
                // outward.
                if (side < 0) { t.Add(fv); t.Add(fv + 2); t.Add(fv + 1); t.Add(fv); t.Add(fv + 3); t.Add(fv + 2); }
                else { t.Add(fv); t.Add(fv + 1); t.Add(fv + 2); t.Add(fv); t.Add(fv + 2); t.Add(fv + 3); }

                int sv = v.Count;
                float cx = side * len;
                // An end face at x = ±len, with UVs taken from z and y since it faces along x.
                v.Add(new Vector3(cx, bedTop, -HalfWidth(bedTop))); v.Add(new Vector3(cx, bedTop, HalfWidth(bedTop)));
                v.Add(new Vector3(cx, pileTop, HalfWidth(pileTop))); v.Add(new Vector3(cx, pileTop, -HalfWidth(pileTop)));
                for (int k = 0; k < 4; k++) uv.Add(new Vector2(v[sv + k].z, v[sv + k].y) * 1.6f);
                // As with the long sides, the winding differs per end so each end faces away from
                // the pile.
                if (side < 0) { t.Add(sv); t.Add(sv + 1); t.Add(sv + 2); t.Add(sv); t.Add(sv + 2); t.Add(sv + 3); }
                else { t.Add(sv); t.Add(sv + 2); t.Add(sv + 1); t.Add(sv); t.Add(sv + 3); t.Add(sv + 2); }
            }
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
        }

        /// The round tub (bowl / wide bowl): tapered plank wall with iron hoops; the wide one
        /// also gets two iron ring handles.
        private static void BuildTub(PartSet parts, Material woodMat, bool wide)
        {
            // The outer radius changes linearly from bottom to top, and the hoops use the same
            // function to follow the wall.
            float Rout(float y) => Mathf.Lerp(wide ? TroughShape.WideBottom : TroughShape.TubRadiusBottom,
                wide ? TroughShape.WideTop : TroughShape.TubRadiusTop, y / (wide ? TroughShape.WideHeight : TroughShape.TubHeight));
            float h = wide ? TroughShape.WideHeight : TroughShape.TubHeight, plank = wide ? TroughShape.WideWall : TroughShape.TubWall,
                floor = wide ? TroughShape.WideFloor : TroughShape.TubFloor;
            // The wide tub gets more lathe segments (22, not 16) to keep its larger circle smooth.
            TubWall(parts[woodMat], Rout(0f), Rout(h), 0f, h, plank, floor, wide ? 22 : 16);
            var iron = parts[Mats.Iron];
            foreach (var y in wide ? new[] { 0.04f, 0.13f, 0.225f } : new[] { 0.045f, 0.185f })
                Hoop(iron, Rout, y, 0.032f);
            if (wide)
            {
                // Two iron ring handles.
                var yh = h - 0.075f;
                // Handles sit 0.075 below the rim, pushed out past the wall's radius at that
                // height.
                var rr = Rout(yh);
                foreach (var side in new[] { -1, 1 })
                {
                    MeshKit.Box(iron, new Vector3(side * (rr + 0.006f), yh + 0.012f, 0f),
                        new Vector3(0.012f, 0.07f, 0.09f), Quaternion.identity, 4f);
                    MeshKit.Torus(iron, new Vector3(side * (rr + 0.02f), yh - 0.03f, 0f),
                        Quaternion.Euler(0f, 0f, 90f), 0.05f, 0.009f, 16, 6, 2f, 4f);
                }
            }
        }

        private static void TubWall(MeshBuilder wood, float rb, float rt, float y0, float y1,
            float w, float f, int seg)
        {
            // The profile runs from the axis along the underside, up the outer wall, across a rim
            // w thick, down the inner wall to the inner floor at height f, and back to the axis.
            var outline = new List<Vector2>
            {
                new Vector2(0f, y0), new Vector2(rb, y0), new Vector2(rb, y0), new Vector2(rt, y1),
                new Vector2(rt, y1), new Vector2(rt - w, y1), new Vector2(rt - w, y1),
                new Vector2(rb - w, y0 + f), new Vector2(rb - w, y0 + f), new Vector2(0f, y0 + f)
            };
            MeshKit.Lathe(wood, outline, seg, 1f, 2.2f, null, true);
        }

        private static void Hoop(MeshBuilder iron, Func<float, float> radiusAt, float y, float bh)
        {
            // An iron band following the wall's radius between y and y + bh.
            float r0 = radiusAt(y), r1 = radiusAt(y + bh);
            // The band runs from 0.002 inside the wall surface to 0.007 outside it, so it sits in
            // the wall with no gap.
            var outline = new List<Vector2>
            {
                new Vector2(r0 - 0.002f, y), new Vector2(r0 + 0.007f, y), new Vector2(r0 + 0.007f, y),
                new Vector2(r1 + 0.007f, y + bh), new Vector2(r1 + 0.007f, y + bh), new Vector2(r1 - 0.002f, y + bh)
            };
            MeshKit.Lathe(iron, outline, 32, 4f, 4f, null, false);
        }

        /// A tall storage bin: a hooped tub base, four corner posts, a bulging plank bin with
        /// three iron hoops, a hatch with hinges, a thatched cone roof and a top knob.
        private static void BuildSilo(PartSet parts, Material woodMat)
        {
            var wood = parts[woodMat];
            var iron = parts[Mats.Iron];
            // The tub base with its hoop.
            TubWall(wood, TroughShape.SiloTrayBottom, TroughShape.SiloTrayTop, 0f, TroughShape.SiloTrayHeight,
                TroughShape.SiloTrayWall, TroughShape.SiloTrayFloor, 24);
            // The hoop's radius function matches the base's linear taper.
            Hoop(iron, y => Mathf.Lerp(TroughShape.SiloTrayBottom, TroughShape.SiloTrayTop, y / TroughShape.SiloTrayHeight), 0.06f, 0.03f);
            // Four corner posts under the bin.
            foreach (var ang in new[] { 45f, 135f, 225f, 315f })
            {
                // Posts stand at 45° steps on a 0.29 circle, each turned to face the center.
                var pos = Quaternion.Euler(0f, ang, 0f) * new Vector3(0.29f, 0f, 0f);
                float baseY = 0.05f;
                // Each post spans from 0.05 up to the bin's bottom, with 0.02 extra so it meets
                // the bin.
                MeshKit.Box(wood, new Vector3(pos.x, (baseY + TroughShape.SiloBottomY) * 0.5f + 0.01f, pos.z),
                    new Vector3(0.07f, TroughShape.SiloBottomY - baseY + 0.02f, 0.07f), Quaternion.Euler(0f, ang, 0f), 2f);
            }
            // The bin's radius bulges from 0.36 at the ends to 0.39 halfway up.
            float BinR(float y) => TroughShape.SiloRadius + 0.03f
                * Mathf.Sin(Mathf.Clamp01((y - TroughShape.SiloBottomY) / (TroughShape.SiloTopY - TroughShape.SiloBottomY)) * Mathf.PI);
            // The profile starts on the axis to close the floor, then climbs the bulging wall in
            // 10 steps; the top stays open under the roof.
            var ring = new List<Vector2> { new Vector2(0f, TroughShape.SiloBottomY), new Vector2(BinR(TroughShape.SiloBottomY), TroughShape.SiloBottomY),
                new Vector2(BinR(TroughShape.SiloBottomY), TroughShape.SiloBottomY) };
            for (int i = 1; i <= 10; i++) { float y = Mathf.Lerp(TroughShape.SiloBottomY, TroughShape.SiloTopY, i / 10f); ring.Add(new Vector2(BinR(y), y)); }
            MeshKit.Lathe(wood, ring, 20, 4f, 1.4f, null, true);
            foreach (var y in new[] { 0.29f, Mathf.Lerp(TroughShape.SiloBottomY, TroughShape.SiloTopY, 0.5f) - 0.02f, 1.6f })
                Hoop(iron, BinR, y, 0.035f);
            // The hatch high on the bin, with its hinges and latch.
            float doorY = Mathf.Lerp(TroughShape.SiloBottomY, TroughShape.SiloTopY, 0.78f), doorR = BinR(doorY);
            MeshKit.Box(wood, new Vector3(doorR + 0.008f, doorY, 0f), new Vector3(0.025f, 0.26f, 0.24f), Quaternion.identity, 2f);
            foreach (var dz in new[] { -0.08f, 0.08f })
                MeshKit.Box(iron, new Vector3(doorR + 0.024f, doorY + dz, -0.03f), new Vector3(0.008f, 0.035f, 0.2f), Quaternion.identity, 4f);
            MeshKit.Box(iron, new Vector3(doorR + 0.028f, doorY, 0.095f), new Vector3(0.012f, 0.04f, 0.025f), Quaternion.identity, 4f);
            // The thatched cone roof, overhanging the bin's top.
            var roof = new List<Vector2>
            {
                new Vector2(0f, 1.7f), new Vector2(TroughShape.SiloRoofR, 1.66f), new Vector2(TroughShape.SiloRoofR, 1.66f),
                new Vector2(0.48f, 1.71f), new Vector2(0.48f, 1.71f), new Vector2(0.03f, TroughShape.SiloPeakY)
            };
            MeshKit.Lathe(parts[Mats.Thatch], roof, 20, 3f, 1.6f, null, true);
            // The top knob: a short post with a ball on it.
            MeshKit.Cylinder(wood, new Vector3(0f, 2.1f, 0f), new Vector3(0f, 2.24f, 0f), 0.035f, 8, true, 1f, 2f);
            MeshKit.Sphere(wood, new Vector3(0f, 2.26f, 0f), 0.045f, 8, 6);
        }

        /// The rectangular trough: a 1.5 m open box with slanted plank sides and iron straps,
        /// on four splayed legs.
        private static void BuildTrough(PartSet parts, Material woodMat)
        {
            var wood = parts[woodMat];
            var iron = parts[Mats.Iron];
            // The floor plank sits at 0.30; the side boards start just below it.
            MeshKit.Box(wood, new Vector3(0f, 0.30f, 0f), new Vector3(1.50f, 0.045f, 0.42f));
            foreach (var side in new[] { -1, 1 })
            {
                var tilt = Quaternion.Euler(side * 12f, 0f, 0f);
                for (int layer = 0; layer < 2; layer++)
                {
                    // Each board is moved along the 12° slant by c, so the second board sits on
                    // the first along the sloping side.
                    float c = 0.07f + layer * 0.135f;
                    var pos = new Vector3(0f, 0.28f + c * Mathf.Cos(12f * Mathf.Deg2Rad),
                        side * (0.2175f + c * Mathf.Sin(12f * Mathf.Deg2Rad)));
                    MeshKit.Box(wood, pos, new Vector3(1.6f - layer * 0.01f, 0.128f, 0.035f), tilt);
                }
                foreach (var x in new[] { -0.52f, 0.52f })
                {
                    // Straps sit on the outer face of the slanted sides, at the second board's
                    // height, at x ±0.52.
                    var pos = new Vector3(x, 0.28f + 0.135f * Mathf.Cos(12f * Mathf.Deg2Rad), side * (0.239f + 0.135f * Mathf.Sin(12f * Mathf.Deg2Rad)));
                    MeshKit.Box(iron, pos, new Vector3(0.055f, 0.27f, 0.008f), tilt, 4f);
                }
            }
            foreach (var x in new[] { -0.52f, 0.52f })
                MeshKit.Box(iron, new Vector3(x, 0.273f, 0f), new Vector3(0.055f, 0.008f, 0.49f), Quaternion.identity, 4f);
            foreach (var side in new[] { -1, 1 })
            {
                // End boards close the box at x ±0.775, just inside the ends of the 1.6-long side
                // boards.
                MeshKit.Box(wood, new Vector3(side * 0.775f, 0.425f, 0f), new Vector3(0.04f, 0.29f, 0.62f));
            }
            foreach (var x in new[] { -0.6f, 0.6f })
            {
                foreach (var z in new[] { -1, 1 })
                {
                    // Legs lean 10° outward, away from the middle.
                    var tilt = Quaternion.Euler(z * -10f, 0f, 0f);
                    MeshKit.Box(wood, new Vector3(x, 0.14f, z * 0.20f), new Vector3(0.07f, 0.3f, 0.07f), tilt);
                }
                MeshKit.Box(wood, new Vector3(x, 0.11f, 0f), new Vector3(0.05f, 0.06f, 0.48f)); // spanner
                MeshKit.Box(wood, new Vector3(x, 0.265f, 0f), new Vector3(0.09f, 0.05f, 0.5f)); // wedge
            }
        }

        /// The manger: a floor plank with boarded sides and ends, iron straps, on six posts.
        /// The plain one gets iron bands and hooks along the top; the rack variant gets a tall
        /// slatted hay rack on two posts instead.
        private static void BuildManger(PartSet parts, Material woodMat, bool rack)
        {
            var wood = parts[woodMat];
            var iron = parts[Mats.Iron];
            // A 2.5 by 1.2 floor at 0.36, with two stacked boards on each long side and an end
            // board at each end.
            MeshKit.Box(wood, new Vector3(0f, 0.36f, 0f), new Vector3(2.5f, 0.05f, 1.2f));
            foreach (var side in new[] { -1f, 1f })
            {
                MeshKit.Box(wood, new Vector3(0f, 0.445f, side * 0.595f), new Vector3(2.6f, 0.16f, 0.05f));
                MeshKit.Box(wood, new Vector3(0f, 0.605f, side * 0.595f), new Vector3(2.58f, 0.16f, 0.05f));
                MeshKit.Box(wood, new Vector3(side * 1.27f, 0.525f, 0f), new Vector3(0.06f, 0.33f, 1.22f));
                foreach (var x in new[] { -1.16f, 0f, 1.16f })
                    MeshKit.Box(iron, new Vector3(x, 0.525f, side * 0.624f), new Vector3(x == 0f ? 0.06f : 0.14f, 0.33f, 0.008f), Quaternion.identity, 4f);
                foreach (var z in new[] { -0.5f, 0.5f })
                    MeshKit.Box(iron, new Vector3(side * 1.304f, 0.525f, z), new Vector3(0.008f, 0.33f, 0.14f), Quaternion.identity, 4f);
            }
            // Six posts in three rows of two carry the floor.
            foreach (var x in new[] { -1.1f, 0f, 1.1f })
                foreach (var z in new[] { -0.45f, 0.45f })
                    MeshKit.Box(wood, new Vector3(x, 0.17f, z), new Vector3(0.13f, 0.34f, 0.13f));

            if (!rack)
            {
                // Horizontal iron strap bands around the railing frames at the top edge.
                foreach (var side in new[] { -1f, 1f })
                {
                    MeshKit.Box(iron, new Vector3(0f, 0.695f, side * 0.595f),
                        new Vector3(2.64f, 0.02f, 0.075f), Quaternion.identity, 4f);
                    MeshKit.Box(iron, new Vector3(side * 1.27f, 0.695f, 0f),
                        new Vector3(0.085f, 0.02f, 1.24f), Quaternion.identity, 4f);
                    MeshKit.Box(iron, new Vector3(side * 1.3119999f, 0.60f, 0f), new Vector3(0.02f, 0.06f, 0.06f), Quaternion.identity, 4f);
                    // A ring hook at each end.
                    MeshKit.Torus(iron, new Vector3(side * 1.3299999f, 0.53f, 0f),
                        Quaternion.Euler(0f, 0f, 90f), 0.07f, 0.012f, 16, 6, 2f, 4f);
                }
                // The plain manger stops here; the rest builds the rack.
                return;
            }
            // Two tall posts rise to about 1.92 and carry the top beam at 1.86, with iron caps
            // where they meet.
            foreach (var side in new[] { -1.2f, 1.2f })
                MeshKit.Box(wood, new Vector3(side, 1.14f, 0f), new Vector3(0.13f, 1.56f, 0.13f));
            MeshKit.Box(wood, new Vector3(0f, 1.86f, 0f), new Vector3(2.74f, 0.12f, 0.12f));
            foreach (var x in new[] { -1.2f, 1.2f })
                MeshKit.Box(iron, new Vector3(x, 1.86f, 0f), new Vector3(0.145f, 0.13f, 0.135f), Quaternion.identity, 4f);
            float span = TroughShape.RackHalfLength;
            foreach (var side in new[] { -1f, 1f })
            {
                // The slats run from the bottom rail to the top rail on each side; if the top
                // rails lie further out in z, the rack flares outward.
                MeshKit.Box(wood, new Vector3(0f, TroughShape.RackBottomY, side * TroughShape.RackBottomZ), new Vector3(2f * span + 0.1f, 0.05f, 0.05f));
                MeshKit.Box(wood, new Vector3(0f, TroughShape.RackTopY, side * TroughShape.RackTopZ), new Vector3(2f * span + 0.18f, 0.06f, 0.06f));
                // Fifteen slats per side, spread evenly just inside the rack's half-length.
                for (int k = 0; k <= 14; k++)
                {
                    float x = Mathf.Lerp(-span + 0.06f, span - 0.06f, k / 14f);
                    MeshKit.Cylinder(wood, new Vector3(x, TroughShape.RackBottomY, side * TroughShape.RackBottomZ),
                        new Vector3(x, TroughShape.RackTopY, side * TroughShape.RackTopZ), 0.017f, 6, false, 1f, 2f);
                }
                MeshKit.Box(wood, new Vector3(side * 1.2f, 1.69f, 0f), new Vector3(0.05f, 0.05f, 1.14f)); // top cap rail
            }
            // The filler plank at 0.7 and its two supports sit under the rack, between the slatted
            // sides.
            MeshKit.Box(wood, new Vector3(0f, 0.7f, 0f), new Vector3(2f * span, 0.03f, 0.22f)); // filler plank
            foreach (var x in new[] { -0.6f, 0.6f })
                MeshKit.Box(wood, new Vector3(x, 0.54f, 0f), new Vector3(0.06f, 0.36f, 0.06f));
        }
    }
}
