/*
 * Turns a RecentDateGroup value into its translated heading through Tr.Get, with one key per
 * bucket.
 */
using System;
using System.Globalization;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder
{
    public class RecentDateGroupNameConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            if (Value is RecentDateGroup group)
                switch (group)
                {
                    case RecentDateGroup.Today: return Tr.Get("Today");
                    case RecentDateGroup.Yesterday: return Tr.Get("Yesterday");
                    case RecentDateGroup.ThisWeek: return Tr.Get("ThisWeek");
                    case RecentDateGroup.ThisMonth: return Tr.Get("ThisMonth");
                    case RecentDateGroup.Earlier: return Tr.Get("Earlier");
                }
            // Any other input, including null or an enum value outside the five cases, yields an
            // empty string.
            return "";
        }
    }
}
