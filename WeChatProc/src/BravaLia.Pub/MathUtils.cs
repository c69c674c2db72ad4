/*
 * Drops the fractional part toward zero, so 2.7 gives 2 and -2.7 gives -2.
 */
using System;

namespace BravaLia.Pub
{
    public class MathUtils
    {
        public static int Truncate(double value)
        {
            return (int)Math.Truncate(value);
        }
    }
}
