/*
 * Holds a start value, an end value and a callback that receives values. Nothing here calls
 * Setter.
 */
using System;

namespace JalneTec.WelvaLio.Contract
{
    public class FaderData
    {
        public double StartValue { get; set; }
        public double EndValue { get; set; }
        public Action<double> Setter { get; set; }

        public FaderData(double startValue, double endValue, Action<double> setter)
        {
            this.StartValue = startValue;
            this.EndValue = endValue;
            this.Setter = setter;
        }
    }
}
