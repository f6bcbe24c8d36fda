/*
 * Describes a time span with a start and end, an integer day of week and a minute limit.
 */
using System;

namespace MelteTia.Models
{
    public class WebsiteAccessWindow
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int DayOfWeek { get; set; }
        public int MaxMinutes { get; set; }
    }
}
