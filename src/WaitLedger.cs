/*
 * Snapshots the local player's receipts, plus the receipts and counters of owned venues, into
 * signed totals. Subtracting two snapshots gives what changed during a wait. Read sums gains as
 * positive amounts and losses as negative ones across both sources. It counts venue sales
 * separately and tracks item purchases and combat bonus deductions as positive spend. NetCash,
 * OtherIncome and OtherExpenses derive from these fields.
 */
using Nivalis;
using Nivalis.Player;

namespace NivalisSlowDays;

/// <summary>Signed cash movements and the reconciled player and venue ledgers.</summary>
internal readonly record struct WaitLedger(int Gain, int Loss, int MealSales, int Shopping, int StaffPay, int Meals, int Visits)
{
    /// <summary>
    /// Loss is negative, so adding gives the net: gain 500 with loss -300 gives 200.
    /// </summary>
    internal int NetCash => checked(Gain + Loss);
    /// <summary>
    /// Only venue Sale receipts count as meal sales: gain 500 with sales 350 leaves 150.
    /// </summary>
    internal int OtherIncome => checked(Gain - MealSales);
    /// <summary>
    /// Losses not counted as shopping or staff pay, as a negative value: loss -300 with shopping
    /// 100 gives -200.
    /// </summary>
    internal int OtherExpenses => checked(Loss + Shopping + StaffPay);

    internal static WaitLedger Read()
    {
        var player = Singleton<PlayerManager>.Instance.LocalPlayer;
        int gain = 0, loss = 0, sales = 0, shopping = 0, staff = 0;
        static void Add(IReceiptList source, bool venue, ref int gain, ref int loss,
            ref int sales, ref int shopping, ref int staff)
        {
            var receipts = source.GetReceipts();
            // The count comes through the read-only collection interface and bounds the index
            // loop.
            int count = receipts.Cast<Il2CppSystem.Collections.Generic.IReadOnlyCollection<ReceiptBase>>().Count;
            for (int i = 0; i < count; i++)
            {
                var receipt = receipts[i];
                int amount = receipt.Amount;
                // A zero amount counts as a gain and adds nothing.
                if (amount >= 0) { gain = checked(gain + amount); if (venue && receipt.Type == ReceiptType.Sale) sales = checked(sales + amount); }
                else
                {
                    loss = checked(loss + amount);
                    // Spend is negated to stay positive, so an item purchase of -100 adds 100 to
                    // shopping; StaffPay is filled from combat bonus deductions.
                    if (receipt.Type == ReceiptType.ItemPurchase) shopping = checked(shopping - amount);
                    else if (receipt.Type == ReceiptType.CombatBonusDeduction) staff = checked(staff - amount);
                }
            }
        }
        Add(player.PersonalReceipts, false, ref gain, ref loss, ref sales, ref shopping,
            ref staff);
        int meals = 0, visits = 0;
        var venues = new Il2CppSystem.Collections.Generic.List<Nivalis.GhostSystem.CustomerLoop.Venue>();
        player.GetOwnedVenues(venues);
        var venueIterator = venues.GetEnumerator();
        while (venueIterator.MoveNext())
        {
            var runtimeData = venueIterator.Current.RuntimeData;
            // A venue without runtime data adds nothing to any total, meals and visits included.
            if (runtimeData == null) continue;
            Add(runtimeData.Receipts, true, ref gain, ref loss, ref sales, ref shopping,
                ref staff);
            meals = checked(meals + runtimeData.MealsServed);
            visits = checked(visits + runtimeData.TotalVisitsCount);
        }
        return new WaitLedger(gain, loss, sales, shopping, staff, meals, visits);
    }

    /// <summary>
    /// The checked context covers every subtraction, so a difference outside int range throws
    /// OverflowException.
    /// </summary>
    internal WaitLedger Since(WaitLedger before) => checked(new WaitLedger(
        Gain - before.Gain, Loss - before.Loss, MealSales - before.MealSales, Shopping - before.Shopping,
        StaffPay - before.StaffPay, Meals - before.Meals, Visits - before.Visits));
}
