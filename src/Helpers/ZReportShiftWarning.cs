/*
 * Reads the fiscal module's Z-report counters and posts an info push when few shift reports
 * remain. It computes the remaining count, clamped at zero, and chooses the Russian noun form for
 * that count.
 */
using NorbeRex.FiscalDriveModels;

namespace NorbeRex.Helpers;

/// <summary>
/// Posts a push-notification when the fiscal module is close to the end of its
/// Z-report shift storage.
/// </summary>
public static class ZReportShiftWarning
{
    /// <summary>
    /// Remaining-shift threshold below which we raise a warning push. Below
    /// this value the FM is urgently approaching replacement.
    /// </summary>
    public const int LowRemainingThreshold = 10;

    /// <summary>
    /// Inspects FM state and pushes a warning iff there is a positive known
    /// capacity (<see cref="GetInfoResultModel.ZReportMaxCount"/>) and
    /// fewer than <see cref="LowRemainingThreshold"/> shifts remain.
    /// Safe to call when FM doesn't expose the limit (zero capacity / null).
    /// </summary>
    public static void NotifyIfLow(GetInfoResultModel info)
    {
        if (info == null)
        {
            return;
        }

        if (info.ZReportMaxCount <= 0)
        {
            return; // capacity unknown — nothing to warn about
        }

        // If the used count exceeds the maximum, the remaining count is reported as 0 rather than
        // negative. For example, max 2000 and count 1995 give 5, below the threshold, so the text
        // says "Осталось 5 смен".
        var remaining = info.ZReportMaxCount - info.ZReportCount;
        if (remaining < 0)
        {
            remaining = 0;
        }

        if (remaining >= LowRemainingThreshold)
        {
            return;
        }

        PushService.PushInfo(
            "Память Z-отчётов на исходе",
            $"Осталось {remaining} {Pluralize(remaining)} (использовано {info.ZReportCount} из {info.ZReportMaxCount}). Запланируйте замену ФМ.");
    }

    /// <summary>
    /// Chooses the Russian plural form from the last one and two digits. 1 and 21 give "смена", 2–4
    /// and 22–24 give "смены", and everything else gives "смен", including 11–14 (for n = 12, mod10
    /// is 2 but mod100 is 12).
    /// </summary>
    private static string Pluralize(int n)
    {
        var mod10  = n % 10;
        var mod100 = n % 100;

        if (mod10 == 1 && mod100 != 11)
        {
            return "смена";
        }

        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14))
        {
            return "смены";
        }

        return "смен";
    }
}
