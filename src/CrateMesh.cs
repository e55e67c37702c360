using System.Collections.Generic;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// The ammunition crate, built as a vertex-coloured mesh with normals: an olive body, a darker
    /// lid, two straps and yellow stencil patches on the ends.
    /// </summary>
    internal static class CrateMesh
    {
        /// <summary>Olive drab body, with a darker case lid and pad, black webbing and yellow stencils on the ends.</summary>
        private static readonly Color Olive = new Color(0.26f, 0.31f, 0.17f);
        private static readonly Color DarkOlive = new Color(0.17f, 0.20f, 0.11f);
        private static readonly Color Strap = new Color(0.11f, 0.12f, 0.08f);
        private static readonly Color Stencil = new Color(0.85f, 0.72f, 0.20f);

        internal static void Build(out Mesh mesh, out Material[] materials)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Color32> colors = new List<Color32>();
            List<int> triangles = new List<int>();

            // The box itself and its lid.
            AddBox(vertices, normals, colors, triangles, new Vector3(0f, 0.13f, 0f), new Vector3(0.46f, 0.26f, 0.30f), Olive);
            // The lid spans 0.247 to 0.277 in height, overlapping the body top at 0.26, and is
            // 0.02 wider and deeper so it overhangs.
            AddBox(vertices, normals, colors, triangles, new Vector3(0f, 0.262f, 0f), new Vector3(0.48f, 0.030f, 0.32f), DarkOlive);

            // The two straps over the lid.
            AddBox(vertices, normals, colors, triangles, new Vector3(-0.13f, 0.13f, 0f), new Vector3(0.04f, 0.27f, 0.31f), Strap);
            AddBox(vertices, normals, colors, triangles, new Vector3(0.13f, 0.13f, 0f), new Vector3(0.04f, 0.27f, 0.31f), Strap);

            // The stencil patches on the two ends.
            AddBox(vertices, normals, colors, triangles, new Vector3(0f, 0.13f, 0.152f), new Vector3(0.14f, 0.07f, 0.006f), Stencil);
            AddBox(vertices, normals, colors, triangles, new Vector3(0f, 0.13f, -0.152f), new Vector3(0.14f, 0.07f, 0.006f), Stencil);

            Mesh m = new Mesh();
            m.name = "AmmoCrate";
            mesh = m;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            // Each part's colour lives only in the vertex colours, so it shows only if the
            // material's shader reads them.
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            // AmmoCrate sizes its collider from these bounds.
            mesh.RecalculateBounds();
            // Kept through unused-asset unloads because the persistent template holds it.
            mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;

            // One material for the whole crate.
            Material mat = BakedModel.MakeMaterial(Olive, false);
            materials = new Material[] { mat };
        }

        /// <summary>Adds an axis-aligned box with per-face normals, so the faces light correctly.</summary>
        private static void AddBox(List<Vector3> vertices, List<Vector3> normals, List<Color32> colors, List<int> triangles, Vector3 center, Vector3 size, Color color)
        {
            Vector3 e = size * 0.5f;
            // Each face gets its own four vertices, so normals aren't averaged across edges and
            // faces shade flat. Six boxes give 144 vertices.
            AddFace(vertices, normals, colors, triangles, color, center, Vector3.right, new Vector3(e.x, -e.y, -e.z), new Vector3(e.x, e.y, -e.z), new Vector3(e.x, e.y, e.z), new Vector3(e.x, -e.y, e.z));
            AddFace(vertices, normals, colors, triangles, color, center, Vector3.left, new Vector3(-e.x, -e.y, e.z), new Vector3(-e.x, e.y, e.z), new Vector3(-e.x, e.y, -e.z), new Vector3(-e.x, -e.y, -e.z));
            AddFace(vertices, normals, colors, triangles, color, center, Vector3.up, new Vector3(-e.x, e.y, -e.z), new Vector3(-e.x, e.y, e.z), new Vector3(e.x, e.y, e.z), new Vector3(e.x, e.y, -e.z));
            AddFace(vertices, normals, colors, triangles, color, center, Vector3.down, new Vector3(-e.x, -e.y, e.z), new Vector3(-e.x, -e.y, -e.z), new Vector3(e.x, -e.y, -e.z), new Vector3(e.x, -e.y, e.z));
            AddFace(vertices, normals, colors, triangles, color, center, Vector3.forward, new Vector3(e.x, -e.y, e.z), new Vector3(e.x, e.y, e.z), new Vector3(-e.x, e.y, e.z), new Vector3(-e.x, -e.y, e.z));
            AddFace(vertices, normals, colors, triangles, color, center, Vector3.back, new Vector3(-e.x, -e.y, -e.z), new Vector3(-e.x, e.y, -e.z), new Vector3(e.x, e.y, -e.z), new Vector3(e.x, -e.y, -e.z));
        }

        /// <summary>One quad wound so the face points out along <paramref name="normal"/>.</summary>
        private static void AddFace(List<Vector3> vertices, List<Vector3> normals, List<Color32> colors, List<int> triangles, Color color, Vector3 center, Vector3 normal, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = vertices.Count;
            vertices.Add(center + a);
            vertices.Add(center + b);
            vertices.Add(center + c);
            vertices.Add(center + d);
            for (int k = 0; k < 4; k++)
            {
                normals.Add(normal);
                colors.Add(color);
            }
            // Both triangles take their facing from the corner order passed in. Unity culls faces
            // whose corners aren't clockwise seen from outside.
            triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
        }
    }
}
