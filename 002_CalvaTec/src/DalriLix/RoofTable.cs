/*
 * Holds the fixed data for roofs (sizes, pitches, finishes and dimension constants) and collects
 * triangles that become Unity meshes. MeshBuild adds triangles one at a time, each with its own
 * three vertices, and tags each with a chunk number and the current slot. ToMesh copies out one
 * chunk or all of them, maps UVs through the slot's scale and offset, and builds one or two
 * submeshes. Chunks lists which chunk numbers exist, so a caller can build one mesh per chunk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using HarmonyLib;

namespace DalriLix
{
  /// <summary>
  /// One roof size: id, builder label, half side and apothem of the two face kinds,
  /// and the cap radius.
  /// </summary>
  internal sealed class Size
  {
    internal readonly string Id;
    internal readonly string Label;
    internal readonly float HalfA, ApothemA, HalfB, ApothemB;
    internal readonly float CapR;
    /// <summary>
    /// Values are stored as given; nothing checks that they are positive.
    /// </summary>
    internal Size(string id, string label, float hA, float apA, float hB, float apB, float r)
    { Id = id; Label = label; HalfA = hA; ApothemA = apA; HalfB = hB; ApothemB = apB; CapR = r; }

    /// <summary>True when both face kinds have the same half side and apothem.</summary>
    internal bool Regular { get { return Mathf.Abs(HalfA - HalfB) < 1e-4f && Mathf.Abs(ApothemA - ApothemB) < 1e-4f; } }
  }

  /// <summary>
  /// One roof finish: the vanilla piece names per pitch and the mesh, snow and
  /// colour parameters used to build it.
  /// </summary>
  internal sealed class Style
  {
    internal readonly string Id, Name, Kind;
    internal readonly string Facet45, Facet26, Ridge45, Ridge26;
    internal readonly float Area45, Area26;
    internal readonly bool WoodGrainU;
    internal readonly float WoodU0, WoodV0, WoodVStep, WoodMA, WoodML;
    internal readonly float ShU0, ShUStep, ShV0, ShVStep;
    internal readonly float SnowD;
    internal readonly float ColD0, ColD1;
    internal readonly float HipW, HipD0, HipD1, CapD0, CapD1;
    internal Style(string id, string name, string kind,
                   string f45, string f26, string r45, string r26,
                   float a45, float a26,
                   float gu, float u0, float v0, float vs, float ma, float ml,
                   float sU0, float sUs, float sV0, float sVs,
                   float sn, float c0, float c1,
                   float hw, float h0, float h1, float px0, float px1)
    {
      Id = id; Name = name; Kind = kind;
      Facet45 = f45; Facet26 = f26; Ridge45 = r45; Ridge26 = r26;
      Area45 = a45; Area26 = a26;
      // The grain flag arrives as a float in the table, so anything above 0.5 means true: darkwood
      // passes 0 and gets false, while thatch and wood pass 1.
      WoodGrainU = gu > .5f;
      WoodU0 = u0; WoodV0 = v0; WoodVStep = vs; WoodMA = ma; WoodML = ml;
      ShU0 = sU0; ShUStep = sUs; ShV0 = sV0; ShVStep = sVs;
      SnowD = sn; ColD0 = c0; ColD1 = c1;
      HipW = hw; HipD0 = h0; HipD1 = h1; CapD0 = px0; CapD1 = px1;
    }
    /// <summary>
    /// Exact, case-sensitive comparisons with Kind; a style with any other kind is neither thatch
    /// nor plank.
    /// </summary>
    internal bool Thatch { get { return Kind == "thatch"; } }
    internal bool Plank { get { return Kind == "plank"; } }
  }

  internal static class RoofTable
  {
    internal const float TileW = 0.6667f;
    internal const float TileP = 0.7071f;
    internal const float TileD0 = 0.0f;
    internal const float TileDU = 0.06f;
    internal const float TileDS = 0.12f;
    internal const float TileDD = 0.22f;
    internal const float TileDC = 0.24f;
    internal const float TileMU = 6f;
    internal const float TileMV = 6.4f;
    internal const float BoardW = 0.5f;
    internal const float DeckD0 = -0.06f;
    internal const float DeckD1 = 0f;
    internal const float DeckSeg = 2.828f;
    internal const float DeckSetback = 0.25f;
    internal const float ThP = 1f;
    internal const float ThL = 1.5f;
    internal const float ThD0 = 0.12f;
    internal const float ThD1 = 0.26f;
    internal const float ThJit = 0.015f;
    internal const float ThMU = 2f;
    internal const float ThMV = 2f;
    internal const float PlankT = 0.06f;
    internal const float BatW = 0.12f;
    internal const float BatT = 0.05f;
    internal const float HipStop = 0.45f;
    internal const float HipSeg = 2.6f;
    internal const float CapDrop = 0.16f;
    internal const float FinR = 0.07f;
    internal const float FinH = 0.45f;
    internal const float FinKR = 0.12f;
    internal const float FinTip = 0.22f;
    internal const float Eave = 0.5f;
    internal const float EaveFrac = 0.55f;
    internal const float FasciaT = 0.05f;
    internal const float FasciaH = 0.24f;
    internal const float FasciaGap = 0.01f;
    internal const float SoffitT = 0.04f;
    internal const float SoffitIn = 0.1f;
    internal const float EaveSeg = 2f;
    internal const float HipCostPerM = 0.25f;
    internal const float EaveCostPerM = 0.25f;
    internal const float CapCost = 0.5f;
    // Labels: 26.56505 degrees is arctan(0.5); the invariant culture keeps
    // the digits the same everywhere.
    internal static string PitchLabel(float deg)
    { return Mathf.FloorToInt(deg + FasciaGap).ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Shows 26.56505 as 26° where plain rounding would give 27°, and rounds every other angle, so
    /// 45 stays 45°. PitchLabel instead floors deg + 0.01, which also yields 26 and 45 and lifts a
    /// value like 44.995 to 45. Both use FasciaGap (0.01) as the tolerance.
    /// </summary>
    internal static string Deg(float deg)
    { return (Mathf.Abs(deg - 26.56505f) < FasciaGap ? 26 : Mathf.RoundToInt(deg)).ToString(CultureInfo.InvariantCulture) + "°"; }
    /// <summary>
    /// oct23 is the only entry whose two face kinds differ (half sides 2 and 3), so its Regular is
    /// false.
    /// </summary>
    internal static readonly Size[] Sizes = new Size[]
    {
      new Size("oct2", "2 m sides", 1f, 2.414214f, 1f, 2.414214f, 0.6f),
      new Size("oct4", "4 m sides", 2f, 4.828427f, 2f, 4.828427f, 0.85f),
      new Size("oct23", "2/3 octagon", 2f, 6.242641f, 3f, 5.828427f, 0.85f)
    };
    // Pitches: 45 degrees and arctan(1/2) = 26.56505 degrees.
    internal static readonly float[] Pitches = new float[] { 45f, 26.56505f };
    /// <summary>
    /// Arguments follow the Style constructor order; the wood style names the same piece for facet
    /// and ridge at each pitch.
    /// </summary>
    internal static readonly Style[] Styles = new Style[]
    {
      new Style("darkwood", "Shingle", "shingle",
        "darkwood_roof_45", "darkwood_roof", "darkwood_roof_top_45", "darkwood_roof_top",
        5.6569f, 4.4721f, 0f, .70f, .035f, 0f, 3.1f, 4.2f, .03f, .065f, .06f, .16f, .27f,
        -0.06f, 0.25f, 0.22f, 0.18385f, 0.25456f, 0.25456f, 0.32527f),
      new Style("thatch", "Thatch", "thatch",
        "wood_roof_45", "wood_roof", "wood_roof_top_45", "wood_roof_top",
        5.6569f, 4.4721f, 1f, 0f, .014f, .125f, 4.17f, 3.57f, 0f, 0f, 0f, 0f, .31f,
        -0.06f, 0.28f, 0.36f, 0.15f, 0.38f, 0.38f, 0.56f),
      new Style("wood", "Wood", "plank",
        "wood_wall_roof_45", "wood_wall_roof_a", "wood_wall_roof_45", "wood_wall_roof_a",
        4f, 4f, 1f, 0f, .014f, .125f, 4.17f, 3.57f, 0f, 0f, 0f, 0f, .26f,
        .11f, .22f, .22f, .16f, .27f, .27f, .34f)
    };
  }

  internal sealed class MeshBuild
  {
    /// <summary>
    /// Stamped on every triangle Tri adds until the caller changes it; ToMesh uses it to pick the
    /// UV scale and offset and the submesh.
    /// </summary>
    internal int CurSlot;
    internal readonly List<Vector3> V = new List<Vector3>();
    internal readonly List<Vector2> U = new List<Vector2>();
    /// <summary>
    /// V and U hold three entries per triangle and T indexes them; Chunk and Slot hold one entry
    /// per triangle, so triangle i uses T[3i] to T[3i+2].
    /// </summary>
    internal readonly List<int> T = new List<int>();
    internal readonly List<int> Chunk = new List<int>();
    internal readonly List<int> Slot = new List<int>();

    internal void Tri(Vector3 a, Vector2 ua, Vector3 b, Vector2 ub, Vector3 c, Vector2 uc, Vector3 want, int chunk)
    {
      Vector3 n = Vector3.Cross(b - a, c - a);
      // Drops degenerate triangles whose points coincide or lie on one line; no chunk or slot
      // entry is added for them, which keeps all lists in step.
      if (n.sqrMagnitude < 1e-12f) return;
      // Swapping b and c together with their UVs reverses the winding, so the face normal (b - a)
      // × (c - a) points to the same side as want.
      if (Vector3.Dot(n, want) < 0f)
      {
        Vector3 v = b; b = c; c = v;
        Vector2 t = ub; ub = uc; uc = t;
      }
      int i = V.Count;
      V.Add(a); V.Add(b); V.Add(c);
      U.Add(ua); U.Add(ub); U.Add(uc);
      T.Add(i); T.Add(i + 1); T.Add(i + 2);
      Chunk.Add(chunk);
      Slot.Add(CurSlot);
    }

    // Convex n-gon as fan, all faces turned toward want.
    internal void Poly(List<Vector3> p, List<Vector2> uv, Vector3 want, int chunk)
    {
      // Fans out from p[0]: a quad gives (0,1,2) and (0,2,3), and fewer than three points add
      // nothing. uv needs at least as many entries as p.
      for (int i = 1; i + 1 < p.Count; i++)
        Tri(p[0], uv[0], p[i], uv[i], p[i + 1], uv[i + 1], want, chunk);
    }

    internal int Triangles { get { return T.Count / 3; } }

    // One mesh per chunk (-1: everything together); UVs are mapped through the
    // scale/offset of their slot, and two slots give two submeshes.
    internal Mesh ToMesh(string name, int chunk, Vector4 st0, Vector4 st1, bool twoSlots)
    {
      var vs = new List<Vector3>();
      var uv = new List<Vector2>();
      var t0 = new List<int>();
      var t1 = new List<int>();
      for (int i = 0; i < Chunk.Count; i++)
      {
        // A negative chunk selects every triangle.
        if (chunk >= 0 && Chunk[i] != chunk) continue;
        // Without twoSlots every triangle goes to submesh 0, but its UVs still use the scale and
        // offset of its own slot.
        int slot = twoSlots ? Slot[i] : 0;
        Vector4 st = Slot[i] == 1 ? st1 : st0;
        for (int k = 0; k < 3; k++)
        {
          // Vertices are copied per triangle, so the output mesh shares none.
          int j = T[i * 3 + k];
          (slot == 1 ? t1 : t0).Add(vs.Count);
          vs.Add(V[j]);
          Vector2 ruv = U[j];
          // UV = (raw - offset) / scale, with xy as scale and zw as offset. Example: st (0.5, 0.5,
          // 0.25, 0) maps raw (0.5, 0.5) to (0.5, 1). A scale near zero leaves that coordinate
          // raw.
          uv.Add(new Vector2(
            Mathf.Abs(st.x) > 1e-6f ? (ruv.x - st.z) / st.x : ruv.x,
            Mathf.Abs(st.y) > 1e-6f ? (ruv.y - st.w) / st.y : ruv.y));
        }
      }
      var m = new Mesh();
      m.name = name;
      // Large meshes need 32-bit indices.
      if (vs.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
      m.SetVertices(vs);
      m.SetUVs(0, uv);
      m.subMeshCount = twoSlots ? 2 : 1;
      m.SetTriangles(t0, 0);
      if (twoSlots) m.SetTriangles(t1, 1);
      // With no shared vertices, each triangle gets its own flat normal; tangents are computed
      // after normals because they need both normals and UVs.
      m.RecalculateNormals();
      m.RecalculateTangents();
      m.RecalculateBounds();
      return m;
    }

    // Distinct chunks, sorted
    internal List<int> Chunks()
    {
      // Sorted ascending, so chunks added as 3, 1, 3, 0 give 0, 1, 3.
      var r = new List<int>();
      foreach (int c in Chunk) if (!r.Contains(c)) r.Add(c);
      r.Sort();
      return r;
    }
  }
}
