/*
 * Holds the groups for Outlook appointments: one group per Outlook category, plus a single default
 * group for the calendar currently being read. The importer fills the list from the categories,
 * calls SetDefaultGroup before each calendar, and then asks GetGroup for each appointment's group.
 * GetGroup throws until a default group has been set. MapOutlookColorToColor turns an Outlook
 * category colour index into a colour value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Environment = System.Environment;
using DateTimeHelper = Finkit.ManicTime.Common.DateTimeHelper;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Null until SetDefaultGroup is first called; GetGroup depends on it being set.
        /// </summary>
        private Group _defaultGroup;

        public Group DefaultGroup => _defaultGroup;

        public void SetDefaultGroup(Group defaultGroup)
        {
            // Removing the old default first keeps at most one default group in the list. On the
            // first call the field is null, so there is nothing to remove.
            if (Contains(_defaultGroup))
                Remove(_defaultGroup);

            _defaultGroup = defaultGroup;
            // The default is appended after the category groups, so a category with the same
            // DisplayName is found by GetGroup before the default.
            Add(_defaultGroup);
        }

        /// <summary>
        /// Maps colour indexes 0 through 25 to RGB values read from ConstantTable; any other index
        /// throws ArgumentOutOfRangeException. Entries 13 to 15 use one table value for all three
        /// channels.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(4), (byte)ConstantTable.GetInt(5), (byte)ConstantTable.GetInt(6));
                case 1:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(7), (byte)ConstantTable.GetInt(8), (byte)ConstantTable.GetInt(9));
                case 2:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(10), (byte)ConstantTable.GetInt(11), (byte)ConstantTable.GetInt(12));
                case 3:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(13), (byte)ConstantTable.GetInt(14), (byte)ConstantTable.GetInt(15));
                case 4:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(16), (byte)ConstantTable.GetInt(17), (byte)ConstantTable.GetInt(18));
                case 5:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(19), (byte)ConstantTable.GetInt(20), (byte)ConstantTable.GetInt(21));
                case 6:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(22), (byte)ConstantTable.GetInt(23), (byte)ConstantTable.GetInt(24));
                case 7:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(25), (byte)ConstantTable.GetInt(26), (byte)ConstantTable.GetInt(27));
                case 8:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(28), (byte)ConstantTable.GetInt(29), (byte)ConstantTable.GetInt(30));
                case 9:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(31), (byte)ConstantTable.GetInt(8), (byte)ConstantTable.GetInt(32));
                case 10:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(33), (byte)ConstantTable.GetInt(34), (byte)ConstantTable.GetInt(35));
                case 11:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(33), (byte)ConstantTable.GetInt(36), (byte)ConstantTable.GetInt(23));
                case 12:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(37), (byte)ConstantTable.GetInt(38), (byte)ConstantTable.GetInt(39));
                case 13:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(40), (byte)ConstantTable.GetInt(40), (byte)ConstantTable.GetInt(40));
                case 14:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(41), (byte)ConstantTable.GetInt(41), (byte)ConstantTable.GetInt(41));
                case 15:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(42), (byte)ConstantTable.GetInt(42), (byte)ConstantTable.GetInt(42));
                case 16:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(43), (byte)ConstantTable.GetInt(44), (byte)ConstantTable.GetInt(45));
                case 17:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(32), (byte)ConstantTable.GetInt(46), (byte)ConstantTable.GetInt(47));
                case 18:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(48), (byte)ConstantTable.GetInt(49), (byte)ConstantTable.GetInt(50));
                case 19:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(51), (byte)ConstantTable.GetInt(52), (byte)ConstantTable.GetInt(3));
                case 20:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(53), (byte)ConstantTable.GetInt(15), (byte)ConstantTable.GetInt(54));
                case 21:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(55), (byte)ConstantTable.GetInt(56), (byte)ConstantTable.GetInt(57));
                case 22:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(58), (byte)ConstantTable.GetInt(59), (byte)ConstantTable.GetInt(60));
                case 23:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(61), (byte)ConstantTable.GetInt(62), (byte)ConstantTable.GetInt(63));
                case 24:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(64), (byte)ConstantTable.GetInt(65), (byte)ConstantTable.GetInt(66));
                case 25:
                    return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(67), (byte)ConstantTable.GetInt(68), (byte)ConstantTable.GetInt(37));
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        public Group GetGroup(string categories)
        {
            // Fails loudly rather than returning null when no calendar default has been set yet.
            if(DefaultGroup == null) 
                throw new Exception("DefaultGroup is null. Pay attention to make sure all plugins have the same DisplayName.");

            // Null or empty categories give the default group.
            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;

            // Only the first category counts, trimmed: "Red Team; Blue" yields "Red Team".
            var name = categories.Split(';').First().Trim();

            // The match is exact and case-sensitive, and the first match in list order wins.
            var group = this.FirstOrDefault(g => g.DisplayName == name);

            // An unknown category falls back to the default group.
            return @group ?? DefaultGroup;
        }
    }
}
