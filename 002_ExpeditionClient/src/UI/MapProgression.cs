/*
 * Checks saved map-fragment progress for consistency and provides time and coordinate helpers for
 * the map UI. MapProgressionData derives its answers from its serialized fields only. MapTime
 * parses timestamps as UTC, checks normalized points and rectangles, and formats a countdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Expedition.Client.UI {
[Serializable]
public sealed class MapProgressionData {
 public string map_key; public int fragment_count, fragment_total; public MapFragmentData[] fragments; public bool town2_unlocked,town2_acknowledged; public Core.TokenBalanceData[] materials;
 /// <summary>
 /// True only for valid data with at least one fragment, all of them obtained; a total of zero
 /// never counts as complete.
 /// </summary>
 public bool HasAllFragments{get{return IsValid&&fragment_total>0&&fragment_count==fragment_total;}}
 public bool IsValid { get {
  if(string.IsNullOrWhiteSpace(map_key)||fragments==null||fragment_total!=fragments.Length||fragment_count<0||fragment_count>fragment_total)return false;
  var brackets=new HashSet<string>();int obtained=0;
  // Fails on a null fragment or a blank or repeated bracket key, and otherwise tallies obtained
  // fragments.
  foreach(var fragment in fragments){if(fragment==null||string.IsNullOrWhiteSpace(fragment.bracket_key)||!brackets.Add(fragment.bracket_key))return false;if(fragment.obtained)obtained++;}
  // The stored count must match the tally, town2 can be unlocked only with every fragment, and it
  // can be acknowledged only once unlocked.
  return obtained==fragment_count&&(!town2_unlocked||obtained==fragment_total)&&(!town2_acknowledged||town2_unlocked);
 }}
}
/// <summary>
/// Remaining rounds up to whole seconds and floors at zero, so 3599.2 s becomes 3600 and shows as
/// 1h 0m, while 59.5 s becomes 60 and shows as 1m 0s. Positions must lie within 0..1 on both axes,
/// and bounds need their minimum strictly below their maximum.
/// </summary>
public static class MapTime { public static bool TryParse(string value,out DateTimeOffset result){return DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out result);} public static bool ValidPosition(float[] value){return value!=null&&value.Length==2&&!float.IsNaN(value[0])&&!float.IsNaN(value[1])&&value[0]>=0&&value[0]<=1&&value[1]>=0&&value[1]<=1;} public static bool ValidBounds(float[] value){return value!=null&&value.Length==4&&ValidPosition(new[]{value[0],value[1]})&&ValidPosition(new[]{value[2],value[3]})&&value[0]<value[2]&&value[1]<value[3];} public static string Remaining(string target,DateTimeOffset now){if(!TryParse(target,out var end))return UiText.Get("adventure.time.unavailable","Unavailable");var seconds=Math.Max(0,Math.Ceiling((end-now).TotalSeconds));var remaining=TimeSpan.FromSeconds(seconds);return seconds<=0?UiText.Get("adventure.time.refreshing","Refreshing"):remaining.TotalHours>=1?UiText.Get("adventure.time.hours","{0}h {1}m",(int)remaining.TotalHours,remaining.Minutes):UiText.Get("adventure.time.minutes","{0}m {1}s",remaining.Minutes,remaining.Seconds);} }
}
