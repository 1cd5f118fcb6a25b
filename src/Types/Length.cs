namespace Rendario.Types
{
    /// <summary>
    /// A length kept in the unit it was given in.
    /// </summary>
    public struct Length
    {
        private readonly double value;
        private readonly LinearUnit unit;

        public Length(double value, LinearUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        /// <summary>
        /// The length in meters.
        /// </summary>
        public double RawValue
        {
            get { return value * MetersPerUnit(unit); }
        }

        public double GetValue(LinearUnit unit)
        {
            return RawValue / MetersPerUnit(unit);
        }

        /// <summary>
        /// The value in its own unit, in the given number format, followed by the unit's symbol.
        /// </summary>
        public string ToString(string format)
        {
            return value.ToString(format) + " " + (unit == LinearUnit.Micrometers ? "\u00b5m" : "m");
        }

        public static bool operator >(Length length, double meters)
        {
            return length.RawValue > meters;
        }

        public static bool operator <(Length length, double meters)
        {
            return length.RawValue < meters;
        }

        private static double MetersPerUnit(LinearUnit unit)
        {
            return unit == LinearUnit.Micrometers ? 1e-6 : 1.0;
        }
    }
}
