/*
 * Turns config document strings into DateTime and TimeSpan values, and formats second counts as
 * English durations. SecondsToTimeString returns only the largest unit that fits, capped by a
 * detail level that falls back to a shared, settable default. SecondsToTimeStringHoursAndMinutes
 * always gives whole hours plus leftover minutes.
 */
using System;
using System.Globalization;
using UnityEngine;
using DarkConfig;

namespace VeldeNia.Common {
  public static class TimeExtensions {
    public static object DateTimeFromDoc(object existing, DocNode doc) {
      // The invariant culture makes the same config text parse to the same date on any machine
      // locale.
      return DateTime.Parse(doc.StringValue, CultureInfo.InvariantCulture);
    }

    public static object TimeSpanFromDoc(object existing, DocNode doc) {
      TimeSpan rv;
      bool success = TimeSpan.TryParse(doc.StringValue, out rv);
      return rv;
    }

    public static System.DateTime Sooner(System.DateTime a, System.DateTime b) {
      return a < b ? a : b;
    }

    /// <summary>
    /// Members run from smallest to largest unit, so the &gt;= checks below let a level allow every
    /// unit at or under it; Default is replaced before any comparison.
    /// </summary>
    public enum MaxTimeStringDetail {
      Minutes,
      Hours,
      Days,
      Weeks,
      Months,
      Years,

      Default,
    }

    static private MaxTimeStringDetail defaultMaxTimeStringDetail = MaxTimeStringDetail.Years;
    public static MaxTimeStringDetail DefaultMaxTimeStringDetail {
      get { return defaultMaxTimeStringDetail; }
      set { defaultMaxTimeStringDetail = value; }
    }

    public static string SecondsToTimeString(this long seconds, MaxTimeStringDetail maxDetail = MaxTimeStringDetail.Default) {
      // allows us to override the default time string detail when calling this function
      if (maxDetail == MaxTimeStringDetail.Default)
        maxDetail = defaultMaxTimeStringDetail;

      int value;

      // Years are 12 four-week months of 7-day weeks, so a year here is 29,030,400 seconds and a
      // month 2,419,200.
      int year = 60 * 60 * 24 * 7 * 4 * 12;
      value = (int)(seconds / year);
      if (seconds >= year && maxDetail >= MaxTimeStringDetail.Years)
        return value + (value > 1 ? " years" : " year");
      
      int month = 60 * 60 * 24 * 7 * 4;
      value = (int)(seconds / month);
      if (seconds >= month && maxDetail >= MaxTimeStringDetail.Months)
        return value + (value > 1 ? " months" : " month");
      
      int week = 60 * 60 * 24 * 7;
      value = (int)(seconds / week);
      if (seconds >= week && maxDetail >= MaxTimeStringDetail.Weeks)
        return value + (value > 1 ? " weeks" : " week");
      
      int day = 60 * 60 * 24;
      value = (int)(seconds / day);
      // Units are tried largest first and the first one that fits and is allowed wins: 100,000
      // seconds at detail Hours skips days and returns "27 hours".
      if (seconds >= day && maxDetail >= MaxTimeStringDetail.Days)
        return value + (value > 1 ? " days" : " day");
      
      int hour = 60 * 60;
      value = (int)(seconds / hour);
      if (seconds >= hour && maxDetail >= MaxTimeStringDetail.Hours)
        return value + (value > 1 ? " hours" : " hour");

      int minute = 60;
      value = (int)(seconds / minute);
      if (seconds >= minute && maxDetail >= MaxTimeStringDetail.Minutes)
        return value + (value > 1 ? " minutes" : " minute");

      // Every level allows minutes, so this is reached only for counts under 60.
      return seconds + (seconds > 1 ? " seconds" : " second");
    }

    public static string SecondsToTimeStringHoursAndMinutes(this long seconds) {
      int hour = 60 * 60;
      int value = (int)(seconds / hour);
      string hourStr = string.Empty;
      if (value != 1)
        hourStr = value + " hours";
      else
        hourStr = value + " hour";

      // Hours are not folded into days: 90,061 seconds gives 25 hours, then 61 seconds remain,
      // giving "25 hours and 1 minute" with the extra second dropped.
      seconds %= hour;

      int minute = 60;
      value = (int)(seconds / minute);
      string minuteStr = string.Empty;
      if (value != 1) 
        minuteStr = value + " minutes";
      else
        minuteStr = value + " minute";
      return hourStr + " and " + minuteStr;
    }
  }
}
