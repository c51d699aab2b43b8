// Stand-in for the game's venues and ledgers (Nivalis assembly): a visit is a meal sold and a
// receipt in the venue's ledger; each new hour the venue manager runs an async UniTask that awaits
// a delay of scaled time per venue before that venue's hourly update.
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;
using Nivalis.GhostSystem.Ai;
using Nivalis.Player;
using UnityEngine;

namespace Factions
{
    public enum FactionId { Civilian, Crime }
}

namespace Nivalis.Player
{
    public enum ReceiptType { Sale, ItemPurchase, CombatBonusDeduction, Other }

    public sealed class ReceiptBase(int amount, ReceiptType type) : Il2CppSystem.Object
    {
        public int Amount => amount;
        public ReceiptType Type => type;
    }

    public sealed class IReceiptList : Il2CppSystem.Object
    {
        readonly Il2CppSystem.Collections.Generic.List<ReceiptBase> receipts = new();
        public Il2CppSystem.Collections.Generic.List<ReceiptBase> GetReceipts() => receipts;
        public void Add(ReceiptBase receipt) => receipts.Add(receipt);
        public int Total => receipts.Sum(r => r.Amount);
    }
}

namespace Nivalis.GhostSystem.CustomerLoop
{
    public sealed class VenueRuntimeData : Il2CppSystem.Object
    {
        public readonly ObservableBool IsOpen = new();
        public readonly IReceiptList Receipts = new();
        public int MealsServed, TotalVisitsCount;
    }

    public sealed class Venue : Il2CppSystem.Object
    {
        public string Name;
        public int MealPrice;
        public Vector3 ServicePoint;
        public VenueRuntimeData RuntimeData = new();

        public void Serve(AgentGhost guest)
        {
            RuntimeData.Receipts.Add(new ReceiptBase(MealPrice, ReceiptType.Sale));
            RuntimeData.MealsServed++;
            RuntimeData.TotalVisitsCount++;
            GameLog.Add($"visit: {guest.Name} bought a meal at {Name} ({UI.StringHelper.PriceToString(MealPrice)})");
        }
    }

    public sealed class VenueGhost : GhostSystem.Ghost
    {
        public Venue Venue;
        public int OpenHour, CloseHour, StaffPay;
        public Factions.FactionId Faction;
        public bool IsCrime => Faction == Factions.FactionId.Crime;

        public bool IsInStaffHours
        {
            get
            {
                int hour = TimeOfDayManager.CurrentTime.TotalDaySeconds / 3600;
                return OpenHour < CloseHour ? hour >= OpenHour && hour < CloseHour : hour >= OpenHour || hour < CloseHour;
            }
        }

        /// <summary>Opens or closes the venue for the hour; staff are paid for each staffed hour.</summary>
        public void OnHourUpdate()
        {
            Venue.RuntimeData.IsOpen.Value = IsInStaffHours && !IsCrime;
            if (IsInStaffHours) Venue.RuntimeData.Receipts.Add(new ReceiptBase(-StaffPay, ReceiptType.CombatBonusDeduction));
        }
    }

    public sealed class VisitVenueAgentActionType : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool MeetsRequirements(AgentGhost agent, Venue venue) => venue.RuntimeData.IsOpen.Value && agent.Hunger >= AgentGhost.HungerLimit;
    }

    public sealed class VenueManager : Singleton<VenueManager>
    {
        public const float VenueDelaySeconds = 0.5f;
        public bool RuntimeVenueDataIsInitialized;
        public Il2CppSystem.Threading.CancellationTokenSource onDestroyCancelToken;
        public readonly Il2CppSystem.Collections.Generic.List<VenueGhost> _venueGhosts = new();
        public TimeOfDayManager.TimeStamp _lastTickTime;
        public readonly Il2CppSystem.Collections.Generic.Dictionary<Venue, bool> _currentlyInWorkingHours = new();
        public readonly Lazy<GameEvent<Venue, Change<bool>>> OnVenueInWorkingHoursChanged = new(() => new());
        readonly Dictionary<int, Il2CppSystem.Collections.Generic.Dictionary<Venue, int>> openTime = new();

        public Il2CppSystem.Collections.Generic.Dictionary<Venue, int> GetOpenTimeRecord(int day) =>
            openTime.TryGetValue(day, out var record) ? record : openTime[day] = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHourTick() => HourlyUpdateTask((onDestroyCancelToken ??= new()).Token).Forget();

        public UniTask HourlyUpdateTask(Il2CppSystem.Threading.CancellationToken cancellationToken)
        {
            var machine = new _HourlyUpdateTask_d__49();
            machine.Start(this, cancellationToken);
            return machine.runner.Run();
        }

        void OnDestroy() => onDestroyCancelToken?.Cancel();

        void UpdateVenue(VenueGhost ghost)
        {
            bool inHours = ghost.IsInStaffHours && !ghost.IsCrime;
            bool wasInHours = _currentlyInWorkingHours[ghost.Venue];
            if (inHours != wasInHours)
            {
                _currentlyInWorkingHours[ghost.Venue] = inHours;
                OnVenueInWorkingHoursChanged.Value.Call(ghost.Venue, new Change<bool>(wasInHours, inHours));
            }
            ghost.OnHourUpdate();
        }

        /// <summary>The async hour as the compiler lays it out: a delay per venue, then its update.</summary>
        public sealed class _HourlyUpdateTask_d__49 : Il2CppSystem.Object, IAsyncStateMachine
        {
            sealed class State
            {
                public int state = -1, index;
                public VenueManager owner;
                public Il2CppSystem.Threading.CancellationToken token;
                public UniTask.Awaiter awaiter;
                public AsyncUniTask<_HourlyUpdateTask_d__49> runner;
            }

            readonly State s;
            public _HourlyUpdateTask_d__49() => s = new State();
            /// <summary>A proxy for the running state machine at that pointer.</summary>
            public _HourlyUpdateTask_d__49(IntPtr pointer) : base(pointer) => s = ((_HourlyUpdateTask_d__49)Find(pointer)).s;

            public int __1__state => s.state;
            public UniTask.Awaiter __u__1 => s.awaiter;
            internal AsyncUniTask<_HourlyUpdateTask_d__49> runner => s.runner;

            internal void Start(VenueManager owner, Il2CppSystem.Threading.CancellationToken token)
            {
                (s.owner, s.token) = (owner, token);
                s.runner = new AsyncUniTask<_HourlyUpdateTask_d__49>(this);
            }

            public void MoveNext()
            {
                try
                {
                    var venues = s.owner._venueGhosts;
                    if (s.state == 0) { s.awaiter.GetResult(); s.owner.UpdateVenue(venues[s.index++]); }
                    else s.owner._lastTickTime = TimeOfDayManager.CurrentTime;
                    while (s.index < venues.Count)
                    {
                        var delay = UniTask.Delay(TimeSpan.FromSeconds(VenueDelaySeconds), s.token).GetAwaiter();
                        if (!delay.IsCompleted) { (s.state, s.awaiter) = (0, delay); delay.OnCompleted(MoveNext); return; }
                        delay.GetResult();
                        s.owner.UpdateVenue(venues[s.index++]);
                    }
                    s.state = -2;
                    s.runner.TrySetResult();
                }
                catch (Exception error)
                {
                    s.state = -2;
                    s.runner.TrySetException(error);
                }
            }

            public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        }
    }
}
