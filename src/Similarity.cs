/*
 * Lucene scoring in which the term-frequency weight never exceeds 1.
 */
using System;
using System.Linq;
using Lucene.Net.Search.Similarities;

namespace NCIndex
{
    public class Similarity : DefaultSimilarity
    {
        public override float Tf(float freq)
        {
            // The base class returns sqrt(freq), so freq 9 yields 3, which is capped to 1, while
            // values of 1 or less pass unchanged.
            return Math.Min(base.Tf(freq), 1);
        }
    }
}
