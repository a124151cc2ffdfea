// The debris/fracture layer: instead of a debris sphere, the wreck bursts into separate pieces.
// Plain result types only (no UnityEngine).
namespace VolumetricExplosionFX.Core
{
    public sealed class FractureResult
    {
        /// <summary>
        /// Every per-piece array below is indexed 0..Count-1.
        /// </summary>
        public int Count;

        // Per piece, fragment f = 0..Count-1:
        public Vec3[] Pivot;          // local-frame point the piece rotates about
        public Vec3[] Normal;
        public double[] Area;
        public double[] Radius;
        /// <summary>
        /// Half-open range per piece, so Fragment must equal f for every vertex inside it.
        /// </summary>
        public int[] FirstVertex;     // vertex range [first .. first+VertexCounts)
        public int[] VertexCounts;

        // One mesh, all pieces (PartMesh layout + a fragment per vertex):
        public Vec3[] Positions;      // local frame
        public float[] Normals;
        public float[] Tangents;
        public float[] Uvs;
        public float[] Edge;
        public float[] Side;
        public int[] Fragment;        // per-vertex 0..Count-1
        public int[] Triangles;

        // PartMesh facade, so a debris body is a renderable/collidable unit:
        public int VertexCount { get { return Positions != null ? Positions.Length : 0; } }
        /// <summary>
        /// Integer division drops any trailing indices short of a full triangle.
        /// </summary>
        public int TriangleCount { get { return Triangles != null ? Triangles.Length / 3 : 0; } }
        public int[] Groups;
    }
}
