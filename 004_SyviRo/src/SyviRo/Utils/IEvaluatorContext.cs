/*
 * Declares an evaluator context whose current Row can be moved and whose BufferType is read-only,
 * plus numbered value types.
 */
#pragma warning disable CS1591,CS0108,CS0114,CS0162,CS0219,CS0414

namespace SyviRo.Utils
{
    public interface IEvaluatorContext
    {
        int Row { get; set; }

        int BufferType { get; }
    }

    public enum EvaluatorValueType
    {
        String = 1,
        Number = 3,
        DateTime = 4,
        Bool = 5
    }
}
#pragma warning restore CS1591,CS0108,CS0114,CS0162,CS0219,CS0414
