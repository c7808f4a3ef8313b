// Stand-in for the unit converter (namespace LANNOLOR.Generic.MikeZero) that the engine calls and
// no registry serves. It knows a handful of mass-per-time units and converts each through kg/s; a
// day has 86400 s and a year 365 days.
namespace LANNOLOR.Generic.MikeZero
{
    public enum eumUnit
    {
        GramPerSecond,
        KilogramPerSecond,
        KilogramPerDay,
        KilogramPerYear,
        TonPerYear
    }

    public static class EUMWrapper
    {
        private const double SecondsPerDay = 86400.0;
        private const double SecondsPerYear = 365 * SecondsPerDay;

        /// <summary>
        /// Converts count values from the first index on in place from one eumUnit to another.
        /// </summary>
        public static void eumConvertItemArrayD(int fromUnit, int toUnit, double[] values, int count, int firstIndex)
        {
            var factor = KilogramPerSecond((eumUnit)fromUnit) / KilogramPerSecond((eumUnit)toUnit);
            for (var i = firstIndex; i < firstIndex + count; i++)
                values[i] *= factor;
        }

        private static double KilogramPerSecond(eumUnit unit)
        {
            switch (unit)
            {
                case eumUnit.GramPerSecond:
                    return 0.001;
                case eumUnit.KilogramPerSecond:
                    return 1.0;
                case eumUnit.KilogramPerDay:
                    return 1.0 / SecondsPerDay;
                case eumUnit.KilogramPerYear:
                    return 1.0 / SecondsPerYear;
                default: // TonPerYear
                    return 1000.0 / SecondsPerYear;
            }
        }
    }
}
