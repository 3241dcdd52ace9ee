/*
 * Computes cosine similarity between two float vectors and normalizes a vector to unit length in
 * place; both sum in double precision.
 */
namespace MemoryVault.Core.Implementations;

internal static class VectorMath
{
    public static float CosineSimilarity(float[] a, float[] b)
    {
        // Vectors of different lengths are compared over their common prefix only; empty or
        // all-zero input yields 0.
        var len = Math.Min(a.Length, b.Length);
        if (len == 0)
        {
            return 0f;
        }

        double dot = 0;
        double normA = 0;
        double normB = 0;
        for (var i = 0; i < len; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }

        if (normA <= 0 || normB <= 0)
        {
            return 0f;
        }

        return (float)(dot / (Math.Sqrt(normA) * Math.Sqrt(normB)));
    }

    public static void L2Normalize(float[] vector)
    {
        double norm = 0;
        for (var i = 0; i < vector.Length; i++)
        {
            norm += vector[i] * vector[i];
        }

        if (norm <= 0)
        {
            return;
        }

        // Zero vectors are left unchanged; otherwise each element is divided by the vector's
        // length, so [3, 4] becomes [0.6, 0.8].
        var scale = 1.0 / Math.Sqrt(norm);
        for (var i = 0; i < vector.Length; i++)
        {
            vector[i] = (float)(vector[i] * scale);
        }
    }
}
