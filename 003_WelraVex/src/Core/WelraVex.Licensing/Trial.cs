/*
 * Records a trial's type, start and length in days, and from the current local time works out
 * whether it has begun, ended or is active, and which day of it today is.
 */
using System;

namespace WelraVex.Licensing;

internal record Trial(TrialType Type, DateTime StartDate, int Length, string? Key = null)
{
    private bool IsValid => StartDate <= DateTime.Now;
    private bool IsExpired => DateTime.Now > EndDate;
    public bool IsActive => IsValid && !IsExpired;
    /// <summary>
    /// A 30-day trial starting at midnight ends at 23:59:59 on its 30th day, and DayOfTrial is 1 on
    /// the start day.
    /// </summary>
    public DateTime EndDate => StartDate.AddDays(Length).AddSeconds(-1);
    public int DayOfTrial => (DateTime.Now - StartDate).Days + 1;
}
