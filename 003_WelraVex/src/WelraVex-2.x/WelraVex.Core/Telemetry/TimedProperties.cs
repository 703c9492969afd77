/*
 * Telemetry properties carrying an execution time, emitted as TimeSpan text and in rounded form,
 * plus the base Info entry when set.
 */
using System;
using System.Collections.Generic;
using WelraVex.Extensions;

namespace WelraVex.Telemetry
{
    internal class TimedProperties : CommonProperties
    {
        /// <summary>
        /// private protected: readable by derived classes in this assembly only.
        /// </summary>
        private protected TimeSpan ExecTime;

        public TimedProperties(TimeSpan executionTime, string info = null) : base(info)
        {
            ExecTime = executionTime;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(
                    (nameof(ExecTime), ExecTime.ToString()),
                    (nameof(ExecTime) + "Rounded", ExecTime.RoundToOrderOfMagnitude().ToString())
                )
                .CombineWith(base.ToDictionary());
        }
    }
}
