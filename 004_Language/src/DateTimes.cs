/*
 * Formats parts of a date in the current interface language. Day names come from Lang.Text, with
 * three variants per day. Month names come from built-in tables chosen by Lang.Current: EN and RU
 * get their own tables, and any other value falls back to the third one.
 */
using System;

namespace Language
{
    /// <summary>
    /// Даты на текущем языке
    /// </summary>
    public static class DateTimes
    {
        /// <summary>
        /// Короткое название дня недели
        /// </summary>
        public static string DateDayOfWeek(DateTime date)
        {
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday: return Lang.Text("Mon", "Пн", "Пн");
                case DayOfWeek.Tuesday: return Lang.Text("Tue", "Вт", "Вт");
                case DayOfWeek.Wednesday: return Lang.Text("Wed", "Ср", "Ср");
                case DayOfWeek.Thursday: return Lang.Text("Thu", "Чт", "Чт");
                case DayOfWeek.Friday: return Lang.Text("Fri", "Пт", "Пт");
                case DayOfWeek.Saturday: return Lang.Text("Sat", "Сб", "Сб");
                // Sunday is the only day left for default, since DayOfWeek has exactly seven
                // values. It is also the only day whose last two variants differ.
                default: return Lang.Text("Sun", "Нд", "Вс");
            }
        }

        /// <summary>
        /// Месяц и год, например "Березень 2024"
        /// </summary>
        public static string MonthDateToString(DateTime date)
        {
            string[] months;
            switch (Lang.Current)
            {
                case "EN": months = new[] { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" }; break;
                case "RU": months = new[] { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь" }; break;
                default: months = new[] { "Січень", "Лютий", "Березень", "Квітень", "Травень", "Червень", "Липень", "Серпень", "Вересень", "Жовтень", "Листопад", "Грудень" }; break;
            }
            // Month runs from 1 to 12, so subtracting one indexes the twelve-entry table directly.
            // For example, 15 March 2024 gives index 2 and the year 2024.
            return months[date.Month - 1] + " " + date.Year;
        }
    }
}
