using System;

namespace ZalvoVel.Mathematics
{
    public enum AngleType
    {
        Radian,
        Degree
    }

    public static class MathEx
    {
        /// <summary>
        /// The value limited to the range from min to max (min wins when the range is empty).
        /// </summary>
        public static T Map<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(max) > 0)
            {
                value = max;
            }
            if (value.CompareTo(min) < 0)
            {
                value = min;
            }
            return value;
        }

        public static double Sin(double angle, AngleType type)
        {
            return Math.Sin(ToRadian(angle, type));
        }

        public static double Cos(double angle, AngleType type)
        {
            return Math.Cos(ToRadian(angle, type));
        }

        private static double ToRadian(double angle, AngleType type)
        {
            return type == AngleType.Degree ? angle * Math.PI / 180 : angle;
        }
    }
}
