/*
 * Decides where one event card stands in the event menu: playable, locked, shown as upcoming, kept
 * as the previous event for continued play, or hidden. It judges this from game-wide progress
 * counters, the event's time window and the state of its parent event. UpdateIsUnlocked must be
 * called with the current time to refresh Visibility and the unlock flags, and every other reader
 * sees the result of the last such call. GetGoalText turns unmet unlock conditions into
 * player-facing text. MatchEventInstanceComparer sorts instances by Visibility first, then by
 * event attributes, next start time and finally Ordering.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VeldeNia;
using VeldeNia.Common;

public class MatchEventInstance
{
    public MatchEventCard Event;
    /// <summary>
    /// Final tie-breaker in MatchEventInstanceComparer; the constructor always overwrites this
    /// default.
    /// </summary>
    public int Ordering = int.MaxValue;
    /// <summary>
    /// Start of the next play window; NextEnd, IsInTimeFrame, IsUnlockingWithinADay and the
    /// comparer all measure from it.
    /// </summary>
    public DateTime NextStart = DateTime.MinValue;
    /// <summary>
    /// Holds the state from before the latest UpdateIsUnlocked call, so the transition flags can
    /// compare old and new states.
    /// </summary>
    private VisibilityState previousVisibility = VisibilityState.Playable;

    /// <summary>
    /// Never initialised, so until the first UpdateIsUnlocked it holds the enum's first member,
    /// Previous.
    /// </summary>
    public VisibilityState Visibility { get; private set; }
    public bool IsVisible { get { return Visibility != VisibilityState.Hidden; } }
    public bool IsPlayable { get { return Visibility == VisibilityState.Playable; } }

    /// <summary>
    /// The declaration order matters, because the comparer sorts by the numeric value of these
    /// states, Previous first and Hidden last.
    /// </summary>
    public enum VisibilityState
    {
        Previous, // for continuing play
        Playable,
        Locked,
        Future,
        Hidden
    }

    /// <summary>
    /// True only after an update that moved the event from Locked to Playable; the menu scrolls to
    /// such an event.
    /// </summary>
    public bool IsRecentlyUnlocked { get; private set; }

    public MatchEventInstance(MatchEventCard ev, int ordering)
    {
        Event = ev;
        Ordering = ordering;
    }

    /// <summary>
    /// Recomputed on every read, so a change to NextStart is reflected at once.
    /// </summary>
    public DateTime NextEnd { get { return Event.GetEndTimeIfStartedAt(NextStart); } }

    /// <summary>
    /// Returns true on any move into Playable, while IsRecentlyUnlocked is set only on a move from
    /// Locked. For example, Future to Playable returns true but leaves IsRecentlyUnlocked false.
    /// Because Visibility starts as Previous, the first call that finds the event Playable also
    /// returns true.
    /// </summary>
    public bool UpdateIsUnlocked(DateTime now)
    {
        previousVisibility = Visibility;
        Visibility = CalculateVisibility(now);
        bool isNewlyUnlocked = previousVisibility != VisibilityState.Playable && Visibility == VisibilityState.Playable;
        IsRecentlyUnlocked = previousVisibility == VisibilityState.Locked && Visibility == VisibilityState.Playable;
        return isNewlyUnlocked;
    }

    /// <summary>
    /// The checks run in order and the first match wins. Tutorials are always hidden, and the debug
    /// flag then overrides every later rule.
    /// </summary>
    private VisibilityState CalculateVisibility(DateTime now)
    {
        if (Event.Rules.IsTutorial)
            return VisibilityState.Hidden;

        if (AlphaGame.Instance.events.debug_isAllEvents)
            return VisibilityState.Playable;

        // A completed hide-on-complete event stays listed as Previous only when it is the last
        // event the player completed.
        if (Event.IsHiddenOnComplete && IsEventCompleted())
            return IsPrevious() ? VisibilityState.Previous : VisibilityState.Hidden;

        // More than two unmet conditions hide the event outright. Otherwise a competitive-mode
        // restriction shows it as Future. Next, if its parent is incomplete and visibility is not
        // forced, a parent that is active but not Playable hides it.
        int numRemainingLocks = GetRemainingLockCount();

        // Unlock logic.

        // too many locks left?
        if (numRemainingLocks > 2)
            return VisibilityState.Hidden;

        // restricted this
        if (IsCompetitiveEventRestricted())
            return VisibilityState.Future;

        // unlocked-by someone else...
        if (!string.IsNullOrEmpty(Event.UnlockedBy) && !Event.IsForcedVisibleIfPossible && !IsParentCompleted())
        {
            // A null result means the parent is not active, and then the time-window checks below
            // decide.
            MatchEventInstance parent = AlphaGame.Instance.events.FindActiveEventByID(Event.UnlockedBy);

            // the unlocking event is inactive, so forget about me
            if (parent != null && parent.Visibility != VisibilityState.Playable)
                return VisibilityState.Hidden;
        }

        // today's?
        if (IsInTimeFrame(now))
            return numRemainingLocks == 0 ? VisibilityState.Playable : VisibilityState.Locked;

        // pre-unlocked? (or forcibly visible, i.e. for testing?)
        if (IsUnlockingWithinADay(now) || Event.IsForcedVisibleIfPossible)
            return VisibilityState.Future;

        // Reached when the event is outside its window and not within a day of starting, for
        // example when the window has already ended.
        return VisibilityState.Hidden;
    }

    /// <summary>
    /// Each of the eleven unmet conditions adds one lock. For example, a player short of the
    /// minimum score whose parent event is still incomplete has 2 locks: the event is not hidden,
    /// but inside its window it shows as Locked.
    /// </summary>
    private int GetRemainingLockCount()
    {
        int numLocks = 0;
        if (!IsMaximumScore()) ++numLocks; // max first so you don't see wrong desc (allow points to drop)
        if (!IsMinimumScore()) ++numLocks;
        if (!IsMinimumGamesCompleted()) ++numLocks;
        if (!IsMaximumGamesCompleted()) ++numLocks;
        if (!IsMinimumBearsUnlocked()) ++numLocks;
        if (!IsMaximumBearsUnlocked()) ++numLocks;
        if (!IsMinimumRareBearsUnlocked()) ++numLocks;
        if (!IsMaximumRareBearsUnlocked()) ++numLocks;
        if (!IsMinimumDailyEventsBeaten()) ++numLocks;
        if (!IsBearUnlocked()) ++numLocks;
        if (!IsParentCompleted()) ++numLocks;
        return numLocks;
    }

    /// <summary>
    /// The window is half-open, from NextStart inclusive to NextEnd exclusive. A time exactly equal
    /// to NextEnd is outside it.
    /// </summary>
    private bool IsInTimeFrame(DateTime now)
    {
        bool afterStart = now >= NextStart;
        bool beforeEnd = now >= NextEnd;
        bool isInTimeFrame = afterStart && !beforeEnd;
        return isInTimeFrame;
    }

    /// <summary>
    /// Forever events always count. Otherwise the start must be between 0 and 24 hours away, so 30
    /// hours ahead or an already passed start both give false.
    /// </summary>
    private bool IsUnlockingWithinADay(DateTime now)
    {
        if (Event.IsForever)
            return true;

        double hoursTillStart = (NextStart - now).TotalHours;
        return hoursTillStart <= 24.0 && hoursTillStart >= 0.0;
    }

    private bool IsMinimumScore()
    {
        return MetaGameService.Instance.GetLifetimeScore() >= (Event.MinLifetimeScore == -1 ? 0 : Event.MinLifetimeScore);
    }
    private bool IsMaximumScore()
    {
        return MetaGameService.Instance.GetLifetimeScore() <= (Event.MaxLifetimeScore == -1 ? long.MaxValue : Event.MaxLifetimeScore);
    }
    private bool IsMinimumGamesCompleted()
    {
        return MetaGameService.Instance.GetLifetimeGamesCompleted() >= (Event.MinLifetimeGamesCompleted == -1 ? 0 : Event.MinLifetimeGamesCompleted);
    }
    private bool IsMaximumGamesCompleted()
    {
        return MetaGameService.Instance.GetLifetimeGamesCompleted() <= (Event.MaxLifetimeGamesCompleted == -1 ? int.MaxValue : Event.MaxLifetimeGamesCompleted);
    }
    private bool IsMinimumBearsUnlocked()
    {
        return MetaGameService.Instance.UnlockedBears.Count >= (Event.MinBearsUnlocked == -1 ? 0 : Event.MinBearsUnlocked);
    }
    private bool IsMaximumBearsUnlocked()
    {
        return MetaGameService.Instance.UnlockedBears.Count <= (Event.MaxBearsUnlocked == -1 ? int.MaxValue : Event.MaxBearsUnlocked);
    }
    /// <summary>
    /// This field uses any value of zero or below as no requirement, instead of the -1 used by the
    /// other limits.
    /// </summary>
    private bool IsMinimumDailyEventsBeaten()
    {
        if (Event.MinDailyEventsBeaten <= 0)
            return true;

        return NumDailyEventsBeaten() >= Event.MinDailyEventsBeaten;
    }
    /// <summary>
    /// Counts the active league's non-forever events whose local high score reaches the Gold reward
    /// tier.
    /// </summary>
    private int NumDailyEventsBeaten()
    {
        int beaten = 0;
        var dailyEvents = AlphaGame.Instance.events.ActiveLeague.Events;
        var leaderboard = MetaGameService.Instance.LocalLeaderboards;

        foreach (var ev in dailyEvents)
        {
            if (ev.IsForever)
                continue;
            var entry = leaderboard.GetHighScoreForEventID(ev.ID);
            // An invalid entry means the event was never scored, so it can't count.
            bool gold = entry.IsValid && entry.GetTier(ev.ID, ev.Rewards) == MatchRewardTier.Gold;
            if (gold)
                ++beaten;
        }

        return beaten;
    }
    /// <summary>
    /// Any rarity other than Common counts as rare.
    /// </summary>
    private int NumRareBears()
    {
        int rareBears = 0;
        foreach (var bear in MetaGameService.Instance.UnlockedBears)
        {
            if (bear.Definition.Rarity != Rarity.Common)
                ++rareBears;
        }
        return rareBears;
    }
    private bool IsMinimumRareBearsUnlocked()
    {
        return NumRareBears() >= (Event.MinRareBearsUnlocked == -1 ? 0 : Event.MinRareBearsUnlocked);
    }
    private bool IsMaximumRareBearsUnlocked()
    {
        return NumRareBears() <= (Event.MaxRareBearsUnlocked == -1 ? int.MaxValue : Event.MaxRareBearsUnlocked);
    }
    /// <summary>
    /// The check starts true when BearUnlocked is empty, and otherwise becomes true as soon as any
    /// unlocked bear's definition name equals it.
    /// </summary>
    private bool IsBearUnlocked()
    {
        bool match = (Event.BearUnlocked == string.Empty);     // if not specified, return true
        foreach (var bear in MetaGameService.Instance.UnlockedBears)
            match |= (bear.Definition.Name == Event.BearUnlocked); ;      // return true if given bear is unlocked
        return match;
    }
    /// <summary>
    /// With no parent this always passes. The parent is looked up among all events, not just active
    /// ones, so a parent that is no longer active can still count as completed.
    /// </summary>
    private bool IsParentCompleted()
    {
        if (string.IsNullOrEmpty(Event.UnlockedBy))
            return true;

        MatchEventCard parent = AlphaGame.Instance.events.FindEventByID(Event.UnlockedBy);
        return parent.IsCompleted();
    }
    private bool IsEventCompleted()
    {
        return Event.IsCompleted();
    }
    /// <summary>
    /// Matches this event against the ID the meta-game recorded as last completed.
    /// </summary>
    private bool IsPrevious()
    {
        string id = MetaGameService.Instance.GetLastCompletedEventID();
        return id == Event.ID;
    }
    /// <summary>
    /// Applies only in the competitive menu while a challenge is still running.
    /// </summary>
    private bool IsCompetitiveEventRestricted()
    {
        return AlphaGame.CurrentMenuMode == MenuMode.Competitive && AlphaGame.Instance.competModeCache.HasActiveChallenge;
    }

    /// <summary>
    /// Reports only the daily-events lock, listing each non-forever event's best tier, or None when
    /// there is no valid score.
    /// </summary>
    public string DebugLock()
    {
        var sb = new StringBuilder();

        sb.AppendLine("Locks for " + Event.ID);

        if (!IsMinimumDailyEventsBeaten())
        {
            sb.AppendLine(" Golded " + NumDailyEventsBeaten() + " of " + Event.MinDailyEventsBeaten);
            var dailyEvents = AlphaGame.Instance.events.ActiveLeague.Events;
            var leaderboard = MetaGameService.Instance.LocalLeaderboards;

            foreach (var ev in dailyEvents)
            {
                if (ev.IsForever)
                    continue;
                var entry = leaderboard.GetHighScoreForEventID(ev.ID);
                var tier = entry.IsValid ? entry.GetTier(ev.ID, ev.Rewards) : MatchRewardTier.None;
                sb.AppendLine("  " + ev.ID + ": " + tier);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Conditions are checked in a fixed priority order, and only the first two unmet ones appear
    /// in the text.
    /// </summary>
    public string GetGoalText(DateTime now)
    {
        var goalText = string.Empty;
        int numGoals = 0;
        // The first goal is prefixed with the heading and the second goes on a new line. Later
        // goals only bump the counter, so with three unmet goals the text shows two.
        Action<string> addGoal = (string goal) =>
        {
            if( numGoals == 0 )
            {
                goalText += "To Unlock:\n";
                goalText += goal.CapitaliseFirstChar();
            }
            else if( numGoals == 1 )
            {
                goalText += "\n" + goal.CapitaliseFirstChar();
            }
            ++numGoals;
        };

        if( IsCompetitiveEventRestricted() )
            addGoal("Wait for active challenge to complete to make a new challenge");

        // Forever events are skipped because IsUnlockingWithinADay is always true for them. The
        // wait is the remaining whole seconds until NextStart.
        if( !Event.IsForever && IsUnlockingWithinADay(now) )
            addGoal(string.Format("wait {0}", ((long)(NextStart - now).TotalSeconds).SecondsToTimeStringHoursAndMinutes()));

        if( !IsMinimumScore() )
        {
            // The shortfall is positive here, since IsMinimumScore failed. For example, a minimum
            // of 1000 with 999 earned gives the singular "1 more point".
            var ptsLeft = Event.MinLifetimeScore - MetaGameService.Instance.GetLifetimeScore();
            if( ptsLeft > 1 )
                addGoal(string.Format("earn {0} more points", ptsLeft));
            else
                addGoal(string.Format("earn {0} more point", ptsLeft));
        }
        if( !IsMinimumGamesCompleted() )
        {
            var gamesLeft = Event.MinLifetimeGamesCompleted - MetaGameService.Instance.GetLifetimeGamesCompleted();
            if( gamesLeft > 1 )
                addGoal(string.Format("complete {0} more games", gamesLeft));
            else
                addGoal(string.Format("complete {0} more game", gamesLeft));
        }
        if( !IsMinimumBearsUnlocked() )
        {
            var bearsLeft = Event.MinBearsUnlocked - MetaGameService.Instance.UnlockedBears.Count;
            if( bearsLeft > 1 )
                addGoal(string.Format("collect {0} more bears", bearsLeft));
            else
                addGoal(string.Format("collect {0} more bear", bearsLeft));
        }
        if( !IsMinimumRareBearsUnlocked() )
        {
            var bearsLeft = Event.MinRareBearsUnlocked - NumRareBears();
            if( bearsLeft > 1 )
                addGoal(string.Format("collect {0} more rare bears", bearsLeft));
            else
                addGoal(string.Format("collect {0} more rare bear", bearsLeft));
        }
        if( !IsBearUnlocked() )
        {
            addGoal(string.Format("collect {0}", Event.BearUnlocked));
        }
        // A parent is named only when the card asks for it, even though an incomplete parent still
        // counts as a lock.
        if( !IsParentCompleted() && Event.IsUnlockEventDescribed )
        {
            MatchEventCard parent = AlphaGame.Instance.events.FindEventByID(Event.UnlockedBy);
            addGoal(string.Format("beat \"{0}\"", parent.DisplayName));
        }
        // Like NumDailyEventsBeaten, the count only includes non-forever events that reached Gold.
        if( !IsMinimumDailyEventsBeaten() )
        {
            var eventsLeft = Event.MinDailyEventsBeaten - NumDailyEventsBeaten();
            if( eventsLeft > 1 )
                addGoal(string.Format("earn a gold egg in\n{0} more unique daily events", eventsLeft));
            else
                addGoal(string.Format("earn a gold egg in\n1 more unique daily event", eventsLeft));
        }

        return goalText;
    }

    public string DisplayName { get { return Event.DisplayName; } }
}

/// <summary>
/// Sorts by a fixed chain of tie-breakers, and each step is reached only when all earlier steps
/// compare equal.
/// </summary>
class MatchEventInstanceComparer : IComparer<MatchEventInstance>
{
    public int Compare(MatchEventInstance lhs, MatchEventInstance rhs)
    {
        // Instances that share an event ID always compare equal, whatever their other fields hold.
        if (lhs.Event.ID == rhs.Event.ID)
            return 0;

        var lhv = lhs.Visibility;
        var rhv = rhs.Visibility;

        // Playable and Locked form one group that is sorted by the later rules. For example,
        // Playable against Future returns the enum comparison, so Playable goes first.
        bool lhnow = lhv == MatchEventInstance.VisibilityState.Playable || lhv == MatchEventInstance.VisibilityState.Locked;
        bool rhnow = rhv == MatchEventInstance.VisibilityState.Playable || rhv == MatchEventInstance.VisibilityState.Locked;

        // keep visibility state sorting first (unless both are 'NOW' options)
        if (lhv != rhv && !(lhnow && lhnow == rhnow))
            return lhv.CompareTo(rhv);

        // tutorials last
        if (lhs.Event.Rules.IsTutorial != rhs.Event.Rules.IsTutorial)
            return lhs.Event.Rules.IsTutorial ? 1 : -1;

        // special events to the top
        bool lesp = AlphaGame.Instance.events.IsCurrentBoss(lhs.Event);
        // The current boss event sorts after non-boss events.
        bool resp = AlphaGame.Instance.events.IsCurrentBoss(rhs.Event);
        if (lesp != resp)
            return lesp ? 1 : -1;

        // rarity = event (daily) < challenge < treasure = keep treasure down with challenges, because time frames are different
        var lhr = lhs.Event.Rarity.CompareTo(rhs.Event.Rarity);
        // Rarity is ordered by its enum order.
        if (lhr != 0)
            return lhr;

        // free currency entries after everything else that matches
        if (lhs.Event.IsFreeCurrencyEntry != rhs.Event.IsFreeCurrencyEntry)
            return lhs.Event.IsFreeCurrencyEntry ? -1 : 1;

        // forever -> newbie(s)
        if (lhs.Event.IsForever != rhs.Event.IsForever)
            return lhs.Event.IsForever ? -1 : 1;

        // long oends after short oens (keep them forever at top even though they have infinite duration)
        var lhd = rhs.Event.RepeatEvery.CompareTo(lhs.Event.RepeatEvery);
        // The operands are swapped, so a longer RepeatEvery sorts first.
        if (lhd != 0)
            return lhd;

        // otherwise, time to start
        var lho = lhs.NextStart.CompareTo(rhs.NextStart);
        // An earlier next start sorts first.
        if (lho != 0)
            return lho;

        // this is the order in the original source day => challenge => forever
        return lhs.Ordering.CompareTo(rhs.Ordering);
    }
}
