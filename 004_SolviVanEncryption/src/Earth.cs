/*
 * Estimates the Moon's phase for a UTC moment. It counts days since a fixed reference moment,
 * reduces them to a position in a 29.53-day cycle, and maps that position onto eight equal phase
 * ranges. The static constructor builds these ranges once from the Names list. Calculate returns a
 * PhaseResult holding the phase name, the days into the cycle, the hemisphere and the moment;
 * UtcNow and Now call it with the current time. The hemisphere is only carried into the result and
 * its text and plays no part in the calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVan.Encryption
{
    public static class Earth
    {
        public static class Moon
        {
            public class PhaseResult
            {
                public PhaseResult(string name, double daysIntoCycle, Earth.Hemispheres hemisphere, DateTime moment)
                {
                    Name           = name;
                    DaysIntoCycle  = daysIntoCycle;
                    Hemisphere     = hemisphere;
                    Moment         = moment;
                }
                public string Name               { get; }
                public double DaysIntoCycle      { get; set; }
                /// <summary>
                /// Measures distance from the start of the cycle against its half-length, 14.765.
                /// Example: 7 days gives 7 / 14.765 × 100 ≈ 47.41%. Example: 20 days takes the
                /// first branch, giving 14.765 − 5.235 = 9.53, then 9.53 / 14.765 × 100 ≈ 64.54%.
                /// </summary>
                public double Visibility => (this.DaysIntoCycle > 15 ? 14.765 - this.DaysIntoCycle % 14.765 : this.DaysIntoCycle) / 14.765 * 100;
                public Earth.Hemispheres Hemisphere { get; set; }
                public DateTime Moment           { get; }
                public override string ToString()
                {
                    double vis = Math.Round(this.Visibility, 2);
                    return $"The Moon for {this.Moment} is {this.DaysIntoCycle} days\n" +
                           "into the cycle, and is showing as \"" + this.Name + "\"\n" +
                           $"with {vis}% visibility, from the {this.Hemisphere.ToString().ToLowerInvariant()} hemisphere.";
                }
            }

            public class Phase
            {
                public Phase(string name, double start, double end)
                {
                    this.Name = name;
                    this.Start = start;
                    this.End = end;
                }
                public const string NewMoon         = "New Moon";
                public const string WaxingCrescent  = "Waxing Crescent";
                public const string FirstQuarter    = "First Quarter";
                public const string WaxingGibbous   = "Waxing Gibbous";
                public const string FullMoon        = "Full Moon";
                public const string WaningGibbous   = "Waning Gibbous";
                public const string ThirdQuarter    = "Third Quarter";
                public const string WaningCrescent  = "Waning Crescent";
                public string Name { get; }
                public double Start { get; }
                public double End { get; }
            }
            /// <summary>
            /// The order matters, because each name's index sets the range it receives in
            /// allPhases.
            /// </summary>
            private static readonly List<string> Names = new List<string>
            {
                Earth.Moon.Phase.NewMoon,
                Earth.Moon.Phase.WaxingCrescent,
                Earth.Moon.Phase.FirstQuarter,
                Earth.Moon.Phase.WaxingGibbous,
                Earth.Moon.Phase.FullMoon,
                Earth.Moon.Phase.WaningGibbous,
                Earth.Moon.Phase.ThirdQuarter,
                Earth.Moon.Phase.WaningCrescent
            };
            private const double TotalLengthOfCycle = 29.53;
            private static readonly List<Earth.Moon.Phase> allPhases;
            static Moon()
            {
                allPhases = new List<Earth.Moon.Phase>();
                // The period is 29.53 / 8 = 3.69125 days, so phase i covers 3.69125·i through
                // 3.69125·(i+1). For example, First Quarter (i = 2) spans 7.3825 to 11.07375.
                double period = Earth.Moon.TotalLengthOfCycle / Earth.Moon.Names.Count;
                allPhases = Earth.Moon.Names
                             .Select((t, i) => new Earth.Moon.Phase(t, period * i, period * (i + 1)))
                             .ToList<Earth.Moon.Phase>();
            }
            public static Earth.Moon.PhaseResult Calculate(DateTime utcDateTime, Earth.Hemispheres viewFromEarth = Earth.Hemispheres.Northern)
            {
                // Adding 2415018.5 to an OLE Automation date gives the Julian day. Both moments
                // are converted the same way, so only their difference affects the result.
                double num = utcDateTime.ToOADate() + 2415018.5;
                double val2 = new DateTime(1920, 1, 21, 5, 25, 0, DateTimeKind.Utc).ToOADate() + 2415018.5;
                double num2 = (num - val2) / Earth.Moon.TotalLengthOfCycle;
                // The fractional part of the cycle count, multiplied by the cycle length, gives
                // the days into the cycle. Example: num2 = 1234.4 gives 0.4 × 29.53 = 11.812, and
                // 11.812 / 3.69125 ≈ 3.2 selects Waxing Gibbous.
                double num3 = (num2 - Math.Truncate(num2)) * Earth.Moon.TotalLengthOfCycle;
                // Neighbouring ranges share an end point, so a value exactly on a boundary gets
                // the earlier phase from First. For moments before the reference, num2 is negative
                // and Math.Truncate leaves a negative fraction. No range then matches, and First
                // throws InvalidOperationException.
                Earth.Moon.Phase phase = (from p in Earth.Moon.allPhases
                                          where num3 >= p.Start && num3 <= p.End select p).First<Earth.Moon.Phase>();
                // DaysIntoCycle is rounded to two places only after the phase has been chosen from
                // the unrounded value.
                return new Earth.Moon.PhaseResult(phase.Name, Math.Round(num3, 2), viewFromEarth, utcDateTime);
            }
            public static Earth.Moon.PhaseResult UtcNow(Earth.Hemispheres viewFromEarth = Earth.Hemispheres.Northern)
            {
                return Earth.Moon.Calculate(DateTime.UtcNow, viewFromEarth);
            }
            public static Earth.Moon.PhaseResult Now(Earth.Hemispheres viewFromEarth = Earth.Hemispheres.Northern)
            {
                // Converting local time to universal time gives the same instant that UtcNow uses.
                return Earth.Moon.Calculate(DateTime.Now.ToUniversalTime(), viewFromEarth);
            }
        }
        public enum Hemispheres
        {
            Northern,
            Southern
        }
    }
}
