using System;

namespace BTC4149CommandLineUtility
{
    public static class MathUtil
    {
        /// <summary>
        /// Returns true when 2 floats differ by at least float.Epsilon
        /// </summary>
        public static bool differByAtLeastEpsilon(float a, float b)
        {
            bool isNotEqual = false;

            // float.Epsilon is the smallest positive float, so any two distinct finite values
            // pass; a NaN operand always gives false.
            if (Math.Abs(a-b) >= float.Epsilon)
            {
                isNotEqual = true;
            }

            return isNotEqual;
        }
    }
}
