// One blendable mesh part (inflating fireball, belching smoke, a volumetric layer).
namespace VolumetricExplosionFX.Core
{
    public sealed class PartMesh
    {
        public Vec3[] Positions;
        public float[] Normals;
        public float[] Tangents;
        public float[] Uvs;
        /// <summary>Triangle vertex indices, 3 per triangle.</summary>
        public int[] Triangles;
        /// <summary>Group/material per vertex.</summary>
        public int[] Groups;

        public int VertexCount { get { return Positions != null ? Positions.Length : 0; } }
        /// <summary>
        /// A null array counts as zero, and indices short of a full triangle are dropped.
        /// </summary>
        public int TriangleCount { get { return Triangles != null ? Triangles.Length / 3 : 0; } }
    }
}
